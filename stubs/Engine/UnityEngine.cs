/*
 * Stand-in for the Unity engine, which cannot be had here: only the members the plug-in, the game
 * stand-in and the example use. Frames.Step is the host's frame loop: it advances Time.frameCount,
 * finishes due navmesh builds and resumes coroutines by Unity's rules (null waits a frame, a
 * yielded IEnumerator runs nested before its caller resumes, a destroyed owner ends them).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.AI;

namespace UnityEngine;

public class Object {
    bool destroyed;
    public string name { get; set; }
    public static implicit operator bool(Object value) => value is not null && !value.destroyed;
    public static void Destroy(Object value) {
        if (!value) return;
        value.destroyed = true;
        value.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(value, null);
    }
}

public struct Vector3 { public float x, y, z; }
public struct Quaternion { public float x, y, z, w; }
public sealed class Transform { public Vector3 position; public Quaternion rotation; }

public sealed class GameObject : Object {
    public GameObject(string name) => this.name = name;
    public Transform transform { get; } = new();
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    /// <summary>Creates the component on this object and runs its Awake, as Unity does.</summary>
    public Component AddComponent(Type type) {
        var component = (Component)Activator.CreateInstance(type);
        component.gameObject = this; component.name = name;
        type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(component, null);
        return component;
    }
}

public class Component : Object {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
}

public class Behaviour : Component {
    public bool enabled = true;
    public bool isActiveAndEnabled => enabled && this;
}

public class MonoBehaviour : Behaviour {
    public void StartCoroutine(IEnumerator routine) {
        var coroutine = (Owner: (MonoBehaviour)this, Stack: new Stack<IEnumerator>(new[] { routine }));
        Frames.Running.Add(coroutine);
        if (!Frames.Resume(coroutine.Stack)) Frames.Running.Remove(coroutine);
    }
    public void StopAllCoroutines() => Frames.Running.RemoveAll(coroutine => coroutine.Owner == this);
}

public class AsyncOperation { public bool isDone { get; internal set; } }

public static class Time { public static int frameCount { get; internal set; } }

public static class Frames {
    internal static readonly List<(MonoBehaviour Owner, Stack<IEnumerator> Stack)> Running = new();
    public static void Step() {
        Time.frameCount++;
        NavMeshBuilder.FinishDue();
        foreach (var coroutine in Running.ToArray())
            if (Running.Contains(coroutine) && (!coroutine.Owner || !Resume(coroutine.Stack))) Running.Remove(coroutine);
    }
    /// <summary>Runs a coroutine until it waits for a frame; false once it has ended or thrown.</summary>
    internal static bool Resume(Stack<IEnumerator> stack) {
        while (stack.Count > 0) {
            var top = stack.Peek();
            try { if (!top.MoveNext()) { stack.Pop(); continue; } }
            catch (Exception exception) { Console.WriteLine("[Error  :     Unity] " + exception); return false; }
            if (top.Current is IEnumerator nested) stack.Push(nested); else return true;
        }
        return false;
    }
}

/*
 * Stand-in for Unity's navmesh API and the NavMeshSurface component, which cannot be had here.
 * Baking is engine work, so nothing is baked: BuildNavMesh swaps in fresh data at once, and
 * UpdateNavMesh finishes its operation a few frames later unless NavMeshBuilder.Cancel stops it.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

namespace UnityEngine.AI {
    public sealed class NavMeshData : Object {
        public NavMeshData(int agentTypeID) { }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
    }

    public struct NavMeshDataInstance {
        internal NavMeshData data;
        public bool valid => data;
    }

    public struct NavMeshBuildSettings { public int agentTypeID; }

    public static class NavMeshBuilder {
        const int BuildFrames = 3;
        static readonly List<(NavMeshData Data, AsyncOperation Operation, int Due)> pending = new();
        internal static AsyncOperation Start(NavMeshData data) {
            var operation = new AsyncOperation();
            pending.Add((data, operation, Time.frameCount + BuildFrames));
            return operation;
        }
        internal static void FinishDue() => Finish(build => build.Due <= Time.frameCount);
        public static void Cancel(NavMeshData data) => Finish(build => build.Data == data);
        static void Finish(System.Predicate<(NavMeshData Data, AsyncOperation Operation, int Due)> match) {
            foreach (var build in pending.FindAll(match)) build.Operation.isDone = true;
            pending.RemoveAll(match);
        }
    }
}

namespace Unity.AI.Navigation {
    public class NavMeshSurface : MonoBehaviour {
        public int agentTypeID;
        public NavMeshData navMeshData { get; set; }
        public NavMeshDataInstance navMeshDataInstance { get; private set; }
        public NavMeshBuildSettings GetBuildSettings() => new() { agentTypeID = agentTypeID };
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildNavMesh() {
            // Unlike the package's BuildNavMesh, which collects sources and bakes them, this only
            // swaps in empty data placed at the transform.
            var data = new NavMeshData(agentTypeID) { position = transform.position, rotation = transform.rotation };
            RemoveData(); navMeshData = data;
            if (isActiveAndEnabled) AddData();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AsyncOperation UpdateNavMesh(NavMeshData data) => NavMeshBuilder.Start(data);
        public void AddData() { if (navMeshData) navMeshDataInstance = new() { data = navMeshData }; }
        public void RemoveData() => navMeshDataInstance = default;
    }
}

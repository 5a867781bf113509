/*
 * Restarts DunGen's yieldTimer stopwatch at the first ShouldSkipFrame call of each frame, so
 * yieldTimer counts only from the first check of the current frame. Install checks the method and
 * field types before adding the prefix. On any mismatch it logs and leaves timing native.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Logging; using HarmonyLib; using UnityEngine;
namespace Loadstone.V81;
// The game's shared whole-millisecond yieldTimer is unambiguous during this serial
// generation phase; split elapsed over the following synchronous chunk.
internal static class DungeonFrameTimer {
    static FieldInfo timerField; static int frame = -1; static Func<bool> enabled; static object owner; static Stopwatch timer;
    internal static void Install(Harmony harmony, ManualLogSource log, Func<bool> isEnabled) {
        try {
            var generator = AccessTools.TypeByName("DunGen.DungeonGenerator") ?? throw new TypeLoadException("DunGen.DungeonGenerator");
            var method = AccessTools.DeclaredMethod(generator, "ShouldSkipFrame", new[] { typeof(bool) });
            timerField = AccessTools.DeclaredField(generator, "yieldTimer");
            if (method == null || method.ReturnType != typeof(bool) || timerField == null || timerField.FieldType != typeof(Stopwatch)) throw new MissingMemberException("DunGen.DungeonGenerator", "ShouldSkipFrame/yieldTimer");
            enabled = isEnabled;
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(DungeonFrameTimer), nameof(BeforeShouldSkipFrame)));
        } catch (Exception exception) { log.LogWarning("Loadstone dungeon frame timing unavailable; native timing retained: " + exception.Message); }
    }
    static void BeforeShouldSkipFrame(object __instance) {
        var current = Time.frameCount;
        // Later calls in the same frame from the same generator leave the running stopwatch alone;
        // a different generator restarts it even within a frame.
        if (current == frame && __instance == owner) return;
        if (!enabled()) return;
        // The generator's Stopwatch is read once per new generator and then reused.
        if (__instance != owner) { owner = __instance; timer = (Stopwatch)timerField.GetValue(__instance); }
        frame = current; timer.Restart();
    }
}

/*
 * One test per job, driving the plug-in as the example loads it and the game stand-in runs it,
 * then the rules those jobs rest on. AsyncNavmesh keeps its state in statics for the process, so
 * the plug-in is loaded once, tests run one at a time, and each starts with the session's failure
 * and conflict flags cleared and the setting on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using DunGen;
using HarmonyLib;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Loadstone.V81.Tests;

/// <summary>
/// All tests share one loaded plug-in, one captured console and the static state of AsyncNavmesh,
/// so each test undoes any patch or flag it changes before it ends.
/// </summary>
public sealed class PluginTests {
    static readonly StringWriter output = new();
    static readonly BaseUnityPlugin plugin;
    static readonly string loadLog;

    /// <summary>
    /// Console output is redirected before loading, so the plug-in's install lines land in output;
    /// loadLog keeps them because the instance constructor clears the buffer before every test.
    /// </summary>
    static PluginTests() {
        Console.SetOut(output);
        GC.KeepAlive(typeof(RoundManager)); // the game is loaded before BepInEx starts its plug-ins
        plugin = BepInEx.Bootstrap.Chainloader.Load(typeof(Plugin).Assembly).Single();
        loadLog = output.ToString();
    }

    /// <summary>
    /// xUnit builds a new instance for every test, so this reset runs ahead of each one.
    /// </summary>
    public PluginTests() {
        output.GetStringBuilder().Clear();
        // These flags are private statics of AsyncNavmesh, reached by reflection through Field.
        Field("failedThisSession").SetValue(null, false); Field("conflictReported").SetValue(null, false);
        Setting("Navmesh", "AsyncInteriorBake").Value = true;
    }

    static FieldInfo Field(string name) => typeof(AsyncNavmesh).GetField(name, BindingFlags.Static | BindingFlags.NonPublic);
    /// <summary>
    /// Bind returns the entry already stored for that section and key, so the default given here
    /// never overwrites it, and setting Value changes the entry the plug-in reads.
    /// </summary>
    static BepInEx.Configuration.ConfigEntry<bool> Setting(string section, string key) => plugin.Config.Bind(section, key, true, "");
    static string Log => output.ToString();
    /// <summary>Prepared data is named after its surface; the synchronous bake leaves it unnamed.</summary>
    static bool Adopted(NavMeshSurface surface) => surface.navMeshData && surface.navMeshData.name == surface.name;
    /// <summary>
    /// A surface with no data counts as neither adopted nor native.
    /// </summary>
    static bool Native(NavMeshSurface surface) => surface.navMeshData && !Adopted(surface);

    /// <summary>
    /// Each surface's component takes its GameObject's name, "Interior 0" to "Interior 2", which is
    /// the name Adopted compares against.
    /// </summary>
    static RoundManager Round(int players = 8, bool asynchronous = true) {
        var round = new GameObject("Round").AddComponent<RoundManager>();
        round.playerCount = players; round.generator.GenerateAsynchronously = asynchronous;
        for (var i = 0; i < 3; i++) round.fullBakeSurfaces.Add(new GameObject("Interior " + i).AddComponent<NavMeshSurface>());
        return round;
    }

    /// <summary>
    /// Fifty frames is a cap, so a level that never finishes fails its assertion instead of hanging
    /// the run.
    /// </summary>
    static RoundManager Run(RoundManager round) {
        for (var frame = 0; frame < 50 && !round.levelFinished; frame++) Frames.Step();
        return round;
    }

    /// <summary>
    /// Returns as soon as the first surface holds prepared data, which lets a test act while
    /// preparation is still in progress.
    /// </summary>
    static NavMeshData StepUntilAdopted(NavMeshSurface surface) {
        for (var frame = 0; frame < 50 && !Adopted(surface); frame++) Frames.Step();
        Assert.True(Adopted(surface));
        return surface.navMeshData;
    }

    [Fact]
    public void LoadInstallsPatchesUnderThePluginIds() {
        // Read from loadLog, because Log was cleared when this test's instance was built.
        Assert.Contains("Loadstone async interior navmesh installed", loadLog);
        var bindings = RuntimeBindings.Resolve();
        // The finishing method is patched under AsyncNavmesh's own id, while the floor start and
        // the frame check are patched under Plugin.Id.
        Assert.Contains(AsyncNavmesh.HarmonyId, Harmony.GetPatchInfo(bindings.FinishGeneratingLevel).Owners);
        Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(bindings.StartNewFloor).Owners);
        Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(typeof(DungeonGenerator).GetMethod("ShouldSkipFrame")).Owners);
    }

    [Fact]
    public void LargeAsyncRoundAdoptsDataPreparedBeforeComplete() {
        // Six players is the smallest round this test treats as eligible; the theory below uses
        // five as ineligible.
        var round = Round(6);
        var readyAtComplete = false;
        // The flag is set only if the ready line for all three surfaces is already in the log when
        // Complete is raised; |= keeps a true once seen.
        round.generator.OnGenerationStatusChanged += (_, status) => readyAtComplete |= status == GenerationStatus.Complete && Log.Contains("navmesh ready: 3 surfaces");
        round.StartNewFloor();
        Assert.True(Run(round).levelFinished && readyAtComplete);
        // valid also checks that the adopted data was added, not only assigned.
        Assert.All(round.fullBakeSurfaces, surface => Assert.True(Adopted(surface) && surface.navMeshDataInstance.valid));
    }

    /// <summary>
    /// Each case breaks one condition: five players, the setting turned off, or synchronous
    /// generation.
    /// </summary>
    [Theory, InlineData(5, true, true), InlineData(8, false, true), InlineData(8, true, false)]
    public void IneligibleRoundBakesNatively(int players, bool enabled, bool asynchronous) {
        Setting("Navmesh", "AsyncInteriorBake").Value = enabled;
        var round = Round(players, asynchronous);
        round.StartNewFloor();
        Assert.True(Run(round).levelFinished);
        Assert.All(round.fullBakeSurfaces, surface => Assert.True(Native(surface)));
        // No "ready" line shows that no preparation was logged in any case.
        Assert.DoesNotContain("ready", Log);
    }

    [Fact]
    public void SurfaceAddedBeforeFinishReleasesPreparedDataAndBakesNatively() {
        var round = Round();
        round.StartNewFloor();
        var prepared = StepUntilAdopted(round.fullBakeSurfaces[0]);
        round.fullBakeSurfaces.Add(new GameObject("Interior 3").AddComponent<NavMeshSurface>());
        // The prepared data must be destroyed, so its bool conversion is false, and every surface,
        // the added one included, ends with natively baked data.
        Assert.True(Run(round).levelFinished && !prepared);
        Assert.All(round.fullBakeSurfaces, surface => Assert.True(Native(surface)));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void ClearOrDestroyDuringPreparationDiscardsIt(bool clear) {
        var round = Round();
        round.StartNewFloor();
        var first = round.fullBakeSurfaces[0];
        var prepared = StepUntilAdopted(first);
        if (clear) round.generator.Clear(true); else Object.Destroy(round);
        // Neither path may finish the level, and the prepared data must be destroyed and removed
        // from the surface.
        Assert.False(Run(round).levelFinished || prepared || first.navMeshData);
    }

    [Fact]
    public void FailedPreparationRebuildsNativelyAndStaysNativeForTheSession() {
        var round = Round();
        round.StartNewFloor();
        // One frame gets preparation under way before the third surface is destroyed.
        Frames.Step();
        Object.Destroy(round.fullBakeSurfaces[2]);
        Assert.True(Run(round).levelFinished && Native(round.fullBakeSurfaces[0]));
        Assert.Contains("Loadstone async preparation failed", Log);
        // A fresh round in the same session must load natively without preparing, because only the
        // constructor clears failedThisSession.
        var next = Round();
        next.StartNewFloor();
        Assert.True(Run(next).levelFinished && Native(next.fullBakeSurfaces[0]));
        Assert.DoesNotContain("ready", Log);
    }

    [Fact]
    public void ConflictWarnsOnceAndLoadsNatively() {
        var round = Round();
        // A handler is placed ahead of the round's own, so the round's handler is no longer first
        // in the invocation list.
        round.generator.OnGenerationStatusChanged = ((GenerationStatusDelegate)((_, _) => { })) + round.generator.OnGenerationStatusChanged;
        round.StartNewFloor();
        Assert.True(Run(round).levelFinished && Native(round.fullBakeSurfaces[0]));
        var foreign = new Harmony("test.foreign");
        // The prefix returns void, so UpdateNavMesh still runs; only the presence of another
        // owner's patch matters here.
        foreign.Patch(AccessTools.Method(typeof(NavMeshSurface), "UpdateNavMesh"), prefix: new(typeof(PluginTests), nameof(Nothing)));
        try {
            var next = Round();
            next.StartNewFloor();
            Assert.True(Run(next).levelFinished && Native(next.fullBakeSurfaces[0]));
        } finally { foreign.UnpatchAll("test.foreign"); }
        // Two conflicting rounds give a single warning, since conflictReported stays set after the
        // first.
        Assert.Single(Regex.Matches(Log, "async navmesh skipped"));
    }

    static void Nothing() { }

    [Fact]
    public void InstallOnAGameMissingAMemberRollsBack() {
        // The live bindings and setting are saved so the finally block can install the plug-in's
        // real ones again.
        var bindings = (RuntimeBindings)Field("bindings").GetValue(null);
        var enabled = (Func<bool>)Field("enabled").GetValue(null);
        try {
            // Only FinishGeneratingLevel is bound, and it points at PartialRound rather than
            // RoundManager.
            AsyncNavmesh.Install(new() { FinishGeneratingLevel = typeof(PartialRound).GetMethod(nameof(PartialRound.FinishGeneratingLevel)) }, plugin.Logger, () => true);
            Assert.Contains("Loadstone async navmesh unavailable", Log);
            // Every patch owned by AsyncNavmesh.HarmonyId is gone, so the failed install left
            // nothing partly patched.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(AsyncNavmesh.HarmonyId));
        } finally { AsyncNavmesh.Install(bindings, plugin.Logger, enabled); }
    }

    /// <summary>A round with all AsyncNavmesh needs but OnDestroy, the last member it patches.</summary>
    public sealed class PartialRound {
        public List<NavMeshSurface> fullBakeSurfaces = new();
        public void BakeDunGenNavMesh() { }
        public void FinishGeneratingLevel() => BakeDunGenNavMesh();
    }

    [Fact]
    public void FrameTimerRestartsAtTheFirstCheckOfAFrameAndOfANewGenerator() {
        // A budget of 1e6 ms keeps the budget check from restarting the timer, and the 20 ms sleep
        // makes any restart show as elapsed time below 20.
        DungeonGenerator Started() { var generator = new DungeonGenerator { MaxAsyncFrameMilliseconds = 1e6f }; generator.yieldTimer.Start(); Thread.Sleep(20); return generator; }
        // Advancing frameCount makes the next check the first one of a new frame.
        Frames.Step();
        var first = Started();
        first.ShouldSkipFrame(true);
        Assert.True(first.yieldTimer.ElapsedMilliseconds < 20);
        // A second check in the same frame leaves the stopwatch running, so the 20 ms slept here
        // plus the earlier time reach at least 20.
        Thread.Sleep(20); first.ShouldSkipFrame(true);
        Assert.True(first.yieldTimer.ElapsedMilliseconds >= 20);
        // A new generator in the same frame is restarted at its own first check, so the restart is
        // tracked per generator as well as per frame.
        var second = Started();
        second.ShouldSkipFrame(true);
        Assert.True(second.yieldTimer.ElapsedMilliseconds < 20);
        Setting("Generation", "FrameTimer").Value = false;
        try {
            // With the setting off, even the first check of a new frame does not restart the
            // stopwatch.
            Frames.Step(); Thread.Sleep(20); second.ShouldSkipFrame(true);
            Assert.True(second.yieldTimer.ElapsedMilliseconds >= 20);
        } finally { Setting("Generation", "FrameTimer").Value = true; }
    }

    [Fact]
    public void GuardReportsFailureAndCleansUpOnEveryEnding() {
        // Yields 1, then either throws or yields 2 and ends.
        IEnumerator Steps(bool fail) { yield return 1; if (fail) throw new InvalidOperationException("broken"); yield return 2; }
        var cleanups = 0; Exception failure = null;
        var failing = CoroutineGuard.Run(Steps(true), exception => failure = exception, () => cleanups++);
        // The first step yields 1; the second hits the throw, which the guard passes to the
        // handler and ends with false instead of rethrowing.
        Assert.True(failing.MoveNext()); Assert.False(failing.MoveNext());
        Assert.Equal("broken", failure.Message);
        // This handler rethrows, so an unexpected failure in a run that should succeed fails the
        // test.
        var ending = CoroutineGuard.Run(Steps(false), exception => throw exception, () => cleanups++);
        while (ending.MoveNext()) { }
        var stopped = CoroutineGuard.Run(Steps(false), exception => throw exception, () => cleanups++);
        // Disposing after one step stops the iterator early, and the cleanup still has to run.
        stopped.MoveNext(); ((IDisposable)stopped).Dispose();
        // Failure, normal end and early disposal each give one cleanup: three in all.
        Assert.Equal(3, cleanups);
    }

    [Fact]
    public void FinishBakeCallLeavesZeroOrTwoBakesUnhooked() {
        var bake = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.BakeDunGenNavMesh));
        var transpiler = AccessTools.Method(typeof(AsyncNavmesh), "FinishBakeCall");
        try {
            foreach (var count in new[] { 0, 2 }) {
                // Zero or two calls to BakeDunGenNavMesh are built, since the transpiler only
                // hooks a method with exactly one.
                var code = Enumerable.Range(0, count).Select(_ => new CodeInstruction(OpCodes.Call, bake)).ToList();
                Assert.Equal(code, (IEnumerable<CodeInstruction>)transpiler.Invoke(null, new object[] { code }));
                Assert.All(code, instruction => Assert.True(instruction.Calls(bake)));
                Assert.False((bool)Field("finishHooked").GetValue(null));
            }
            Assert.Equal(2, Regex.Matches(Log, "hook skipped after another mod's patch: Expected exactly one").Count);
        } finally { Field("finishHooked").SetValue(null, true); }
    }

    [Fact]
    public void CompletionBarrierLeavesAnUnsupportedIteratorUnchanged() {
        var other = new Harmony("test.layout");
        // CompletionBarrier is applied to the MoveNext of Count, an iterator whose locals and
        // switch do not match DunGen's layout.
        other.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PluginTests), nameof(Count))), transpiler: new(typeof(AsyncNavmesh), "CompletionBarrier"));
        try {
            Assert.Contains("Unsupported DunGen iterator local/switch layout", Log);
            // The unchanged iterator still yields 1 and then 2.
            Assert.Equal(new object[] { 1, 2 }, Count().Cast<object>());
        } finally { other.UnpatchAll("test.layout"); }
    }

    static IEnumerable Count() { yield return 1; yield return 2; }
}

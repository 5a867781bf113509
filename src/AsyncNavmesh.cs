/*
 * Moves the interior navmesh build off the blocking completion step when the lobby has more than
 * five players. A patch on DunGen's InnerGenerate iterator stops just before its final
 * ChangeStatus call and yields Prepare. Prepare runs the game's own bake with BuildNavMesh
 * intercepted to collect surfaces, then builds each surface across frames with UpdateNavMesh. The
 * patched level-finishing method calls BakeForFinish instead of the bake, which adopts the
 * prepared data if it still matches fullBakeSurfaces and otherwise cleans it up and bakes
 * synchronously. All state is static: one active Preparation, the current round, and a capturing
 * flag set only during the native bake inside PrepareCore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace Loadstone.V81;

internal static class AsyncNavmesh {
    internal const string HarmonyId = "com.renlaria.loadstone.asyncnavmesh";
    static RuntimeBindings bindings;
    static ManualLogSource log;
    static Func<bool> enabled;
    static Harmony harmony;
    static MethodInfo bake, changeStatus;
    static FieldInfo fullSurfaces, statusListeners;
    static MethodInfo dataInstanceGetter;
    /// <summary>
    /// The round object the active preparation must belong to; set by BeginRound and cleared by
    /// Cancel.
    /// </summary>
    static object round;
    /// <summary>
    /// failedThisSession is never cleared here, so one failed preparation turns the async path off
    /// from then on; conflictReported limits both kinds of conflict warning to a single log line.
    /// </summary>
    static bool capturing, installed, failedThisSession, conflictReported;
    static Preparation preparation;
    static bool patching;
    /// <summary>
    /// Set on every run of FinishBakeCall; ShouldPrepare refuses to start unless the finishing
    /// method currently routes its bake through BakeForFinish, since nothing else adopts prepared
    /// data.
    /// </summary>
    static bool finishHooked;

    internal static void Install(RuntimeBindings runtime, ManualLogSource logger, Func<bool> isEnabled) {
        bindings = runtime; log = logger; enabled = isEnabled;
        harmony = new(HarmonyId);
        try {
            var generatorType = AccessTools.TypeByName("DunGen.DungeonGenerator") ?? throw new TypeLoadException("DunGen.DungeonGenerator");
            bake = AccessTools.DeclaredMethod(runtime.FinishGeneratingLevel.DeclaringType, "BakeDunGenNavMesh", Type.EmptyTypes) ?? throw new MissingMethodException("RoundManager.BakeDunGenNavMesh");
            fullSurfaces = AccessTools.DeclaredField(bake.DeclaringType, "fullBakeSurfaces");
            if (fullSurfaces == null || fullSurfaces.FieldType != typeof(List<NavMeshSurface>)) throw new MissingFieldException("RoundManager.fullBakeSurfaces");
            dataInstanceGetter = typeof(NavMeshSurface).GetMethod("get_navMeshDataInstance", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (dataInstanceGetter == null || dataInstanceGetter.ReturnType != typeof(NavMeshDataInstance)) throw new MissingMethodException("NavMeshSurface.navMeshDataInstance");
            changeStatus = AccessTools.DeclaredMethod(generatorType, "ChangeStatus");
            statusListeners = AccessTools.DeclaredField(generatorType, "OnGenerationStatusChanged");
            var inner = AccessTools.DeclaredMethod(generatorType, "InnerGenerate", new[] { typeof(bool) });
            // InnerGenerate is an iterator, so its completion logic lives in the enumerator's
            // MoveNext, which is the method patched below.
            var moveNext = inner == null ? null : AccessTools.EnumeratorMoveNext(inner);
            if (moveNext == null || changeStatus == null || statusListeners == null) throw new MissingMethodException("DunGen completion iterator");
            patching = true;
            // Priority.Last runs these transpilers after other mods' transpilers, so they match
            // against the final instruction list.
            harmony.Patch(runtime.FinishGeneratingLevel, transpiler: new(typeof(AsyncNavmesh), nameof(FinishBakeCall)) { priority = Priority.Last });
            harmony.Patch(moveNext, transpiler: new(typeof(AsyncNavmesh), nameof(CompletionBarrier)) { priority = Priority.Last });
            harmony.Patch(AccessTools.DeclaredMethod(typeof(NavMeshSurface), "BuildNavMesh"),
                prefix: new HarmonyMethod(typeof(AsyncNavmesh), nameof(CaptureBuild)) { priority = Priority.Last });
            harmony.Patch(AccessTools.DeclaredMethod(generatorType, "Clear", new[] { typeof(bool) }), prefix: new(typeof(AsyncNavmesh), nameof(BeforeGeneratorClear)));
            harmony.Patch(AccessTools.DeclaredMethod(bake.DeclaringType, "OnDestroy", Type.EmptyTypes), prefix: new(typeof(AsyncNavmesh), nameof(BeforeRoundDestroyed)));
            installed = true;
            log.LogInfo("Loadstone async interior navmesh installed for 6+ players. Native completion waits for preparation; outside navmesh remains unchanged.");
        } catch (Exception exception) {
            // A missing member or a rejected transpiler undoes every patch made under this id,
            // leaving native loading in place.
            harmony.UnpatchAll(HarmonyId); installed = false;
            log.LogWarning("Loadstone async navmesh unavailable; native loading retained: " + exception);
        } finally { patching = false; }
    }

    internal static void BeginRound(object instance) { Cancel(); round = instance; }

    /// <summary>
    /// Returns the first Harmony owner patching any given method that is neither this class's id
    /// nor the plug-in's, or null if there is none.
    /// </summary>
    static string ForeignOwner(params MethodBase[] methods) => methods
        .Select(Harmony.GetPatchInfo).Where(info => info != null).SelectMany(info => info.Owners)
        .FirstOrDefault(owner => owner != HarmonyId && owner != Plugin.Id);

    internal static bool ShouldPrepare(object generator) {
        try {
            if (!installed || !finishHooked || failedThisSession || !enabled() || !(round is UnityEngine.Object unityRound) || !unityRound
                || bindings.GetGenerator(round) != generator || bindings.GetTotalPlayers(round) <= 5
                || !bindings.SettingsFor(generator).Asynchronous) return false;
            // The round's Generator_OnGenerationStatusChanged handler must be first in the
            // invocation list; ownIndex is -1 when it is absent, and any higher index means
            // another listener is invoked ahead of it.
            var handlers = (statusListeners.GetValue(generator) as Delegate)?.GetInvocationList();
            var ownIndex = handlers == null ? -1 : Array.FindIndex(handlers, handler => handler.Target == round && handler.Method.Name == "Generator_OnGenerationStatusChanged");
            if (ownIndex != 0) {
                if (!conflictReported) { conflictReported = true; log.LogWarning("Loadstone async navmesh skipped: native completion listener is missing or another status listener precedes it; native loading retained."); }
                return false;
            }
            // A foreign patch on the bake or on the surface build methods could change what
            // capture and adoption rely on, so preparation is skipped.
            var owner = ForeignOwner(bake, AccessTools.DeclaredMethod(typeof(NavMeshSurface), "BuildNavMesh"), AccessTools.DeclaredMethod(typeof(NavMeshSurface), nameof(NavMeshSurface.UpdateNavMesh)));
            if (owner != null) {
                if (!conflictReported) { conflictReported = true; log.LogWarning($"Loadstone async navmesh skipped: Harmony owner '{owner}' modifies the bake/surface API. Native loading retained."); }
                return false;
            }
            return true;
        } catch (Exception exception) { log.LogWarning("Loadstone navmesh eligibility check failed; native loading retained: " + exception.Message); return false; }
    }

    /// <summary>
    /// An exception marks the session as failed and releases partial data. An early stop or
    /// disposal before Ready also releases it. On failure Cleanup runs twice, and the second call
    /// returns at once because Cleaned is set. The result is stored as the DunGen iterator's
    /// current value.
    /// </summary>
    internal static IEnumerator Prepare(object generator) {
        var context = new Preparation { Round = round, Generator = generator };
        preparation = context;
        return CoroutineGuard.Run(PrepareCore(context), exception => {
            failedThisSession = true;
            Cleanup(context);
            log.LogWarning($"Loadstone async preparation failed; normal completion will rebuild synchronously: {exception.GetBaseException()}");
        }, () => { if (!context.Ready) Cleanup(context); });
    }

    /// <summary>
    /// Every yield in PrepareCore rechecks this: the context must still be active, its round alive,
    /// and the round must still report the same generator. Otherwise the coroutine stops silently.
    /// </summary>
    static bool Current(Preparation context) => ReferenceEquals(preparation, context) && context.Round is UnityEngine.Object unityRound
        && unityRound && bindings.GetGenerator(context.Round) == context.Generator;

    static IEnumerator PrepareCore(Preparation context) {
        yield return null; // Prepare during DunGen's frame budget; hand the finished merge to its native completion step.
        if (!Current(context)) yield break;
        var timer = Stopwatch.StartNew();
        // While capturing is set, CaptureBuild turns each BuildNavMesh call made by the native
        // bake into a job. The finally clears the flag even if the bake throws, so later builds
        // are not swallowed.
        capturing = true;
        try { InvokeNativeBake(context.Round); } finally { capturing = false; }
        foreach (var job in context.Jobs) {
            yield return null; // Advance Unity's job slice, then start the next surface.
            if (!Current(context)) yield break;
            if (!job.Surface) throw new InvalidOperationException("Navmesh surface was destroyed during preparation.");
            var settings = job.Surface.GetBuildSettings();
            // The build goes into fresh data for the surface's agent type, placed at its
            // transform, so the surface keeps its previous data until the build is done.
            job.Data = new NavMeshData(settings.agentTypeID) {
                position = job.Surface.transform.position,
                rotation = job.Surface.transform.rotation,
                name = job.Surface.gameObject.name
            };
            job.Operation = job.Surface.UpdateNavMesh(job.Data) ?? throw new InvalidOperationException("UpdateNavMesh returned no operation.");
            var watchdog = Stopwatch.StartNew();
            while (!job.Operation.isDone) {
                if (!Current(context)) yield break;
                // The watchdog starts per surface, so the 60-second limit applies to each build
                // separately; the exception reaches Prepare's failure handler.
                if (watchdog.Elapsed.TotalSeconds > 60) throw new TimeoutException("Async navmesh exceeded 60 seconds.");
                yield return null;
            }
            if (!Current(context) || !job.Surface) yield break;
            // Swaps the finished data in: the old instance is removed first, the new one is
            // registered only on an active surface, and the getter confirms that registration
            // produced a valid instance.
            job.Surface.RemoveData();
            job.Surface.navMeshData = job.Data;
            if (job.Surface.isActiveAndEnabled) {
                job.Surface.AddData();
                if (!((NavMeshDataInstance)dataInstanceGetter.Invoke(job.Surface, null)).valid)
                    throw new InvalidOperationException("Async navmesh data could not be registered on its active surface.");
            }
        }
        if (!Current(context)) yield break;
        // Ready is reached only after every job has swapped its data in, and BakeForFinish adopts
        // nothing before that.
        context.Ready = true;
        log.LogInfo($"Loadstone async interior navmesh ready: {context.Jobs.Count} surfaces, {timer.Elapsed.TotalMilliseconds:F1} ms elapsed including frame yields; native completion resumes.");
    }

    /// <summary>
    /// Harmony prefix on BuildNavMesh, where returning false skips the build. Outside a capture the
    /// build runs normally; during one, a surface built twice is recorded once.
    /// </summary>
    static bool CaptureBuild(NavMeshSurface __instance) {
        if (!capturing || preparation == null) return true;
        if (!preparation.Jobs.Any(job => ReferenceEquals(job.Surface, __instance))) preparation.Jobs.Add(new() { Surface = __instance });
        return false;
    }

    /// <summary>
    /// Replaces the bake call in the level-finishing method. Example: with three prepared jobs,
    /// fullBakeSurfaces must hold exactly three surfaces, and each must still be alive, still hold
    /// the data built for it and be in the list. A fourth listed surface makes the counts differ,
    /// and everything is rebuilt natively. Setting Transferred stops later Cleanup calls from
    /// destroying the adopted data.
    /// </summary>
    internal static void BakeForFinish(object instance) {
        var context = preparation;
        var adopt = context is { Ready: true } && ReferenceEquals(context.Round, instance) && Current(context);
        if (adopt) {
            var surfaces = (List<NavMeshSurface>)fullSurfaces.GetValue(instance);
            adopt = surfaces.Count == context.Jobs.Count && context.Jobs.All(job => job.Surface && ReferenceEquals(job.Surface.navMeshData, job.Data) && surfaces.Contains(job.Surface));
        }
        if (adopt) {
            context.Transferred = true;
            preparation = null;
            return;
        }
        // A stale or partial preparation is released before the synchronous bake, so its data does
        // not stay on the surfaces.
        if (context != null) Cleanup(context);
        InvokeNativeBake(instance);
    }

    static void InvokeNativeBake(object instance) {
        try { bake.Invoke(instance, null); }
        catch (TargetInvocationException exception) when (exception.InnerException != null) {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            throw;
        }
    }

    internal static void Cancel() { if (preparation != null) Cleanup(preparation); round = null; capturing = false; }
    /// <summary>
    /// Prefixes on the generator's Clear and the round's OnDestroy abandon a preparation whose
    /// generator or round is going away.
    /// </summary>
    static void BeforeGeneratorClear(object __instance) { if (preparation != null && preparation.Generator == __instance) Cancel(); }
    static void BeforeRoundDestroyed(object __instance) { if (round == __instance) Cancel(); }

    /// <summary>
    /// Does nothing after an earlier Cleanup or after transfer. For each job that created data, it
    /// cancels a build still in flight, detaches the data only if the surface still holds it, and
    /// destroys it. Each job has its own try, so one failure does not stop the rest.
    /// </summary>
    static void Cleanup(Preparation context) {
        if (context.Cleaned || context.Transferred) return;
        context.Cleaned = true;
        if (ReferenceEquals(preparation, context)) preparation = null;
        foreach (var job in context.Jobs) {
            try {
                if (!job.Data) continue;
                if (job.Operation != null && !job.Operation.isDone) NavMeshBuilder.Cancel(job.Data);
                if (job.Surface && ReferenceEquals(job.Surface.navMeshData, job.Data)) { job.Surface.RemoveData(); job.Surface.navMeshData = null; }
                UnityEngine.Object.Destroy(job.Data);
            } catch (Exception exception) { log.LogWarning("Loadstone navmesh cleanup: " + exception.Message); }
        }
    }

    static MethodInfo Hook(string name) => typeof(AsyncNavmesh).GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// During Install this throws, so Install rolls every patch back. When a later re-patch reruns
    /// a transpiler, it only logs and returns the instructions unchanged.
    /// </summary>
    static IEnumerable<CodeInstruction> Reject(List<CodeInstruction> untouched, string reason) {
        if (patching) throw new InvalidOperationException(reason);
        log.LogWarning("Loadstone async navmesh hook skipped after another mod's patch: " + reason + " Native loading retained.");
        return untouched;
    }

    /// <summary>
    /// Swaps the single bake call for a static call to BakeForFinish, and the round instance
    /// already on the stack becomes its argument. The opcode is forced to call because the target
    /// is static. Zero or several matches clear finishHooked and leave the method unchanged.
    /// </summary>
    static IEnumerable<CodeInstruction> FinishBakeCall(IEnumerable<CodeInstruction> instructions) {
        var code = instructions.ToList();
        var calls = code.Where(i => i.Calls(bake)).ToArray();
        finishHooked = calls.Length == 1;
        if (!finishHooked) return Reject(code, "Expected exactly one native interior bake call.");
        calls[0].opcode = OpCodes.Call;
        calls[0].operand = Hook(nameof(BakeForFinish));
        return code;
    }

    static System.Collections.IList Labels(CodeInstruction instruction) => (System.Collections.IList)typeof(CodeInstruction).GetField("labels").GetValue(instruction);

    /// <summary>
    /// Relies on the iterator's layout: one switch on the state field, a bool local 0 that holds
    /// the MoveNext result, local 2 holding the generator, and an ending of ldloc.0 followed by
    /// ret.
    /// </summary>
    static IEnumerable<CodeInstruction> CompletionBarrier(IEnumerable<CodeInstruction> instructions, ILGenerator ilGenerator, MethodBase __originalMethod) {
        var code = instructions.ToList();
        var body = __originalMethod.GetMethodBody();
        var switches = code.Where(i => i.opcode == OpCodes.Switch).ToArray();
        if (switches.Length != 1 || switches[0].operand is not Label[] cases || body == null || body.LocalVariables.Count < 3 ||
            body.LocalVariables[0].LocalType != typeof(bool) || body.LocalVariables[2].LocalType != changeStatus.DeclaringType)
            return Reject(code, "Unsupported DunGen iterator local/switch layout.");

        // Matches the single sequence ldloc.2, ldc.i4.8, call ChangeStatus; load indexes its
        // ldloc.2, where the new code goes.
        var completeCalls = Enumerable.Range(2, code.Count - 2).Where(i => code[i].Calls(changeStatus) && code[i - 1].opcode == OpCodes.Ldc_I4_8 && code[i - 2].opcode == OpCodes.Ldloc_2).ToArray();
        if (completeCalls.Length != 1) return Reject(code, "Expected one final ChangeStatus(Complete) call.");
        var load = completeCalls[0] - 2;
        var anchor = code[load];
        // The insertion point must not begin or end a try block, or the inserted code would land
        // on the wrong side of it.
        if (anchor.blocks.Count != 0) return Reject(code, "Completion anchor crosses an exception boundary.");
        var fields = code.Where(i => i.opcode == OpCodes.Stfld).Select(i => i.operand).OfType<FieldInfo>().ToArray();
        var state = fields.FirstOrDefault(f => f.Name == "<>1__state" && f.DeclaringType == __originalMethod.DeclaringType);
        var current = fields.FirstOrDefault(f => f.Name == "<>2__current" && f.DeclaringType == __originalMethod.DeclaringType);
        if (state == null || current == null) return Reject(code, "DunGen iterator state fields not found.");

        var retIndex = code.FindLastIndex(i => i.opcode == OpCodes.Ret);
        if (retIndex < 1 || code[retIndex - 1].opcode != OpCodes.Ldloc_0) return Reject(code, "Unsupported DunGen iterator return layout.");
        // Jumping to finished makes MoveNext return whatever local 0 holds.
        var finished = ilGenerator.DefineLabel(); Labels(code[retIndex - 1]).Add(finished);
        var passthrough = ilGenerator.DefineLabel(); var resume = ilGenerator.DefineLabel();
        var guardedLoad = new CodeInstruction(OpCodes.Ldloc_2);
        // Labels that pointed at the completion step move to the guard, so every path into
        // completion first asks ShouldPrepare. The original ldloc.2 keeps only resume.
        foreach (var label in Labels(anchor)) Labels(guardedLoad).Add(label);
        Labels(anchor).Clear(); Labels(anchor).Add(resume);
        var loadThis = new CodeInstruction(OpCodes.Ldarg_0); Labels(loadThis).Add(passthrough);
        // If ShouldPrepare is false, execution branches to resume and completes as before.
        // Otherwise Prepare's enumerator becomes the current value, the state is set to
        // cases.Length, the result is set to true, and a leave to finished makes MoveNext yield.
        // Example: with a five-case switch the state becomes 5, which selects the appended sixth
        // case, passthrough. There the state is set to -1 and execution falls into the original
        // ChangeStatus call. Leave is valid whether or not this point lies in a try region.
        code.InsertRange(load, new[] {
            guardedLoad, new CodeInstruction(OpCodes.Call, Hook(nameof(ShouldPrepare))), new CodeInstruction(OpCodes.Brfalse, resume),
            new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldloc_2), new CodeInstruction(OpCodes.Call, Hook(nameof(Prepare))), new CodeInstruction(OpCodes.Stfld, current),
            new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldc_I4, cases.Length), new CodeInstruction(OpCodes.Stfld, state),
            new CodeInstruction(OpCodes.Ldc_I4_1), new CodeInstruction(OpCodes.Stloc_0), new CodeInstruction(OpCodes.Leave, finished), loadThis,
            new CodeInstruction(OpCodes.Ldc_I4_M1), new CodeInstruction(OpCodes.Stfld, state)
        });
        switches[0].operand = cases.Concat(new[] { passthrough }).ToArray();
        // The inserted code can push targets beyond a short branch's one-byte offset range, so
        // each short branch takes its long form, found by dropping the ".s" suffix; for example,
        // br.s becomes br.
        var opcodesByName = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(OpCode)).Select(f => (OpCode)f.GetValue(null)).ToDictionary(op => op.Name);
        foreach (var instruction in code) {
            if (instruction.opcode.OperandType == OperandType.ShortInlineBrTarget)
                instruction.opcode = opcodesByName[instruction.opcode.Name[..^2]];
        }
        return code;
    }

    /// <summary>
    /// Round and Generator tie a preparation to the objects that started it. Ready, Transferred and
    /// Cleaned record whether its data is complete, handed to the finishing step, or released.
    /// </summary>
    sealed class Preparation { internal object Round, Generator; internal bool Ready, Transferred, Cleaned; internal readonly List<SurfaceJob> Jobs = new(); }
    /// <summary>
    /// One captured surface, the data being built for it, and the pending build operation.
    /// </summary>
    sealed class SurfaceJob { internal NavMeshSurface Surface; internal NavMeshData Data; internal AsyncOperation Operation; }
}

/*
 * The class BepInEx loads. Awake binds one enable setting per job, read live by each Install,
 * patches under the main id, installs the frame timer and the async navmesh, and hooks the start
 * of each new floor so AsyncNavmesh.BeginRound ties the coming preparation to that round.
 */
using BepInEx;
using HarmonyLib;

namespace Loadstone.V81;

[BepInPlugin(Id, "Loadstone", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin {
    internal const string Id = "com.renlaria.loadstone";

    void Awake() {
        var asyncNavmesh = Config.Bind("Navmesh", "AsyncInteriorBake", true, "Bake the interior navmesh of a 6+ player round across frames before completion.");
        var frameTimer = Config.Bind("Generation", "FrameTimer", true, "Restart DunGen's frame-budget stopwatch at the first check of each frame.");
        var harmony = new Harmony(Id);
        var bindings = RuntimeBindings.Resolve();
        DungeonFrameTimer.Install(harmony, Logger, () => frameTimer.Value);
        AsyncNavmesh.Install(bindings, Logger, () => asyncNavmesh.Value);
        if (bindings.StartNewFloor != null) harmony.Patch(bindings.StartNewFloor, prefix: new(typeof(Plugin), nameof(BeforeNewFloor)));
    }

    static void BeforeNewFloor(object __instance) => AsyncNavmesh.BeginRound(__instance);
}

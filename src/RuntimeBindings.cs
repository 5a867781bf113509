/*
 * The game members AsyncNavmesh and the plug-in reach, resolved by name from the game's types as
 * DunGen is: the level-finishing method, the floor start, the round's generator and player count,
 * and the generator's asynchronous setting. A member the game lacks stays null, and the install or
 * check that needs it fails into native loading.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace Loadstone.V81;

internal sealed class RuntimeBindings {
    internal MethodInfo FinishGeneratingLevel, StartNewFloor;
    FieldInfo generator, players, asynchronous;

    internal static RuntimeBindings Resolve() {
        var round = AccessTools.TypeByName("RoundManager");
        var generatorType = AccessTools.TypeByName("DunGen.DungeonGenerator");
        return new() {
            FinishGeneratingLevel = round == null ? null : AccessTools.DeclaredMethod(round, "FinishGeneratingLevel", Type.EmptyTypes),
            StartNewFloor = round == null ? null : AccessTools.DeclaredMethod(round, "StartNewFloor", Type.EmptyTypes),
            generator = round == null ? null : AccessTools.DeclaredField(round, "generator"),
            players = round == null ? null : AccessTools.DeclaredField(round, "playerCount"),
            asynchronous = generatorType == null ? null : AccessTools.DeclaredField(generatorType, "GenerateAsynchronously")
        };
    }

    internal object GetGenerator(object round) => generator.GetValue(round);
    internal int GetTotalPlayers(object round) => (int)players.GetValue(round);
    internal GeneratorSettings SettingsFor(object generator) => new((bool)asynchronous.GetValue(generator));

    internal readonly struct GeneratorSettings {
        internal GeneratorSettings(bool asynchronous) => Asynchronous = asynchronous;
        internal bool Asynchronous { get; }
    }
}

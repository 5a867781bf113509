/*
 * Stand-in for the game's round, which cannot be had here: StartNewFloor generates a floor, and
 * when the generator reports Complete the level is finished by baking each surface listed in
 * fullBakeSurfaces.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DunGen;
using Unity.AI.Navigation;
using UnityEngine;

public class RoundManager : MonoBehaviour {
    public List<NavMeshSurface> fullBakeSurfaces = new();
    public int playerCount;
    public DungeonGenerator generator;
    public bool levelFinished;

    void Awake() {
        generator = new() { Host = this };
        generator.OnGenerationStatusChanged += Generator_OnGenerationStatusChanged;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartNewFloor() { levelFinished = false; generator.Generate(); }

    void Generator_OnGenerationStatusChanged(DungeonGenerator source, GenerationStatus status) {
        if (status == GenerationStatus.Complete) FinishGeneratingLevel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingLevel() { BakeDunGenNavMesh(); levelFinished = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BakeDunGenNavMesh() { foreach (var surface in fullBakeSurfaces) surface.BuildNavMesh(); }

    void OnDestroy() => generator.OnGenerationStatusChanged -= Generator_OnGenerationStatusChanged;
}

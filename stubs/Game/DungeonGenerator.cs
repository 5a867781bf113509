/*
 * Stand-in for DunGen's generator, which cannot be had here. Generate places TileCount tiles,
 * asynchronously as a coroutine on Host when GenerateAsynchronously is set (yielding whenever
 * ShouldSkipFrame finds the frame budget spent), else to the end at once, and reports each status.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DunGen;

public enum GenerationStatus { NotStarted, Started, PlacingTiles, Complete = 8 }

public delegate void GenerationStatusDelegate(DungeonGenerator generator, GenerationStatus status);

public class DungeonGenerator {
    public GenerationStatusDelegate OnGenerationStatusChanged;
    public bool GenerateAsynchronously;
    public float MaxAsyncFrameMilliseconds = 10;
    public int TileCount = 40;
    public MonoBehaviour Host;
    public Stopwatch yieldTimer = new();
    readonly List<GameObject> tiles = new();

    public void Generate() {
        if (GenerateAsynchronously) Host.StartCoroutine(InnerGenerate(false));
        else for (var steps = InnerGenerate(false); steps.MoveNext();) { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clear(bool stopCoroutines) {
        if (stopCoroutines) Host.StopAllCoroutines();
        foreach (var tile in tiles) Object.Destroy(tile);
        tiles.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldSkipFrame(bool isRoomPlacement) {
        if (!GenerateAsynchronously || yieldTimer.Elapsed.TotalMilliseconds < MaxAsyncFrameMilliseconds) return false;
        yieldTimer.Restart();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ChangeStatus(GenerationStatus status) => OnGenerationStatusChanged?.Invoke(this, status);

    /// <summary>
    /// Empty GameObjects stand for tiles, and isRetry is ignored; DunGen instead builds its layout
    /// through main-path, branching and post-processing stages and can retry a failed attempt, none
    /// of which happens here.
    /// </summary>
    IEnumerator InnerGenerate(bool isRetry) {
        ChangeStatus(GenerationStatus.Started);
        if (ShouldSkipFrame(false)) yield return null;
        ChangeStatus(GenerationStatus.PlacingTiles);
        yieldTimer.Restart();
        try {
            for (var i = 0; i < TileCount; i++) {
                tiles.Add(new GameObject("Tile " + i));
                if (ShouldSkipFrame(true)) yield return null;
            }
        } finally { yieldTimer.Stop(); }
        ChangeStatus(GenerationStatus.Complete);
    }
}

/*
 * Does the host's part once: with the game loaded, loads the plug-in as BepInEx would, builds a
 * round with the player count given and three interior surfaces, starts a floor with asynchronous
 * generation and runs frames until the level is finished. Usage: Example PLAYERS [off]
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Unity.AI.Navigation;
using UnityEngine;

var round = new GameObject("Round").AddComponent<RoundManager>();
var plugin = Chainloader.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Loadstone.dll"))).Single();
if (args.Contains("off")) plugin.Config.Bind("Navmesh", "AsyncInteriorBake", true, "").Value = false;
round.playerCount = int.Parse(args[0]);
round.generator.GenerateAsynchronously = true;
for (var i = 0; i < 3; i++) round.fullBakeSurfaces.Add(new GameObject("Interior " + i).AddComponent<NavMeshSurface>());
round.StartNewFloor();
while (!round.levelFinished) Frames.Step();
// Prepared data carries its surface's name; the synchronous bake leaves it unnamed.
Console.WriteLine($"level finished at frame {Time.frameCount}: " + string.Join(", ",
    round.fullBakeSurfaces.Select(surface => surface.name + (surface.navMeshData.name == surface.name ? " adopted prepared data" : " baked natively"))));

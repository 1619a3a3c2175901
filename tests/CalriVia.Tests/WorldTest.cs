using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using CalriVia.Example;
using FlowerPainter.Components;
using FlowerPainter.Managers;
using UnityEngine;
using Xunit;

// The add-on keeps static state (registry, catalog, brush settings, Harmony): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalriVia.Tests
{
    /// <summary>Each test gets its own config folder, the configured brush settings and, when it starts one, a fresh world.</summary>
    public abstract class WorldTest : IDisposable
    {
        // Menu of the example world: 0 cultivate, 1 clear, 2 flowers, 3 short grass, 4 tall grass.
        protected const int Clear = 1, Flowers = 2, ShortGrass = 3, TallGrass = 4;
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "calrivia-tests", Guid.NewGuid().ToString("N"));
        protected ExampleGame Game;

        protected WorldTest()
        {
            Paths.ConfigPath = ConfigDir;
            typeof(FlowerPaintBrushSettings).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        public void Dispose()
        {
            EngineLoop.DestroyAll();
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
        }

        protected void StartGame() => Game = ExampleGame.Start();

        /// <summary>The player chooses a brush, aims at (x, z) and places it; returns the newest patch.</summary>
        protected FlowerPaintMarker Place(int menuIndex, float x, float z)
        {
            Game.Select(menuIndex);
            Game.Move(x, z);
            Game.Place();
            return FlowerPaintRegistry.All.LastOrDefault();
        }

        protected GameObject Ghost => Game.Player.GetPlacementGhost();

        protected static ZDO Saved(FlowerPaintMarker marker) => marker.GetComponent<ZNetView>().GetZDO();

        protected static (Vector3 position, Quaternion rotation, float scale)[] Instances(FlowerPaintMarker marker) =>
            marker.GetComponentsInChildren<InstanceRenderer>().SelectMany(r => r.Instances).ToArray();
    }
}

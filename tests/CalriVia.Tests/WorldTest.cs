using System;
using System.IO;
using System.Reflection;
using BepInEx;
using FlowerPainter.Components;
using UnityEngine;
using Xunit;

// The add-on keeps static state (registry, catalog, brush settings, Harmony): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalriVia.Tests
{
    /// <summary>Each test gets its own config folder and the configured brush settings.</summary>
    public abstract class WorldTest : IDisposable
    {
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "calrivia-tests", Guid.NewGuid().ToString("N"));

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
    }
}

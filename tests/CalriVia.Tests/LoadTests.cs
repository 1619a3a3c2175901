/*
 * Loads the add-on through the plugin loader and checks the config file it writes, its startup log
 * line, its runtime component and the Harmony patches it owns. The patches are listed through a
 * Harmony instance with the plugin's id, then checked again after the plugin's object is
 * destroyed. A second load shows that a value edited in the file is kept.
 */
using System.IO;
using System.Linq;
using BepInEx;
using FlowerPainter;
using FlowerPainter.Runtime;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CalriVia.Tests
{
    public class LoadTests : WorldTest
    {
        [Fact]
        public void LoaderStartsThePluginWithItsConfigAndPatchesUntilItsObjectIsDestroyed()
        {
            var log = new StringWriter();
            System.IO.TextWriter stderr = System.Console.Error;
            // Standard error is swapped for a buffer to catch the startup log, and it is put back
            // in finally even if loading throws.
            System.Console.SetError(log);
            BaseUnityPlugin plugin;
            try { plugin = PluginLoader.LoadPlugins(typeof(Plugin).Assembly).Single(); }
            finally { System.Console.SetError(stderr); }

            string path = Path.Combine(ConfigDir, Plugin.ModGuid + ".cfg");
            string config = File.ReadAllText(path);
            Assert.Contains("[Painting]", config);
            Assert.Contains("## Default FlowerPainter brush radius in metres.", config);
            Assert.Contains("DefaultBrushRadius = 4", config);
            Assert.Contains("## Default painted clutter density multiplier.", config);
            Assert.Contains("DefaultBrushDensity = 2", config);
            Assert.Contains("CalriVia 0.1.1 loaded", log.ToString());
            Assert.NotNull(plugin.GetComponent<FlowerPaintSystem>());

            var harmony = new Harmony(Plugin.ModGuid);
            Assert.Equal(
                new[] { "ClutterSystem.Awake", "Player.PlacePiece(5)", "ZInput.GetMouseScrollWheel", "ZNetScene.Awake" },
                harmony.GetPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name + (m.GetParameters().Length > 0 ? "(" + m.GetParameters().Length + ")" : "")).OrderBy(n => n));

            Object.Destroy(plugin.gameObject);
            // Object.Destroy takes effect at the end of a frame, so one frame runs before the
            // patches are checked as gone.
            EngineLoop.RunFrame();
            Assert.Empty(harmony.GetPatchedMethods());

            // A value the user put in the file wins over the default.
            File.WriteAllText(path, config.Replace("DefaultBrushRadius = 4", "DefaultBrushRadius = 6"));
            PluginLoader.LoadPlugins(typeof(Plugin).Assembly);
            Assert.Equal(6f, Plugin.DefaultBrushRadius.Value);
            // Only the edited key changes; the density keeps its default of 2.
            Assert.Equal(2f, Plugin.DefaultDensityMultiplier.Value);
            Assert.Contains("DefaultBrushRadius = 6", File.ReadAllText(path));
        }
    }
}

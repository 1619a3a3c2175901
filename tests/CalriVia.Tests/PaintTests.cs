/*
 * Checks what a placed paint patch saves and how its plants are grown from that saved state:
 * positions, heights, counts, scales and render batches. Several tests edit the saved ZDO or the
 * ClutterSystem settings, reload the world and compare the plants that come back. This shows that
 * a patch is rebuilt from those saved fields.
 */
using System.Linq;
using CalriVia.Example;
using FlowerPainter.Components;
using FlowerPainter.Managers;
using UnityEngine;
using Xunit;

namespace CalriVia.Tests
{
    public class PaintTests : WorldTest
    {
        [Fact]
        public void PlacingAPaintBrushSavesThePatchAndGrowsItsPlantsOnTheGround()
        {
            StartGame();
            FlowerPaintMarker grass = Place(TallGrass, 10f, 5f);

            ZDO zdo = Saved(grass);
            Assert.Equal(7, zdo.GetInt("fp_version"));
            Assert.Equal("Grass", zdo.GetString("fp_clutter_id"));
            Assert.Equal("GrassTall", zdo.GetString("fp_clutter"));
            Assert.Equal(4f, zdo.GetFloat("fp_radius"));
            Assert.Equal(2f, zdo.GetFloat("fp_density"));
            // The radius and density are the configured defaults, 4 and 2; the seed is only
            // checked to be non-zero.
            Assert.NotEqual(0, zdo.GetInt("fp_seed"));
            Assert.Equal(80, zdo.GetInt("fp_count"));
            // Even with a null default the result is an empty string, so the key is stored.
            Assert.Equal("", zdo.GetString("fp_erase", null));
            Assert.False(grass.transform.Find("_GhostOnly").gameObject.activeSelf);

            var plants = Instances(grass);
            Assert.Equal(80, plants.Length);
            Assert.All(plants, p =>
            {
                // Every plant lies within the 4 m radius of (10, 5), with 0.0001 of float slack,
                // and sits on the ground to three decimal places.
                Assert.InRange(new Vector2(p.position.x - 10f, p.position.z - 5f).magnitude, 0f, 4.0001f);
                Assert.Equal(ExampleGame.GroundHeight(p.position.x, p.position.z), p.position.y, 3);
            });

            // A kind without an InstanceRenderer is shown as sanitized copies of its prefab.
            FlowerPaintMarker flowers = Place(Flowers, 30f, 5f);
            Transform copies = flowers.transform.Find("_FP_ExtraVisuals");
            // Flowers get 20 copies and no collider, even among inactive children, since the true
            // argument includes them.
            Assert.Equal(20, copies.childCount);
            Assert.Empty(copies.GetComponentsInChildren<Collider>(true));
            Assert.Equal(20, ExampleGame.PlantsShown(flowers));
        }

        [Fact]
        public void SavedPatchesRegrowTheSamePlantsAfterReloadAndFollowAnotherClientsErase()
        {
            StartGame();
            var before = Instances(Place(TallGrass, 10f, 5f)).Select(p => p.position).ToArray();
            Game.Select(-1);
            Game.Reload();
            FlowerPaintMarker again = FlowerPaintRegistry.All.Single();
            Assert.Equal(before, Instances(again).Select(p => p.position));

            // Another client writes an erase circle of 2 m round the centre.
            Saved(again).Set("fp_erase", "0,0,2");
            // Four frames let the patch notice the changed value and regrow.
            Game.Frames(4);
            var left = Instances(again);
            Assert.InRange(left.Length, 1, 79);
            // Every plant left lies more than 2 m from the centre (10, 5).
            Assert.All(left, p => Assert.True(new Vector2(p.position.x - 10f, p.position.z - 5f).magnitude > 2f));

            Game.Reload();
            Assert.Equal(left.Select(p => p.position), Instances(FlowerPaintRegistry.All.Single()).Select(p => p.position));
        }

        [Fact]
        public void APatchSavedWithoutASeedGetsOneFromItsClutterIdAndPosition()
        {
            StartGame();
            // A zero seed counts as unset; the seed derived on reload is the same on the next
            // reload, and so are the plants.
            Saved(Place(TallGrass, 10f, 5f)).Set("fp_seed", 0);
            Game.Reload();
            int seed = FlowerPaintRegistry.All.Single().Seed;
            var plants = Instances(FlowerPaintRegistry.All.Single()).Select(p => p.position).ToArray();
            Game.Reload();
            Assert.NotEqual(0, seed);
            Assert.Equal(seed, FlowerPaintRegistry.All.Single().Seed);
            Assert.Equal(plants, Instances(FlowerPaintRegistry.All.Single()).Select(p => p.position));
        }

        [Theory]
        [InlineData(10f, 1f, 80)]     // 80 x 2 x (pi 4^2 / 10^2)
        [InlineData(10f, 0.5f, 40)]   // the amount scale counts
        [InlineData(10f, 0f, 80)]     // an unset amount scale counts as 1
        [InlineData(1000f, 1f, 1)]    // at least one plant
        [InlineData(0.1f, 1f, 8192)]  // the cell is at least 0.5 m, and the count at most 8192
        public void TheTargetCountFollowsTheAreaOverTheClutterCell(float cell, float amountScale, int expected)
        {
            StartGame();
            // The cell is the clutter patch size; with cell 0.1, the floor of 0.5 m gives 80 × 2 ×
            // (pi × 16 / 0.25), about 32170, which is capped at 8192.
            ClutterSystem.instance.m_grassPatchSize = cell;
            ClutterSystem.instance.m_amountScale = amountScale;
            FlowerPaintMarker grass = Place(TallGrass, 0f, 0f);
            // The saved target count and the number of instances grown must agree.
            Assert.Equal(expected, grass.TargetCount);
            Assert.Equal(expected, Instances(grass).Length);
        }

        [Theory]
        [InlineData(0f, 0f, 1f, 1f)]      // unset: scale 1
        [InlineData(0f, 1.5f, 1.5f, 1.5f)] // one side unset copies the other
        [InlineData(2f, 0.5f, 0.5f, 2f)]  // a reversed range is swapped
        public void PlantScalesStayInTheKindsScaleRange(float min, float max, float low, float high)
        {
            StartGame();
            ClutterSystem.instance.m_clutter[0].m_scaleMin = min;
            ClutterSystem.instance.m_clutter[0].m_scaleMax = max;
            var scales = Instances(Place(TallGrass, 0f, 0f)).Select(p => p.scale).ToArray();
            // The smallest scale matches low, and the largest lies above the middle of the range,
            // so plants spread across it; a one-value range skips that check.
            Assert.Equal(low, scales.Min(), 3);
            Assert.InRange(scales.Max(), low, high);
            Assert.True(high == low || scales.Max() > (low + high) / 2f);
        }

        [Fact]
        public void InstancedPlantsAreSplitIntoBatchesOfAtMost1023()
        {
            StartGame();
            // Once the world is reloaded, the saved count of 2500 replaces the computed 80.
            Saved(Place(TallGrass, 0f, 0f)).Set("fp_count", 2500);
            Game.Select(-1);
            Game.Reload();
            FlowerPaintMarker grass = FlowerPaintRegistry.All.Single();
            // 2500 = 1023 + 1023 + 454: full batches come first and the remainder last.
            Assert.Equal(new[] { 1023, 1023, 454 }, grass.GetComponentsInChildren<InstanceRenderer>().Select(r => r.Instances.Count));
        }
    }
}

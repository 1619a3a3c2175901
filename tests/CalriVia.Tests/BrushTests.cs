/*
 * Drives the example game through the FlowerPainter brushes to check erasing, patch removal, the
 * wheel-driven radius and density, and the ghost previews. Each test starts a world and places
 * patches through WorldTest.Place. It then reads their saved fp_erase strings, their plant counts
 * and whether they are still in the registry. Mouse-wheel input goes through Game.Wheel, whose
 * return value is what the game itself still sees of the scroll. Turn repeats that call to walk a
 * setting through many steps.
 */
using System.Linq;
using CalriVia.Example;
using FlowerPainter.Components;
using FlowerPainter.Managers;
using UnityEngine;
using Xunit;

namespace CalriVia.Tests
{
    public class BrushTests : WorldTest
    {
        /// <summary>
        /// Calls Game.Wheel once per step in the sign of steps, so Turn(-3, key) scrolls down three
        /// times and Turn(0, key) does nothing.
        /// </summary>
        private void Turn(int steps, KeyCode key)
        {
            for (int i = 0; i < System.Math.Abs(steps); i++) Game.Wheel(System.Math.Sign(steps), key);
        }

        /// <summary>
        /// Counts the circles in the saved erase string; empty pieces are dropped, so an empty
        /// string counts as 0.
        /// </summary>
        private static int EraseCircles(FlowerPaintMarker marker) => Saved(marker).GetString("fp_erase").Split(';', System.StringSplitOptions.RemoveEmptyEntries).Length;

        [Fact]
        public void TheClearBrushDestroysCoveredPatchesAndErasesPartOfTheOthers()
        {
            StartGame();
            // Tall grass of radius 4 at the origin lies wholly inside the radius-6 clear circle
            // placed there below.
            FlowerPaintMarker inside = Place(TallGrass, 0f, 0f);
            // This patch spans x 4 to 12, so the clear circle at the origin reaches only its first
            // 2 m.
            FlowerPaintMarker partly = Place(Flowers, 8f, 0f);
            FlowerPaintMarker away = Place(TallGrass, 30f, 0f);

            Game.Select(Clear);
            // From the default radius of 4, each Ctrl step adds 0.5: 4 + 4 × 0.5.
            Turn(4, KeyCode.LeftControl); // radius 6
            Place(Clear, 0f, 0f);

            Assert.Equal(new[] { partly, away }, FlowerPaintRegistry.All);
            // Erase circles are stored as x,z,radius relative to the patch centre: the origin seen
            // from x 8 is -8,0, with radius 6.
            Assert.Equal("-8,0,6", Saved(partly).GetString("fp_erase"));
            Assert.InRange(ExampleGame.PlantsShown(partly), 1, 19);
            // Skip(1) leaves out the _FP_ExtraVisuals root itself, which GetComponentsInChildren
            // lists first; every copy left stands more than 6 m from the origin.
            Assert.All(partly.transform.Find("_FP_ExtraVisuals").GetComponentsInChildren<Transform>().Skip(1),
                plant => Assert.True(new Vector2(plant.position.x, plant.position.z).magnitude > 6f));
            Assert.Equal("", Saved(away).GetString("fp_erase"));
            Assert.Equal(80, ExampleGame.PlantsShown(away));

            // The game's own placement was skipped: no clear piece was spawned, so once the tool is
            // put away no ghost is left to take the wheel, and the destroyed patch does not come back.
            Game.Select(-1);
            // With no tool selected, the wheel value reaches the game unchanged.
            Assert.Equal(1f, Game.Wheel(1f, KeyCode.LeftControl));
            Game.Reload();
            Assert.Equal(2, FlowerPaintRegistry.All.Count);
        }

        [Fact]
        public void EraseCirclesInsideASavedOneChangeNothingCoveringOnesReplaceThemAndAtMost128AreKept()
        {
            StartGame();
            FlowerPaintMarker grass = Place(TallGrass, 0f, 0f);

            Assert.True(grass.ApplyEraseCircle(new Vector3(3f, 0f, 0f), 1f));
            // A new circle lying inside a saved one returns false and is not stored: 3.5 + 0.5
            // reaches no further than 3 + 1.
            Assert.False(grass.ApplyEraseCircle(new Vector3(3.5f, 0f, 0f), 0.5f));
            Assert.Equal("3,0,1", Saved(grass).GetString("fp_erase"));
            Assert.True(grass.ApplyEraseCircle(new Vector3(-3f, 0f, 0f), 1f));
            // Radius 4 at the centre covers both radius-1 circles at ±3 (3 + 1 = 4), so it
            // replaces them.
            Assert.True(grass.ApplyEraseCircle(new Vector3(0f, 0f, 0f), 4f));
            Assert.Equal("0,0,4", Saved(grass).GetString("fp_erase"));

            FlowerPaintMarker other = Place(TallGrass, 50f, 0f);
            // Places 130 small circles on a 13-by-10 grid, 0.5 m apart, so none contains another;
            // relative x runs from -3 to 3 and z from -2.5 to 2.
            for (int i = 0; i < 130; i++) other.ApplyEraseCircle(new Vector3(47f + (i % 13) * 0.5f, 0f, (i / 13) * 0.5f - 2.5f), 0.25f);
            Assert.Equal(128, EraseCircles(other));
            // The oldest two (i = 0 and 1) were dropped: i = 2 gives x 48, which is -2 from the
            // centre at 50.
            Assert.StartsWith("-2,-2.5,0.25;", Saved(other).GetString("fp_erase"));
        }

        [Fact]
        public void APatchLeftWithNoPlantIsDestroyed()
        {
            StartGame();
            FlowerPaintMarker grass = Place(TallGrass, 0f, 0f);
            // Radius 6 at x 3 covers -3 to 9, which leaves the strip from -4 to -3 of this
            // radius-4 patch, so the patch survives the next frame.
            Assert.True(grass.ApplyEraseCircle(new Vector3(3f, 0f, 0f), 6f));
            Game.Frames(1);
            Assert.Single(FlowerPaintRegistry.All);
            // The second circle covers the rest; the patch leaves the registry only after a frame
            // has run.
            Assert.True(grass.ApplyEraseCircle(new Vector3(-3f, 0f, 0f), 6f));
            Game.Frames(1);
            Assert.Empty(FlowerPaintRegistry.All);
        }

        [Fact]
        public void CtrlAndShiftWheelSetTheBrushRadiusAndDensityAndHideTheWheelFromTheGame()
        {
            StartGame();
            Game.Select(TallGrass);
            Game.Move(0f, 0f);

            // The brush uses up a Ctrl scroll, so the game sees 0; the radius goes from the
            // default 4 to 4.5.
            Assert.Equal(0f, Game.Wheel(1f, KeyCode.LeftControl));
            Assert.Equal("FlowerPainter radius: 4.5 m", Game.Player.m_messages.Single(m => m.type == MessageHud.MessageType.Center).text);
            // The ghost-only disc is scaled to the diameter, 2 × 4.5, on x and z.
            Assert.Equal(new Vector3(9f, 1f, 9f), Ghost.transform.Find("_GhostOnly").localScale);
            Assert.Equal(0f, Game.Wheel(1f, KeyCode.RightShift));
            // Shift steps the density by 0.25 from the default of 2.
            Assert.Equal("FlowerPainter density: x2.25", Game.Player.m_messages.Single().text);
            // Without a modifier the scroll passes through and no message is shown.
            Assert.Equal(-1f, Game.Wheel(-1f, null));
            Assert.Empty(Game.Player.m_messages);

            Game.Place();
            FlowerPaintMarker grass = FlowerPaintRegistry.All.Single();
            Assert.Equal(4.5f, Saved(grass).GetFloat("fp_radius"));
            Assert.Equal(2.25f, Saved(grass).GetFloat("fp_density"));

            // The clear brush takes the radius too, and the next erase is made with it.
            Game.Select(Clear);
            Game.Wheel(1f, KeyCode.LeftControl);
            Place(Clear, 3f, 0f);
            // One Ctrl step takes the clear brush from 4.5 to 5; the circle at x 3 is saved
            // relative to the patch at the origin.
            Assert.Equal("3,0,5", Saved(grass).GetString("fp_erase"));
        }

        [Fact]
        public void TheWheelStepsStopAtTheLimitsWithoutAMessageAndTheClearBrushHasNoDensity()
        {
            StartGame();
            Game.Select(TallGrass);
            // 32 steps of 0.5 from 4 reach the maximum of 20; one step more changes nothing and
            // shows nothing.
            Turn(32, KeyCode.LeftControl);
            Assert.Equal(20f, Ghost.GetComponent<FlowerPaintBrush>().Radius);
            Game.Wheel(1f, KeyCode.LeftControl);
            Assert.Empty(Game.Player.m_messages);
            // 39 steps down from 20 reach 0.5, and one step further stays there.
            Turn(-39, KeyCode.LeftControl);
            Game.Wheel(-1f, KeyCode.LeftControl);
            Assert.Equal(0.5f, Ghost.GetComponent<FlowerPaintBrush>().Radius);
            Assert.Empty(Game.Player.m_messages);

            // 24 steps of 0.25 from 2 reach the maximum of 8; 31 steps down then reach 0.25.
            Turn(24, KeyCode.LeftShift);
            Game.Wheel(1f, KeyCode.LeftShift);
            Assert.Equal(8f, Ghost.GetComponent<FlowerPaintBrush>().DensityMultiplier);
            Assert.Empty(Game.Player.m_messages);
            Turn(-31, KeyCode.LeftShift);
            Game.Wheel(-1f, KeyCode.LeftShift);
            Assert.Equal(0.25f, Ghost.GetComponent<FlowerPaintBrush>().DensityMultiplier);
            Assert.Empty(Game.Player.m_messages);

            // The clear brush keeps the density at 1, and a Shift scroll shows nothing.
            Game.Select(Clear);
            Game.Wheel(1f, KeyCode.LeftShift);
            Assert.Empty(Game.Player.m_messages);
            Assert.Equal(1f, Ghost.GetComponent<FlowerPaintBrush>().DensityMultiplier);
        }

        [Fact]
        public void TheGameKeepsTheWheelWithNoGhostOutOrWithTheMenuOpen()
        {
            StartGame();
            // With no ghost out, the game keeps the scroll.
            Assert.Equal(1f, Game.Wheel(1f, KeyCode.LeftControl));
            Game.Select(TallGrass);
            // With the piece menu open the scroll also stays with the game; the flag is put back
            // afterwards so the menu is left closed.
            Hud.m_pieceSelectionVisible = true;
            Assert.Equal(1f, Game.Wheel(1f, KeyCode.LeftControl));
            Hud.m_pieceSelectionVisible = false;
        }

        [Fact]
        public void GhostsDrawARingAndRemoveLinesAndTurnThePlacedPatchesCollidersOff()
        {
            StartGame();
            FlowerPaintMarker grass = Place(TallGrass, 0f, 0f);
            Game.Move(20f, 0f);
            Game.Frames(1);
            LineRenderer ring = Ghost.transform.Find("FP_RangeRing").GetComponent<LineRenderer>();
            // The ring has 48 points; the first lies one radius out along x, at 20 + 4, and 0.05
            // above the ground.
            Assert.Equal(48, ring.positionCount);
            Assert.Equal(new Vector3(24f, ExampleGame.GroundHeight(24f, 0f) + 0.05f, 0f), ring.GetPosition(0));
            Assert.Equal(new Color(0.2f, 1f, 0.2f, 0.9f), ring.startColor);
            // While a ghost is out, placed patches have their colliders switched off.
            Assert.False(grass.GetComponent<Collider>().enabled);

            Game.Select(Clear);
            Game.Move(3f, 0f);
            ring = Ghost.transform.Find("FP_RangeRing").GetComponent<LineRenderer>();
            Assert.Equal(new Color(1f, 0.2f, 0.2f, 0.9f), ring.startColor);
            // Aiming the clear brush at x 3 reaches the patch at the origin, which gets an enabled
            // remove line starting above its centre.
            LineRenderer line = Ghost.GetComponentsInChildren<LineRenderer>().Single(l => l.name == "FP_RemovePreview" && l.enabled);
            Assert.Equal(new Vector3(0f, 30.05f, 0f), line.GetPosition(0));
            // At x 30 the patch is out of reach and no remove line is drawn.
            Game.Move(30f, 0f);
            Assert.DoesNotContain(Ghost.GetComponentsInChildren<LineRenderer>(), l => l.name == "FP_RemovePreview" && l.enabled);
            Assert.False(grass.GetComponent<Collider>().enabled);

            Game.Select(-1);
            // Putting the tool away turns the collider back on.
            Assert.True(grass.GetComponent<Collider>().enabled);
        }
    }
}

/*
 * Checks how the add-on turns ClutterSystem vegetation kinds into Cultivator pieces: the menu
 * order, piece ids, names, descriptions, icons and network prefabs. It also checks the periodic
 * Tick that picks up new kinds and tidies the Hoe's table. The naming helpers are pinned too: the
 * stable hash, the display-name builder and the vegetation-name test.
 */
using System.Linq;
using FlowerPainter.Components;
using FlowerPainter.Runtime;
using FlowerPainter.Utils;
using Xunit;

namespace CalriVia.Tests
{
    public class RegisterTests : WorldTest
    {
        [Fact]
        public void WorldStartPutsOnePaintPieceForEachVegetationKindBehindTheClearBrush()
        {
            StartGame();
            var menu = Game.CultivatorTable.m_pieces;

            // The rock (no vegetation, no InstanceRenderer) and the disabled entry are skipped.
            Assert.Equal(
                new[] { "Cultivate", "Clear Flower Paint", "Flower Red [Flowers]", "Grass Short [Grass]", "Grass Tall [Grass]" },
                menu.Select(p => p.GetComponent<Piece>().m_name));
            // The game's own first entry keeps its prefab name.
            Assert.Equal("cultivate", menu[0].name);
            Assert.Equal("FlowerPainter_Clear", menu[Clear].name);
            Assert.All(menu.Skip(Flowers), p => Assert.StartsWith("FlowerPainter_Piece_", p.name));
            // The description names the clutter id, Grass#1, not the display name.
            Assert.Equal("Paint ClutterSystem entry 'Grass#1'. Ctrl + mouse wheel: radius. Shift + mouse wheel: density.", menu[ShortGrass].GetComponent<Piece>().m_description);

            // The marker prefab and each paint piece are registered with the net scene under their
            // own names.
            Assert.NotNull(Game.NetScene.GetPrefab("FlowerPainter_MarkerV2"));
            Assert.All(menu.Skip(Flowers), p => Assert.Same(p, Game.NetScene.GetPrefab(p.name)));
            // The preview camera draws nothing, so its capture is refused and the 64-pixel flower glyph is used.
            Assert.All(menu.Skip(Flowers), p => Assert.Equal(64, p.GetComponent<Piece>().m_icon.texture.width));

            // On the two-second Tick, add-on pieces leave the Hoe's table and null entries are dropped.
            Game.HoeTable.m_pieces.Add(menu[TallGrass]);
            menu.Add(null);
            // Seventeen frames are enough to run the next Tick.
            Game.Frames(17);
            Assert.Equal(new[] { "path" }, Game.HoeTable.m_pieces.Select(p => p.name));
            Assert.Equal(5, menu.Count);
        }

        [Fact]
        public void PieceIdsComeFromTheClutterNameAndAStableHashAndRepeatedNamesAreNumbered()
        {
            // Fixed values pin the hash, null included, so piece ids stay the same from one run to
            // the next.
            Assert.Equal(778, ClutterCatalog.StableHash("A"));
            Assert.Equal(23, ClutterCatalog.StableHash(null));
            StartGame();
            var menu = Game.CultivatorTable.m_pieces;
            // The id joins the sanitized clutter name with the hash of clutter id and prefab name,
            // written as eight hex digits.
            Assert.Equal("FlowerPainter_Piece_Grass_" + ClutterCatalog.StableHash("Grass|GrassTall").ToString("X8"), menu[TallGrass].name);
            Assert.Equal("Grass", menu[TallGrass].GetComponent<FlowerPaintBrush>().ClutterId);
            // The second kind named Grass gets the id Grass#1, and that id, not the name, goes
            // into its hash.
            Assert.Equal("FlowerPainter_Piece_Grass_" + ClutterCatalog.StableHash("Grass#1|GrassShort").ToString("X8"), menu[ShortGrass].name);
            Assert.Equal("Grass#1", menu[ShortGrass].GetComponent<FlowerPaintBrush>().ClutterId);

            // A kind added later is found on the next Tick; characters other than letters, digits and _ become _.
            ClutterSystem.instance.m_clutter.Add(new ClutterSystem.Clutter { m_name = "Red flowers!", m_prefab = ClutterSystem.instance.m_clutter[0].m_prefab, m_amount = 5 });
            Game.Frames(17);
            // The space and the ! each become _, which gives Red_flowers__.
            Assert.Contains(menu, p => p.name == "FlowerPainter_Piece_Red_flowers__" + ClutterCatalog.StableHash("Red flowers!|GrassTall").ToString("X8"));
            Assert.Equal("Unnamed", ReflectionUtils.SafeName(""));
        }

        private sealed class StartCounter : UnityEngine.MonoBehaviour
        {
            /// <summary>
            /// Counts Awake and OnEnable calls across all instances; it stays 0 only if no copy of
            /// the prefab is woken.
            /// </summary>
            public static int Starts;
            private void Awake() => Starts++;
            private void OnEnable() => Starts++;
        }

        [Fact]
        public void TheIconPreviewOfAKindRunsNoneOfItsPrefabsScripts()
        {
            StartGame();
            var prefab = ClutterSystem.instance.m_clutter[0].m_prefab;
            prefab.AddComponent<StartCounter>();
            ClutterSystem.instance.m_clutter.Add(new ClutterSystem.Clutter { m_name = "Wild grass", m_prefab = prefab, m_amount = 5 });
            Game.Frames(17);
            Assert.Equal(6, Game.CultivatorTable.m_pieces.Count);
            // The new kind is added as a sixth piece, yet neither Awake nor OnEnable ran on any
            // copy made for its icon.
            Assert.Equal(0, StartCounter.Starts);
        }

        [Theory]
        [InlineData("FlowerRed_bal", "Flower Red")]
        [InlineData("pickable_Thistle2", "Pickable Thistle 2")]
        [InlineData("HTMLParser", "Html Parser")]
        [InlineData("  grass__tall  ", "Grass Tall")]
        [InlineData(null, "Unknown")]
        public void DisplayNamesAreTitledWordsOfThePrefabName(string prefabName, string expected)
        {
            // The cases cover a trailing _bal part left out, a digit split off, an upper-case run
            // kept as one word, extra underscores and spaces, and null.
            Assert.Equal(expected, DisplayNameUtils.FromPrefabName(prefabName));
        }

        [Theory]
        [InlineData("GrassTall", true)]
        [InlineData("Pickable_Mushroom", true)]
        [InlineData("BUSH_small", true)]
        [InlineData("StoneSmall", false)]
        [InlineData("", false)]
        public void VegetationIsRecognisedByAnyTokenInTheName(string prefabName, bool expected)
        {
            // Tokens match whatever their case; an empty name is not vegetation.
            Assert.Equal(expected, ReflectionUtils.LooksLikeVegetationName(prefabName));
        }
    }
}

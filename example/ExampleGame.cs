using System;
using BepInEx;
using FlowerPainter;
using FlowerPainter.Components;
using UnityEngine;

namespace CalriVia.Example
{
    /// <summary>
    /// Does the loader's and the game's part: loads the add-on as the loader does, builds a small
    /// world from the stand-ins and runs its frames, and acts for the player.
    /// </summary>
    public sealed class ExampleGame
    {
        public Player Player { get; private set; }
        public PieceTable CultivatorTable { get; private set; }
        public PieceTable HoeTable { get; private set; }
        public ZNetScene NetScene { get; private set; }

        public static float GroundHeight(float x, float z) => 30f + 0.05f * x;

        /// <summary>The game starts: plug-ins first, then the world.</summary>
        public static ExampleGame Start()
        {
            Hud.m_pieceSelectionVisible = false;
            Console.m_visible = false;
            Chat.instance = new Chat();
            PluginLoader.LoadPlugins(typeof(Plugin).Assembly);
            var game = new ExampleGame();
            game.BuildWorld();
            game.Frames(1);
            return game;
        }

        private void BuildWorld()
        {
            // Prefabs are dormant templates under an inactive root, as the game's assets are.
            Transform assets = new GameObject("ExampleAssets").transform;
            assets.gameObject.SetActive(false);
            Make<ZNet>("ZNet", net => { });
            Make<ZoneSystem>("ZoneSystem", zone =>
            {
                zone.m_terrainHeight = GroundHeight;
                zone.m_loadedRadius = 200f;
                zone.m_waterLevel = 28f;
            });
            GameObject cultivator = Tool("Cultivator", "cultivate", "Cultivate", assets, out PieceTable cultivatorTable);
            GameObject hoe = Tool("Hoe", "path", "Path", assets, out PieceTable hoeTable);
            CultivatorTable = cultivatorTable;
            HoeTable = hoeTable;
            Make<ObjectDB>("ObjectDB", db => db.m_items.AddRange(new[] { cultivator, hoe }));
            NetScene = Make<ZNetScene>("ZNetScene", scene => scene.m_prefabs.AddRange(new[] { cultivator, hoe, cultivatorTable.m_pieces[0], hoeTable.m_pieces[0] }));
            Make<ClutterSystem>("ClutterSystem", clutter =>
            {
                clutter.m_amountScale = 1f;
                clutter.m_grassPatchSize = 10f;
                clutter.m_clutter.AddRange(new[]
                {
                    new ClutterSystem.Clutter { m_name = "Grass", m_prefab = Clutter("GrassTall", assets, true), m_instanced = true, m_amount = 80, m_scaleMin = 0.8f, m_scaleMax = 1.2f },
                    new ClutterSystem.Clutter { m_name = "Flowers", m_prefab = Clutter("FlowerRed_bal", assets, false), m_amount = 20 },
                    new ClutterSystem.Clutter { m_name = "Grass", m_prefab = Clutter("GrassShort", assets, true), m_instanced = true, m_amount = 40 },
                    new ClutterSystem.Clutter { m_name = "Rocks", m_prefab = Clutter("StoneSmall", assets, false), m_amount = 10 },
                    new ClutterSystem.Clutter { m_name = "Ferns", m_prefab = Clutter("FernLarge", assets, true), m_instanced = true, m_enabled = false },
                });
            });
            Player = Make<Player>("Player", player => player.m_buildPieces = cultivatorTable);
        }

        /// <summary>A scene object whose fields are set before it wakes, as the engine loads scenes.</summary>
        private static T Make<T>(string name, Action<T> setup) where T : MonoBehaviour
        {
            var go = new GameObject(name);
            go.SetActive(false);
            T component = go.AddComponent<T>();
            setup(component);
            go.SetActive(true);
            return component;
        }

        private static GameObject Child(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        private static GameObject Tool(string name, string pieceName, string displayName, Transform assets, out PieceTable table)
        {
            GameObject piece = Child(pieceName, assets);
            piece.AddComponent<Piece>().m_name = displayName;
            GameObject ghost = Child("_GhostOnly", piece.transform);
            ghost.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "disc" };
            ghost.AddComponent<MeshRenderer>();
            table = Child(name + "_PieceTable", assets).AddComponent<PieceTable>();
            table.m_pieces.Add(piece);
            GameObject item = Child(name, assets);
            item.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            return item;
        }

        private static GameObject Clutter(string name, Transform assets, bool instanced)
        {
            GameObject prefab = Child(name, assets);
            var mesh = new Mesh { name = name };
            if (instanced)
            {
                InstanceRenderer renderer = prefab.AddComponent<InstanceRenderer>();
                renderer.m_mesh = mesh;
                renderer.m_material = new Material(Shader.Find("Custom/Vegetation"));
            }
            else
            {
                prefab.AddComponent<MeshFilter>().sharedMesh = mesh;
                prefab.AddComponent<MeshRenderer>();
                prefab.AddComponent<SphereCollider>();
            }
            return prefab;
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.RunFrame();
        }

        /// <summary>Chooses a menu piece (or -1: puts the tool away); a frame passes.</summary>
        public void Select(int index)
        {
            Player.SetSelectedPiece(index);
            Frames(1);
        }

        /// <summary>The player aims at the ground at (x, z) and the ghost follows; a frame passes. False where there is no ground.</summary>
        public bool Move(float x, float z)
        {
            if (!Player.SetPlacementPoint(x, z)) return false;
            Frames(1);
            return true;
        }

        /// <summary>One frame with the wheel turned and a key held; returns what the game reads of the wheel.</summary>
        public float Wheel(float delta, KeyCode? held)
        {
            Player.m_messages.Clear();
            Input.mouseScrollDelta = new Vector2(0f, delta);
            if (held.HasValue) Input.SetKey(held.Value, true);
            Frames(1);
            float seen = ZInput.GetMouseScrollWheel();
            if (held.HasValue) Input.SetKey(held.Value, false);
            Input.mouseScrollDelta = new Vector2(0f, 0f);
            return seen;
        }

        /// <summary>The player clicks to place the chosen piece; a frame passes.</summary>
        public void Place()
        {
            Player.PlaceSelectedPiece();
            Frames(1);
        }

        /// <summary>The player leaves the area and comes back; a frame passes.</summary>
        public void Reload()
        {
            NetScene.Reload();
            Frames(1);
        }

        /// <summary>Plants a patch shows: instances in its shown InstanceRenderers plus fallback copies.</summary>
        public static int PlantsShown(FlowerPaintMarker marker)
        {
            int count = 0;
            foreach (InstanceRenderer renderer in marker.GetComponentsInChildren<InstanceRenderer>()) count += renderer.Instances.Count;
            Transform extra = marker.transform.Find("_FP_ExtraVisuals");
            for (int i = 0; extra != null && i < extra.childCount; i++)
            {
                if (extra.GetChild(i).name.StartsWith("FP_Fallback_", StringComparison.Ordinal) && extra.GetChild(i).gameObject.activeInHierarchy) count++;
            }
            return count;
        }

        /// <summary>Unloads the world and the add-on, as when the game quits.</summary>
        public void Quit() => EngineLoop.DestroyAll();
    }
}

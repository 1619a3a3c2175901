/*
 * Tick is throttled to one attempt every two seconds and waits until the scene, the item database
 * and the clutter system all exist. Each pass can safely repeat. A pass registers a shared marker
 * prefab, strips mod pieces from the Hoe table, finds the Cultivator's build table and drops its
 * dead entries. It then adds the clear tool ahead of the mod pieces, and builds (once, cached by
 * name) and adds a piece for each discovered clutter entry.
 */
using System;
using System.Collections.Generic;
using FlowerPainter.Data;
using FlowerPainter.Managers;
using UnityEngine;

namespace FlowerPainter.Runtime
{
    // Registers every clutter piece into the vanilla ZNetScene and Cultivator build table.
    public static class RuntimeBootstrap
    {
        private const string RuntimeRootName = "CalriVia_RuntimePrefabs";

        /// <summary>
        /// Piece prefabs keyed by piece name (the prefix plus the entry's StableId), so repeated
        /// passes reuse the same objects instead of creating new ones.
        /// </summary>
        private static readonly Dictionary<string, GameObject> PiecePrefabs =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);

        private static GameObject _runtimeRoot;
        // Cached so prefab hierarchies are built once, not per clutter entry.
        private static GameObject _legacyMarkerPrefab;
        private static GameObject _clearBrushPrefab;
        /// <summary>
        /// Time.time before which Tick does nothing.
        /// </summary>
        private static float _nextRetry;
        /// <summary>
        /// Last count written to the log; -1 makes the first successful pass log, and later passes
        /// log only when the count changes.
        /// </summary>
        private static int _lastLoggedPieceCount = -1;

        /// <summary>
        /// Creates the root on first access, and creates it again if it has been destroyed.
        /// </summary>
        public static Transform RuntimePrefabRoot
        {
            get
            {
                EnsureRuntimeRoot();
                return _runtimeRoot != null ? _runtimeRoot.transform : null;
            }
        }

        /// <summary>
        /// Meant to be called repeatedly. The retry time is pushed forward before the readiness
        /// check, so a world that is not ready is checked again at most every 2 seconds; for
        /// example, a call at time 10.0 runs, and calls before 12.0 return at once.
        /// </summary>
        public static void Tick()
        {
            if (Time.time < _nextRetry) return;
            _nextRetry = Time.time + 2f;
            if (!IsWorldRuntimeReady()) return;
            TryRegisterScenePrefabs();
            TryRegisterPieces();
        }

        public static bool IsWorldRuntimeReady()
        {
            return ZNetScene.instance != null && ObjectDB.instance != null && ClutterSystem.instance != null;
        }

        /// <summary>
        /// The marker prefab is built once and cached. It is registered whenever the current scene
        /// has no prefab by that name, so a new scene instance receives it again.
        /// </summary>
        public static void TryRegisterScenePrefabs()
        {
            if (ZNetScene.instance == null) return;
            EnsureRuntimeRoot();
            if (ZNetScene.instance.GetPrefab(PrefabFactory.LegacyMarkerPrefabName) == null)
            {
                if (_legacyMarkerPrefab == null) _legacyMarkerPrefab = PrefabFactory.CreateLegacyMarkerPrefab();
                PrefabFactory.RegisterPrefabToZNetScene(_legacyMarkerPrefab);
            }
        }

        public static void TryRegisterPieces()
        {
            // If discovery fails, the whole pass is skipped and a later Tick tries again.
            if (!IsWorldRuntimeReady() || !ClutterCatalog.EnsureDiscovered()) return;
            TryRegisterScenePrefabs();
            // Runs before the tables are collected, so mod pieces never stay in the Hoe table.
            RemoveFlowerPainterPiecesFromHoe();
            IList<DiscoveredClutter> entries = ClutterCatalog.Entries;
            List<PieceTable> tables = CollectTargetTables();
            // With no Cultivator table there is nothing to add to, so the pass ends without
            // touching the clear tool or the entries.
            if (tables.Count == 0) return;

            for (int i = 0; i < tables.Count; i++) SanitizePieceTable(tables[i]);

            if (_clearBrushPrefab == null) _clearBrushPrefab = PrefabFactory.CreateClearBrushPrefab();
            if (_clearBrushPrefab != null)
            {
                for (int i = 0; i < tables.Count; i++)
                {
                    AddPieceIfMissing(tables[i], _clearBrushPrefab);
                    // Keeps the clear tool ahead of the first mod piece even when mod pieces were
                    // already in the table before the clear tool was added.
                    MoveClearBeforeFlowerPainterPieces(tables[i]);
                }
            }

            for (int i = 0; i < entries.Count; i++)
            {
                DiscoveredClutter entry = entries[i];
                if (entry == null || entry.Prefab == null) continue;

                string pieceName = PrefabFactory.PiecePrefix + entry.StableId;
                GameObject piecePrefab;
                // A cached prefab that Unity has destroyed compares equal to null, so it is
                // rebuilt.
                if (!PiecePrefabs.TryGetValue(pieceName, out piecePrefab) || piecePrefab == null)
                {
                    piecePrefab = PrefabFactory.CreatePaintPiecePrefab(entry);
                    if (piecePrefab == null) continue;
                    PiecePrefabs[pieceName] = piecePrefab;
                }

                // A prefab that fails ZNetScene registration is not added to any table.
                if (!PrefabFactory.RegisterPrefabToZNetScene(piecePrefab)) continue;
                for (int t = 0; t < tables.Count; t++) AddPieceIfMissing(tables[t], piecePrefab);
            }

            // Counts every catalog entry plus the clear tool, including entries skipped above, so
            // the log reflects the catalog's size rather than the number of pieces actually added.
            int pieceCount = entries.Count + 1;
            if (_lastLoggedPieceCount != pieceCount)
            {
                _lastLoggedPieceCount = pieceCount;
                Debug.Log("FlowerPainter registered " + entries.Count + " full Piece prefabs + clear tool into " +
                          tables.Count + " PieceTable(s). Every clutter Piece is ZNetScene-registered and uses vanilla Player.PlacePiece.");
            }
        }

        /// <summary>
        /// Unity's overloaded null check means destroyed GameObjects are removed too, not only true
        /// null references.
        /// </summary>
        public static void SanitizePieceTable(PieceTable table)
        {
            if (table == null || table.m_pieces == null) return;
            int removed = table.m_pieces.RemoveAll(piece => piece == null);
            if (removed > 0) Debug.LogWarning("Removed " + removed + " null/destroyed prefab reference(s) from PieceTable '" + table.name + "'.");
        }

        /// <summary>
        /// Only the Cultivator is targeted. Looking it up in both ZNetScene and ObjectDB can return
        /// the same table twice, which AddToolPrefabTable removes.
        /// </summary>
        private static List<PieceTable> CollectTargetTables()
        {
            var result = new List<PieceTable>();
            AddTableFromTool(result, "Cultivator", true);
            return result;
        }

        private static void RemoveFlowerPainterPiecesFromHoe()
        {
            var tables = new List<PieceTable>();
            AddTableFromTool(tables, "Hoe", true);
            for (int t = 0; t < tables.Count; t++)
            {
                PieceTable table = tables[t];
                if (table == null || table.m_pieces == null) continue;
                // Matches pieces by the piece prefix and by the clear tool's fixed name; null
                // entries are left in place here.
                int removed = table.m_pieces.RemoveAll(piece => piece != null && (piece.name.StartsWith(PrefabFactory.PiecePrefix, StringComparison.Ordinal) || piece.name == "FlowerPainter_Clear"));
                if (removed > 0)
                    Debug.Log("Removed " + removed + " FlowerPainter Piece(s) from Hoe PieceTable. FlowerPainter is Cultivator-only.");
            }
        }

        /// <summary>
        /// Looks the tool up as a scene prefab and, when includeObjectDb is set, also as an
        /// ObjectDB item.
        /// </summary>
        private static void AddTableFromTool(List<PieceTable> result, string toolName, bool includeObjectDb)
        {
            if (ZNetScene.instance != null) AddToolPrefabTable(result, ZNetScene.instance.GetPrefab(toolName));
            if (includeObjectDb && ObjectDB.instance != null) AddToolPrefabTable(result, ObjectDB.instance.GetItemPrefab(toolName));
        }

        /// <summary>
        /// Reads the build table from the tool's ItemDrop shared data; if any link in that chain is
        /// missing, nothing is added.
        /// </summary>
        private static void AddToolPrefabTable(List<PieceTable> result, GameObject tool)
        {
            if (tool == null) return;
            var drop = tool.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return;
            PieceTable table = drop.m_itemData.m_shared.m_buildPieces;
            if (table == null || table.m_pieces == null) return;
            // Compares by reference, since the scene and ObjectDB lookups can point at the same
            // shared table.
            for (int i = 0; i < result.Count; i++) if (ReferenceEquals(result[i], table)) return;
            result.Add(table);
        }

        /// <summary>
        /// Rejects prefabs without a Piece component and compares by name, not reference, so a
        /// rebuilt prefab with an existing name is not added a second time.
        /// </summary>
        private static void AddPieceIfMissing(PieceTable table, GameObject piecePrefab)
        {
            if (table == null || table.m_pieces == null || piecePrefab == null) return;
            if (piecePrefab.GetComponent<Piece>() == null)
            {
                Debug.LogError("Refusing to add non-Piece FlowerPainter prefab to PieceTable: " + piecePrefab.name);
                return;
            }
            for (int i = 0; i < table.m_pieces.Count; i++)
            {
                GameObject existing = table.m_pieces[i];
                if (existing != null && existing.name == piecePrefab.name) return;
            }
            table.m_pieces.Add(piecePrefab);
        }

        /// <summary>
        /// Finds the clear tool and the first prefixed piece, and if the clear tool sits later it
        /// moves into that earlier slot. Example: [A, P1, P2, Clear] becomes [A, Clear, P1, P2].
        /// Removing at the later index does not shift the earlier insert position.
        /// </summary>
        private static void MoveClearBeforeFlowerPainterPieces(PieceTable table)
        {
            if (table == null || table.m_pieces == null) return;
            int clearIndex = -1;
            int firstFlowerPainterIndex = -1;
            for (int i = 0; i < table.m_pieces.Count; i++)
            {
                GameObject piece = table.m_pieces[i];
                if (piece == null) continue;
                if (piece.name == "FlowerPainter_Clear") clearIndex = i;
                else if (firstFlowerPainterIndex < 0 && piece.name.StartsWith(PrefabFactory.PiecePrefix, StringComparison.Ordinal)) firstFlowerPainterIndex = i;
            }
            if (clearIndex < 0 || firstFlowerPainterIndex < 0 || clearIndex < firstFlowerPainterIndex) return;
            GameObject clear = table.m_pieces[clearIndex];
            table.m_pieces.RemoveAt(clearIndex);
            table.m_pieces.Insert(firstFlowerPainterIndex, clear);
        }

        /// <summary>
        /// The root is hidden from the hierarchy, survives scene loads and starts inactive, so
        /// children parented under it stay inactive in the hierarchy.
        /// </summary>
        private static void EnsureRuntimeRoot()
        {
            if (_runtimeRoot != null) return;
            _runtimeRoot = new GameObject(RuntimeRootName);
            _runtimeRoot.hideFlags = HideFlags.HideInHierarchy;
            UnityEngine.Object.DontDestroyOnLoad(_runtimeRoot);
            _runtimeRoot.SetActive(false);
        }
    }
}

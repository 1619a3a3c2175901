/*
 * Builds the runtime prefabs this mod adds: a networked marker prefab, one paint piece for each
 * discovered clutter entry, and an eraser piece, and registers prefabs with the network scene.
 * Each prefab is parented under the bootstrap's runtime root and placed on a piece layer. The
 * paint pieces and the eraser also get a brush component, a ghost scaler and the placement ghost
 * copied from a cultivator build piece. Paint pieces carry an inactive, stripped copy of the
 * clutter prefab as a visual template. Icons are created only when not running as a dedicated
 * server.
 */
using FlowerPainter.Components;
using FlowerPainter.Data;
using FlowerPainter.Utils;
using HarmonyLib;
using UnityEngine;

namespace FlowerPainter.Runtime
{
    public static class PrefabFactory
    {
        /// <summary>
        /// Health given to each paint piece's WearNTear.
        /// </summary>
        private const float FlowerPainterPieceHealth = 20f;
        public const string LegacyMarkerPrefabName = "FlowerPainter_MarkerV2";
        public const string PiecePrefix = "FlowerPainter_Piece_";

        /// <summary>
        /// Holds only a persistent ZNetView and a FlowerPaintMarker, with no Piece, collider or
        /// visuals.
        /// </summary>
        public static GameObject CreateLegacyMarkerPrefab()
        {
            GameObject prefab = new GameObject(LegacyMarkerPrefabName);
            ParentToRuntimeRoot(prefab);
            prefab.layer = GetPieceLayer();
            prefab.SetActive(true);

            ZNetView znet = prefab.AddComponent<ZNetView>();
            znet.m_persistent = true;
            prefab.AddComponent<FlowerPaintMarker>();
            return prefab;
        }

        /// <summary>
        /// Returns null when the entry or its prefab is missing.
        /// </summary>
        public static GameObject CreatePaintPiecePrefab(DiscoveredClutter entry)
        {
            if (entry == null || entry.Prefab == null)
            {
                return null;
            }

            // The name is built from StableId, so the same clutter entry gives the same prefab
            // name, and the same name hash, in every session.
            string pieceName = PiecePrefix + entry.StableId;
            string displayName = DisplayNameUtils.FromPrefabName(entry.PrefabName);
            // Example: a clutter name "Meadow" on a different prefab appends " [Meadow]" to the
            // FromPrefabName result; an empty clutter name or one equal to the prefab name adds
            // nothing.
            if (!string.IsNullOrEmpty(entry.ClutterName) && entry.ClutterName != entry.PrefabName)
            {
                displayName += " [" + entry.ClutterName + "]";
            }

            GameObject prefab = new GameObject(pieceName);
            ParentToRuntimeRoot(prefab);
            prefab.layer = GetPieceLayer();
            prefab.SetActive(true);

            ZNetView znet = prefab.AddComponent<ZNetView>();
            znet.m_persistent = true;

            Piece piece = prefab.AddComponent<Piece>();
            ConfigurePiece(piece, entry, displayName);

            WearNTear wear = prefab.AddComponent<WearNTear>();
            ConfigureWearNTear(wear);

            // A solid sphere with a radius of 0.65, centred 0.35 above the pivot, gives the piece
            // a collider of its own, because the visual copy has its colliders stripped.
            SphereCollider pickupCollider = prefab.AddComponent<SphereCollider>();
            pickupCollider.isTrigger = false;
            pickupCollider.radius = 0.65f;
            pickupCollider.center = new Vector3(0f, 0.35f, 0f);

            FlowerPaintBrush brush = prefab.AddComponent<FlowerPaintBrush>();
            brush.BrushId = entry.StableId;
            brush.ClutterId = entry.ClutterId;
            brush.ClutterPrefabName = entry.PrefabName;
            // A configured radius below 0.25 is raised to 0.25 and a density below 0.01 to 0.01;
            // without config the defaults are 4 and 1.
            brush.Radius = Plugin.DefaultBrushRadius != null ? Mathf.Max(0.25f, Plugin.DefaultBrushRadius.Value) : 4f;
            brush.DensityMultiplier = Plugin.DefaultDensityMultiplier != null ? Mathf.Max(0.01f, Plugin.DefaultDensityMultiplier.Value) : 1f;
            brush.RemoveMode = false;

            prefab.AddComponent<FlowerPaintMarker>();

            // The visual is kept inactive under the piece and only serves as a template.
            GameObject visual = CreateClutterVisualTemplate(entry.Prefab, prefab.transform);
            if (visual != null)
            {
                visual.name = FlowerPaintMarker.VisualTemplateName;
            }

            AttachVanillaGhost(prefab);

            // The scaler starts from the brush's initial radius.
            FlowerPaintGhostScaler scaler = prefab.AddComponent<FlowerPaintGhostScaler>();
            scaler.Radius = brush.Radius;

            prefab.AddComponent<FlowerPaintPlacementGhost>();

            return prefab;
        }

        /// <summary>
        /// Unlike paint pieces, the eraser has no ZNetView, WearNTear, collider, marker or visual
        /// template. Its brush is in RemoveMode, which the placement prefix checks in order to
        /// erase instead of place.
        /// </summary>
        public static GameObject CreateClearBrushPrefab()
        {
            GameObject prefab = new GameObject("FlowerPainter_Clear");
            ParentToRuntimeRoot(prefab);
            prefab.layer = GetPieceLayer();
            prefab.SetActive(true);

            Piece piece = prefab.AddComponent<Piece>();
            piece.m_name = "Clear Flower Paint";
            piece.m_description = "Erase FlowerPainter clutter inside the brush radius. Ctrl + mouse wheel changes eraser radius.";
            piece.m_enabled = true;
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_groundPiece = true;
            piece.m_groundOnly = true;
            piece.m_allowAltGroundPlacement = true;
            piece.m_canRotate = false;
            piece.m_canBeRemoved = false;
            piece.m_resources = new Piece.Requirement[0];
            // The icon comes from the cultivator item and falls back to a generated glyph.
            if (!IsDedicatedServer())
            {
                piece.m_icon = GetCultivatorIcon();
                if (piece.m_icon == null)
                {
                    piece.m_icon = TextureMaker.CreateFlowerGlyphIcon(64);
                }
            }

            FlowerPaintBrush brush = prefab.AddComponent<FlowerPaintBrush>();
            brush.BrushId = "CLEAR";
            brush.Radius = Plugin.DefaultBrushRadius != null ? Mathf.Max(0.25f, Plugin.DefaultBrushRadius.Value) : 4f;
            brush.DensityMultiplier = 1f;
            brush.RemoveMode = true;

            AttachVanillaGhost(prefab);

            FlowerPaintGhostScaler scaler = prefab.AddComponent<FlowerPaintGhostScaler>();
            scaler.Radius = brush.Radius;
            prefab.AddComponent<FlowerPaintPlacementGhost>();

            return prefab;
        }

        /// <summary>
        /// With an empty resource list the piece costs nothing. It must be placed on the ground,
        /// cannot be rotated, may be removed, and is not allowed in dungeons.
        /// </summary>
        private static void ConfigurePiece(Piece piece, DiscoveredClutter entry, string displayName)
        {
            if (!IsDedicatedServer())
            {
                // A rendered preview of the clutter is used as the icon, with a generated glyph as
                // the fallback.
                piece.m_icon = PrefabPreviewRenderer.CreatePreviewSprite(entry, 128);
                if (piece.m_icon == null)
                {
                    piece.m_icon = TextureMaker.CreateFlowerGlyphIcon(64);
                }
            }

            piece.m_name = displayName;
            piece.m_description = "Paint ClutterSystem entry '" + entry.ClutterId + "'. Ctrl + mouse wheel: radius. Shift + mouse wheel: density.";
            piece.m_enabled = true;
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_isUpgrade = false;
            piece.m_groundPiece = true;
            piece.m_groundOnly = true;
            piece.m_allowAltGroundPlacement = true;
            piece.m_cultivatedGroundOnly = false;
            piece.m_waterPiece = false;
            piece.m_noInWater = false;
            piece.m_notOnWood = false;
            piece.m_notOnTiltingSurface = false;
            piece.m_noClipping = false;
            piece.m_allowedInDungeons = false;
            piece.m_spaceRequirement = 0f;
            piece.m_canRotate = false;
            piece.m_randomInitBuildRotation = false;
            piece.m_canBeRemoved = true;
            piece.m_resources = new Piece.Requirement[0];
        }

        /// <summary>
        /// Roof and support wear are disabled and the position is static, so the piece stands
        /// freely on the ground with low health.
        /// </summary>
        private static void ConfigureWearNTear(WearNTear wear)
        {
            wear.m_health = FlowerPainterPieceHealth;
            wear.m_noRoofWear = true;
            wear.m_noSupportWear = true;
            wear.m_supports = true;
            wear.m_staticPosition = true;
            wear.m_burnable = false;
            wear.m_ashDamageImmune = true;
            wear.m_triggerPrivateArea = true;
            wear.m_autoCreateFragments = false;
            wear.m_materialType = WearNTear.MaterialType.Wood;
        }

        /// <summary>
        /// The copy is parented without keeping its world position, reset to the parent's origin
        /// and deactivated before it is stripped.
        /// </summary>
        public static GameObject CreateClutterVisualTemplate(GameObject sourcePrefab, Transform parent)
        {
            if (sourcePrefab == null)
            {
                return null;
            }

            GameObject visual = UnityEngine.Object.Instantiate(sourcePrefab, parent, false);
            visual.name = FlowerPaintMarker.VisualTemplateName;
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.SetActive(false);

            SanitizeClutterVisual(visual.transform);

            return visual;
        }

        public static void SanitizeClutterVisual(Transform root)
        {
            if (root == null)
            {
                return;
            }

            // GetComponents returns an array, so destroying components while looping over it does
            // not disturb the loop.
            Component[] components = root.GetComponents<Component>();
            for (int index = 0; index < components.Length; index++)
            {
                Component component = components[index];
                if (component == null || component is Transform)
                {
                    continue;
                }

                // Networking, piece, pickup, plant, physics and damage-receiving components are
                // removed so the copy is for display only; renderers and any other components
                // stay.
                bool forbidden = component is ZNetView ||
                                 component is ZSyncTransform ||
                                 component is Piece ||
                                 component is WearNTear ||
                                 component is ItemDrop ||
                                 component is Pickable ||
                                 component is Plant ||
                                 component is Collider ||
                                 component is Rigidbody ||
                                 component is IDestructible;

                if (forbidden)
                {
                    // DestroyImmediate removes each component at once rather than at the end of
                    // the frame, so the template is already stripped when it is returned.
                    UnityEngine.Object.DestroyImmediate(component);
                }
            }

            // Children are handled after the node's own components, recursing through the whole
            // hierarchy.
            for (int index = 0; index < root.childCount; index++)
            {
                SanitizeClutterVisual(root.GetChild(index));
            }
        }

        private static void ParentToRuntimeRoot(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            // Without a runtime root the object stays at the scene root.
            Transform root = RuntimeBootstrap.RuntimePrefabRoot;
            if (root != null)
            {
                go.transform.SetParent(root, false);
            }
        }

        /// <summary>
        /// Calling this again with the same prefab returns true. A different prefab with the same
        /// name hash is logged and refused, and the registered one is kept.
        /// </summary>
        public static bool RegisterPrefabToZNetScene(GameObject prefab)
        {
            if (prefab == null || ZNetScene.instance == null)
            {
                return false;
            }

            int hash = prefab.name.GetStableHashCode();
            if (ZNetScene.instance.m_namedPrefabs.TryGetValue(hash, out GameObject existing))
            {
                if (existing == prefab)
                {
                    return true;
                }

                Debug.LogError("FlowerPainter prefab hash/name collision: " + prefab.name);
                return false;
            }

            // The prefab list is appended only when the prefab is absent, so repeated calls add no
            // duplicates.
            if (!ZNetScene.instance.m_prefabs.Contains(prefab))
            {
                ZNetScene.instance.m_prefabs.Add(prefab);
            }

            ZNetScene.instance.m_namedPrefabs.Add(hash, prefab);
            return true;
        }

        private static bool IsDedicatedServer()
        {
            return ZNet.instance != null && ZNet.instance.IsDedicated();
        }

        /// <summary>
        /// Looks up the cultivator in ObjectDB and then in ZNetScene. Returns null when the prefab
        /// or its item data is missing.
        /// </summary>
        private static Sprite GetCultivatorIcon()
        {
            GameObject prefab = null;
            if (ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab("Cultivator");
            }

            if (prefab == null && ZNetScene.instance != null)
            {
                prefab = ZNetScene.instance.GetPrefab("Cultivator");
            }

            if (prefab == null)
            {
                return null;
            }

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null)
            {
                return null;
            }

            return drop.m_itemData.GetIcon();
        }

        /// <summary>
        /// Prefers piece_nonsolid, then piece, then layer 0 if neither exists.
        /// </summary>
        private static int GetPieceLayer()
        {
            int layer = LayerMask.NameToLayer("piece_nonsolid");
            if (layer < 0)
            {
                layer = LayerMask.NameToLayer("piece");
            }

            return layer >= 0 ? layer : 0;
        }

        /// <summary>
        /// Leaves the target without a ghost, without any error, when ObjectDB, the cultivator, its
        /// piece table or a _GhostOnly child is missing.
        /// </summary>
        private static void AttachVanillaGhost(GameObject target)
        {
            if (target == null || ObjectDB.instance == null)
            {
                return;
            }

            GameObject cultivator = ObjectDB.instance.GetItemPrefab("Cultivator");
            if (cultivator == null)
            {
                return;
            }

            ItemDrop drop = cultivator.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return;
            }

            PieceTable sharedPieces = drop.m_itemData.m_shared.m_buildPieces;
            if (sharedPieces == null || sharedPieces.m_pieces == null)
            {
                return;
            }

            GameObject ghostSource = FindGhostSource(sharedPieces);
            if (ghostSource == null)
            {
                return;
            }

            Transform ghostOnly = ghostSource.transform.Find("_GhostOnly");
            if (ghostOnly == null)
            {
                return;
            }

            // The copy keeps its local transform under the target and is forced active.
            GameObject ghost = UnityEngine.Object.Instantiate(ghostOnly.gameObject, target.transform, false);
            ghost.name = "_GhostOnly";
            ghost.SetActive(true);
        }

        /// <summary>
        /// Returns the first piece in table order that has a direct child named _GhostOnly, or null
        /// when none has one.
        /// </summary>
        private static GameObject FindGhostSource(PieceTable table)
        {
            for (int index = 0; index < table.m_pieces.Count; index++)
            {
                GameObject candidate = table.m_pieces[index];
                if (candidate == null)
                {
                    continue;
                }

                Transform ghostOnly = candidate.transform.Find("_GhostOnly");
                if (ghostOnly != null)
                {
                    return candidate;
                }
            }

            return null;
        }
    }
}

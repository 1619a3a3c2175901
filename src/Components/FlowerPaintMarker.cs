/*
 * Keeps one painted clutter patch in sync with its networked ZDO and draws its clutter locally on
 * each client. When the piece is placed, `Initialize` writes the brush settings, the seed and the
 * target count to the ZDO. `LoadFromZDO` reads them back, and `GeneratePlacements` turns them into
 * the same list of positions, rotations and scales on every client. Erase strokes are stored in
 * the ZDO as a string of circles, which `Update` polls and `ApplyEraseCircle` extends; either path
 * clears the visuals and rebuilds them. The visuals are drawn through batched `InstanceRenderer`
 * copies of a hidden template child, or else as a capped set of instantiated prefabs under a
 * separate root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FlowerPainter.Data;
using FlowerPainter.Managers;
using FlowerPainter.Runtime;
using FlowerPainter.Utils;
using UnityEngine;

namespace FlowerPainter.Components
{
    /// <summary>
    /// A painted clutter patch:
    /// - The _GhostOnly placement visuals are hidden once the piece exists.
    /// - Clutter instances are generated locally from the data stored in the piece's ZDO.
    /// </summary>
    public sealed class FlowerPaintMarker : MonoBehaviour, IPlaced
    {
        /// <summary>
        /// Name of the child that holds the first renderer batch; `FindOrCreateVisualTemplate` and
        /// `ClearGeneratedVisuals` look it up by this name.
        /// </summary>
        public const string VisualTemplateName = "_FP_ClutterTemplate";
        /// <summary>
        /// Name of the child root that holds extra renderer batches and fallback objects, so they
        /// can all be destroyed together.
        /// </summary>
        private const string ExtraVisualRootName = "_FP_ExtraVisuals";

        /// <summary>
        /// Written to "fp_version" whenever the marker saves its settings or target count.
        /// </summary>
        private const int DataVersion = 7;
        /// <summary>
        /// Placements are split into batches of at most this many per renderer root; for example,
        /// 2500 placements become batches of 1023, 1023 and 454.
        /// </summary>
        private const int MaxPerInstanceRenderer = 1023;
        /// <summary>
        /// Upper limit on prefab copies built by `BuildFallbackVisuals`; any placements beyond it
        /// are not instantiated.
        /// </summary>
        private const int MaxFallbackGameObjects = 512;
        /// <summary>
        /// Upper limit on the target count, both when it is computed and when it is read back from
        /// the ZDO.
        /// </summary>
        private const int MaxInstancesPerPiece = 8192;

        /// <summary>
        /// One generated clutter instance, in world space.
        /// </summary>
        private struct Placement
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public float Scale;
        }

        /// <summary>
        /// An erased disc, stored as a horizontal (x, z) offset from the marker's position in world
        /// axes, so rotating the piece does not move it.
        /// </summary>
        private struct EraseCircle
        {
            public Vector2 LocalCenter;
            public float Radius;
        }

        public string ClutterId { get; private set; }
        public string ClutterPrefabName { get; private set; }
        public float Radius { get; private set; }
        public float DensityMultiplier { get; private set; }
        public int Seed { get; private set; }
        public int TargetCount { get; private set; }

        /// <summary>
        /// Network view for this piece; every ZDO read and write checks that it is non-null and
        /// valid first.
        /// </summary>
        private ZNetView _znv;
        /// <summary>
        /// Brush component on the same object; it supplies the settings when the piece is placed or
        /// has no saved data yet.
        /// </summary>
        private FlowerPaintBrush _definition;
        /// <summary>
        /// Guards against registering twice, and tells `OnDestroy` whether to unregister.
        /// </summary>
        private bool _registered;
        /// <summary>
        /// Set once visuals exist, or once there is nothing to draw; `Update` stops retrying while
        /// it is true.
        /// </summary>
        private bool _visualBuilt;
        /// <summary>
        /// Time before which `Update` will not retry the build (checked once a second).
        /// </summary>
        private float _nextBuildAttempt;
        /// <summary>
        /// Time of the next erase-data poll (checked every half second).
        /// </summary>
        private float _nextDataSyncCheck;
        private Transform _extraVisualRoot;
        private readonly List<EraseCircle> _eraseCircles = new List<EraseCircle>();
        /// <summary>
        /// The last raw "fp_erase" string that was parsed; comparing against it detects remote
        /// changes without parsing again.
        /// </summary>
        private string _eraseDataCache = string.Empty;

        private void Awake()
        {
            _znv = GetComponent<ZNetView>();
            _definition = GetComponent<FlowerPaintBrush>();
            TryLoadAndRegister();
        }

        private void Start()
        {
            TryLoadAndRegister();
            HidePlacementGhostVisuals();
            TryBuildVisuals();
        }

        /// <summary>
        /// Polls for erase data changed by other clients. A change forces a full rebuild, and a
        /// build that is still pending is retried no more than once a second.
        /// </summary>
        private void Update()
        {
            if (_znv != null && _znv.IsValid() && Time.time >= _nextDataSyncCheck)
            {
                _nextDataSyncCheck = Time.time + 0.5f;
                if (RefreshEraseDataFromZDO())
                {
                    _visualBuilt = false;
                    ClearGeneratedVisuals();
                }
            }

            if (_visualBuilt)
                return;

            if (Time.time < _nextBuildAttempt)
                return;

            _nextBuildAttempt = Time.time + 1.0f;
            TryLoadAndRegister();
            TryBuildVisuals();
        }

        private void OnDestroy()
        {
            if (_registered)
                FlowerPaintRegistry.Unregister(this);
        }

        /// <summary>
        /// When a real brush (not remove mode) is placed, writes the current global brush settings
        /// and a fresh seed to the ZDO. It then reloads from the ZDO and rebuilds, so local state
        /// matches what was saved.
        /// </summary>
        public void OnPlaced()
        {
            if (_definition != null && !_definition.RemoveMode)
            {
                FlowerPaintBrushSettings.EnsureInitialized();
                Initialize(
                    _definition.ClutterId,
                    _definition.ClutterPrefabName,
                    FlowerPaintBrushSettings.Radius,
                    FlowerPaintBrushSettings.DensityMultiplier,
                    CreateUniquePlacementSeed());
            }

            TryLoadAndRegister();
            HidePlacementGhostVisuals();
            RebuildVisuals();
        }

        /// <summary>
        /// Only the owner writes. If ownership cannot be claimed, the call does nothing, and the
        /// ZDO and properties stay unchanged.
        /// </summary>
        public void Initialize(string clutterId, string clutterPrefabName, float radius, float densityMultiplier, int seed)
        {
            if (_znv == null || !_znv.IsValid())
                return;

            if (!_znv.IsOwner())
                _znv.ClaimOwnership();
            if (!_znv.IsOwner())
                return;

            ZDO zdo = _znv.GetZDO();
            if (zdo == null)
                return;

            // Zero is treated elsewhere as "no seed saved", so it is bumped to 1 to keep the value
            // valid once stored.
            if (seed == 0)
                seed = 1;

            ClutterId = clutterId ?? string.Empty;
            ClutterPrefabName = clutterPrefabName ?? string.Empty;
            Radius = Mathf.Max(0.25f, radius);
            DensityMultiplier = Mathf.Max(0.01f, densityMultiplier);
            Seed = seed;
            // An unknown clutter entry stores 0. `ResolveTargetCount` computes it later, once the
            // catalog can resolve the entry.
            TargetCount = ClutterCatalog.TryGet(ClutterId, ClutterPrefabName, out DiscoveredClutter entry) && entry != null
                ? ComputeTargetCount(entry)
                : 0;

            zdo.Set("fp_version", DataVersion);
            zdo.Set("fp_clutter_id", ClutterId);
            zdo.Set("fp_clutter", ClutterPrefabName);
            zdo.Set("fp_radius", Radius);
            zdo.Set("fp_density", DensityMultiplier);
            zdo.Set("fp_seed", Seed);
            zdo.Set("fp_count", TargetCount);
            // A fresh initialization discards any earlier erase strokes, both in the ZDO and in
            // memory.
            zdo.Set("fp_erase", string.Empty);
            _eraseCircles.Clear();
            _eraseDataCache = string.Empty;

            RegisterIfNetworked();
            FlowerPaintRegistry.MarkDirty();
        }

        /// <summary>
        /// Claims ownership when possible, then destroys through `ZNetScene` so the removal reaches
        /// the network. Without a scene it falls back to a plain local `Destroy`.
        /// </summary>
        public void DestroyNetworked()
        {
            if (_znv != null && _znv.IsValid() && !_znv.IsOwner())
                _znv.ClaimOwnership();
            if (ZNetScene.instance != null)
                ZNetScene.instance.Destroy(gameObject);
            else
                Destroy(gameObject);
        }

        /// <summary>
        /// Toggles every collider on this piece's own game object.
        /// </summary>
        public void SetPlacementColliderEnabled(bool enabledState)
        {
            Collider[] colliders = GetComponents<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider c = colliders[i];
                if (c == null)
                    continue;
                if (c.enabled != enabledState)
                    c.enabled = enabledState;
            }
        }

        /// <summary>
        /// Horizontal overlap test between two discs, with this marker's radius floored at 0.25.
        /// Example: Radius 4, query radius 2, centers 5 apart gives 25 &lt;= 36, so they overlap.
        /// </summary>
        public bool OverlapsHorizontalCircle(Vector3 worldCenter, float radius)
        {
            float radiusA = Mathf.Max(0.25f, Radius);
            float radiusB = Mathf.Max(0f, radius);
            Vector3 delta = transform.position - worldCenter;
            delta.y = 0f;
            float sum = radiusA + radiusB;
            return delta.sqrMagnitude <= sum * sum;
        }

        /// <summary>
        /// True when this marker's whole disc lies inside the query disc. Example: Radius 4, query
        /// radius 6, centers 1 apart gives 1 + 4 &lt;= 6, so it is inside.
        /// </summary>
        public bool IsFullyInsideHorizontalCircle(Vector3 worldCenter, float radius)
        {
            float radiusA = Mathf.Max(0.25f, Radius);
            float radiusB = Mathf.Max(0f, radius);
            Vector3 delta = transform.position - worldCenter;
            delta.y = 0f;
            return delta.magnitude + radiusA <= radiusB;
        }

        /// <summary>
        /// Adds an erase stroke on the owner and persists it. Returns true if the stroke was stored
        /// or the piece was destroyed, and false if the caller is not the owner or the stroke adds
        /// nothing.
        /// </summary>
        public bool ApplyEraseCircle(Vector3 worldCenter, float radius)
        {
            radius = Mathf.Max(0.25f, radius);

            if (_znv == null || !_znv.IsValid())
                return false;
            if (!_znv.IsOwner())
                _znv.ClaimOwnership();
            if (!_znv.IsOwner())
                return false;

            ZDO zdo = _znv.GetZDO();
            if (zdo == null)
                return false;

            // Reads any erase circles saved by another client first, so the new circle is merged
            // into the latest data and does not overwrite it.
            bool remoteChanged = RefreshEraseDataFromZDO();

            // The offset stays in world axes (x and z only), matching how `IsErased` tests points.
            Vector3 delta = worldCenter - transform.position;
            Vector2 localCenter = new Vector2(delta.x, delta.z);
            // An erase already fully inside a stored circle changes nothing and is reported as not
            // applied; erases merged from another client are still shown.
            if (!AddEraseCircle(localCenter, radius))
            {
                if (remoteChanged)
                    RebuildVisuals();
                return false;
            }

            string eraseData = SerializeEraseCircles();
            zdo.Set("fp_erase", eraseData);
            _eraseDataCache = eraseData;
            FlowerPaintRegistry.MarkDirty();

            // If the erase fully covered the clutter set, remove the marker too.
            if (ClutterCatalog.TryGet(ClutterId, ClutterPrefabName, out DiscoveredClutter entry) &&
                entry != null &&
                entry.Prefab != null &&
                GeneratePlacements(entry).Count == 0)
            {
                DestroyNetworked();
                return true;
            }

            RebuildVisuals();
            return true;
        }

        /// <summary>
        /// Forces a rebuild right away, whatever the current built state.
        /// </summary>
        public void RebuildVisuals()
        {
            _visualBuilt = false;
            ClearGeneratedVisuals();
            TryBuildVisuals();
        }

        /// <summary>
        /// Safe to call many times: loading is repeated on each call, but registration happens only
        /// once.
        /// </summary>
        private void TryLoadAndRegister()
        {
            if (_znv == null)
                _znv = GetComponent<ZNetView>();
            if (_znv == null || !_znv.IsValid())
                return;

            LoadFromZDO();
            RegisterIfNetworked();
        }

        private void RegisterIfNetworked()
        {
            if (_registered || _znv == null || !_znv.IsValid())
                return;

            FlowerPaintRegistry.Register(this);
            _registered = true;
        }

        /// <summary>
        /// Fills the properties from the ZDO, with floors of 0.25 on the radius and 0.01 on the
        /// density. Missing keys fall back to defaults.
        /// </summary>
        private void LoadFromZDO()
        {
            if (_znv == null || !_znv.IsValid())
                return;

            ZDO zdo = _znv.GetZDO();
            if (zdo == null)
                return;

            string loadedId = zdo.GetString("fp_clutter_id", string.Empty);
            string loadedPrefab = zdo.GetString("fp_clutter", string.Empty);

            // While the piece has no saved clutter data yet, bootstrap the marker
            // from the attached brush component; saved markers keep their own ZDO values.
            if (string.IsNullOrEmpty(loadedId) && _definition != null && !_definition.RemoveMode)
            {
                // Seed is not assigned in this branch, so it keeps its current value.
                ClutterId = _definition.ClutterId ?? string.Empty;
                ClutterPrefabName = _definition.ClutterPrefabName ?? string.Empty;
                Radius = Mathf.Max(0.25f, _definition.Radius);
                DensityMultiplier = Mathf.Max(0.01f, _definition.DensityMultiplier);
                TargetCount = 0;
                _eraseCircles.Clear();
                _eraseDataCache = string.Empty;
            }
            else
            {
                ClutterId = loadedId;
                ClutterPrefabName = loadedPrefab;
                // The fallback radius is the configured default brush radius when it is available,
                // otherwise 4.
                Radius = Mathf.Max(0.25f, zdo.GetFloat("fp_radius", Plugin.DefaultBrushRadius != null ? Plugin.DefaultBrushRadius.Value : 4f));
                DensityMultiplier = Mathf.Max(0.01f, zdo.GetFloat("fp_density", 1f));
                Seed = zdo.GetInt("fp_seed", 0);
                TargetCount = Mathf.Max(0, zdo.GetInt("fp_count", 0));
                LoadEraseData(zdo.GetString("fp_erase", string.Empty));

                // Older data without a seed gets a seed derived from its clutter id and position.
                // This is deterministic, so every client gets the same layout.
                if (Seed == 0 && (!string.IsNullOrEmpty(ClutterId) || !string.IsNullOrEmpty(ClutterPrefabName)))
                    Seed = StablePositionSeed(!string.IsNullOrEmpty(ClutterId) ? ClutterId : ClutterPrefabName, transform.position);
            }
        }

        /// <summary>
        /// Returns early, leaving `_visualBuilt` false, while the data or the catalog entry is not
        /// yet available; `Update` then retries. Dedicated servers, and patches whose placements
        /// are all erased, count as built.
        /// </summary>
        private void TryBuildVisuals()
        {
            if (_visualBuilt)
                return;
            if (_znv == null || !_znv.IsValid())
                return;

            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                _visualBuilt = true;
                return;
            }

            if (string.IsNullOrEmpty(ClutterId) && string.IsNullOrEmpty(ClutterPrefabName))
            {
                LoadFromZDO();
                if (string.IsNullOrEmpty(ClutterId) && string.IsNullOrEmpty(ClutterPrefabName))
                    return;
            }

            if (!ClutterCatalog.TryGet(ClutterId, ClutterPrefabName, out DiscoveredClutter entry) ||
                entry == null ||
                entry.Prefab == null)
                return;

            List<Placement> placements = GeneratePlacements(entry);
            if (placements.Count == 0)
            {
                _visualBuilt = true;
                return;
            }

            // Clears old visuals before drawing again, so batches and fallback objects are not
            // stacked on top of earlier ones.
            ClearGeneratedVisuals();

            if (entry.Instanced && entry.HasInstanceRenderer)
                BuildNativeInstanceRendererVisuals(entry, placements);
            else
                BuildFallbackVisuals(entry, placements);

            _visualBuilt = true;
        }

        /// <summary>
        /// Builds the deterministic placement list. Two fractional sequences, advanced by fixed
        /// steps from seeded start offsets, pick the angle and distance of each attempt. The square
        /// root of the distance fraction spreads the points evenly over the disc's area instead of
        /// bunching them at the center.
        /// </summary>
        private List<Placement> GeneratePlacements(DiscoveredClutter entry)
        {
            int desired = ResolveTargetCount(entry);
            List<Placement> placements = new List<Placement>(desired);
            if (desired <= 0)
                return placements;

            // A separate stream, seeded from a different value derived from the same seed, drives
            // rotation and scale, so it does not shift the position sequence.
            int seed = Seed != 0 ? Seed : StablePositionSeed(ClutterId, transform.position);
            System.Random offsetRandom = new System.Random(seed);
            double radiusOffset = offsetRandom.NextDouble();
            double angleOffset = offsetRandom.NextDouble();
            System.Random scaleRandom = new System.Random(unchecked(seed * 397 ^ 1374496523));
            float radius = Mathf.Max(0.25f, Radius);
            // Allows extra attempts for points where no terrain is found. Example: desired 40
            // gives max(240, 104) = 240 attempts; desired 5 gives max(30, 69) = 69.
            int maxAttempts = Mathf.Max(desired * 6, desired + 64);

            float minScale = entry.ScaleMin;
            float maxScale = entry.ScaleMax;
            NormalizeScaleRange(ref minScale, ref maxScale);

            int accepted = 0;
            for (int attempt = 0; attempt < maxAttempts && accepted < desired; attempt++)
            {
                double radiusFrac = Frac(radiusOffset + (attempt + 1) * 0.7548776662466927);
                double angleFrac = Frac(angleOffset + (attempt + 1) * 0.5698402909980532);

                double angle = angleFrac * Math.PI * 2d;
                double distance = Math.Sqrt(radiusFrac) * radius;
                Vector3 horizontal = transform.position + new Vector3(
                    (float)(Math.Cos(angle) * distance),
                    0f,
                    (float)(Math.Sin(angle) * distance));

                // A failed terrain lookup skips the attempt without drawing a rotation or scale,
                // and it does not count toward the desired total.
                if (!FlowerPaintSystem.TryGetTerrainPoint(horizontal, out Vector3 point, out Vector3 normal))
                    continue;

                if (entry.SnapToWater)
                {
                    // With no zone system, or if the field lookup falls back, the point keeps its
                    // terrain height.
                    float water = ZoneSystem.instance != null
                        ? ReflectionUtils.GetFieldValue(ZoneSystem.instance, "m_waterLevel", point.y)
                        : point.y;
                    point.y = water;
                }

                float rotY = (float)(scaleRandom.NextDouble() * 360.0);
                Quaternion rot = Quaternion.Euler(0f, rotY, 0f);
                if (entry.TerrainTilt)
                    rot = Quaternion.FromToRotation(Vector3.up, normal) * rot;

                float scale = Mathf.Lerp(minScale, maxScale, (float)scaleRandom.NextDouble());

                // Erased spots still use up one slot of the desired count. The surviving instances
                // therefore keep the same positions, rotations and scales as before the erase, and
                // erasing removes clutter instead of moving it elsewhere.
                accepted++;
                if (IsErased(point))
                    continue;

                placements.Add(new Placement { Position = point, Rotation = rot, Scale = scale });
            }

            return placements;
        }

        /// <summary>
        /// Mixes the ZDO uid (or the tick count when there is no ZDO), the clutter id hash, and the
        /// x/z position in hundredths, so two patches placed at the same spot still differ.
        /// </summary>
        private int CreateUniquePlacementSeed()
        {
            int seed = 17;

            ZDO zdo = _znv != null && _znv.IsValid() ? _znv.GetZDO() : null;
            if (zdo != null)
                seed = seed * 31 + zdo.m_uid.GetHashCode();
            else
                seed = seed * 31 + Environment.TickCount;

            seed = seed * 31 + ClutterCatalog.StableHash(_definition != null ? _definition.ClutterId : ClutterId);
            seed = seed * 31 + Mathf.RoundToInt(transform.position.x * 100f);
            seed = seed * 31 + Mathf.RoundToInt(transform.position.z * 100f);

            // Keep it non-zero so older code treats it as valid persisted seed data.
            if (seed == 0)
                seed = 1;
            return seed;
        }

        private static double Frac(double value)
        {
            return value - Math.Floor(value);
        }

        /// <summary>
        /// A stored count is used as is, capped at 8192. Otherwise the count is computed now, and
        /// the owner also saves it to the ZDO so every client uses the same number.
        /// </summary>
        private int ResolveTargetCount(DiscoveredClutter entry)
        {
            if (TargetCount > 0)
                return Mathf.Min(TargetCount, MaxInstancesPerPiece);

            TargetCount = ComputeTargetCount(entry);
            if (_znv != null && _znv.IsValid() && _znv.IsOwner())
            {
                ZDO zdo = _znv.GetZDO();
                if (zdo != null)
                {
                    zdo.Set("fp_count", TargetCount);
                    zdo.Set("fp_version", DataVersion);
                }
            }
            return TargetCount;
        }

        /// <summary>
        /// Scales the entry's amount by the ratio of the stamp's area to the grid cell's area.
        /// Example: Radius 4, cell size 10, amount 80, amount scale 1, density 1 gives 50.27 / 100
        /// × 80 ≈ 40.2, which rounds to 40. The result is at least 1 and at most 8192.
        /// </summary>
        private int ComputeTargetCount(DiscoveredClutter entry)
        {
            float amountScale = ClutterSystem.instance != null
                ? ReflectionUtils.GetFieldValue(ClutterSystem.instance, "m_amountScale", 1f)
                : 1f;
            // Treats a zero or negative amount scale as 1, so the count never collapses to
            // nothing.
            if (amountScale <= 0f)
                amountScale = 1f;

            float cellSize = ClutterSystem.instance != null
                ? ReflectionUtils.GetFieldValue(ClutterSystem.instance, "m_grassPatchSize", Radius * 2f)
                : Radius * 2f;
            // The cell size is floored at 0.5, so a tiny or zero patch size cannot inflate the
            // ratio without limit.
            cellSize = Mathf.Max(0.5f, cellSize);

            float stampArea = Mathf.PI * Radius * Radius;

            float cellArea = cellSize * cellSize;
            float areaRatio = cellArea > 0.001f ? stampArea / cellArea : 1f;

            float baseDensity = Mathf.Max(1, entry.Amount) * amountScale * Mathf.Max(0.01f, DensityMultiplier) * areaRatio;
            int target = Mathf.Max(1, Mathf.RoundToInt(baseDensity));
            return Mathf.Min(target, MaxInstancesPerPiece);
        }

        /// <summary>
        /// Batch 0 reuses the template child; later batches are new template copies under the extra
        /// root. Every `InstanceRenderer` in a batch receives that batch's whole slice of
        /// placements.
        /// </summary>
        private void BuildNativeInstanceRendererVisuals(DiscoveredClutter entry, List<Placement> placements)
        {
            GameObject templateRoot = FindOrCreateVisualTemplate(entry);
            if (templateRoot == null)
                return;

            // Keep the original clutter template inactive and use it as a renderer source.
            templateRoot.SetActive(false);

            int offset = 0;
            int batch = 0;
            while (offset < placements.Count)
            {
                int count = Mathf.Min(MaxPerInstanceRenderer, placements.Count - offset);
                GameObject targetRoot;

                if (batch == 0)
                {
                    targetRoot = templateRoot;
                }
                else
                {
                    targetRoot = PrefabFactory.CreateClutterVisualTemplate(entry.Prefab, GetExtraVisualRoot());
                    if (targetRoot == null)
                        break;
                    targetRoot.name = "FP_IR_Batch_" + batch;
                }

                // The root stays inactive while its renderers are cleared and filled, and is
                // activated only after filling.
                targetRoot.SetActive(false);
                InstanceRenderer[] renderers = targetRoot.GetComponentsInChildren<InstanceRenderer>(true);
                // A root without renderers ends the batching. A newly created copy is destroyed,
                // but the template itself is kept.
                if (renderers == null || renderers.Length == 0)
                {
                    if (batch > 0)
                        UnityEngine.Object.Destroy(targetRoot);
                    break;
                }

                for (int r = 0; r < renderers.Length; r++)
                {
                    InstanceRenderer renderer = renderers[r];
                    if (renderer == null)
                        continue;

                    renderer.Clear();
                    if (renderer.m_material != null)
                        renderer.m_material.enableInstancing = true;

                    for (int i = 0; i < count; i++)
                    {
                        Placement p = placements[offset + i];
                        renderer.AddInstance(p.Position, p.Rotation, p.Scale);
                    }
                }

                targetRoot.SetActive(true);
                offset += count;
                batch++;
            }
        }

        /// <summary>
        /// Used when instanced rendering is unavailable. The template is hidden, and one sanitized
        /// prefab copy is created per placement, up to 512.
        /// </summary>
        private void BuildFallbackVisuals(DiscoveredClutter entry, List<Placement> placements)
        {
            GameObject template = FindOrCreateVisualTemplate(entry);
            if (template != null)
                template.SetActive(false);

            Transform parent = GetExtraVisualRoot();
            int count = Mathf.Min(placements.Count, MaxFallbackGameObjects);

            for (int i = 0; i < count; i++)
            {
                Placement p = placements[i];
                GameObject go = UnityEngine.Object.Instantiate(entry.Prefab, p.Position, p.Rotation, parent);
                go.name = "FP_Fallback_" + i;
                PrefabFactory.SanitizeClutterVisual(go.transform);
                // Multiplies the prefab's own scale, so any authored scale is kept.
                go.transform.localScale = go.transform.localScale * p.Scale;
                go.SetActive(true);
            }
        }

        /// <summary>
        /// Reuses an existing child found by name, so repeated builds do not create a second
        /// template.
        /// </summary>
        private GameObject FindOrCreateVisualTemplate(DiscoveredClutter entry)
        {
            Transform existing = transform.Find(VisualTemplateName);
            if (existing != null)
                return existing.gameObject;

            return PrefabFactory.CreateClutterVisualTemplate(entry.Prefab, transform);
        }

        /// <summary>
        /// Caches the root. After `ClearGeneratedVisuals` nulls the cache, a new root is created on
        /// the next request.
        /// </summary>
        private Transform GetExtraVisualRoot()
        {
            if (_extraVisualRoot != null)
                return _extraVisualRoot;

            Transform existing = transform.Find(ExtraVisualRootName);
            if (existing != null)
            {
                _extraVisualRoot = existing;
                return _extraVisualRoot;
            }

            GameObject root = new GameObject(ExtraVisualRootName);
            root.transform.SetParent(transform, false);
            _extraVisualRoot = root.transform;
            return _extraVisualRoot;
        }

        private void ClearGeneratedVisuals()
        {
            // The main template is not destroyed; its renderers are emptied and it is hidden, so
            // the next build can reuse it.
            Transform main = transform.Find(VisualTemplateName);
            if (main != null)
            {
                InstanceRenderer[] renderers = main.GetComponentsInChildren<InstanceRenderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] != null)
                        renderers[i].Clear();
                }
                main.gameObject.SetActive(false);
            }

            Transform extra = transform.Find(ExtraVisualRootName);
            if (extra != null)
            {
                // Extra batches and fallback objects live under one root, so destroying it removes
                // all of them at once. It is detached first: Destroy takes effect at the end of the
                // frame, and a rebuild in this frame must not find it by name and fill it.
                extra.SetParent(null);
                UnityEngine.Object.Destroy(extra.gameObject);
                _extraVisualRoot = null;
            }
        }

        private void HidePlacementGhostVisuals()
        {
            Transform ghostOnly = transform.Find("_GhostOnly");
            if (ghostOnly != null)
                ghostOnly.gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns true only when the stored string differs from the last one parsed; in that case
        /// it has also reloaded the circles.
        /// </summary>
        private bool RefreshEraseDataFromZDO()
        {
            if (_znv == null || !_znv.IsValid())
                return false;

            ZDO zdo = _znv.GetZDO();
            if (zdo == null)
                return false;

            string data = zdo.GetString("fp_erase", string.Empty);
            if (data == _eraseDataCache)
                return false;

            LoadEraseData(data);
            return true;
        }

        /// <summary>
        /// Parses "x,z,r" entries separated by ';'. Entries with the wrong field count, unparsable
        /// numbers, or a radius of zero or less are skipped, and the cache keeps the raw string.
        /// </summary>
        private void LoadEraseData(string data)
        {
            _eraseDataCache = data ?? string.Empty;
            _eraseCircles.Clear();

            if (string.IsNullOrEmpty(_eraseDataCache))
                return;

            string[] parts = _eraseDataCache.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                if (string.IsNullOrEmpty(parts[i]))
                    continue;

                string[] fields = parts[i].Split(',');
                if (fields.Length != 3)
                    continue;

                if (!float.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                    !float.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z) ||
                    !float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float r))
                    continue;

                if (r <= 0f)
                    continue;

                _eraseCircles.Add(new EraseCircle
                {
                    LocalCenter = new Vector2(x, z),
                    Radius = r
                });
            }
        }

        /// <summary>
        /// Example: a stored circle at (0,0) with r=3 makes a new circle at (1,0) with r=1.5
        /// redundant (1 + 1.5 &lt;= 3), so false is returned. A new circle at (1,0) with r=5
        /// instead removes the stored one (1 + 3 &lt;= 5).
        /// </summary>
        private bool AddEraseCircle(Vector2 localCenter, float radius)
        {
            radius = Mathf.Max(0.25f, radius);

            for (int i = 0; i < _eraseCircles.Count; i++)
            {
                EraseCircle existing = _eraseCircles[i];
                float distance = Vector2.Distance(existing.LocalCenter, localCenter);
                if (distance + radius <= existing.Radius)
                    return false;
            }

            // Walks backwards so that `RemoveAt` does not skip the element that follows.
            for (int i = _eraseCircles.Count - 1; i >= 0; i--)
            {
                EraseCircle existing = _eraseCircles[i];
                float distance = Vector2.Distance(existing.LocalCenter, localCenter);
                if (distance + existing.Radius <= radius)
                    _eraseCircles.RemoveAt(i);
            }

            _eraseCircles.Add(new EraseCircle { LocalCenter = localCenter, Radius = radius });

            // Keeps at most 128 circles and drops the oldest first, so the saved string stays
            // bounded.
            if (_eraseCircles.Count > 128)
                _eraseCircles.RemoveRange(0, _eraseCircles.Count - 128);

            return true;
        }

        /// <summary>
        /// Uses the "R" format with the invariant culture, so values read back by `LoadEraseData`
        /// match exactly on any locale.
        /// </summary>
        private string SerializeEraseCircles()
        {
            if (_eraseCircles.Count == 0)
                return string.Empty;

            StringBuilder sb = new StringBuilder(_eraseCircles.Count * 24);
            for (int i = 0; i < _eraseCircles.Count; i++)
            {
                if (i > 0)
                    sb.Append(';');

                EraseCircle c = _eraseCircles[i];
                sb.Append(c.LocalCenter.x.ToString("R", CultureInfo.InvariantCulture));
                sb.Append(',');
                sb.Append(c.LocalCenter.y.ToString("R", CultureInfo.InvariantCulture));
                sb.Append(',');
                sb.Append(c.Radius.ToString("R", CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        /// <summary>
        /// A point lying exactly on a circle's edge counts as erased.
        /// </summary>
        private bool IsErased(Vector3 worldPoint)
        {
            if (_eraseCircles.Count == 0)
                return false;

            Vector3 delta = worldPoint - transform.position;
            Vector2 local = new Vector2(delta.x, delta.z);
            for (int i = 0; i < _eraseCircles.Count; i++)
            {
                EraseCircle circle = _eraseCircles[i];
                if ((local - circle.LocalCenter).sqrMagnitude <= circle.Radius * circle.Radius)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Examples: (0,0) becomes (1,1); (0,2) becomes (2,2); (3,1) becomes (1,3).
        /// </summary>
        private static void NormalizeScaleRange(ref float min, ref float max)
        {
            if (min <= 0f && max <= 0f)
            {
                min = 1f;
                max = 1f;
                return;
            }

            if (min <= 0f)
                min = max;
            if (max <= 0f)
                max = min;
            if (max < min)
            {
                float t = min;
                min = max;
                max = t;
            }
        }

        /// <summary>
        /// Unlike `CreateUniquePlacementSeed`, this depends only on the id and the full position,
        /// including height, so every client derives the same value; zero maps to 1.
        /// </summary>
        private static int StablePositionSeed(string id, Vector3 position)
        {
            int hash = 17;
            hash = hash * 31 + ClutterCatalog.StableHash(id);
            hash = hash * 31 + Mathf.RoundToInt(position.x * 100f);
            hash = hash * 31 + Mathf.RoundToInt(position.y * 100f);
            hash = hash * 31 + Mathf.RoundToInt(position.z * 100f);
            return hash == 0 ? 1 : hash;
        }
    }
}

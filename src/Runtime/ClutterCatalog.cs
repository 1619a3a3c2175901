/*
 * Builds and caches the clutter entries from the game's ClutterSystem that can be painted, giving
 * each one identifiers that come out the same in every session. EnsureDiscovered finds the system
 * and hashes the relevant parts of its clutter list into a signature. It rebuilds the cache only
 * when that signature differs from the stored one or the cache is empty. Invalidate zeroes the
 * stored signature so that the next call rebuilds. TryGet resolves an entry by its id first and by
 * its prefab name second. Rebuild replaces the cached list and the id dictionary together.
 */
using System;
using System.Collections.Generic;
using FlowerPainter.Data;
using FlowerPainter.Utils;
using UnityEngine;

namespace FlowerPainter.Runtime
{
    public static class ClutterCatalog
    {
        private const bool IncludeAllClutterEntries = false;
        /// <summary>
        /// After every rebuild this list is sorted by prefab name and then by clutter id. Entries
        /// exposes this same list, not a copy.
        /// </summary>
        private static readonly List<DiscoveredClutter> Cached = new List<DiscoveredClutter>();
        /// <summary>
        /// Keyed by ClutterId with ordinal, case-sensitive comparison.
        /// </summary>
        private static readonly Dictionary<string, DiscoveredClutter> ById = new Dictionary<string, DiscoveredClutter>(StringComparer.Ordinal);
        /// <summary>
        /// Signature of the clutter list the cache was last built from; it is 0 after Invalidate.
        /// </summary>
        private static int _signature;

        public static IList<DiscoveredClutter> Entries => Cached;

        public static void Invalidate()
        {
            _signature = 0;
        }

        public static bool EnsureDiscovered()
        {
            // Falls back to a scene search when the static instance is not set yet; without a
            // system or clutter list nothing is discovered.
            ClutterSystem system = ClutterSystem.instance != null ? ClutterSystem.instance : UnityEngine.Object.FindFirstObjectByType<ClutterSystem>();
            if (system == null || system.m_clutter == null)
            {
                return false;
            }

            int signature = ComputeSignature(system.m_clutter);
            // An empty cache is never treated as current, so a list with nothing paintable is
            // rescanned on every call.
            if (signature == _signature && Cached.Count > 0)
            {
                return true;
            }

            Rebuild(system.m_clutter, signature);
            return Cached.Count > 0;
        }

        /// <summary>
        /// Runs discovery first, so callers need not call EnsureDiscovered. When the id is not
        /// found, it returns the first entry in sorted order whose prefab name matches exactly.
        /// With no match at all, entry is null and the result is false.
        /// </summary>
        public static bool TryGet(string clutterId, string fallbackPrefabName, out DiscoveredClutter entry)
        {
            EnsureDiscovered();

            if (!string.IsNullOrEmpty(clutterId) && ById.TryGetValue(clutterId, out entry))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(fallbackPrefabName))
            {
                for (int index = 0; index < Cached.Count; index++)
                {
                    DiscoveredClutter candidate = Cached[index];
                    if (candidate == null)
                    {
                        continue;
                    }

                    if (string.Equals(candidate.PrefabName, fallbackPrefabName, StringComparison.Ordinal))
                    {
                        entry = candidate;
                        return true;
                    }
                }
            }

            entry = null;
            return false;
        }

        private static void Rebuild(List<ClutterSystem.Clutter> source, int signature)
        {
            Cached.Clear();
            ById.Clear();

            Dictionary<string, int> prefabCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, int> nameCounts = new Dictionary<string, int>(StringComparer.Ordinal);

            for (int index = 0; index < source.Count; index++)
            {
                ClutterSystem.Clutter sourceEntry = source[index];
                // Entries that are null, have no prefab, are disabled or have an unnamed prefab
                // are skipped and take no occurrence number.
                if (sourceEntry == null || sourceEntry.m_prefab == null || !sourceEntry.m_enabled)
                {
                    continue;
                }

                string prefabName = sourceEntry.m_prefab.name ?? string.Empty;
                if (string.IsNullOrEmpty(prefabName))
                {
                    continue;
                }

                // An entry is kept if its prefab name looks like vegetation, or if the prefab has
                // an InstanceRenderer anywhere among its children, inactive ones included.
                bool vegetationLike = ReflectionUtils.LooksLikeVegetationName(prefabName);
                InstanceRenderer[] instanceRenderers = sourceEntry.m_prefab.GetComponentsInChildren<InstanceRenderer>(true);
                bool hasInstanceRenderer = instanceRenderers != null && instanceRenderers.Length > 0;
                if (!vegetationLike && !hasInstanceRenderer)
                {
                    continue;
                }

                // prefabOccurrence is the 0-based count of earlier kept entries that use the same
                // prefab.
                prefabCounts.TryGetValue(prefabName, out int prefabOccurrence);
                prefabCounts[prefabName] = prefabOccurrence + 1;

                string desiredName = !string.IsNullOrEmpty(sourceEntry.m_name) ? sourceEntry.m_name : prefabName;
                nameCounts.TryGetValue(desiredName, out int nameOccurrence);
                nameCounts[desiredName] = nameOccurrence + 1;

                // Example: two kept entries named "Grass" get the ids "Grass" and "Grass#1". An
                // entry with an empty m_name uses its prefab name instead.
                string stableClutterId = nameOccurrence == 0 ? desiredName : desiredName + "#" + nameOccurrence;
                // StableId joins the sanitized name with the 8-digit hex StableHash of
                // "id|prefab", so the same clutter list gives the same StableId in every session.
                string stableId = ReflectionUtils.SafeName(desiredName) + "_" + StableHash(stableClutterId + "|" + prefabName).ToString("X8");

                // CatalogIndex records the position in the source list, and the sort below does
                // not change it.
                DiscoveredClutter entry = new DiscoveredClutter
                {
                    ClutterId = stableClutterId,
                    StableId = stableId,
                    ClutterName = sourceEntry.m_name ?? string.Empty,
                    PrefabName = prefabName,
                    CatalogIndex = index,
                    PrefabOccurrence = prefabOccurrence,
                    Prefab = sourceEntry.m_prefab,
                    Source = sourceEntry,
                    Amount = sourceEntry.m_amount,
                    Biome = sourceEntry.m_biome,
                    VegetationLike = vegetationLike,
                    Instanced = sourceEntry.m_instanced,
                    ScaleMin = sourceEntry.m_scaleMin,
                    ScaleMax = sourceEntry.m_scaleMax,
                    MinTilt = sourceEntry.m_minTilt,
                    MaxTilt = sourceEntry.m_maxTilt,
                    RandomOffset = sourceEntry.m_randomOffset,
                    TerrainTilt = sourceEntry.m_terrainTilt,
                    SnapToWater = sourceEntry.m_snapToWater,
                    OnCleared = sourceEntry.m_onCleared,
                    OnUncleared = sourceEntry.m_onUncleared,
                    HasInstanceRenderer = hasInstanceRenderer
                };

                Cached.Add(entry);
                ById[entry.ClutterId] = entry;
            }

            // The sort ignores case for both keys, prefab name first and then clutter id, so the
            // list order, and which entry TryGet finds first by prefab name, is deterministic.
            Cached.Sort(delegate(DiscoveredClutter a, DiscoveredClutter b)
            {
                int prefabCompare = string.Compare(a.PrefabName, b.PrefabName, StringComparison.OrdinalIgnoreCase);
                if (prefabCompare != 0)
                {
                    return prefabCompare;
                }

                return string.Compare(a.ClutterId, b.ClutterId, StringComparison.OrdinalIgnoreCase);
            });

            // The signature is stored only after the cache is filled, so a matching signature
            // describes the current contents.
            _signature = signature;
        }

        /// <summary>
        /// Mixes only the count, each name, prefab name, amount, scale range and instanced flag, so
        /// changes to other fields such as biome or tilt do not trigger a rebuild. A null entry
        /// still multiplies the hash, so its position counts.
        /// </summary>
        private static int ComputeSignature(List<ClutterSystem.Clutter> source)
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + source.Count;
                for (int index = 0; index < source.Count; index++)
                {
                    ClutterSystem.Clutter entry = source[index];
                    if (entry == null)
                    {
                        hash *= 31;
                        continue;
                    }

                    hash = hash * 31 + StableHash(entry.m_name);
                    hash = hash * 31 + StableHash(entry.m_prefab != null ? entry.m_prefab.name : string.Empty);
                    hash = hash * 31 + entry.m_amount;
                    hash = hash * 31 + entry.m_scaleMin.GetHashCode();
                    hash = hash * 31 + entry.m_scaleMax.GetHashCode();
                    hash = hash * 31 + (entry.m_instanced ? 1 : 0);
                }

                return hash;
            }
        }

        /// <summary>
        /// Unlike string.GetHashCode, the result depends only on the characters, so it is the same
        /// in every process. Example: "A" gives 23*31+65 = 778. Null and the empty string both give
        /// 23.
        /// </summary>
        internal static int StableHash(string value)
        {
            unchecked
            {
                int hash = 23;
                if (value == null)
                {
                    return hash;
                }

                for (int index = 0; index < value.Length; index++)
                {
                    hash = hash * 31 + value[index];
                }

                return hash;
            }
        }
    }
}

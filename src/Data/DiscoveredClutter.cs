/*
 * A plain data holder with no behaviour. It carries a clutter definition's identifiers, source and
 * prefab together with its placement settings (scale range, tilt, random offset, and terrain,
 * water and cleared-ground rules), so that piece creation can read all of them from one object.
 */
using UnityEngine;

namespace FlowerPainter.Data
{
    // One discovered clutter entry, with the metadata needed
    // to create a Piece prefab for it.
    public sealed class DiscoveredClutter
    {
        public string ClutterId;
        public string StableId;
        public string ClutterName;
        public string PrefabName;
        public int CatalogIndex;
        public int PrefabOccurrence;
        public GameObject Prefab;
        public ClutterSystem.Clutter Source;
        public int Amount;
        public Heightmap.Biome Biome;
        public bool VegetationLike;
        public bool Instanced;
        public float ScaleMin;
        public float ScaleMax;
        public float MinTilt;
        public float MaxTilt;
        public float RandomOffset;
        public bool TerrainTilt;
        public bool SnapToWater;
        public bool OnCleared;
        public bool OnUncleared;
        public bool HasInstanceRenderer;
    }
}

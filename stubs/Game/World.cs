// Stand-in for the game's world, item and building types the add-on reads (ClutterSystem,
// ZoneSystem, ObjectDB, ItemDrop, PieceTable, Piece, WearNTear, InstanceRenderer). Not the game:
// plain holders of the fields the add-on uses, filled by the host, with the little work they do
// (the ground height, item lookup, kept instances).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public static class Heightmap
{
    /// <summary>
    /// Only None is defined here, unlike the game's Biome flags, which name each biome, so a
    /// Clutter's m_biome stays None.
    /// </summary>
    [Flags]
    public enum Biome { None = 0 }
}

public class ClutterSystem : MonoBehaviour
{
    [Serializable]
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public bool m_instanced;
        public GameObject m_prefab;
        public int m_amount = 80;
        public bool m_onUncleared = true;
        public bool m_onCleared;
        public float m_minTilt;
        public float m_maxTilt = 10f;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public float m_randomOffset;
        public bool m_terrainTilt;
        public bool m_snapToWater;
    }

    public static ClutterSystem instance;
    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_amountScale = 1f;
    public float m_grassPatchSize = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    /// <summary>The terrain height at (x, z); the host gives it.</summary>
    public Func<float, float, float> m_terrainHeight = (x, z) => 0f;
    /// <summary>Ground is loaded only this far from the origin.</summary>
    public float m_loadedRadius = 1000f;

    private void Awake() => instance = this;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        bool loaded = p.x * p.x + p.z * p.z <= m_loadedRadius * m_loadedRadius;
        height = loaded ? m_terrainHeight(p.x, p.z) : 0f;
        return loaded;
    }
}

/// <summary>Draws many copies of one mesh; this stand-in keeps the instances it is given.</summary>
public class InstanceRenderer : MonoBehaviour
{
    public Mesh m_mesh;
    public Material m_material;
    public Vector3 m_scale = Vector3.one;
    public ShadowCastingMode m_shadowCasting;
    private readonly List<(Vector3 position, Quaternion rotation, float scale)> m_instances = new List<(Vector3, Quaternion, float)>();

    public IReadOnlyList<(Vector3 position, Quaternion rotation, float scale)> Instances => m_instances;
    public void Clear() => m_instances.Clear();
    public void AddInstance(Vector3 pos, Quaternion rot, float scale) => m_instances.Add((pos, rot, scale));
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;

        [Serializable]
        public class SharedData
        {
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0 }

    /// <summary>
    /// Empty here, unlike the game's Requirement, which names an item and its amount, so a piece's
    /// m_resources carries no costs.
    /// </summary>
    [Serializable]
    public class Requirement
    {
    }

    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public PieceCategory m_category;
    public bool m_isUpgrade, m_groundPiece, m_groundOnly, m_allowAltGroundPlacement, m_cultivatedGroundOnly;
    public bool m_waterPiece, m_noInWater, m_notOnWood, m_notOnTiltingSurface, m_noClipping, m_allowedInDungeons;
    public float m_spaceRequirement;
    public bool m_canRotate = true, m_randomInitBuildRotation, m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
}

public interface IDestructible { }

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron }

    public float m_health = 100f;
    public bool m_noRoofWear, m_noSupportWear, m_supports = true, m_staticPosition;
    public bool m_burnable = true, m_ashDamageImmune, m_triggerPrivateArea, m_autoCreateFragments = true;
    public MaterialType m_materialType;
}

public class ZSyncTransform : MonoBehaviour { }

public class Pickable : MonoBehaviour { }

public class Plant : MonoBehaviour { }

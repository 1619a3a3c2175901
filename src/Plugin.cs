/*
 * BepInEx entry point. On Awake it publishes itself as Instance and binds the two painting
 * defaults in the config file. It then applies every Harmony patch class in this assembly under an
 * id equal to ModGuid, and attaches FlowerPaintSystem to its own GameObject. OnDestroy removes the
 * patches made through that Harmony instance.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using FlowerPainter.Runtime;
using UnityEngine;

namespace FlowerPainter
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "brivovel.beldevio.CalriVia";
        public const string ModName = "CalriVia";
        public const string ModVersion = "0.1.1";

        internal static Plugin Instance;
        internal static Harmony Harmony;
        internal static ConfigEntry<float> DefaultBrushRadius;
        internal static ConfigEntry<float> DefaultDensityMultiplier;

        private void Awake()
        {
            Instance = this;
            DefaultBrushRadius = Config.Bind("Painting", "DefaultBrushRadius", 4f, "Default FlowerPainter brush radius in metres. Ctrl + mouse wheel changes it at runtime (0.5-20 m). Larger radius automatically paints proportionally more instances.");
            DefaultDensityMultiplier = Config.Bind("Painting", "DefaultBrushDensity", 2f, "Default painted clutter density multiplier. 1.0 follows the ClutterSystem density basis; values above 1 are denser. Shift + mouse wheel changes it at runtime (0.25-8x).");
            Harmony = new Harmony(ModGuid);
            Harmony.PatchAll();
            // Added after the config entries and patches exist. Unity runs an added component's
            // Awake inside AddComponent when the object is active, so FlowerPaintSystem can
            // already read them.
            gameObject.AddComponent<FlowerPaintSystem>();
            Debug.Log(ModName + " " + ModVersion + " loaded");
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that threw before Harmony was created.
            if (Harmony != null) Harmony.UnpatchSelf();
        }
    }
}

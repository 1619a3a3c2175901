/*
 * Harmony postfix on the game's ZInput.GetMouseScrollWheel: a scroll of at least 0.001 reads as
 * zero for every caller while FlowerPaintPlacementGhost.ShouldConsumeMouseWheel returns true.
 */
using HarmonyLib;
using UnityEngine;
using FlowerPainter.Components;

namespace FlowerPainter.Patches
{
    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    public static class FlowerPainterMouseWheelCapturePatch
    {
        private static void Postfix(ref float __result)
        {
            if (Mathf.Abs(__result) < 0.001f) return;
            if (FlowerPaintPlacementGhost.ShouldConsumeMouseWheel()) __result = 0f;
        }
    }
}

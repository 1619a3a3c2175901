/*
 * After the game's clutter system wakes, clears the cached clutter catalog so it rebuilds, then
 * retries registering paint pieces.
 */
using FlowerPainter.Runtime;
using HarmonyLib;

namespace FlowerPainter.Patches
{
    [HarmonyPatch(typeof(ClutterSystem), "Awake")]
    public static class ClutterSystemPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            ClutterCatalog.Invalidate();
            RuntimeBootstrap.TryRegisterPieces();
        }
    }
}

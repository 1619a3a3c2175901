/*
 * When the network scene wakes, registers this mod's scene prefabs with it and then retries
 * registering the paint pieces.
 */
using FlowerPainter.Runtime;
using HarmonyLib;

namespace FlowerPainter.Patches
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ZNetScenePatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            RuntimeBootstrap.TryRegisterScenePrefabs();
            RuntimeBootstrap.TryRegisterPieces();
        }
    }
}

// Stand-in for the Harmony build that the plug-in loader ships: it has Harmony.UnpatchSelf(), which
// the NuGet Lib.Harmony lacks. This removes every patch made under the instance's id, through
// Lib.Harmony's UnpatchAll(id).
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

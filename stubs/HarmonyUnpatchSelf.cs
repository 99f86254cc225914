// Stand-in for UnpatchSelf, which the loader's own Harmony build has and Lib.Harmony does not.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

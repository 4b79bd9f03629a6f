// Stand-in for BepInEx (BepInEx.dll): UnpatchSelf, which stands for the member HarmonyX (BepInEx's Harmony fork)
// adds to Harmony; the plain Lib.Harmony lacks it. Not the real mod loader.
namespace BepInEx
{
    public static class HarmonyExtensions
    {
        // Removes only the patches made by this Harmony instance's id.
        public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

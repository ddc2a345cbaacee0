// Stand-in for the mod loader's build of the patch library, which adds UnpatchSelf to the served package's Harmony.
namespace HarmonyLib
{
    public static class HarmonyLoaderExtensions
    {
        /// <summary>Removes every patch this Harmony instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

// Stand-in: the two Harmony calls the plug-in makes that Lib.Harmony names otherwise; each hands on
// to Lib.Harmony's own call for the same work.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

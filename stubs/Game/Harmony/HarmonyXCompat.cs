// Stands in for HarmonyX's six-argument Harmony.Patch (the loader ships HarmonyX); forwards to Lib.Harmony's five-argument Patch.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXCompat
    {
        /// <summary>HarmonyX's Patch shape; an IL manipulator is not supported by Lib.Harmony, and the mod passes none.</summary>
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
            => harmony.Patch(original, prefix, postfix, transpiler, finalizer);
    }
}

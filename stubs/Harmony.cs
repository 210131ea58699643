// Stand-in for the two members of the Harmony build that BepInEx ships (HarmonyX) which Lib.Harmony,
// the package NuGet serves, lacks. Both hand on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Applies the [HarmonyPatch] attributes of one patch class.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        // Removes every patch made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

using HarmonyLib;
using UnityEngine;

namespace prinerix.ChestCategories;

/// <summary>
/// Registers every chest the game creates once the patches are in.
/// </summary>
[HarmonyPatch(typeof(Container), "Awake")]
internal static class ContainerAwakePatch
{
    private static void Postfix(Container __instance)
    {
        ChestRegistry.Register(__instance);
    }
}

/// <summary>
/// Adds the chest's category, and the key that changes it, to the text shown
/// when the player looks at a chest.
/// </summary>
[HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
internal static class ContainerHoverTextPatch
{
    private static void Postfix(Container __instance, ref string __result)
    {
        if (!Plugin.ShowOnHover.Value || !ChestRegistry.IsStorage(__instance))
        {
            return;
        }

        // Example: "Category: <color=#C8864A>Wood</color>  [F7]".
        __result += "\n" + Text.CategoryLabel + ": " + Describe(ChestTag.Get(__instance))
                    + "  [" + Plugin.MenuKeyLabel + "]";
    }

    private static string Describe(string id)
    {
        if (id.Length == 0)
        {
            return Text.NoCategory;
        }

        Category category = Categories.Get(id);
        if (category == null)
        {
            return Text.UnknownCategory(id);
        }

        string color = ColorUtility.ToHtmlStringRGB(Categories.ColorOf(category, Color.white));
        return "<color=#" + color + ">" + category.DisplayName(Text.Spanish) + "</color>";
    }
}

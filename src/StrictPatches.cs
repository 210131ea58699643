using HarmonyLib;

namespace prinerix.ChestCategories;

/// <summary>
/// Strict chests: a chest with a category refuses items of other categories
/// put in by hand. Items already inside are never touched.
/// </summary>
internal static class StrictRule
{
    /// <summary>
    /// True (and the player is told why) when the chest must refuse the item.
    /// An item without a category, or a chest without a known one, is let through.
    /// </summary>
    internal static bool Refuses(Container chest, ItemDrop.ItemData item)
    {
        if (!Plugin.StrictChests.Value || chest == null)
        {
            return false;
        }

        Category category = Categories.Get(ChestTag.Get(chest));
        Category own = Categories.Of(item);
        if (category == null || own == null || own == category)
        {
            return false;
        }

        Actions.Notify(Text.StrictBlocked(category.DisplayName(Text.Spanish)));
        return true;
    }
}

/// <summary>
/// A dragged item dropped on the open chest's grid from another grid.
/// </summary>
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
internal static class StrictDropItemPatch
{
    private static bool Prefix(InventoryGrid __instance, InventoryGrid fromInventory, ItemDrop.ItemData item,
                               ref bool __result)
    {
        InventoryGui gui = InventoryGui.instance;
        // Moves inside the chest and drops onto the player's grid (taking items out) pass.
        if (gui == null || __instance != gui.m_containerGrid || fromInventory == __instance
            || !StrictRule.Refuses(gui.m_currentContainer, item))
        {
            return true;
        }

        // Refused: the item stays where it was.
        __result = false;
        return false;
    }
}

/// <summary>
/// Shift-click on an item of the player's inventory, which moves it into the open chest.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
internal static class StrictQuickMovePatch
{
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item,
                               InventoryGrid.Modifier mod)
    {
        return mod != InventoryGrid.Modifier.Move || grid != __instance.m_playerGrid
               || !StrictRule.Refuses(__instance.m_currentContainer, item);
    }
}

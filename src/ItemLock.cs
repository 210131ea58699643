using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace prinerix.ChestCategories;

/// <summary>
/// Items the player locked with a middle click: F8 and "Order chests" leave
/// them in their slots. The lock lives in the item's own custom data, so it is
/// saved with the item wherever it goes.
/// </summary>
internal static class ItemLock
{
    private const string Key = "prinerix.ChestCategories.locked";

    // The host and the patch find the padlock on a slot by this name.
    internal const string OverlayName = "ChestCategories.Lock";

    // Slot object -> its padlock, so a slot is not searched on every refresh.
    private static readonly Dictionary<GameObject, GameObject> Overlays = new Dictionary<GameObject, GameObject>();
    private static Sprite _padlock;

    internal static bool IsLocked(ItemDrop.ItemData item) => item.m_customData.ContainsKey(Key);

    /// <summary>
    /// Locks an unlocked item and unlocks a locked one; true when it is now locked.
    /// </summary>
    internal static bool Toggle(ItemDrop.ItemData item)
    {
        if (item.m_customData.Remove(Key))
        {
            return false;
        }

        item.m_customData[Key] = "1";
        return true;
    }

    /// <summary>
    /// Toggles the item in the slot under the mouse; an empty slot does nothing.
    /// </summary>
    internal static void ToggleHovered(InventoryGrid grid)
    {
        InventoryGrid.Element element = grid.GetHoveredElement();
        ItemDrop.ItemData item = element != null
            ? grid.GetInventory().GetItemAt(element.m_pos.x, element.m_pos.y)
            : null;
        if (item == null)
        {
            return;
        }

        string name = Localization.instance.Localize(item.m_shared.m_name);
        Actions.Notify(Toggle(item) ? Text.ItemLocked(name) : Text.ItemUnlocked(name));
    }

    /// <summary>
    /// Shows or hides the padlock on one slot. A slot gets its padlock the
    /// first time it holds a locked item.
    /// </summary>
    internal static void ShowPadlock(GameObject slot, bool locked)
    {
        GameObject overlay;
        if (!Overlays.TryGetValue(slot, out overlay) || overlay == null)
        {
            if (!locked)
            {
                return;
            }

            overlay = new GameObject(OverlayName);
            overlay.transform.SetParent(slot.transform, false);
            Image image = overlay.AddComponent<Image>();
            image.sprite = Padlock;
            // Translucent, so the item's icon still shows through.
            image.color = new Color(1f, 0.85f, 0.3f, 0.35f);
            Overlays[slot] = overlay;
        }

        if (overlay.activeSelf != locked)
        {
            overlay.SetActive(locked);
        }
    }

    /// <summary>
    /// Forgets the padlocks of slots the game has destroyed (the grid was rebuilt).
    /// </summary>
    internal static void Prune()
    {
        var gone = new List<GameObject>();
        foreach (KeyValuePair<GameObject, GameObject> pair in Overlays)
        {
            if (pair.Key == null)
            {
                gone.Add(pair.Key);
            }
        }

        foreach (GameObject slot in gone)
        {
            Overlays.Remove(slot);
        }
    }

    // No padlock art ships with the plug-in yet: a blank placeholder stands in for it.
    private static Sprite Padlock
    {
        get
        {
            if (_padlock == null)
            {
                _padlock = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            }

            return _padlock;
        }
    }
}

/// <summary>
/// Runs after the game refreshes an inventory grid: takes the middle click on
/// the player's own inventory and keeps the padlocks in step with the items.
/// </summary>
[HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
internal static class ItemLockPatch
{
    private static void Postfix(InventoryGrid __instance)
    {
        Inventory inventory = __instance.GetInventory();
        Player player = Player.m_localPlayer;
        if (Plugin.MiddleClickLock.Value && Input.GetMouseButtonDown(2)
            && player != null && inventory == player.GetInventory())
        {
            ItemLock.ToggleHovered(__instance);
        }

        foreach (InventoryGrid.Element element in __instance.m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            ItemLock.ShowPadlock(element.m_go, item != null && ItemLock.IsLocked(item));
        }
    }
}

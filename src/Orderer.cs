using System;
using System.Collections.Generic;

namespace prinerix.ChestCategories;

/// <summary>
/// Lays the items of the nearby chests (and of the player's inventory) out again
/// in category order, then by name, so equal items sit together. Nothing leaves
/// its inventory; only the slots change.
/// </summary>
internal static class Orderer
{
    internal struct Report
    {
        internal int Moved;
        internal int Inventories;
        internal int Skipped;
    }

    private struct Entry
    {
        internal OrderItem Key;
        internal ItemDrop.ItemData Item;
        internal int Slot;
    }

    private static readonly List<Container> Nearby = new List<Container>(32);
    private static readonly Dictionary<Category, int> Positions = new Dictionary<Category, int>();

    internal static Report Run(Player player)
    {
        Report report = new Report();

        // The category order is the first key, so it has to be the one in the file right now.
        Categories.ReloadIfChanged();
        Positions.Clear();
        for (int i = 0; i < Categories.All.Count; i++)
        {
            Positions[Categories.All[i]] = i;
        }

        try
        {
            if (Plugin.OrderPlayerInventory.Value)
            {
                Order(player.GetInventory(), true, ref report);
            }

            if (Plugin.OrderChests.Value)
            {
                ChestRegistry.Find(player.transform.position, Plugin.Radius.Value,
                                   player.GetPlayerID(), Nearby);
                foreach (Container chest in Nearby)
                {
                    // A chest someone has open is left as it is.
                    if (ChestTag.InUse(chest))
                    {
                        continue;
                    }

                    // Claimed first, so the new slots are saved by this player.
                    ChestTag.Own(ChestRegistry.NetViewOf(chest));
                    Order(chest.GetInventory(), false, ref report);
                }
            }
        }
        finally
        {
            // Every ordered inventory is told once that it changed.
            Sorter.Release();
            Nearby.Clear();
        }

        return report;
    }

    private static void Order(Inventory inventory, bool fromPlayer, ref Report report)
    {
        if (inventory == null)
        {
            return;
        }

        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        var before = new Vector2i[items.Count];
        for (int i = 0; i < items.Count; i++)
        {
            before[i] = items[i].m_gridPos;
        }

        try
        {
            int moved = Lay(inventory, fromPlayer);
            report.Moved += moved;
            if (moved > 0)
            {
                report.Inventories++;
            }
        }
        catch (Exception e)
        {
            // Put back exactly as it was.
            for (int i = 0; i < items.Count; i++)
            {
                items[i].m_gridPos = before[i];
            }

            report.Skipped++;
            Plugin.Log.LogWarning("Could not order an inventory; it was left as it was: " + e.Message);
        }
    }

    // Returns how many items changed slot.
    private static int Lay(Inventory inventory, bool fromPlayer)
    {
        int width = inventory.GetWidth();
        int height = inventory.GetHeight();
        // The player's hotbar (row 0) is never part of the layout.
        int firstRow = fromPlayer ? 1 : 0;
        var taken = new bool[width * height];
        var entries = new List<Entry>();

        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            Vector2i pos = item.m_gridPos;
            int slot = pos.y * width + pos.x;
            if (pos.x < 0 || pos.x >= width || pos.y < 0 || pos.y >= height)
            {
                throw new InvalidOperationException($"item {item.m_shared.m_name} lies outside the grid ({pos})");
            }

            if (IsFixed(item, fromPlayer))
            {
                taken[slot] = true;
                continue;
            }

            entries.Add(new Entry { Key = KeyOf(item), Item = item, Slot = slot });
        }

        // The current slot breaks full ties, so equal stacks do not swap on every run.
        entries.Sort((a, b) =>
        {
            int byKey = Compare(a.Key, b.Key);
            return byKey != 0 ? byKey : a.Slot.CompareTo(b.Slot);
        });

        int moved = 0;
        int next = firstRow * width;
        foreach (Entry entry in entries)
        {
            while (next < taken.Length && taken[next])
            {
                next++;
            }

            if (next >= taken.Length)
            {
                throw new InvalidOperationException("more items than free slots");
            }

            if (next != entry.Slot)
            {
                if (moved == 0)
                {
                    Sorter.Hold(inventory);
                }

                entry.Item.m_gridPos = new Vector2i(next % width, next / width);
                moved++;
            }

            next++;
        }

        return moved;
    }

    // Locked, equipped and (in the player's inventory) hotbar items keep their slots.
    private static bool IsFixed(ItemDrop.ItemData item, bool fromPlayer)
    {
        return item.m_equipped || ItemLock.IsLocked(item) || (fromPlayer && item.m_gridPos.y == 0);
    }

    private static OrderItem KeyOf(ItemDrop.ItemData item)
    {
        Category category = Categories.Of(item);
        int position;
        return new OrderItem
        {
            // Items with no category come after every category.
            Category = category != null && Positions.TryGetValue(category, out position) ? position : int.MaxValue,
            Name = Localization.instance.Localize(item.m_shared.m_name),
            Id = item.m_shared.m_name,
            Quality = item.m_quality,
            Variant = item.m_variant,
        };
    }

    private static int Compare(OrderItem a, OrderItem b)
    {
        int result = a.Category.CompareTo(b.Category);
        if (result == 0) result = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
        if (result == 0) result = string.CompareOrdinal(a.Id, b.Id);
        if (result == 0) result = a.Quality.CompareTo(b.Quality);
        if (result == 0) result = a.Variant.CompareTo(b.Variant);
        return result;
    }
}

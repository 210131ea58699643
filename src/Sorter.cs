/*
 * Moves items from the player's inventory and from nearby chests into the chests tagged with each
 * item's category. Run gathers the chests within Radius, builds a map from category id to tagged
 * chests that nobody has open, then drains the player inventory (optionally) and each nearby chest
 * through Drain and Deliver. Deliver claims every chest it writes to and pauses that inventory's
 * change handler with Hold. The static buffers and Held are reset in Run's finally block, so each
 * sort starts empty and Release fires each paused handler once.
 */
using System.Collections.Generic;

namespace prinerix.ChestCategories;

/// <summary>
/// Moves the nearby items into the chests of their categories.
/// Every container that is touched is claimed first, and change notifications
/// are paused for the whole sort and delivered once at the end.
/// </summary>
internal static class Sorter
{
    /// <summary>
    /// Moved counts stack units that left their source. Stuck counts units of items that had a
    /// target category but stayed in place. HadTargets is false when no nearby chest had a known
    /// category.
    /// </summary>
    internal struct Report
    {
        internal int Moved;
        internal int Stuck;
        internal bool HadTargets;
    }

    private static readonly List<Container> Nearby = new List<Container>(32);
    /// <summary>
    /// Keyed by category id, ignoring case. Each list keeps chests in the order that
    /// ChestRegistry.Find returned them.
    /// </summary>
    private static readonly Dictionary<string, List<Container>> Targets =
        new Dictionary<string, List<Container>>(System.StringComparer.OrdinalIgnoreCase);
    private static readonly List<ItemDrop.ItemData> Snapshot = new List<ItemDrop.ItemData>(64);
    /// <summary>
    /// Maps each paused inventory to the m_onChanged handler it had before Hold replaced it with
    /// null.
    /// </summary>
    private static readonly Dictionary<Inventory, System.Action> Held =
        new Dictionary<Inventory, System.Action>();

    internal static Report Run(Player player)
    {
        Report report = new Report();

        // Categories may have been imported or edited since the startup scan.
        Categories.ReloadIfChanged();

        try
        {
            ChestRegistry.Find(player.transform.position, Plugin.Radius.Value,
                               player.GetPlayerID(), Nearby);
            CollectTargets();
            // Returning here still runs the finally block, which clears the buffers.
            report.HadTargets = Targets.Count > 0;
            if (!report.HadTargets)
            {
                return report;
            }

            if (Plugin.SortPlayerInventory.Value)
            {
                // The player inventory is drained first. A null source chest marks it as the
                // player's, so the hotbar rule applies and no source chest is claimed.
                Drain(player.GetInventory(), null, null, ref report);
            }

            foreach (Container chest in Nearby)
            {
                DrainChest(chest, ref report);
            }
        }
        finally
        {
            // Being in finally, the handlers are restored and fired even if a step above throws.
            Release();
            Nearby.Clear();
            Targets.Clear();
            Snapshot.Clear();
        }

        return report;
    }

    /// <summary>
    /// Pauses change notifications on an inventory until Release.
    /// </summary>
    internal static void Hold(Inventory inventory)
    {
        // Only the first Hold for an inventory stores its handler. A second call would otherwise
        // store the null left behind and lose the original handler.
        if (inventory != null && !Held.ContainsKey(inventory))
        {
            Held[inventory] = inventory.m_onChanged;
            inventory.m_onChanged = null;
        }
    }

    /// <summary>
    /// Restores the handlers and then notifies once per inventory, so the
    /// inventory screen, the chest grid and the weight display refresh.
    /// </summary>
    internal static void Release()
    {
        // Every handler is restored before any is invoked. That way a handler that changes another
        // held inventory finds its handler already back in place.
        foreach (KeyValuePair<Inventory, System.Action> pair in Held)
        {
            pair.Key.m_onChanged = pair.Value;
        }

        foreach (KeyValuePair<Inventory, System.Action> pair in Held)
        {
            try
            {
                // A handler that throws is logged, and the remaining handlers still run.
                pair.Value?.Invoke();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("An inventory handler failed after sorting: " + e.Message);
            }
        }

        Held.Clear();
    }

    private static void CollectTargets()
    {
        Targets.Clear();
        foreach (Container chest in Nearby)
        {
            // Chests that someone has open are never used as targets. Chests with no tag or an
            // unknown category id are skipped too.
            if (ChestTag.InUse(chest))
            {
                continue;
            }

            Category category = Categories.Get(ChestTag.Get(chest));
            if (category == null)
            {
                continue;
            }

            List<Container> list;
            if (!Targets.TryGetValue(category.Id, out list))
            {
                list = new List<Container>(4);
                Targets[category.Id] = list;
            }

            list.Add(chest);
        }
    }

    private static void DrainChest(Container chest, ref Report report)
    {
        if (ChestTag.InUse(chest))
        {
            return;
        }

        string tag = ChestTag.Get(chest);
        // Assumes ChestTag.Get returns a non-null string, with empty meaning the chest has no
        // category.
        bool hasTag = tag.Length > 0;
        Category own = hasTag ? Categories.Get(tag) : null;

        // An old category id we do not know anymore: leave it alone.
        if (hasTag && own == null)
        {
            return;
        }

        if (!hasTag && !Plugin.PullFromUncategorized.Value)
        {
            return;
        }

        // A tagged chest keeps items of its own category and hands over only items that belong to
        // other categories.
        Drain(chest.GetInventory(), chest, own, ref report);
    }

    private static void Drain(Inventory source, Container sourceChest,
                              Category sourceCategory, ref Report report)
    {
        if (source == null)
        {
            return;
        }

        Snapshot.Clear();
        // Copied first because moving items changes the inventory's list while the loop walks it.
        Snapshot.AddRange(source.GetAllItems());

        for (int i = 0; i < Snapshot.Count; i++)
        {
            ItemDrop.ItemData item = Snapshot[i];
            if (!Movable(item, sourceChest == null))
            {
                continue;
            }

            Category category = Categories.Of(item);
            // Items with no category, and items already in a chest of their own category, stay
            // where they are.
            if (category == null || category == sourceCategory)
            {
                continue;
            }

            List<Container> options;
            if (!Targets.TryGetValue(category.Id, out options))
            {
                continue;
            }

            int before = item.m_stack;
            int after = Deliver(source, sourceChest, item, options);
            // Example: a stack of 50 with 20 left after delivery adds 30 to Moved and 20 to Stuck.
            report.Moved += before - after;
            report.Stuck += after;
        }
    }

    private static bool Movable(ItemDrop.ItemData item, bool fromPlayer)
    {
        if (item == null || item.m_shared == null || item.m_equipped || item.m_shared.m_questItem)
        {
            return false;
        }

        // Locked items (middle click) are never moved.
        if (ItemLock.IsLocked(item))
        {
            return false;
        }

        // The hotbar is grid row 0 and is protected only for items coming from the player
        // inventory.
        return !fromPlayer || !Plugin.SkipHotbar.Value || item.m_gridPos.y != 0;
    }

    private static int Deliver(Inventory source, Container sourceChest,
                               ItemDrop.ItemData item, List<Container> options)
    {
        string name = item.m_shared.m_name;
        int remaining = item.m_stack;

        // First pass: a chest that already holds the item. Second: a free slot.
        for (int pass = 0; pass < 2 && remaining > 0; pass++)
        {
            for (int o = 0; o < options.Count && remaining > 0; o++)
            {
                Container chest = options[o];
                if (chest == sourceChest)
                {
                    // Skipped so that a categorised chest never receives its own items back.
                    continue;
                }

                Inventory inv = chest.GetInventory();
                if (inv == null || inv.ContainsItemByName(name) != (pass == 0))
                {
                    continue;
                }

                // Skips chests that have neither a stack with room for this item at its world
                // level nor an empty slot.
                if (inv.FindFreeStackSpace(name, item.m_worldLevel) <= 0 && !inv.HaveEmptySlot())
                {
                    continue;
                }

                Claim(chest);
                if (sourceChest != null)
                {
                    // The source has to be writable too.
                    Claim(sourceChest);
                }

                // Both inventories are held before the move so that their handlers fire only once,
                // in Release.
                Hold(source);
                Hold(inv);
                inv.MoveItemToThis(source, item);
                // The remaining amount is read from the item's stack if it is still in the source,
                // and is zero if the whole item left.
                remaining = source.ContainsItem(item) ? item.m_stack : 0;
            }
        }

        return remaining;
    }

    private static void Claim(Container chest)
    {
        // Takes the chest's net view through ChestTag.Own before its inventory is written.
        ChestTag.Own(ChestRegistry.NetViewOf(chest));
    }
}

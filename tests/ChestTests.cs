/*
 * Drives the plug-in with key presses, grid drops and clicks in the test world to check chest
 * categories and the F8 sort. ChestTests cover tagging with Shift/Ctrl+F7, hover text, the chest
 * registry, strict chests and the middle-click lock, while SortTests check where F8 sends the
 * player's items and what it leaves. Results are read back as slot text from Slot and as the last
 * HUD message, so the expected numbers follow from the stacks the world starts with. Open and
 * Middle show the inventory screen and run a frame before acting, so the grids and their slot
 * objects exist, and Middle hides it again.
 */
using System.Collections.Generic;
using System.Reflection;
using prinerix.ChestCategories.Example;
using UnityEngine;
using Xunit;

namespace prinerix.ChestCategories.Tests;

/// <summary>
/// Chests and their tags (Shift/Ctrl+F7, hover text, the registry), strict chests and the
/// middle-click lock.
/// </summary>
public class ChestTests : InWorld
{
    [Fact]
    public void ShiftF7WalksTheCategoriesAndCtrlF7WalksBack()
    {
        // "left" is built after loading, so the Awake patch registered it.
        World.Look("left");
        // Worked through from no category: Shift goes to Wood and then to Metals, and Ctrl goes
        // back to Wood and then to none. Ctrl from none wraps to the last category, Other
        // materials, and Shift from there wraps back to none. So "no category" sits between the
        // last category and the first.
        ShiftF7();
        Assert.Equal("Chest: Wood", LastMessage);
        ShiftF7();
        Assert.Equal("Chest: Metals", LastMessage);
        Assert.Equal("metals", ChestTag.Get(Chest("left")));

        CtrlF7();
        Assert.Equal("Chest: Wood", LastMessage);
        CtrlF7();
        Assert.Equal("Chest: no category", LastMessage);
        // An untagged chest reads as an empty string, not null.
        Assert.Equal("", ChestTag.Get(Chest("left")));
        CtrlF7();
        Assert.Equal("Chest: Other materials", LastMessage);
        ShiftF7();
        Assert.Equal("Chest: no category", LastMessage);
    }

    [Fact]
    public void HoverTextShowsTheCategoryInItsColour()
    {
        Container right = Chest("right");
        // The category line is appended to the game's hover text. The colour tag appears only for
        // a category that has a colour, an id that matches no category shows as "unknown (id)",
        // and turning ShowOnHover off removes the line entirely.
        Assert.Equal("Chest\n[E] Open\nCategory: no category  [F7]", right.GetHoverText());

        ChestTag.Set(right, "wood");
        Assert.Equal("Chest\n[E] Open\nCategory: <color=#C88C55>Wood</color>  [F7]", right.GetHoverText());

        ChestTag.Set(right, "gone");
        Assert.Equal("Chest\n[E] Open\nCategory: unknown (gone)  [F7]", right.GetHoverText());

        Plugin.ShowOnHover.Value = false;
        Assert.Equal("Chest\n[E] Open", right.GetHoverText());
    }

    [Fact]
    public void CycleRefusesWithoutAChestAndOnPrivateOrBusyChests()
    {
        // Looking at nothing, at a chest the player may not open, and at one someone else has open
        // each give their own refusal. The checks at the end make sure neither chest was tagged
        // anyway.
        World.Look(null);
        ShiftF7();
        Assert.Equal("Look at a chest to change its category", LastMessage);

        World.Look("vault");
        ShiftF7();
        Assert.Equal("You don't have access to this chest", LastMessage);

        World.Look("busy");
        CtrlF7();
        Assert.Equal("Someone has this chest open", LastMessage);

        Assert.Equal("", ChestTag.Get(Chest("vault")));
        Assert.Equal("", ChestTag.Get(Chest("busy")));
    }

    [Fact]
    public void RegistryKeepsBuiltChestsFromBeforeLoadingAndDropsDestroyedOnes()
    {
        // "right" was in the scene before the plug-in loaded.
        World.Look("right");
        ShiftF7();
        Assert.Equal("Chest: Wood", LastMessage);

        // A container nobody built (no Piece) is never storage.
        var crate = new GameObject("crate");
        crate.AddComponent<ZNetView>();
        Container loose = crate.AddComponent<Container>();
        // The crate is not one of the world's named chests, so the player's hover target is set
        // directly.
        World.Player.m_hovering = crate;
        ShiftF7();
        Assert.Equal("Look at a chest to change its category", LastMessage);
        Assert.Equal("", ChestTag.Get(loose));
        Assert.DoesNotContain("Category", loose.GetHoverText());

        Container right = Chest("right");
        Assert.Contains(right, Registered());
        Object.Destroy(right.gameObject);
        World.Press(KeyCode.F8);
        // Once destroyed, the chest is still in the registry but is already ignored by F8, so the
        // registry only has to be tidied later.
        Assert.Equal("No nearby chest has a category (look at one and press F7)", LastMessage);

        // Prune runs every 30 s.
        World.Wait(30f);
        // The check reads the registry's private static field through reflection.
        Assert.DoesNotContain(right, Registered());
    }

    [Fact]
    public void StrictChestRefusesOtherCategoriesByHandUntilTurnedOff()
    {
        // Tagged through the keys, as the player does.
        World.Look("right");
        ShiftF7();
        Container right = Chest("right");
        Open(right);
        InventoryGrid chest = World.Gui.m_containerGrid, mine = World.Gui.m_playerGrid;
        // Starting stacks: (2,1) Wood x30, (5,1) Stone x20 and (7,1) Wood x12. The 12 follows from
        // the 30 + 12 = 42 wood the sort tests move.
        ItemDrop.ItemData stone = Mine.GetItemAt(5, 1), wood = Mine.GetItemAt(7, 1);

        // Refused with a message, and the stone stays in its slot. The Wood drop that follows is
        // accepted.
        Assert.False(chest.DropItem(mine, stone, 20, new Vector2i(0, 0)));
        Assert.Equal("This chest is for: Wood", LastMessage);
        Assert.Equal("Stone x20", Slot(Mine, 5, 1));
        Assert.True(chest.DropItem(mine, Mine.GetItemAt(2, 1), 30, new Vector2i(0, 0)));
        Assert.Equal("Wood x30", Slot(right.GetInventory(), 0, 0));

        // The list is cleared so that the same text, checked next, must come from the shift-click
        // itself and not from the earlier drop.
        MessageHud.Shown.Clear();
        World.Gui.OnSelectedItem(mine, stone, stone.m_gridPos, InventoryGrid.Modifier.Move);
        Assert.Equal("This chest is for: Wood", LastMessage);
        Assert.Equal("Stone x20", Slot(Mine, 5, 1));
        World.Gui.OnSelectedItem(mine, wood, wood.m_gridPos, InventoryGrid.Modifier.Move);
        // The shift-clicked Wood x12 joins the Wood x30 already in the chest, making x42.
        Assert.Equal("Wood x42", Slot(right.GetInventory(), 0, 0));

        Plugin.StrictChests.Value = false;
        // With StrictChests off, the same stone drop that was refused is accepted.
        Assert.True(chest.DropItem(mine, stone, 20, new Vector2i(1, 0)));
        Assert.Equal("Stone x20", Slot(right.GetInventory(), 1, 0));
    }

    [Fact]
    public void StrictChestPassesUncategorisedItemsMovesInsideTakingOutAndUntaggedChests()
    {
        Container right = Chest("right");
        ChestTag.Set(right, "wood");
        ItemDrop.ItemData stone = World.Put(right.GetInventory(), "Stone", 15, 0, 0);
        ItemDrop.ItemData coins = World.Put(right.GetInventory(), "Coins", 10, 1, 0);
        Open(right);
        InventoryGrid chest = World.Gui.m_containerGrid, mine = World.Gui.m_playerGrid;

        // The swamp key has no category, so a Wood chest takes it. Moving Stone within the chest
        // and taking it out must both pass.
        Assert.True(chest.DropItem(mine, Mine.GetItemAt(3, 3), 1, new Vector2i(4, 0)));
        Assert.Equal("Swamp key x1", Slot(right.GetInventory(), 4, 0));
        Assert.True(chest.DropItem(chest, stone, 15, new Vector2i(2, 0)));
        Assert.True(mine.DropItem(chest, stone, 15, new Vector2i(4, 2)));
        Assert.Equal("Stone x15", Slot(Mine, 4, 2));
        // Shift-clicking out of the chest is allowed too: Coins x10 join the player's stack at
        // (6,2), giving x67.
        World.Gui.OnSelectedItem(chest, coins, coins.m_gridPos, InventoryGrid.Modifier.Move);
        Assert.Equal("Coins x67", Slot(Mine, 6, 2));
        // A plain click (no shift) picks the item up; it is not a move into the chest.
        World.Gui.OnSelectedItem(mine, stone, stone.m_gridPos, InventoryGrid.Modifier.Select);

        // A chest without a category takes anything.
        World.Gui.Hide();
        Open(Chest("left"));
        // Stone x20 from (5,1) goes into the untagged left chest with no message.
        Assert.True(chest.DropItem(mine, Mine.GetItemAt(5, 1), 20, new Vector2i(3, 0)));
        Assert.Equal("Stone x20", Slot(Chest("left").GetInventory(), 3, 0));
        Assert.DoesNotContain(MessageHud.Shown, m => m.StartsWith("This chest is for"));
    }

    [Fact]
    public void MiddleClickLocksAnItemFromF8AndUnlocksIt()
    {
        ChestTag.Set(Chest("right"), "wood");
        // Locks the Wood x30 at (2,1). Only that slot shows the padlock, and the lock is stored in
        // the item's custom data.
        Middle(2, 1);
        Assert.Equal("Locked from F8: Wood", LastMessage);
        Assert.True(Padlocked(2, 1));
        Assert.False(Padlocked(7, 1));
        // Kept in the item's own data, so it is saved with it.
        Assert.NotEmpty(Mine.GetItemAt(2, 1).m_customData);

        // Only the unlocked Wood x12 moves, and the locked x30 stays. After unlocking, the next F8
        // moves the 30 and empties the slot.
        World.Press(KeyCode.F8);
        Assert.Equal("Sorted: 12 items moved", LastMessage);
        Assert.Equal("Wood x30", Slot(Mine, 2, 1));

        Middle(2, 1);
        Assert.Equal("Unlocked: Wood", LastMessage);
        Assert.False(Padlocked(2, 1));
        World.Press(KeyCode.F8);
        Assert.Equal("Sorted: 30 items moved", LastMessage);
        Assert.Equal("empty", Slot(Mine, 2, 1));
    }

    [Fact]
    public void MiddleClickDoesNothingOnAnEmptySlotOrWhenTurnedOff()
    {
        // The first click is on an empty slot, and the second is made with the option off. Neither
        // may show a message or lock anything.
        Middle(4, 2);
        Plugin.MiddleClickLock.Value = false;
        Middle(2, 1);

        Assert.Empty(MessageHud.Shown);
        Assert.False(ItemLock.IsLocked(Mine.GetItemAt(2, 1)));
        Assert.False(Padlocked(2, 1));
    }

    private Inventory Mine => World.Player.GetInventory();

    private Container Chest(string name) => World.Chests[name];

    private static void ShiftF7() => World.Press(KeyCode.F7, KeyCode.LeftShift);

    private static void CtrlF7() => World.Press(KeyCode.F7, KeyCode.LeftControl);

    // "Wood x30", or "empty".
    internal static string Slot(Inventory inventory, int x, int y)
    {
        ItemDrop.ItemData item = inventory.GetItemAt(x, y);
        return item == null ? "empty" : Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack;
    }

    /// <summary>
    /// This reflects on a private static field named "Chests", so renaming that field breaks the
    /// registry test.
    /// </summary>
    private static HashSet<Container> Registered() => (HashSet<Container>)typeof(ChestRegistry)
        .GetField("Chests", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    private void Open(Container chest)
    {
        World.Gui.Show(chest);
        World.Frame();
    }

    // The wheel click on a slot of the inventory screen, as the example's "middle" does.
    private void Middle(int x, int y)
    {
        // Show(null) opens the player's inventory without a container, and the frame lays out the
        // slot objects. The click lands 32 from the slot object's position, with button 2 for the
        // wheel. The next frame handles it before the screen is hidden.
        World.Gui.Show(null);
        World.Frame();
        Vector3 corner = SlotObject(x, y).transform.position;
        PlayerLoop.MouseButton(2, new Vector2(corner.x + 32f, corner.y + 32f));
        World.Frame();
        World.Gui.Hide();
    }

    private GameObject SlotObject(int x, int y) =>
        World.Gui.m_playerGrid.m_elements.Find(e => e.m_pos.x == x && e.m_pos.y == y).m_go;

    private bool Padlocked(int x, int y)
    {
        // The padlock is a child object kept on the slot. A slot counts as padlocked only when
        // that child exists and is active.
        Transform padlock = SlotObject(x, y).transform.Find("ChestCategories.Lock");
        return padlock != null && padlock.gameObject.activeSelf;
    }
}

/// <summary>
/// F8: the sort rules.
/// </summary>
public class SortTests : InWorld
{
    [Fact]
    public void F8FillsChestsHoldingTheItemFirstThenFreeSlots()
    {
        Container near = World.AddChest("near", "$piece_chest", 1f, World.PlayerId);
        // Worked through: the player's wood is 30 + 12 = 42. The right chest's Wood x45 has room
        // for 5 more, making x50. The remaining 37 go to the empty, nearer chest, so 42 move and
        // both player stacks empty.
        Container right = FillButFiveWood();
        ChestTag.Set(near, "wood");

        World.Press(KeyCode.F8);

        // The farther chest already holding wood is topped up before the nearer empty one.
        Assert.Equal("Sorted: 42 items moved", LastMessage);
        Assert.Equal("Wood x50", ChestTests.Slot(right.GetInventory(), 4, 1));
        Assert.Equal("Wood x37", ChestTests.Slot(near.GetInventory(), 0, 0));
        Assert.Equal("empty", ChestTests.Slot(Mine, 2, 1));
        Assert.Equal("empty", ChestTests.Slot(Mine, 7, 1));
    }

    [Fact]
    public void F8ReportsWhatDidNotFit()
    {
        // With no second wood chest, only the 5 that fill right's stack move. They come from the
        // x30 stack, leaving 25 and 12, so 37 are reported as not fitting.
        FillButFiveWood();

        World.Press(KeyCode.F8);

        Assert.Equal("Sorted: 5 items moved, 37 did not fit", LastMessage);
        Assert.Equal("Wood x25", ChestTests.Slot(Mine, 2, 1));
        Assert.Equal("Wood x12", ChestTests.Slot(Mine, 7, 1));
    }

    [Fact]
    public void F8LeavesHotbarEquippedQuestAndLockedItems()
    {
        foreach (string id in new[] { "potions", "weapons", "meats", "wood" })
        {
            // One tagged chest for each of the four categories, so that every item held back below
            // has somewhere it could go.
            ChestTag.Set(World.AddChest(id, "$piece_chest", 2f, World.PlayerId), id);
        }

        ItemDrop.ItemData club = Mine.GetItemAt(0, 0), meat = Mine.GetItemAt(0, 1), wood = Mine.GetItemAt(2, 1);
        // The club is moved off the hotbar row to (0,2), so the club is held back only because it
        // is equipped, while the mead at (1,0) is held back by the hotbar.
        club.m_gridPos = new Vector2i(0, 2);
        meat.m_shared.m_questItem = true;
        ItemLock.Toggle(wood);

        World.Press(KeyCode.F8);
        // Only the unlocked Wood x12 moves. With every reason turned off, the rest also move: 3
        // mead + 1 club + 4 meat + 30 wood = 38.
        Assert.Equal("Sorted: 12 items moved", LastMessage);
        Assert.Equal("Minor healing mead x3", ChestTests.Slot(Mine, 1, 0));
        Assert.Equal("Club x1", ChestTests.Slot(Mine, 0, 2));
        Assert.Equal("Raw meat x4", ChestTests.Slot(Mine, 0, 1));
        Assert.Equal("Wood x30", ChestTests.Slot(Mine, 2, 1));

        // Each would have moved but for its reason.
        Plugin.SkipHotbar.Value = false;
        club.m_equipped = false;
        meat.m_shared.m_questItem = false;
        ItemLock.Toggle(wood);
        World.Press(KeyCode.F8);
        Assert.Equal("Sorted: 38 items moved", LastMessage);
    }

    [Fact]
    public void F8LeavesOpenAndUnknownChestsAndPullsFromUncategorisedOnlyWhenAsked()
    {
        Container left = Chest("left"), busy = Chest("busy");
        // The busy chest is tagged stone and holds Wood x5. The left chest is tagged with an id
        // that matches no category, and holds Wood x10 at (4,0).
        ChestTag.Set(Chest("right"), "wood");
        ChestTag.Set(busy, "stone");
        World.Put(busy.GetInventory(), "Wood", 5, 0, 0);
        ChestTag.Set(left, "gone");

        World.Press(KeyCode.F8);
        // 42 wood go to the right chest. The stone stays, because its only chest is open by
        // someone, and neither the busy nor the unknown chest is touched.
        Assert.Equal("Sorted: 42 items moved", LastMessage);
        Assert.Equal("Stone x20", ChestTests.Slot(Mine, 5, 1));
        Assert.Equal("Wood x5", ChestTests.Slot(busy.GetInventory(), 0, 0));
        Assert.Equal("Wood x10", ChestTests.Slot(left.GetInventory(), 4, 0));

        ChestTag.Set(left, "");
        World.Press(KeyCode.F8);
        // Once left is untagged, there is nothing left to move: the player's wood is gone and the
        // stone has no free chest.
        Assert.Equal("Nothing to sort", LastMessage);
        Assert.Equal("Wood x10", ChestTests.Slot(left.GetInventory(), 4, 0));

        Plugin.PullFromUncategorized.Value = true;
        World.Press(KeyCode.F8);
        // Pulling from uncategorised chests moves left's Wood x10 to the wood chest, while the
        // busy chest's Wood x5 stays.
        Assert.Equal("Sorted: 10 items moved", LastMessage);
        Assert.Equal("empty", ChestTests.Slot(left.GetInventory(), 4, 0));
        Assert.Equal("Wood x5", ChestTests.Slot(busy.GetInventory(), 0, 0));
    }

    private Inventory Mine => World.Player.GetInventory();

    private Container Chest(string name) => World.Chests[name];

    // "right" tagged Wood, its last slot Wood x45 and the other nine one stone each.
    private Container FillButFiveWood()
    {
        Container right = Chest("right");
        for (int slot = 0; slot < 9; slot++)
        {
            // slot % 5 and slot / 5 fill (0,0) to (4,0) and then (0,1) to (3,1). Slot 8 lands at
            // (3,1), leaving (4,1) for the wood.
            World.Put(right.GetInventory(), "Stone", 1, slot % 5, slot / 5);
        }

        World.Put(right.GetInventory(), "Wood", 45, 4, 1);
        ChestTag.Set(right, "wood");
        return right;
    }
}

using System.Linq;
using prinerix.ChestCategories.Example;
using UnityEngine;
using Xunit;

namespace prinerix.ChestCategories.Tests;

public class OrderTests : InWorld
{
    private const string LeftInOrder = "0,0:Woodx10 1,0:Stonex15 2,0:Coinsx100 3,0:MeadHealthMinorx2";

    private Inventory Mine => World.Player.GetInventory();

    private Inventory Chest(string name) => World.Chests[name].GetInventory();

    // "slot:prefab x stack" for every item, row by row.
    private static string Layout(Inventory inventory) => string.Join(" ", inventory.GetAllItems()
        .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
        .Select(i => $"{i.m_gridPos}:{i.m_dropPrefab.name}x{i.m_stack}"));

    [Fact]
    public void OrderChestsLaysOutTheChestsAndTheInventoryThenSaysAlreadyInOrder()
    {
        ItemLock.Toggle(Mine.GetItemAt(5, 1));  // the stone
        int changes = 0;
        Chest("left").m_onChanged += () => changes++;
        World.Press(KeyCode.F7);
        World.Click("Order chests");

        Assert.Equal("Ordered by category and name: 9 items in 2 places", LastMessage);
        Assert.True(World.Shows(LastMessage));
        // The hotbar, the equipped club and the locked stone stay; the key (no category) comes last.
        Assert.Equal("0,0:Clubx1 1,0:MeadHealthMinorx3 0,1:Woodx30 1,1:Woodx12 2,1:Coinsx57 3,1:RawMeatx4 "
            + "4,1:CryptKeyx1 5,1:Stonex20", Layout(Mine));
        Assert.Equal(LeftInOrder, Layout(Chest("left")));
        Assert.Equal(1, changes);  // told once, after the whole layout
        Assert.True(ChestRegistry.NetViewOf(World.Chests["left"]).IsOwner());

        World.Click("Order chests");
        Assert.Equal("Already in order", LastMessage);
    }

    [Fact]
    public void LockedAndEquippedItemsKeepTheirSlotsAndAChestHasNoHotbar()
    {
        ItemLock.Toggle(Chest("left").GetItemAt(1, 0));  // the coins
        Mine.GetItemAt(0, 1).m_equipped = true;          // the raw meat, outside the hotbar
        Actions.OrderNearby();
        Assert.Equal("0,0:Woodx10 1,0:Coinsx100 2,0:Stonex15 3,0:MeadHealthMinorx2", Layout(Chest("left")));
        Assert.Equal("0,0:Clubx1 1,0:MeadHealthMinorx3 0,1:RawMeatx4 1,1:Woodx30 2,1:Woodx12 3,1:Stonex20 "
            + "4,1:Coinsx57 5,1:CryptKeyx1", Layout(Mine));
    }

    [Fact]
    public void ItemsGoByCategoryPositionThenShownNameThenIdQualityAndVariant()
    {
        // Coins and stone join wood, so within one category the Spanish names decide:
        // Madera, Monedas, Piedra (their ids would give coins, stone, wood).
        Localization.instance.SetLanguage("Spanish");
        Categories.AssignItem(Categories.Get("wood"), "Coins");
        Categories.AssignItem(Categories.Get("wood"), "Stone");
        Inventory right = Chest("right");
        World.Put(right, "CryptKey", 1, 0, 0);
        World.Put(right, "MeadHealthMinor", 1, 1, 0);
        World.Put(right, "Stone", 5, 2, 0);
        World.Put(right, "Wood", 3, 3, 0).m_quality = 2;
        World.Put(right, "Coins", 5, 4, 0);
        World.Put(right, "Wood", 2, 0, 1).m_variant = 1;
        World.Put(right, "Wood", 1, 1, 1);
        // Another item also shown as "Madera" comes after by its id, not among the wood.
        World.Words("item_wood_old", "Old wood", "Madera");
        var old = new GameObject("OldWood");
        old.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_wood_old";
        ObjectDB.instance.m_items.Add(old);
        Categories.AssignItem(Categories.Get("wood"), "OldWood");
        World.Put(right, "OldWood", 4, 2, 1);

        Actions.OrderNearby();
        Assert.Equal("0,0:Woodx1 1,0:Woodx2 2,0:Woodx3 3,0:OldWoodx4 4,0:Coinsx5 0,1:Stonex5 "
            + "1,1:MeadHealthMinorx1 2,1:CryptKeyx1", Layout(right));
    }

    [Fact]
    public void OnlyTheInventoriesTheOptionsAndAccessAllowAreOrdered()
    {
        // Somebody has busy open, vault is private to another player and far is out of reach.
        string[] untouchable = { "busy", "vault", "far" };
        foreach (string name in untouchable)
        {
            World.Put(Chest(name), "Stone", 1, 0, 0);
            World.Put(Chest(name), "Wood", 1, 1, 0);
        }

        string mine = Layout(Mine);
        string left = Layout(Chest("left"));
        Plugin.OrderChests.Value = false;
        Plugin.OrderPlayerInventory.Value = false;
        Assert.Equal("Already in order", Actions.OrderNearby());
        Assert.Equal(mine, Layout(Mine));

        Plugin.OrderPlayerInventory.Value = true;
        Assert.Equal("Ordered by category and name: 6 items in 1 places", Actions.OrderNearby());
        Assert.Equal(left, Layout(Chest("left")));

        Plugin.OrderPlayerInventory.Value = false;
        Plugin.OrderChests.Value = true;
        Assert.Equal("Ordered by category and name: 4 items in 1 places", Actions.OrderNearby());
        Assert.Equal(LeftInOrder, Layout(Chest("left")));
        Assert.All(untouchable, name => Assert.Equal("0,0:Stonex1 1,0:Woodx1", Layout(Chest(name))));
    }

    [Fact]
    public void AnInventoryThatCannotBeOrderedIsLeftAsItWasAndCounted()
    {
        // The player's key lies outside the grid; the right chest holds two stacks on its last
        // slot, so it runs out of slots after moving most items.
        Mine.GetItemAt(3, 3).m_gridPos = new Vector2i(3, 9);
        Inventory right = Chest("right");
        for (int x = 0; x < 5; x++)
        {
            World.Put(right, "Stone", 1, x, 0);
            World.Put(right, "Wood", 1, x, 1);
        }
        right.GetAllItems().Add(World.Put(right, "Coins", 1, 4, 1));
        string mine = Layout(Mine);
        string full = Layout(right);

        Assert.Equal("Some place could not be ordered (see LogOutput.log)", Actions.OrderNearby());
        Assert.Equal(mine, Layout(Mine));
        Assert.Equal(full, Layout(right));
        Assert.Contains("lies outside the grid", Log);
        Assert.Contains("more items than free slots", Log);
        Assert.Contains("Order: moved 4 in 1 places, skipped 2", Log);
        Assert.Equal(LeftInOrder, Layout(Chest("left")));  // the others are ordered all the same
    }
}

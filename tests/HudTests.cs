/*
 * Tests drive the plug-in's category HUD through the example world by pressing F7, clicking drawn
 * labels, typing and turning the wheel. They then check what is drawn, the chest's tag, the last
 * message and the categories file on disk. Helpers read one category's block out of that file,
 * find an X button by the height of its row label, and close the HUD with the extra frame in which
 * input stays blocked. Each test gets a fresh world and config folder from InWorld, so tags and
 * file edits start from the same state.
 */
using System;
using System.IO;
using System.Linq;
using prinerix.ChestCategories.Example;
using UnityEngine;
using Xunit;

namespace prinerix.ChestCategories.Tests;

public class HudTests : InWorld
{
    private Container Left => World.Chests["left"];

    // What the game reads while the wheel is turned one notch.
    private static (bool TextBox, float Wheel) GameInput()
    {
        // The wheel is set one notch up, so the pair shows whether the game still sees input:
        // (true, 0f) while the HUD blocks it, (false, 1f) once it is given back.
        Input.mouseScrollDelta = new Vector2(0f, 1f);
        return (TextInput.IsVisible(), ZInput.GetMouseScrollWheel());
    }

    // Esc, then the frame in which the HUD still blocks the keys.
    private void CloseHud()
    {
        World.Press(KeyCode.Escape);
        // Without this frame the next key press would still be swallowed by the HUD, as the first
        // test's check after closing shows.
        World.Frame();
    }

    // One category's block of the categories file.
    private string Block(string id)
    {
        // Line endings are normalised so the "[id]\n" header is found whatever the file was
        // written with.
        string text = File.ReadAllText(CategoriesFile).Replace("\r\n", "\n");
        // The block must exist, since with start at -1 the following IndexOf throws
        // ArgumentOutOfRangeException.
        int start = text.IndexOf("[" + id + "]\n", StringComparison.Ordinal);
        // A block ends before the next line opening with "[", so in "[a]\nx\n[b]\n" Block("a") is
        // "[a]\nx", and the last block runs to the end of the file.
        int end = text.IndexOf("\n[", start, StringComparison.Ordinal);
        return end < 0 ? text[start..] : text[start..end];
    }

    // The X button on the rule row with that title.
    private static void ClickXOf(string row)
    {
        // The row is found by the vertical centre of the first drawn element whose text equals its
        // title.
        float y = PlayerLoop.Drawn.First(d => d.Text == row).Screen.center.y;
        // The first X whose rectangle spans that height is taken, so the X on the same row is
        // chosen without checking its x position.
        GUI.Drawn x = PlayerLoop.Drawn.First(d => d.Text == "X" && d.Screen.y <= y && y <= d.Screen.yMax);
        PlayerLoop.Click(x.Screen.center);
        World.Frame();
    }

    [Fact]
    public void F7OpensTheHudAndEscF7TheXAndTheInventoryEachCloseIt()
    {
        // The four ways to close are tried in turn on the same chest: Esc, F7 again, the X button,
        // and World.Gui.Show(null) followed by a frame.
        Action[] closers =
        {
            () => World.Press(KeyCode.Escape),
            () => World.Press(KeyCode.F7),
            () => Assert.True(World.Click("X")),
            () => { World.Gui.Show(null); World.Frame(); },
        };
        World.Look("left");
        foreach (Action close in closers)
        {
            World.Press(KeyCode.F7);
            Assert.True(CategoryHud.IsOpen);
            Assert.True(World.Shows("CHEST CATEGORIES") && World.Shows("CHEST") && World.Shows("CATEGORIES")
                && World.Shows("Esc or F7 to close"));
            Assert.True(World.Shows("Chest: Chest") && World.Shows("No category"));
            // While open, the HUD owns input: a text box reports visible and the wheel reads 0.
            Assert.Equal((true, 0f), GameInput());

            close();
            Assert.False(CategoryHud.IsOpen);
            World.Frame();
            // The frame after closing still blocks, so the closing key or click never reaches the game.
            Assert.Equal((true, 0f), GameInput());
            // Only the second frame after closing gives input back to the game.
            World.Frame();
            Assert.Equal((false, 1f), GameInput());
            World.Gui.Hide();
        }

        // With nothing looked at, the HUD still opens and offers "+ New category" but has no chest
        // line.
        World.Look(null);
        World.Press(KeyCode.F7);
        Assert.True(World.Shows("+ New category"));
        Assert.False(World.Shows("Chest: Chest"));
    }

    [Fact]
    public void ChestTabGivesTheChestLookedAtACategoryOrNone()
    {
        World.Look("left");
        World.Press(KeyCode.F7);
        Assert.True(World.Click("Wood"));
        // The tag stores the category id "wood", while the HUD line shows the name "Wood".
        Assert.Equal("wood", ChestTag.Get(Left));
        Assert.True(World.Shows("Chest: Wood"));
        Assert.True(World.Click("No category"));
        // No category is stored as an empty tag.
        Assert.Equal("", ChestTag.Get(Left));
        Assert.True(World.Shows("Chest: no category"));

        // The other player's private chest is shown, but its cells do nothing.
        CloseHud();
        World.Look("vault");
        World.Press(KeyCode.F7);
        // The click's result is not asserted; only the unchanged tag and the access message
        // matter.
        World.Click("Wood");
        Assert.Equal("", ChestTag.Get(World.Chests["vault"]));
        Assert.True(World.Shows("You don't have access to this chest"));
    }

    [Fact]
    public void AddItemsAssignsAndUnassignsThroughTheCatalogue()
    {
        ChestTag.Set(Left, "potions");  // so the HUD opens on that category
        Inventory inventory = World.Player.GetInventory();
        inventory.RemoveItem(inventory.GetItemAt(6, 2));  // the coins
        World.Look("left");
        World.Press(KeyCode.F7);
        World.Click("CATEGORIES");
        World.Click("+ Add items");
        Assert.True(World.Shows("Coins") && World.Shows("Swamp key") && World.Shows("In this category (by rule)"));

        // "My inventory" lists only what the player carries, so the removed coins drop out while
        // raw meat stays.
        World.Click("My inventory");
        Assert.True(World.Shows("Raw meat"));
        Assert.False(World.Shows("Coins"));
        // "No category" keeps the swamp key but drops raw meat.
        World.Click("No category");
        Assert.True(World.Shows("Swamp key"));
        Assert.False(World.Shows("Raw meat"));
        World.Click("All");

        World.Type("zzz");
        Assert.True(World.Shows("No item matches."));
        World.Type("mead");
        Assert.False(World.Shows("Raw meat"));
        World.Click("Minor healing mead");
        Assert.True(World.Shows(Text.ByRuleHint));
        // An item a rule already matches only shows the by-rule hint, and no item line is written
        // for it.
        Assert.DoesNotMatch(@"item = .*\bMeadHealthMinor\b", Block("potions"));

        World.Type("");
        World.Click("Stone", 2);  // 1 is the Stone category in the list
        Assert.True(World.Shows("Stone -> Potions and meads"));
        // Assigning moves the item: it is added to the potions block and leaves the stone block.
        Assert.Matches(@"item = .*\bStone\b", Block("potions"));
        Assert.DoesNotMatch(@"item = .*\bStone\b", Block("stone"));
        // A second click on the assigned item takes it out again.
        World.Click("Stone", 2);
        Assert.True(World.Shows("Stone: taken out of the category"));
        Assert.DoesNotMatch(@"item = .*\bStone\b", Block("potions"));
    }

    [Fact]
    public void ANewCategoryIsCreatedRenamedColouredAndDeletedInTheHud()
    {
        World.Press(KeyCode.F7);
        World.Click("+ New category");
        World.Click("Create");
        Assert.Equal(19, Categories.All.Count);
        World.Type("Fish bait");
        // Return confirms the typed name, and the id follows from it: "Fish bait" gives
        // "fish_bait".
        World.Press(KeyCode.Return);
        Assert.True(World.Shows("Category created: Fish bait"));
        Assert.Equal("Fish bait", Categories.Get("fish_bait").NameEn);

        // An emptied field keeps its name.
        World.Click("Fish bait", 1);  // the Spanish name
        World.Type("");
        World.Click("Fish bait");     // now only the English one shows it
        World.Type("Bait");
        World.Click("Save names");
        Assert.True(World.Shows("Saved"));
        // The emptied Spanish name kept "Fish bait" while the English one took "Bait".
        Assert.Equal(("Fish bait", "Bait"), (Categories.Get("fish_bait").NameEs, Categories.Get("fish_bait").NameEn));

        // The palette's last swatch ends the Save names row, under the right edge of "+ Add items".
        GUI.Drawn save = PlayerLoop.Drawn.First(d => d.Text == "Save names");
        GUI.Drawn add = PlayerLoop.Drawn.First(d => d.Text == "+ Add items");
        // The click lands 13 pixels inside the right edge of "+ Add items", at the height of the
        // Save names row, so moving either control moves the click.
        PlayerLoop.Click(new Vector2(add.Screen.xMax - 13f, save.Screen.center.y));
        World.Frame();
        Assert.Contains("color = " + CategoryEditor.Palette[^1], Block("fish_bait"));

        // Deletion takes two clicks; after the first the category still exists and the button
        // reads "Sure? Click again".
        World.Click("Delete category");
        Assert.NotNull(Categories.Get("fish_bait"));
        Assert.True(World.Click("Sure? Click again"));
        Assert.Null(Categories.Get("fish_bait"));
        // The message uses the current English name, Bait.
        Assert.True(World.Shows("Category deleted: Bait"));
        Assert.DoesNotContain("[fish_bait]", File.ReadAllText(CategoriesFile));
    }

    [Fact]
    public void TheWheelBringsTheListsLastRowsIntoView()
    {
        World.Press(KeyCode.F7);
        Assert.False(World.Shows("Other materials"));
        // Five notches over the Wood row scroll the category list until its last entry, Other
        // materials, is drawn.
        Assert.True(World.Wheel("Wood", 5));
        Assert.True(World.Click("Other materials"));
        Assert.True(World.Shows("Type: Misc"));

        // Scrolling back up makes Wood clickable, and one notch over Blackwood brings the
        // YggdrasilWood row into view.
        World.Wheel("Other materials", -5);
        World.Click("Wood");
        World.Wheel("Blackwood", 1);
        ClickXOf("YggdrasilWood");
        Assert.True(World.Shows("YggdrasilWood: taken out of the category"));
        Assert.DoesNotContain("YggdrasilWood", Block("wood"));
    }

    [Fact]
    public void TheXOnARuleRowRemovesAPatternOrAType()
    {
        ChestTag.Set(Left, "potions");
        World.Look("left");
        World.Press(KeyCode.F7);
        World.Click("Edit categories");
        // Rule rows are titled by kind, a name pattern as Names "..." and a type as Type: ..., and
        // their X removes that rule.
        ClickXOf("Names \"Mead*\"");
        Assert.True(World.Shows("Names \"Mead*\": taken out of the category"));
        ClickXOf("Type: Potion");
        Assert.True(World.Shows("Type: Potion: taken out of the category"));
        Assert.False(World.Shows("Names \"Mead*\""));

        string potions = Block("potions");
        Assert.DoesNotContain("Mead*", potions);
        // Only the clicked rules go: the type line is gone while the BarleyWine* pattern stays.
        Assert.DoesNotContain("type =", potions);
        Assert.Contains("BarleyWine*", potions);
    }

    [Fact]
    public void TheHudAndItsMessagesAreInSpanishWhenTheGameIs()
    {
        // Switching the game language switches the HUD's labels and the names it shows, such as
        // the chest's and the Wood category's.
        Localization.instance.SetLanguage("Spanish");
        World.Look("left");
        World.Press(KeyCode.F7);
        Assert.True(World.Shows("CATEGORÍAS DE COFRES") && World.Shows("COFRE") && World.Shows("CATEGORÍAS")
            && World.Shows("Ordenar cofres") && World.Shows("Esc o F7 para cerrar") && World.Shows("Cofre: Baúl"));
        World.Click("Madera");
        Assert.True(World.Shows("Cofre: Madera"));

        World.Click("Editar categorías");
        World.Click("+ Añadir objetos");
        Assert.True(World.Shows("Llave del pantano"));
        World.Click("Piedra");
        Assert.True(World.Shows("Piedra -> Madera"));

        CloseHud();
        // Shift with F7 gives its result as a message, so the check reads LastMessage.
        World.Press(KeyCode.F7, KeyCode.LeftShift);
        Assert.Equal("Cofre: Metales", LastMessage);
    }
}

// Stands in for the game: this program plays the host the plug-in runs in. It builds the small world
// of World.cs, loads the plug-in as the loader does and runs frames as the engine does, one command
// from standard input at a time, printing what the player sees.
//
//   dotnet run --project example -- <config folder> <world file>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace prinerix.ChestCategories.Example;

internal static class Program
{
    /// <summary>
    /// The world every command helper works on; Main sets it once, before the first command is
    /// read.
    /// </summary>
    private static World _world;

    /// <summary>A command the world can't carry out, answered with one line.</summary>
    private sealed class Refused : Exception
    {
        internal Refused(string message) : base(message) { }
    }

    /// <summary>
    /// Takes the config folder as args[0] and the world file as args[1], returns 2 without touching
    /// either when the count is wrong, and returns 0 only after the world's keys are saved back.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Say("usage: dotnet run --project example -- <config folder> <world file>");
            return 2;
        }

        // The world is built from the world file before Load, because Load loads the plug-in and
        // only then adds the other chests, so the plug-in sees them being created.
        _world = new World(args[1]);
        _world.Load(args[0]);
        Say("World: chests left (3 m), right (6 m), vault (8 m, private to another player), busy (10 m, " +
            "another player has it open), far (40 m). One command a line; quit or end of input ends.");

        string line;
        // Input ends at end of stream (ReadLine gives null) or at a line that trims to quit; both
        // fall through to the save.
        while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit")
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without being echoed.
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            Say("> " + line);
            // The slot snapshot and the message count are taken before the command, so afterwards
            // only the messages this command added and the slots it changed are printed.
            var before = Snapshot();
            int seen = MessageHud.Shown.Count;
            try
            {
                Run(line);
            }
            catch (Refused e)
            {
                Say("error: " + e.Message);
            }
            catch (Exception e)
            {
                // The engine logs what a behaviour throws and goes on with the next frame.
                Say("exception: " + e);
            }

            foreach (string message in MessageHud.Shown.Skip(seen))
            {
                Say("  message: " + message);
            }
            PrintChanges(before);
        }

        _world.Save(args[1]);
        return 0;
    }

    /// <summary>
    /// The verb is everything before the first space, matched in any case, and the rest is trimmed:
    /// "press ctrl+F7" gives verb press and rest "ctrl+F7".
    /// </summary>
    private static void Run(string line)
    {
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
        switch (verb.ToLowerInvariant())
        {
            case "look":
                // "none" clears what the player looks at. Any other name goes through Chest, whose
                // lookup ignores case, and the chest's own name is passed on, so "LEFT" still
                // reaches the chest stored as left.
                _world.Look(rest == "none" ? null : Chest(rest).name);
                World.Frame();
                break;
            case "press":
                // "shift+ctrl+F8" splits into three parts: the last is the key and each earlier
                // part must be a modifier.
                string[] keys = rest.Split('+');
                World.Press(Key(keys[^1]), keys[..^1].Select(Modifier).ToArray());
                break;
            case "click":
                Click(rest);
                break;
            case "wheel":
                Wheel(rest);
                break;
            case "type":
                World.Type(rest);
                break;
            case "wait":
                // The invariant culture makes "2.5" read the same whatever the machine's locale.
                if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                {
                    throw new Refused("wait takes seconds, e.g. wait 5");
                }
                _world.Wait(seconds);
                break;
            case "screen":
                PrintScreen();
                break;
            case "hover":
                // Only a chest set with look counts; one frame runs before the hover text is read,
                // and its lines are indented to match the rest of the output.
                Container looked = _world.Player.m_hovering != null ? _world.Player.m_hovering.GetComponent<Container>() : null;
                if (looked == null)
                {
                    throw new Refused("you are not looking at a chest (look <chest>)");
                }
                World.Frame();
                Say("  " + looked.GetHoverText().Replace("\n", "\n  "));
                break;
            case "inv":
                // The inventory screen refreshes its grid (and the padlocks on it) like this.
                _world.Gui.m_playerGrid.UpdateInventory(_world.Player.GetInventory(), _world.Player, null);
                List("your inventory", _world.Player.GetInventory());
                break;
            case "chest":
                List(Chest(rest).name, Chest(rest).GetInventory());
                break;
            case "open":
                Open(rest);
                break;
            case "close":
                _world.Gui.Hide();
                World.Frame();
                break;
            case "drag":
                // The chest and the item are both checked before any frame runs, so a refused drag
                // changes nothing.
                Inventory into = OpenChest().GetInventory();
                ItemDrop.ItemData dragged = PlayerItem(rest);
                World.Frame();
                // Slots run row by row, so the first empty slot is taken. For the left chest,
                // filled at 0,0, 1,0, 2,0 and 4,0, that is 3,0; (-1,-1) marks a full chest.
                Vector2i free = Slots(into).FirstOrDefault(s => into.GetItemAt(s.x, s.y) == null, new Vector2i(-1, -1));
                if (free.x < 0)
                {
                    throw new Refused("the chest is full");
                }
                // The whole stack is dropped from the player's grid onto the chest's grid.
                _world.Gui.m_containerGrid.DropItem(_world.Gui.m_playerGrid, dragged, dragged.m_stack, free);
                World.Frame();
                break;
            case "shift":
                // Called only so the command is refused when no chest is open.
                OpenChest();
                ItemDrop.ItemData moved = PlayerItem(rest);
                // Acts as a shift-click on the item in the player's grid.
                _world.Gui.OnSelectedItem(_world.Gui.m_playerGrid, moved, moved.m_gridPos, InventoryGrid.Modifier.Move);
                World.Frame();
                break;
            case "middle":
                Middle(Slot(rest));
                break;
            case "lang":
                // The name must be a key of the translations, such as English or Spanish as World
                // sets them up.
                if (!Localization.instance.m_translations.ContainsKey(rest))
                {
                    throw new Refused("languages: " + string.Join(", ", Localization.instance.m_translations.Keys));
                }
                Localization.instance.SetLanguage(rest);
                World.Frame();
                break;
            default:
                throw new Refused($"unknown command \"{verb}\" (look, press, click, wheel, type, wait, screen, hover, " +
                                  "inv, chest, open, close, drag, shift, middle, lang, quit)");
        }
    }

    private static void Say(string line) => System.Console.WriteLine(line);

    private static Container Chest(string name) =>
        _world.Chests.TryGetValue(name, out Container chest)
            ? chest
            : throw new Refused($"no chest named \"{name}\" ({string.Join(", ", _world.Chests.Keys)})");

    private static Container OpenChest() =>
        _world.Gui.m_currentContainer ?? throw new Refused("no chest is open (open <chest>)");

    /// <summary>
    /// Enum.TryParse also accepts numbers. IsDefined refuses numbers that match no key, and the
    /// digit check refuses the rest, so only names such as f7 or Escape pass. An empty name fails
    /// TryParse before name[0] is read.
    /// </summary>
    private static KeyCode Key(string name) =>
        Enum.TryParse(name, true, out KeyCode key) && Enum.IsDefined(key) && !char.IsDigit(name[0])
            ? key
            : throw new Refused($"unknown key \"{name}\" (F7, F8, Escape, Return...)");

    /// <summary>
    /// Each modifier maps to the left-hand key only.
    /// </summary>
    private static KeyCode Modifier(string name) => name.ToLowerInvariant() switch
    {
        "shift" => KeyCode.LeftShift,
        "ctrl" => KeyCode.LeftControl,
        _ => throw new Refused($"unknown modifier \"{name}\" (shift+, ctrl+)"),
    };

    // "x,y": a slot of the player's inventory.
    private static Vector2i Slot(string text)
    {
        // "3,1" gives x 3, y 1. The bounds come from the player's inventory size.
        string[] parts = text.Split(',');
        Inventory inventory = _world.Player.GetInventory();
        if (parts.Length != 2 || !int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int y)
            || x < 0 || y < 0 || x >= inventory.GetWidth() || y >= inventory.GetHeight())
        {
            throw new Refused($"\"{text}\" is not a slot of your inventory (x,y from 0,0 to 7,3)");
        }
        return new Vector2i(x, y);
    }

    private static ItemDrop.ItemData PlayerItem(string text)
    {
        Vector2i slot = Slot(text);
        return _world.Player.GetInventory().GetItemAt(slot.x, slot.y)
            ?? throw new Refused($"slot {slot} of your inventory is empty");
    }

    private static IEnumerable<Vector2i> Slots(Inventory inventory)
    {
        for (int y = 0; y < inventory.GetHeight(); y++)
        {
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                yield return new Vector2i(x, y);
            }
        }
    }

    // "text [n]": the n-th control on screen showing that text; "x,y": that point of the screen.
    private static void Click(string rest)
    {
        // Two numbers separated by a comma click that screen point. Anything else is a text, with
        // an optional trailing count: "Wood 2" clicks the second control showing Wood. A single
        // word that is a number stays the text, with a count of 1.
        string[] point = rest.Split(',');
        if (point.Length == 2
            && float.TryParse(point[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            && float.TryParse(point[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
        {
            PlayerLoop.Click(new Vector2(x, y));
            World.Frame();
            return;
        }

        string[] words = rest.Split(' ');
        int n = 1;
        if (words.Length > 1 && int.TryParse(words[^1], out int given))
        {
            n = given;
            rest = string.Join(" ", words[..^1]);
        }

        if (!World.Click(rest, n))
        {
            throw new Refused($"the screen shows \"{rest}\" fewer than {n} time(s) (see screen)");
        }
    }

    // "text notches": the wheel turned over the control showing that text, positive downwards.
    private static void Wheel(string rest)
    {
        // The split is at the last space, so texts may contain spaces: "Raw meat 3" turns three
        // notches over "Raw meat".
        int space = rest.LastIndexOf(' ');
        if (space < 0 || !int.TryParse(rest[(space + 1)..], out int notches))
        {
            throw new Refused("wheel takes a text and notches, e.g. wheel Wood 5");
        }

        if (!World.Wheel(rest[..space], notches))
        {
            throw new Refused($"the screen does not show \"{rest[..space]}\" (see screen)");
        }
    }

    private static void PrintScreen()
    {
        // A frame runs first so the list holds what is on screen now. Each control prints its kind
        // padded to nine characters, its text with newlines shown as " / ", its rectangle and a
        // focus mark.
        World.Frame();
        foreach (GUI.Drawn drawn in PlayerLoop.Drawn)
        {
            string focus = drawn.Focused ? " <focus>" : "";
            Say($"  {drawn.Kind,-9} \"{drawn.Text.Replace("\n", " / ")}\" {drawn.Screen}{focus}");
        }

        // The wheel is turned so its value is seen; the game reads it as the HUD lets it.
        Input.mouseScrollDelta = new Vector2(0f, 1f);
        Say($"  game input: TextInput.IsVisible()={TextInput.IsVisible()}, " +
            $"ZInput.GetMouseScrollWheel()={ZInput.GetMouseScrollWheel()}");
        // The delta is set back to zero so later frames see no scroll.
        Input.mouseScrollDelta = Vector2.zero;
    }

    private static void Open(string name)
    {
        // An empty name leaves chest null, so Show(null) opens the inventory screen with no chest.
        Container chest = name.Length > 0 ? Chest(name) : null;
        if (chest != null && chest.IsInUse())
        {
            throw new Refused("someone else has that chest open");
        }
        // A private chest opens only for the player who built it, checked against PlayerId.
        if (chest != null && chest.m_privacy == Container.PrivacySetting.Private
            && chest.GetComponent<Piece>().GetCreator() != World.PlayerId)
        {
            throw new Refused("that chest is private");
        }

        // Hiding first closes any chest already open before the new one is shown.
        _world.Gui.Hide();
        _world.Gui.Show(chest);
        World.Frame();
    }

    // The wheel click on a slot of the inventory screen, opened for it when it is closed.
    private static void Middle(Vector2i slot)
    {
        // The screen is opened only when hidden and hidden again afterwards, so it ends as it
        // started.
        bool opened = !InventoryGui.IsVisible();
        if (opened)
        {
            _world.Gui.Show(null);
        }
        World.Frame();

        // This finds the grid element for the slot and takes its position as the cell's corner.
        // With no element there, reading m_go throws, and Main prints the exception.
        Vector3 corner = _world.Gui.m_playerGrid.m_elements.Find(e => e.m_pos.x == slot.x && e.m_pos.y == slot.y)
            .m_go.transform.position;
        // Button 2 is the middle button; adding 32 to each coordinate aims inside the cell rather
        // than at its edge.
        PlayerLoop.MouseButton(2, new Vector2(corner.x + 32f, corner.y + 32f));
        World.Frame();
        if (opened)
        {
            _world.Gui.Hide();
        }
    }

    private static void List(string title, Inventory inventory)
    {
        Say($"  {title}:");
        // The padlocks can only be read from a grid that currently shows this inventory. When
        // neither does, grid is null and no item is marked locked.
        InventoryGrid grid = new[] { _world.Gui.m_playerGrid, _world.Gui.m_containerGrid }
            .FirstOrDefault(g => g.GetInventory() == inventory);
        foreach (Vector2i slot in Slots(inventory))
        {
            ItemDrop.ItemData item = inventory.GetItemAt(slot.x, slot.y);
            if (item != null)
            {
                Transform padlock = grid?.m_elements
                    .Find(e => e.m_pos.x == slot.x && e.m_pos.y == slot.y)?.m_go.transform.Find("ChestCategories.Lock");
                Say($"    {slot}: {Describe(item, item.m_stack)}{(item.m_equipped ? " equipped" : "")}" +
                    $"{(padlock != null && padlock.gameObject.activeSelf ? " locked" : "")}");
            }
        }
        if (inventory.GetAllItems().Count == 0)
        {
            Say("    (empty)");
        }
    }

    /// <summary>
    /// The name token is localized in the current language, giving text such as "Wood x30".
    /// </summary>
    private static string Describe(ItemDrop.ItemData item, int stack) =>
        Localization.instance.Localize(item.m_shared.m_name) + " x" + stack;

    /// <summary>
    /// The player's inventory comes first under "you", then each chest under its key.
    /// </summary>
    private static IEnumerable<(string Owner, Inventory Inventory)> Inventories() =>
        new[] { ("you", _world.Player.GetInventory()) }.Concat(_world.Chests.Select(c => (c.Key, c.Value.GetInventory())));

    // Slot -> the item there and its stack, to tell what a command changed.
    private static Dictionary<string, (ItemDrop.ItemData Item, int Stack)> Snapshot()
    {
        var slots = new Dictionary<string, (ItemDrop.ItemData Item, int Stack)>();
        foreach ((string owner, Inventory inventory) in Inventories())
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // The stack is stored beside the item because the same item object can change its
                // count later.
                slots[owner + " " + item.m_gridPos] = (item, item.m_stack);
            }
        }
        return slots;
    }

    private static void PrintChanges(Dictionary<string, (ItemDrop.ItemData Item, int Stack)> before)
    {
        Dictionary<string, (ItemDrop.ItemData Item, int Stack)> after = Snapshot();
        foreach ((string owner, Inventory inventory) in Inventories())
        {
            foreach (Vector2i slot in Slots(inventory))
            {
                string key = owner + " " + slot;
                bool had = before.TryGetValue(key, out var was);
                bool has = after.TryGetValue(key, out var now);
                // A slot is reported when it was filled or emptied, holds a different item object,
                // or holds the same object with another stack. Emptying a slot prints "Wood x30 ->
                // empty".
                if (had != has || had && (was.Item != now.Item || was.Stack != now.Stack))
                {
                    Say($"  {key}: {(had ? Describe(was.Item, was.Stack) : "empty")} -> " +
                        $"{(has ? Describe(now.Item, now.Stack) : "empty")}");
                }
            }
        }
    }
}

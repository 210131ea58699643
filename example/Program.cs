// Stands in for the game: this program plays the host the plug-in runs in. It builds a small world
// from the stand-ins in stubs/ (a player carrying a few items, named chests, the item database in
// English and Spanish), loads the plug-in as the loader does and runs frames as the engine does,
// one command from standard input at a time.
//
//   dotnet run --project example -- <config folder> <world file>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace prinerix.ChestCategories.Example;

internal static class Program
{
    private const float Tick = 0.1f;
    private const long PlayerId = 1001;
    private const long NeighbourId = 2002;

    // Spawn name, name token, English, Spanish, type, stack size.
    private static readonly (string Prefab, string Token, string En, string Es, ItemType Type, int Stack)[] ItemTable =
    {
        ("Wood", "item_wood", "Wood", "Madera", ItemType.Material, 50),
        ("Stone", "item_stone", "Stone", "Piedra", ItemType.Material, 50),
        ("Coins", "item_coins", "Coins", "Monedas", ItemType.Material, 999),
        ("RawMeat", "item_meat_raw", "Raw meat", "Carne cruda", ItemType.Material, 50),
        ("MeadHealthMinor", "item_mead_hp_minor", "Minor healing mead", "Hidromiel curativo menor",
            ItemType.Consumable, 10),
        ("Club", "item_club", "Club", "Garrote", ItemType.OneHandedWeapon, 1),
        ("CryptKey", "item_cryptkey", "Swamp key", "Llave del pantano", ItemType.None, 1),
    };

    private static readonly Dictionary<string, Container> Chests = new(StringComparer.OrdinalIgnoreCase);
    private static Player _player;
    private static InventoryGui _gui;

    /// <summary>A command the world can't carry out, answered with one line.</summary>
    private sealed class Refused : Exception
    {
        internal Refused(string message) : base(message) { }
    }

    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Say("usage: dotnet run --project example -- <config folder> <world file>");
            return 2;
        }

        BuildWorld(args[1]);
        // One chest is already in the scene when the plug-in loads; the rest are built after.
        AddChest("right", "$piece_chest", 6f, PlayerId);

        Paths.ConfigPath = args[0];
        Directory.CreateDirectory(args[0]);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        Container left = AddChest("left", "$piece_chest", 3f, PlayerId);
        AddChest("vault", "$piece_chestprivate", 8f, NeighbourId).m_privacy = Container.PrivacySetting.Private;
        AddChest("busy", "$piece_chest", 10f, NeighbourId).SetInUse(true);
        AddChest("far", "$piece_chest", 40f, PlayerId);
        Put(left.GetInventory(), "MeadHealthMinor", 2, 0, 0);
        Put(left.GetInventory(), "Coins", 100, 1, 0);
        Put(left.GetInventory(), "Stone", 15, 2, 0);
        Put(left.GetInventory(), "Wood", 10, 4, 0);
        Frame();
        Say("World: chests left (3 m), right (6 m), vault (8 m, private to another player), busy (10 m, " +
            "another player has it open), far (40 m). One command a line; quit or end of input ends.");

        string line;
        while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit")
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            Say("> " + line);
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

        SaveWorld(args[1]);
        return 0;
    }

    private static void BuildWorld(string worldFile)
    {
        Localization.instance = new Localization();
        Localization.instance.m_translations["English"] = new Dictionary<string, string>();
        Localization.instance.m_translations["Spanish"] = new Dictionary<string, string>();
        Words("piece_chest", "Chest", "Baúl");
        Words("piece_chestprivate", "Personal chest", "Baúl personal");
        Words("piece_container_open", "Open", "Abrir");

        ObjectDB.instance = new ObjectDB();
        foreach (var row in ItemTable)
        {
            Words(row.Token, row.En, row.Es);
            var prefab = new GameObject(row.Prefab);
            ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$" + row.Token;
            shared.m_itemType = row.Type;
            shared.m_maxStackSize = row.Stack;
            ObjectDB.instance.m_items.Add(prefab);
        }

        ZNet.instance = new ZNet { m_worldUID = 424242, m_uid = 5001 };
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZoneSystem.instance = new ZoneSystem();
        if (File.Exists(worldFile))
        {
            foreach (string key in File.ReadAllLines(worldFile).Where(l => l.Length > 0))
            {
                ZoneSystem.instance.SetGlobalKey(key);
            }
        }

        _player = new GameObject("Player").AddComponent<Player>();
        _player.m_playerID = PlayerId;
        Player.m_localPlayer = _player;
        _gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();

        // Row 0 is the hotbar.
        Inventory inventory = _player.GetInventory();
        Put(inventory, "Club", 1, 0, 0).m_equipped = true;
        Put(inventory, "MeadHealthMinor", 3, 1, 0);
        Put(inventory, "RawMeat", 4, 0, 1);
        Put(inventory, "Wood", 30, 2, 1);
        Put(inventory, "Stone", 20, 5, 1);
        Put(inventory, "Wood", 12, 7, 1);
        Put(inventory, "Coins", 57, 6, 2);
        Put(inventory, "CryptKey", 1, 3, 3);
    }

    private static void Words(string token, string english, string spanish)
    {
        Localization.instance.m_translations["English"][token] = english;
        Localization.instance.m_translations["Spanish"][token] = spanish;
    }

    private static void SaveWorld(string worldFile)
    {
        File.WriteAllLines(worldFile, ZoneSystem.instance.m_globalKeysValues
            .Select(pair => pair.Value.Length > 0 ? pair.Key + " " + pair.Value : pair.Key));
    }

    private static Container AddChest(string name, string token, float distance, long builder)
    {
        var chest = new GameObject(name);
        chest.transform.position = new Vector3(distance, 0f, 0f);
        chest.AddComponent<ZNetView>();
        chest.AddComponent<Piece>().SetCreator(builder);
        Container container = chest.AddComponent<Container>();
        container.m_name = token;
        Chests[name] = container;
        return container;
    }

    private static ItemDrop.ItemData Put(Inventory inventory, string prefab, int stack, int x, int y)
    {
        GameObject drop = ObjectDB.instance.m_items.Find(p => p.name == prefab);
        var item = new ItemDrop.ItemData
        {
            m_shared = drop.GetComponent<ItemDrop>().m_itemData.m_shared, m_dropPrefab = drop, m_stack = stack,
        };
        inventory.AddItem(item);
        item.m_gridPos = new Vector2i(x, y);
        return item;
    }

    private static void Run(string line)
    {
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
        switch (verb.ToLowerInvariant())
        {
            case "look":
                _player.m_hovering = rest == "none" ? null : Chest(rest).gameObject;
                Frame();
                break;
            case "press":
                string[] keys = rest.Split('+');
                PlayerLoop.Press(Key(keys[^1]), keys[..^1].Select(Modifier).ToArray());
                Frame();
                break;
            case "click":
                Click(rest);
                break;
            case "type":
                PlayerLoop.Type(rest);
                Frame();
                break;
            case "wait":
                if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                {
                    throw new Refused("wait takes seconds, e.g. wait 5");
                }
                for (float waited = 0f; waited < seconds; waited += Tick)
                {
                    Frame();
                }
                break;
            case "screen":
                PrintScreen();
                break;
            case "hover":
                Container looked = _player.m_hovering != null ? _player.m_hovering.GetComponent<Container>() : null;
                if (looked == null)
                {
                    throw new Refused("you are not looking at a chest (look <chest>)");
                }
                Frame();
                Say("  " + looked.GetHoverText().Replace("\n", "\n  "));
                break;
            case "inv":
                // The inventory screen refreshes its grid (and the padlocks on it) like this.
                _gui.m_playerGrid.UpdateInventory(_player.GetInventory(), _player, null);
                List("your inventory", _player.GetInventory());
                break;
            case "chest":
                List(Chest(rest).name, Chest(rest).GetInventory());
                break;
            case "open":
                Open(rest);
                break;
            case "close":
                _gui.Hide();
                Frame();
                break;
            case "drag":
                Inventory into = OpenChest().GetInventory();
                ItemDrop.ItemData dragged = PlayerItem(rest);
                Frame();
                Vector2i free = Slots(into).FirstOrDefault(s => into.GetItemAt(s.x, s.y) == null, new Vector2i(-1, -1));
                if (free.x < 0)
                {
                    throw new Refused("the chest is full");
                }
                _gui.m_containerGrid.DropItem(_gui.m_playerGrid, dragged, dragged.m_stack, free);
                Frame();
                break;
            case "shift":
                OpenChest();
                ItemDrop.ItemData moved = PlayerItem(rest);
                _gui.OnSelectedItem(_gui.m_playerGrid, moved, moved.m_gridPos, InventoryGrid.Modifier.Move);
                Frame();
                break;
            case "middle":
                Middle(Slot(rest));
                break;
            case "lang":
                if (!Localization.instance.m_translations.ContainsKey(rest))
                {
                    throw new Refused("languages: " + string.Join(", ", Localization.instance.m_translations.Keys));
                }
                Localization.instance.SetLanguage(rest);
                Frame();
                break;
            default:
                throw new Refused($"unknown command \"{verb}\" (look, press, click, type, wait, screen, hover, inv, " +
                                  "chest, open, close, drag, shift, middle, lang, quit)");
        }
    }

    private static void Frame() => PlayerLoop.Frame(Tick);

    private static void Say(string line) => System.Console.WriteLine(line);

    private static Container Chest(string name) =>
        Chests.TryGetValue(name, out Container chest)
            ? chest
            : throw new Refused($"no chest named \"{name}\" ({string.Join(", ", Chests.Keys)})");

    private static Container OpenChest() =>
        _gui.m_currentContainer ?? throw new Refused("no chest is open (open <chest>)");

    private static KeyCode Key(string name) =>
        Enum.TryParse(name, true, out KeyCode key) && Enum.IsDefined(key) && !char.IsDigit(name[0])
            ? key
            : throw new Refused($"unknown key \"{name}\" (F7, F8, Escape, Return...)");

    private static KeyCode Modifier(string name) => name.ToLowerInvariant() switch
    {
        "shift" => KeyCode.LeftShift,
        "ctrl" => KeyCode.LeftControl,
        _ => throw new Refused($"unknown modifier \"{name}\" (shift+, ctrl+)"),
    };

    // "x,y": a slot of the player's inventory.
    private static Vector2i Slot(string text)
    {
        string[] parts = text.Split(',');
        Inventory inventory = _player.GetInventory();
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
        return _player.GetInventory().GetItemAt(slot.x, slot.y)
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

    // "text [n]": the n-th control on screen showing that text.
    private static void Click(string rest)
    {
        string[] words = rest.Split(' ');
        int n = 1;
        if (words.Length > 1 && int.TryParse(words[^1], out int given))
        {
            n = given;
            rest = string.Join(" ", words[..^1]);
        }

        List<GUI.Drawn> matches = PlayerLoop.Drawn
            .Where(d => string.Equals(d.Text, rest, StringComparison.OrdinalIgnoreCase)).ToList();
        if (n < 1 || n > matches.Count)
        {
            throw new Refused($"the screen shows \"{rest}\" {matches.Count} time(s) (see screen)");
        }

        PlayerLoop.Click(matches[n - 1].Screen.center);
        Frame();
    }

    private static void PrintScreen()
    {
        Frame();
        foreach (GUI.Drawn drawn in PlayerLoop.Drawn)
        {
            string focus = drawn.Focused ? " <focus>" : "";
            Say($"  {drawn.Kind,-9} \"{drawn.Text.Replace("\n", " / ")}\" {drawn.Screen}{focus}");
        }

        // The wheel is turned so its value is seen; the game reads it as the HUD lets it.
        Input.mouseScrollDelta = new Vector2(0f, 1f);
        Say($"  game input: TextInput.IsVisible()={TextInput.IsVisible()}, " +
            $"ZInput.GetMouseScrollWheel()={ZInput.GetMouseScrollWheel()}");
        Input.mouseScrollDelta = Vector2.zero;
    }

    private static void Open(string name)
    {
        Container chest = name.Length > 0 ? Chest(name) : null;
        if (chest != null && chest.IsInUse())
        {
            throw new Refused("someone else has that chest open");
        }
        if (chest != null && chest.m_privacy == Container.PrivacySetting.Private
            && chest.GetComponent<Piece>().GetCreator() != PlayerId)
        {
            throw new Refused("that chest is private");
        }

        _gui.Hide();
        _gui.Show(chest);
        Frame();
    }

    // The wheel click on a slot of the inventory screen, opened for it when it is closed.
    private static void Middle(Vector2i slot)
    {
        bool opened = !InventoryGui.IsVisible();
        if (opened)
        {
            _gui.Show(null);
        }
        Frame();

        Vector3 corner = _gui.m_playerGrid.m_elements.Find(e => e.m_pos.x == slot.x && e.m_pos.y == slot.y)
            .m_go.transform.position;
        PlayerLoop.MouseButton(2, new Vector2(corner.x + 32f, corner.y + 32f));
        Frame();
        if (opened)
        {
            _gui.Hide();
        }
    }

    private static void List(string title, Inventory inventory)
    {
        Say($"  {title}:");
        InventoryGrid grid = new[] { _gui.m_playerGrid, _gui.m_containerGrid }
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

    private static string Describe(ItemDrop.ItemData item, int stack) =>
        Localization.instance.Localize(item.m_shared.m_name) + " x" + stack;

    private static IEnumerable<(string Owner, Inventory Inventory)> Inventories() =>
        new[] { ("you", _player.GetInventory()) }.Concat(Chests.Select(c => (c.Key, c.Value.GetInventory())));

    // Slot -> the item there and its stack, to tell what a command changed.
    private static Dictionary<string, (ItemDrop.ItemData Item, int Stack)> Snapshot()
    {
        var slots = new Dictionary<string, (ItemDrop.ItemData Item, int Stack)>();
        foreach ((string owner, Inventory inventory) in Inventories())
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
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
                if (had != has || had && (was.Item != now.Item || was.Stack != now.Stack))
                {
                    Say($"  {key}: {(had ? Describe(was.Item, was.Stack) : "empty")} -> " +
                        $"{(has ? Describe(now.Item, now.Stack) : "empty")}");
                }
            }
        }
    }
}

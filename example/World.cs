// Stands in for the game's world: the stand-ins in stubs/ put together as a small world (a player
// carrying a few items, named chests, the item database in English and Spanish, the world's global
// keys), with the plug-in loaded as the loader does and the player's hands and eyes: look, press,
// click, wheel, type. Program reads these actions from standard input; the tests call them directly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace prinerix.ChestCategories.Example;

internal sealed class World : IDisposable
{
    internal const float Tick = 0.1f;
    internal const long PlayerId = 1001;
    internal const long NeighbourId = 2002;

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

    internal readonly Dictionary<string, Container> Chests = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Player Player;
    internal readonly InventoryGui Gui;
    internal Plugin Plugin;

    // The world before the plug-in loads: the player, the item database, the world's keys (read
    // from the world file when there is one) and one chest already in the scene.
    internal World(string worldFile)
    {
        MessageHud.Shown.Clear();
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
        if (worldFile != null && File.Exists(worldFile))
        {
            foreach (string key in File.ReadAllLines(worldFile).Where(l => l.Length > 0))
            {
                ZoneSystem.instance.SetGlobalKey(key);
            }
        }

        Player = new GameObject("Player").AddComponent<Player>();
        Player.m_playerID = PlayerId;
        Player.m_localPlayer = Player;
        Gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();

        // Row 0 is the hotbar.
        Inventory inventory = Player.GetInventory();
        Put(inventory, "Club", 1, 0, 0).m_equipped = true;
        Put(inventory, "MeadHealthMinor", 3, 1, 0);
        Put(inventory, "RawMeat", 4, 0, 1);
        Put(inventory, "Wood", 30, 2, 1);
        Put(inventory, "Stone", 20, 5, 1);
        Put(inventory, "Wood", 12, 7, 1);
        Put(inventory, "Coins", 57, 6, 2);
        Put(inventory, "CryptKey", 1, 3, 3);

        AddChest("right", "$piece_chest", 6f, PlayerId);
    }

    // Loads the plug-in as the loader does, then builds the rest of the chests, which the plug-in
    // sees being created.
    internal void Load(string configFolder)
    {
        Paths.ConfigPath = configFolder;
        Directory.CreateDirectory(configFolder);
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        Container left = AddChest("left", "$piece_chest", 3f, PlayerId);
        AddChest("vault", "$piece_chestprivate", 8f, NeighbourId).m_privacy = Container.PrivacySetting.Private;
        AddChest("busy", "$piece_chest", 10f, NeighbourId).SetInUse(true);
        AddChest("far", "$piece_chest", 40f, PlayerId);
        Put(left.GetInventory(), "MeadHealthMinor", 2, 0, 0);
        Put(left.GetInventory(), "Coins", 100, 1, 0);
        Put(left.GetInventory(), "Stone", 15, 2, 0);
        Put(left.GetInventory(), "Wood", 10, 4, 0);
        Frame();
    }

    internal void Save(string worldFile)
    {
        File.WriteAllLines(worldFile, ZoneSystem.instance.m_globalKeysValues
            .Select(pair => pair.Value.Length > 0 ? pair.Key + " " + pair.Value : pair.Key));
    }

    // Everything in the scene goes, the plug-in included (which unpatches the game).
    public void Dispose()
    {
        foreach (Component component in UnityEngine.Object.FindObjectsOfType<Component>())
        {
            UnityEngine.Object.Destroy(component.gameObject);
        }
        Player.m_localPlayer = null;
    }

    internal static void Words(string token, string english, string spanish)
    {
        Localization.instance.m_translations["English"][token] = english;
        Localization.instance.m_translations["Spanish"][token] = spanish;
    }

    internal Container AddChest(string name, string token, float distance, long builder)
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

    internal static ItemDrop.ItemData Put(Inventory inventory, string prefab, int stack, int x, int y)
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

    internal static void Frame() => PlayerLoop.Frame(Tick);

    internal void Wait(float seconds)
    {
        for (float waited = 0f; waited < seconds; waited += Tick)
        {
            Frame();
        }
    }

    internal void Look(string chest) => Player.m_hovering = chest == null ? null : Chests[chest].gameObject;

    internal static void Press(KeyCode key, params KeyCode[] held)
    {
        PlayerLoop.Press(key, held);
        Frame();
    }

    // The n-th control on screen (from 1) showing that text; false when there is none.
    internal static bool Click(string text, int n = 1)
    {
        if (!Find(text, n, out GUI.Drawn control))
        {
            return false;
        }

        PlayerLoop.Click(control.Screen.center);
        Frame();
        return true;
    }

    // The wheel turned over the first control on screen showing that text; false when there is none.
    internal static bool Wheel(string text, float notches)
    {
        if (!Find(text, 1, out GUI.Drawn control))
        {
            return false;
        }

        PlayerLoop.Wheel(control.Screen.center, notches);
        Frame();
        return true;
    }

    private static bool Find(string text, int n, out GUI.Drawn control)
    {
        List<GUI.Drawn> matches = PlayerLoop.Drawn
            .Where(d => d.Text == text).ToList();
        bool found = n >= 1 && n <= matches.Count;
        control = found ? matches[n - 1] : default;
        return found;
    }

    internal static void Type(string text)
    {
        PlayerLoop.Type(text);
        Frame();
    }

    internal static bool Shows(string text) =>
        PlayerLoop.Drawn.Any(d => d.Text == text);
}

/*
 * Runs as a BepInEx plugin that sets up the whole mod in Awake and then handles it frame by frame.
 * Awake binds the config entries, stops if the game access check fails, initializes the categories
 * and applies the Harmony patches in three tiers: core, HUD and optional. If those succeed, it
 * attaches the HUD window and seeds the chest registry. After that, Update prunes the registries
 * every thirty seconds, runs the shared-category sync and turns the menu and sort key presses into
 * HUD, cycling or sorting actions. The static config entries and Log are read directly by the rest
 * of the mod, so nothing may use them before Awake has run.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace prinerix.ChestCategories;

/// <summary>
/// Entry point: binds the configuration, applies the Harmony patches and
/// handles the menu and sort keys.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Used both as the BepInEx plugin id and as the Harmony id, so UnpatchSelf removes only the
    /// patches made under this id.
    /// </summary>
    public const string PluginGuid = "com.prinerix.chestcategories";
    public const string PluginName = "ChestCategories";
    public const string PluginVersion = "1.2.0";

    /// <summary>
    /// Seconds of unscaled time between prune passes. _nextPrune starts at zero, so the first
    /// Update prunes at once.
    /// </summary>
    private const float PruneInterval = 30f;

    /// <summary>
    /// Assigned from the plugin's Logger at the start of Awake so that static classes can log. It
    /// is null before that.
    /// </summary>
    internal static ManualLogSource Log;

    /// <summary>
    /// Bound once in BindConfig. Other classes read .Value from these fields, so they are null
    /// until Awake has reached BindConfig.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> MenuKey;
    internal static ConfigEntry<KeyboardShortcut> SortKey;
    internal static ConfigEntry<float> HudScale;
    internal static ConfigEntry<float> Radius;
    internal static ConfigEntry<bool> StrictChests;
    internal static ConfigEntry<bool> SortPlayerInventory;
    internal static ConfigEntry<bool> SkipHotbar;
    internal static ConfigEntry<bool> PullFromUncategorized;
    internal static ConfigEntry<bool> OrderChests;
    internal static ConfigEntry<bool> OrderPlayerInventory;
    internal static ConfigEntry<bool> MiddleClickLock;
    internal static ConfigEntry<bool> ShowOnHover;
    internal static ConfigEntry<bool> ShareCategories;

    /// <summary>
    /// Cached text of MenuKey for log lines and messages. It keeps the "F7" default until
    /// BindConfig sets it, and a SettingChanged handler keeps it current afterwards.
    /// </summary>
    internal static string MenuKeyLabel { get; private set; } = "F7";

    private Harmony _harmony;
    private float _nextPrune;
    /// <summary>
    /// A value of -1 means no local player has been seen since the last time the player was null.
    /// Otherwise it holds the unscaled time at which the player appeared.
    /// </summary>
    private float _playerSince = -1f;
    private float _nextShareSync;
    /// <summary>
    /// Set on the first sync failure and never cleared, so at most one sharing error is logged per
    /// session.
    /// </summary>
    private bool _shareReported;

    // Required patches: if one fails, the mod is disabled.
    private static readonly Type[] CorePatches = { typeof(ContainerAwakePatch) };

    // Required only for the in-game HUD.
    private static readonly Type[] HudPatches = { typeof(TextInputVisiblePatch) };

    // Independent features. A failure here (e.g. a game update moved the target)
    // must not take the rest of the mod down with it.
    private static readonly Type[] OptionalPatches =
    {
        typeof(ContainerHoverTextPatch),
        typeof(ScrollWheelPatch),
        typeof(StrictDropItemPatch),
        typeof(StrictQuickMovePatch),
        typeof(ItemLockPatch)
    };

    private void Awake()
    {
        Log = Logger;
        BindConfig();

        // Checked before any patch is applied. Setting enabled to false stops Unity from calling
        // Update, so no keys are handled, and _harmony stays null.
        if (!GameAccess.Ready)
        {
            Logger.LogError("Valheim internals changed (Container.CheckAccess/m_nview not found); mod disabled.");
            enabled = false;
            return;
        }

        Categories.Initialize();

        // Created only after the access check passes, so OnDestroy must allow for a null _harmony.
        _harmony = new Harmony(PluginGuid);
        if (!ApplyPatches())
        {
            enabled = false;
            return;
        }

        // The HUD window is added to the plugin's own GameObject, and only after the core patches
        // have applied.
        CategoryHud.Window = gameObject.AddComponent<CategoryHudWindow>();

        ChestRegistry.SeedFromScene();
        // The message reports "HUD" or "category cycle" from CategoryHud.Available, which
        // ApplyPatches has just set.
        Logger.LogInfo(
            $"{PluginName} {PluginVersion} loaded ({MenuKeyLabel} opens the {(CategoryHud.Available ? "HUD" : "category cycle")}, {SortKey.Value} sorts)");
    }

    private void BindConfig()
    {
        MenuKey = Config.Bind("Keys", "MenuKey", new KeyboardShortcut(KeyCode.F7),
            "Opens the category HUD (look at a chest first to pick its category). Shift + this key cycles the category of the chest you are looking at, Ctrl + this key cycles it backwards, without opening the HUD.");
        MenuKeyLabel = MenuKey.Value.ToString();
        // Without this handler, MenuKeyLabel would keep showing the old key after the shortcut is
        // changed in the config.
        MenuKey.SettingChanged += (_, _) => MenuKeyLabel = MenuKey.Value.ToString();

        SortKey = Config.Bind("Keys", "SortKey", new KeyboardShortcut(KeyCode.F8),
            "Sorts the chests around you: every item goes to the chest whose category it belongs to.");

        // BepInEx holds the value inside 0.5 to 2.5 through the AcceptableValueRange.
        HudScale = Config.Bind("Hud", "HudScale", 1f,
            new ConfigDescription(
                "Size of the category HUD. 1 is sized for the screen height; raise it if the text is too small.",
                new AcceptableValueRange<float>(0.5f, 2.5f)));

        Radius = Config.Bind("Sorting", "Radius", 20f,
            new ConfigDescription("How far from you (in metres) chests are included when sorting.",
                new AcceptableValueRange<float>(5f, 60f)));

        SortPlayerInventory = Config.Bind("Sorting", "SortPlayerInventory", true,
            "Also move the items in your inventory to the matching chests. Equipped items are never moved.");

        SkipHotbar = Config.Bind("Sorting", "SkipHotbar", true,
            "Never move items from the top row of your inventory (the hotbar).");

        PullFromUncategorized = Config.Bind("Sorting", "PullFromUncategorized", false,
            "Also empty chests that have no category into the matching categorised chests. Off by default so chests you set up on purpose (e.g. ore next to a smelter) are left alone.");

        OrderChests = Config.Bind("Sorting", "OrderChests", true,
            "The HUD's \"Order chests\" button also orders the chests around you (the ones you can use and that nobody has open). The items are put in category order, then alphabetically, so equal items sit together. Locked, equipped and hotbar items keep their slots.");

        OrderPlayerInventory = Config.Bind("Sorting", "OrderPlayerInventory", true,
            "The HUD's \"Order chests\" button also orders your inventory, outside the hotbar.");

        MiddleClickLock = Config.Bind("Sorting", "MiddleClickLock", true,
            "Middle mouse button (wheel click) on an item in your inventory locks it so F8 never moves it (a padlock shows on its slot); click it again to unlock. The lock is saved with the item.");

        StrictChests = Config.Bind("Chests", "StrictChests", true,
            "A chest with a category refuses items of other categories when you put them in by hand (drag and drop or shift-click). Items already inside are never touched. Turn off to only get sorting.");

        ShowOnHover = Config.Bind("Chests", "ShowCategoryOnHover", true,
            "Show the chest's category (and the key to change it) when you look at it.");

        ShareCategories = Config.Bind("Sharing", "ShareCategories", true,
            "Share the category list (names, colours and which items go where) with the other players of the world who have this mod: it is stored in the world, so a player who joins gets the same list and a change made by anyone reaches everyone when they close the HUD (at most a minute later if they leave it open; it is published in batches because the game keeps every revision in each connected player's character file). Works on servers that do not have the mod. Your own list is kept as .before-shared-<date> each time a different world list replaces it. Turn off to keep your own list only.");
    }

    /// <summary>
    /// Required patches have to apply; optional ones move with the game
    /// and must not take the whole mod down. CategoryHud.Available is what
    /// the key handler checks, so it has to be settled before that runs.
    /// </summary>
    private bool ApplyPatches()
    {
        // Core patches are all or nothing. The first one that throws triggers UnpatchSelf, which
        // also removes any core patch already applied, and returning false makes Awake disable the
        // plugin.
        foreach (Type type in CorePatches)
        {
            try { _harmony.PatchAll(type); }
            catch (Exception e)
            {
                Logger.LogError($"Required patch {type.Name} failed, mod disabled: {e.Message}");
                _harmony.UnpatchSelf();
                return false;
            }
        }

        // Stays true unless a HUD patch throws. A failure is logged but does not stop the
        // remaining HUD patches from being tried.
        bool hud = true;
        foreach (Type type in HudPatches)
        {
            try { _harmony.PatchAll(type); }
            catch (Exception e)
            {
                hud = false;
                Logger.LogWarning($"HUD patch {type.Name} failed ({e.Message}); the HUD is off, the key cycles categories instead.");
            }
        }

        CategoryHud.Available = hud;

        // Each optional patch is tried on its own, so one failure leaves the others and the rest
        // of the mod working.
        foreach (Type type in OptionalPatches)
        {
            try { _harmony.PatchAll(type); }
            catch (Exception e)
            {
                Logger.LogWarning($"Optional patch {type.Name} failed ({e.Message}); that feature is off.");
            }
        }

        return true;
    }

    private void OnDestroy()
    {
        // The HUD is closed before unpatching. _harmony is null here if Awake returned before
        // creating it.
        CategoryHud.Close();
        _harmony?.UnpatchSelf();
    }

    private void Update()
    {
        // Pruning runs on its timer whether or not a player exists, and it comes before the player
        // check for that reason.
        if (Time.unscaledTime >= _nextPrune)
        {
            _nextPrune = Time.unscaledTime + PruneInterval;
            ChestRegistry.Prune();
            ItemLock.Prune();
        }

        Player player = Player.m_localPlayer;
        // Called before the player checks because a null player has to reset the sync's join
        // timer. The sync also keeps running while the player is dead or teleporting.
        SyncSharedCategories(player);
        if (player == null || player.IsDead() || player.IsTeleporting())
        {
            return;
        }

        // Read before the HUD check so that the same press can close an open HUD.
        bool menuPressed = MenuKey.Value.IsDown();

        // While the HUD is open, this branch is what makes the key close it.
        if (CategoryHud.IsOpen)
        {
            // The close check ignores InputAllowed, and the sort key is not read while the HUD is
            // open.
            if (menuPressed)
            {
                CategoryHud.Close();
            }
            return;
        }

        // Detect both keys before checking chat/menus so a pressed key cannot be dropped
        // and fire later the moment the menu closes. Read state only; no events consumed.
        bool sortPressed = SortKey.Value.IsDown();
        // Returns when neither key is down, or when chat, the console, a text box, a menu, the
        // map, the inventory or a store is open.
        if ((!menuPressed && !sortPressed) || !InputAllowed())
        {
            return;
        }

        try
        {
            // If both keys go down in the same frame, only the menu action runs.
            if (menuPressed)
            {
                OnMenuKey();
            }
            else
            {
                Actions.SortNearby();
            }
        }
        catch (Exception e)
        {
            // Catching here keeps a failing action from throwing out of Update, and the full
            // exception is logged.
            Logger.LogError($"Action failed: {e}");
        }
    }

    /// <summary>
    /// Syncs the world's shared categories once the player has been in the world
    /// for a few seconds, at most once a second. Only the first failure is logged.
    /// </summary>
    private void SyncSharedCategories(Player player)
    {
        if (player == null)
        {
            // Resetting the join timer here means the three-second wait starts again each time a
            // player loads into a world.
            _playerSince = -1f;
            return;
        }

        if (_playerSince < 0f)
        {
            _playerSince = Time.unscaledTime;
        }

        // Example: if the player appears at t=100, the first sync happens at or after t=103, and
        // later syncs happen at most once per unscaled second.
        if (!ShareCategories.Value || Time.unscaledTime - _playerSince < 3f
            || Time.unscaledTime < _nextShareSync)
        {
            return;
        }

        // The next slot is set before the call, so a throwing sync is still retried only after a
        // second.
        _nextShareSync = Time.unscaledTime + 1f;
        try
        {
            // Passing whether the HUD is open lets the sync treat a list that is still being
            // edited differently.
            Categories.SyncShared(CategoryHud.IsOpen);
        }
        catch (Exception e)
        {
            if (!_shareReported)
            {
                _shareReported = true;
                Logger.LogError($"Sharing the categories failed (further errors are not logged): {e}");
            }
        }
    }

    /// <summary>
    /// With the HUD usable, the key opens it. Without it (HUD patches failed) the
    /// key keeps the original behaviour: Shift + key cycles forward, Ctrl + key
    /// cycles backwards.
    /// </summary>
    private static void OnMenuKey()
    {
        // If Ctrl and Shift are both held, the cycle goes backwards. If the HUD is unavailable, a
        // plain press cycles forwards, because cycle and backwards are both false and the open
        // branch is skipped.
        bool backwards =
            Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool cycle =
            Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        if (CategoryHud.Available && !cycle && !backwards)
        {
            Actions.OpenHud();
            return;
        }

        Actions.CycleHoveredChest(backwards);
    }

    // Whether our keys are allowed right now.
    private static bool InputAllowed()
    {
        // Returns false if any one of these windows or input modes is active.
        return !(Chat.instance != null && Chat.instance.HasFocus())
               && !Console.IsVisible()
               && !TextInput.IsVisible()
               && !Menu.IsVisible()
               && !Minimap.IsOpen()
               && !InventoryGui.IsVisible()
               && !StoreGui.IsVisible();
    }
}

/*
 * Draws a scaled, centred IMGUI panel with two tabs: one gives the targeted chest a category, and
 * the other creates, renames, colours, deletes and fills categories. Update and OnGUI both run
 * only while CategoryHud reports the panel open. Update closes the panel when the player or game
 * state no longer suits it, and OnGUI wraps the whole Draw pass in a guard. Each draw pass reads
 * the category store directly and writes to it through its static methods when a control is
 * clicked. The results show up as a timed status line in the footer. The long category, rule and
 * gallery lists go through VirtualRows, and the rule and gallery contents are cached and rebuilt
 * only when their inputs change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace prinerix.ChestCategories;

// The mod's own panel where chests get a category and categories are created,
// renamed, coloured and filled with items. Drawing is guarded in OnGUI: any
// failure closes the panel instead of breaking every frame.
internal sealed class CategoryHudWindow : MonoBehaviour
{
    // Design size — everything below is laid out at this and the whole panel is
    // drawn under one scaled matrix.
    private const float PanelMaxWidth = 920f;
    private const float PanelMaxHeight = 660f;

    // IMGUI truncates a one-line Label to the rect height and slips descenders,
    // so the row HEIGHT must hold an ascent + descent + padding at the label font
    // size, not just the font size.
    private const float RuleRowHeight = 44f;
    /// <summary>
    /// Also serves as the top offset of the category list when the inline create row is closed, and
    /// as the right-edge inset of a rule row's remove button.
    /// </summary>
    private const float ItemRowHeight = 46f;
    /// <summary>
    /// The tabs end at y 126 (90 + 36), so the content group starts just below them; ContentBottom
    /// leaves room for the footer line at height - 36.
    /// </summary>
    private const float ContentTop = 138f;
    private const float ContentBottom = 44f;

    // --- UI state -----------------------------------------------------------
    private int _tab;                    // 0 chest, 1 categories
    private string _selectedId;          // category shown on the Categories tab
    private bool _picking;               // gallery on/off
    private bool _creating;              // inline "new category" row on/off
    private bool _focusNewName;
    private bool _focusSearch;           // opening the gallery puts the caret in search
    private bool _confirmDelete;

    private int _filter;                 // 0 all, 1 in my inventory, 2 uncategorised
    private string _newName = string.Empty;
    private string _search = string.Empty;
    private string _nameEs = string.Empty;
    private string _nameEn = string.Empty;
    private Vector2 _scrollGrid;
    private Vector2 _scrollCategories;
    private Vector2 _scrollRules;
    private Vector2 _scrollItems;

    /// <summary>
    /// Id of the category whose names are loaded into _nameEs/_nameEn. Setting it to null forces
    /// those edit buffers to reload from the stored category on the next draw.
    /// </summary>
    private string _buffersFor;
    /// <summary>
    /// Footer message set by Say; it shows until _statusUntil passes on the unscaled clock, so it
    /// still times out while game time is paused.
    /// </summary>
    private string _status;
    private float _statusUntil;

    // A category's rules as one LIST, cached until they change. The virtual list
    // asks for the row count and a few rows on EVERY gui event; flattening and
    // re-reading the config then redoes for each frame what changes once.
    private string _rulesFor;
    /// <summary>
    /// Starts at -1 so the first RefreshRules call never matches the cache and always builds the
    /// list.
    /// </summary>
    private int _rulesVersion = -1;
    private string _rulesLanguage;
    private int _rulesGeneration = -1;
    private readonly List<RuleRow> _rules = new List<RuleRow>();

    // The gallery filter is read on every frame it is open; rebuilding it from
    // the full list each gui event is needless allocation behind the scroll, so
    // it is cached and only redone when what feeds it changes.
    private string _filteredSearch;
    private int _filteredFilter = -1;
    private int _filteredVersion = -1;
    private string _filteredFor;
    private int _filteredInventory = -1;
    private int _filteredGeneration = -1;
    /// <summary>
    /// Preallocated so a normal-sized catalogue fills the list without growing it; entries are
    /// references into ItemCatalog.All, not copies.
    /// </summary>
    private readonly List<CatalogEntry> _filtered = new List<CatalogEntry>(700);
    private readonly HashSet<string> _inventory = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bumped only when the set of carried prefabs actually changes, so the gallery cache is
    /// rebuilt only on a real inventory change.
    /// </summary>
    private int _inventoryStamp;
    /// <summary>
    /// Starts well in the past so the first "in my inventory" filter reads the inventory at once:
    /// unscaledTime - (-10) is above the 1-second gap.
    /// </summary>
    private float _inventoryRead = -10f;

    /// <summary>
    /// One display row of a category's contents; Key is the value handed back to the remove call
    /// chosen by Kind.
    /// </summary>
    private struct RuleRow
    {
        internal string Title;
        internal string Sub;
        internal Sprite Icon;
        internal int Kind;      // 0 item, 1 pattern, 2 type
        internal string Key;
    }

    private void Awake()
    {
        // Dormant until the hotkey; OnGUI does nothing while disabled.
        enabled = false;
    }

    /// <summary>
    /// Resets all transient UI state so each opening starts clean. With a chest the Chest tab comes
    /// first, otherwise the Categories tab. The selection follows the chest's category when it has
    /// one; if not, the previous selection is kept while it still exists, falling back to the first
    /// category, or null when there are none.
    /// </summary>
    internal void OnOpened(Container chest)
    {
        _tab = chest != null ? 0 : 1;
        _picking = false;
        _creating = false;
        _confirmDelete = false;
        _status = null;
        _search = string.Empty;
        _filter = 0;
        _buffersFor = null;
        _scrollGrid = Vector2.zero;
        _scrollCategories = Vector2.zero;
        _scrollRules = Vector2.zero;
        _scrollItems = Vector2.zero;

        var assigned = chest != null ? Categories.Get(ChestTag.Get(chest)) : null;
        if (assigned != null)
        {
            _selectedId = assigned.Id;
        }
        else if (Categories.Get(_selectedId) == null)
        {
            _selectedId = Categories.All.Count > 0 ? Categories.All[0].Id : null;
        }
    }

    /// <summary>
    /// Closes the panel when there is no living local player, the player is teleporting, or the
    /// game menu, inventory or console is showing, so the panel never stays over those screens.
    /// Escape is checked only if none of those has already closed it.
    /// </summary>
    private void Update()
    {
        if (!CategoryHud.IsOpen)
        {
            return;
        }

        bool closing = false;
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting() || Menu.IsVisible()
            || InventoryGui.IsVisible() || Console.IsVisible())
        {
            closing = true;
        }

        if (!closing && Input.GetKeyDown(KeyCode.Escape))
        {
            closing = true;
        }

        if (closing)
        {
            CategoryHud.Close();
        }
    }

    /// <summary>
    /// Unity throws ExitGUIException on purpose to end a GUI pass early, so it is rethrown
    /// untouched. Any other exception is logged and the panel closed, so a drawing fault costs one
    /// log entry instead of one per GUI event.
    /// </summary>
    private void OnGUI()
    {
        if (!CategoryHud.IsOpen)
        {
            return;
        }

        try
        {
            Draw();
        }
        catch (ExitGUIException)
        {
            throw;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"The category HUD failed and was closed: {e}");
            CategoryHud.Close();
        }
    }

    /// <summary>
    /// Lays the panel out in design units under a uniform scale and fits it into the scaled screen
    /// minus a 20-unit margin on each side. For example, a 2560x1440 screen at HudScale 1 gives
    /// scale 1440/1080 ≈ 1.333, a virtual 1920x1080 screen and the full 920x660 panel, centred.
    /// </summary>
    private void Draw()
    {
        HudStyle.Ensure();
        GUI.depth = -100;
        var previousSkin = GUI.skin;
        GUI.skin = HudStyle.Skin;

        // The clamp keeps the base scale between 0.75 (small screens) and 3 before the user's own
        // multiplier is applied.
        float scale = Mathf.Clamp(Screen.height / 1080f, 0.75f, 3f) * Plugin.HudScale.Value;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        float sw = Screen.width / scale;
        float sh = Screen.height / scale;

        float width = Mathf.Min(PanelMaxWidth, sw - 40f);
        float height = Mathf.Min(PanelMaxHeight, sh - 40f);
        var outer = new Rect((sw - width) / 2f, (sh - height) / 2f, width, height);
        GUI.BeginGroup(outer);
        // The finally blocks keep BeginGroup/EndGroup paired and put the identity matrix and
        // previous skin back even when drawing throws, so other IMGUI code is not left scaled or
        // reskinned.
        try
        {
            DrawFrame(width, height);
            DrawTabs(width);

            // A 28-unit margin on each side and the reserved header and footer bands give the tab
            // content its own group, so the tab drawers work in local coordinates from (0, 0).
            var content = new Rect(28f, ContentTop, width - 56f, height - ContentTop - ContentBottom);
            GUI.BeginGroup(content);
            try
            {
                if (_tab == 0)
                {
                    DrawChestTab(content.width, content.height);
                }
                else
                {
                    DrawCategoriesTab(content.width, content.height);
                }
            }
            finally
            {
                GUI.EndGroup();
            }

            DrawFooter(width, height);
        }
        finally
        {
            GUI.EndGroup();
            GUI.matrix = Matrix4x4.identity;
            GUI.skin = previousSkin;
        }
    }

    private void DrawFrame(float width, float height)
    {
        HudStyle.Frame(new Rect(0f, 0f, width, height));

        HudStyle.DrawTitle(new Rect(70f, 18f, width - 140f, 50f), Text.HudTitle);
        HudStyle.Divider(60f, width - 60f, 74f);

        if (GUI.Button(new Rect(width - 66f, 24f, 38f, 34f), "X", HudStyle.Button))
        {
            CategoryHud.Close();
        }
    }

    /// <summary>
    /// Switching tabs also leaves the item gallery, so returning to Categories shows the category
    /// detail rather than the picker.
    /// </summary>
    private void DrawTabs(float width)
    {
        string[] tabs = { Text.TabChest, Text.TabCategories };
        for (int i = 0; i < tabs.Length; i++)
        {
            if (GUI.Button(new Rect(28f + i * 178f, 90f, 170f, 36f), tabs[i],
                _tab == i ? HudStyle.TabOn : HudStyle.Button))
            {
                _tab = i;
                _picking = false;
            }
        }

        // The order button sits right-aligned in the tab row; its result text goes to the footer
        // status.
        if (GUI.Button(new Rect(width - 28f - 220f, 90f, 220f, 36f), Text.OrderChests, HudStyle.Button))
        {
            Say(RunOrder());
        }
    }

    /// <summary>
    /// Failures are caught here so an ordering error becomes a status message instead of reaching
    /// OnGUI's handler and closing the panel.
    /// </summary>
    private static string RunOrder()
    {
        try
        {
            return Actions.OrderNearby();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Order failed: {e}");
            return Text.OrderSkipped;
        }
    }

    /// <summary>
    /// The status message fills the space between the hint and the right edge: width - 380
    /// normally, and width - 540 when the shared-revision label takes up the right side.
    /// </summary>
    private void DrawFooter(float width, float height)
    {
        HudStyle.Shadowed(new Rect(32f, height - 36f, 300f, 26f), Text.FooterHint(Plugin.MenuKeyLabel), HudStyle.Small);

        bool shared = Categories.SharedActive && Plugin.ShareCategories.Value;
        if (shared)
        {
            HudStyle.Shadowed(new Rect(width - 190f, height - 36f, 160f, 26f),
                Text.SharedFooter(Categories.SharedRevision), HudStyle.Small);
        }

        if (_status != null && Time.unscaledTime < _statusUntil)
        {
            HudStyle.Shadowed(new Rect(340f, height - 36f, width - (shared ? 540f : 380f), 26f), _status, HudStyle.Notice);
        }
    }

    private void Say(string message)
    {
        _status = message;
        _statusUntil = Time.unscaledTime + 4f;
    }

    // --- Chest tab ----------------------------------------------------------

    private void DrawChestTab(float width, float height)
    {
        var chest = CategoryHud.Chest;
        var player = Player.m_localPlayer;
        bool valid = chest != null && player != null && ChestRegistry.IsStorage(chest);
        bool canUse = valid && ChestRegistry.CanUse(chest, player.GetPlayerID());
        string current = valid ? ChestTag.Get(chest) : string.Empty;
        var category = Categories.Get(current);

        if (!valid)
        {
            HudStyle.Shadowed(new Rect(0f, 0f, width, 60f), Text.NoChestTarget(Plugin.MenuKeyLabel), HudStyle.Wrap);
        }
        else
        {
            HudStyle.Shadowed(new Rect(0f, 0f, width, 28f), Text.ChestHeader(Localization.instance.Localize(chest.m_name)), HudStyle.Heading);

            HudStyle.Shadowed(new Rect(0f, 32f, 190f, 26f), Text.CurrentCategory + ":", HudStyle.Small);
            var saved = GUI.contentColor;
            // Tints the name with the category colour, or the dim colour when there is no
            // category; the previous content colour is restored right after.
            GUI.contentColor = Categories.ColorOf(category, HudStyle.Dim);
            // An id with no matching category is still shown, as unknown, rather than looking like
            // "no category".
            string name = category != null ? category.DisplayName(Text.Spanish)
                : current.Length > 0 ? Text.UnknownCategory(current)
                : Text.NoCategory;
            HudStyle.Shadowed(new Rect(190f, 32f, width - 190f, 26f), name, HudStyle.Plain);
            GUI.contentColor = saved;

            if (!canUse)
            {
                HudStyle.Shadowed(new Rect(width - 330f, 0f, 330f, 28f), Text.NoAccess, HudStyle.Small);
            }
        }

        // The list is every category; this chest takes one of them when picked.
        var categories = Categories.All;
        int count = categories.Count + 1; // +1 for "none"
        // Columns hold at least 250 units each, with a 16-unit scrollbar allowance and 8-unit
        // gaps. For example, a 920 panel gives 864 of content: floor(848/250) = 3 columns, each
        // (848 - 16)/3 ≈ 277 wide; with 5 categories, count 6 gives 2 rows of 54.
        int columns = Mathf.Max(1, Mathf.FloorToInt((width - 16f) / 250f));
        float cellWidth = (width - 16f - (columns - 1) * 8f) / columns;
        int rows = Mathf.CeilToInt(count / (float)columns);

        var gridView = new Rect(0f, 66f, width, height - 66f - 48f);
        var gridContent = new Rect(0f, 0f, width - 16f, rows * 54f);
        _scrollGrid = GUI.BeginScrollView(gridView, _scrollGrid, gridContent);
        for (int i = 0; i < count; i++)
        {
            var cell = new Rect((i % columns) * (cellWidth + 8f), (i / columns) * 54f, cellWidth, ItemRowHeight);
            var option = i == 0 ? null : categories[i - 1];
            // Cell 0 is "none" and is selected when the chest's tag is empty. Other cells compare
            // ids case-insensitively, matching how categories are looked up.
            bool selected = option == null
                ? current.Length == 0
                : string.Equals(current, option.Id, StringComparison.OrdinalIgnoreCase);

            DrawCategoryCell(cell, option, selected, canUse);
            // An invisible Row-style button is laid over the cell after it is drawn so the whole
            // cell is clickable; without access no button is made at all.
            if (canUse && GUI.Button(cell, GUIContent.none, HudStyle.Row))
            {
                Say(Actions.AssignChest(chest, option));
            }
        }
        GUI.EndScrollView();

        // Jumps to the Categories tab with the chest's own category selected, if it has one, so it
        // can be edited straight away.
        if (GUI.Button(new Rect(0f, height - 42f, 240f, 36f), Text.EditCategories, HudStyle.Button))
        {
            _tab = 1;
            _picking = false;
            if (category != null)
            {
                _selectedId = category.Id;
            }
        }
    }

    /// <summary>
    /// Draws one grid cell. A disabled cell is drawn at 55% alpha through GUI.color, which is
    /// restored at the end so later controls are not faded.
    /// </summary>
    private static void DrawCategoryCell(Rect rect, Category category, bool selected, bool enabled)
    {
        var saved = GUI.color;
        if (!enabled)
        {
            GUI.color = new Color(1f, 1f, 1f, 0.55f);
        }

        GUI.Box(rect, GUIContent.none, selected ? HudStyle.SlotOn : HudStyle.Slot);
        DrawTag(new Rect(rect.x + 14f, rect.y + rect.height / 2f - 9f, 14f, 18f), category);

        var textSaved = GUI.contentColor;
        GUI.contentColor = selected ? HudStyle.GoldBright : Color.white;
        HudStyle.Shadowed(new Rect(rect.x + 40f, rect.y, rect.width - 48f, rect.height),
            category == null ? Text.NoCategoryOption : category.DisplayName(Text.Spanish), HudStyle.Plain);
        GUI.contentColor = textSaved;

        GUI.color = saved;
    }

    // The colour tab actually drawn: the category colour where there is one,
    // a warm grey otherwise, both bordered dark.
    private static void DrawTag(Rect rect, Category category)
    {
        Color colour = category == null
            ? new Color(0.45f, 0.40f, 0.34f, 1f)
            : Categories.ColorOf(category, HudStyle.Dim);
        HudStyle.Fill(rect, colour);
        HudStyle.Border(rect, HudStyle.Edge, 2f);
        // The 2-unit strip of 22% white across the top inside the border gives the tab a
        // highlight.
        HudStyle.Fill(new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, 2f), new Color(1f, 1f, 1f, 0.22f));
    }

    // --- Categories tab -----------------------------------------------------

    private void DrawCategoriesTab(float width, float height)
    {
        DrawCategoryList(new Rect(0f, 0f, 250f, height));

        var detail = new Rect(266f, 0f, width - 250f - 16f, height);
        var category = Categories.Get(_selectedId);
        if (category == null)
        {
            HudStyle.Shadowed(detail, Text.SelectCategory, HudStyle.Wrap);
            return;
        }

        GUI.BeginGroup(detail);
        try
        {
            if (_picking)
            {
                DrawItemPicker(category, detail.width, detail.height);
            }
            else
            {
                DrawCategoryDetail(category, detail.width, detail.height);
            }
        }
        finally
        {
            GUI.EndGroup();
        }
    }

    private void DrawCategoryList(Rect area)
    {
        // Creation is an inline row rather than a dialog.
        float listTop;
        if (_creating)
        {
            var field = new Rect(0f, 0f, area.width, 34f);
            var evt = Event.current;
            // Enter is detected before the TextField call handles the event, and only when the
            // name field has focus. Using the event afterwards stops later controls in this pass
            // from also reacting to that key.
            bool submit = evt.type == EventType.KeyDown
                && (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                && GUI.GetNameOfFocusedControl() == "newname";
            GUI.SetNextControlName("newname");
            _newName = GUI.TextField(field, _newName, CategoryEditor.MaxNameLength, HudStyle.Field);
            // Focus is requested once after the row opens, and the flag is cleared so the caret is
            // not forced back on every later event.
            if (_focusNewName)
            {
                GUI.FocusControl("newname");
                _focusNewName = false;
            }

            if (submit)
            {
                evt.Use();
            }

            // Enter and the Create button share one path. If Categories.Create rejects the name,
            // the row stays open with the typed text.
            if (GUI.Button(new Rect(0f, 38f, area.width / 2f - 4f, 32f), Text.Create, HudStyle.Button) || submit)
            {
                CreateCategory();
            }

            if (GUI.Button(new Rect(area.width / 2f + 4f, 38f, area.width / 2f - 4f, 32f), Text.Cancel, HudStyle.Button))
            {
                _creating = false;
            }

            listTop = 78f;
        }
        else
        {
            if (GUI.Button(new Rect(0f, 0f, area.width, 36f), Text.NewCategory, HudStyle.Button))
            {
                _creating = true;
                _newName = string.Empty;
                _focusNewName = true;
            }

            // Without the create row, the list starts one row-height down, just below the New
            // Category button.
            listTop = ItemRowHeight;
        }

        var categories = Categories.All;
        // The lambda reads the same list that gives the count, so each index it is given is in
        // range; with no categories VirtualRows draws nothing.
        VirtualRows(new Rect(0f, listTop, area.width, area.height - listTop), ref _scrollCategories,
            categories.Count, 40f, (i, rect) => DrawCategoryRow(categories[i], rect));
    }

    private void DrawCategoryRow(Category category, Rect rect)
    {
        bool selected = string.Equals(category.Id, _selectedId, StringComparison.OrdinalIgnoreCase);
        GUI.Box(rect, GUIContent.none, selected ? HudStyle.SlotOn : HudStyle.Slot);
        DrawTag(new Rect(rect.x + 12f, rect.y + rect.height / 2f - 9f, 14f, 18f), category);

        var saved = GUI.contentColor;
        GUI.contentColor = selected ? HudStyle.GoldBright : Color.white;
        HudStyle.Shadowed(new Rect(rect.x + 38f, rect.y, rect.width - 44f, rect.height),
            category.DisplayName(Text.Spanish), HudStyle.Plain);
        GUI.contentColor = saved;

        // Selecting another category also closes the gallery, drops any pending delete
        // confirmation and scrolls its rules back to the top.
        if (GUI.Button(rect, GUIContent.none, HudStyle.Row))
        {
            _selectedId = category.Id;
            _picking = false;
            _confirmDelete = false;
            _scrollRules = Vector2.zero;
        }
    }

    /// <summary>
    /// After a successful create the new category is selected and the name buffers are cleared so
    /// they load from it. A category that was created but not saved is still selected, with a
    /// save-failure message.
    /// </summary>
    private void CreateCategory()
    {
        var created = Categories.Create(_newName, out bool saved);
        if (created == null)
        {
            return;
        }

        _selectedId = created.Id;
        _creating = false;
        _picking = false;
        _buffersFor = null;
        Say(saved ? Text.Created(created.DisplayName(Text.Spanish)) : Text.SaveFailed);
    }

    private void DrawCategoryDetail(Category category, float width, float height)
    {
        // The name fields are loaded only when a different category is shown, so typed text
        // survives every GUI pass until it is saved or the selection changes. A pending delete
        // confirmation never carries over to another category.
        if (_buffersFor != category.Id)
        {
            _nameEs = category.NameEs ?? string.Empty;
            _nameEn = category.NameEn ?? string.Empty;
            _buffersFor = category.Id;
            _confirmDelete = false;
        }

        float fieldWidth = (width - 12f) / 2f;
        HudStyle.Shadowed(new Rect(2f, 0f, fieldWidth, 20f), Text.NameSpanish, HudStyle.Small);
        HudStyle.Shadowed(new Rect(fieldWidth + 14f, 0f, fieldWidth, 20f), Text.NameEnglish, HudStyle.Small);
        _nameEs = GUI.TextField(new Rect(0f, 22f, fieldWidth, 34f), _nameEs, CategoryEditor.MaxNameLength, HudStyle.Field);
        _nameEn = GUI.TextField(new Rect(fieldWidth + 12f, 22f, fieldWidth, 34f), _nameEn, CategoryEditor.MaxNameLength, HudStyle.Field);

        if (GUI.Button(new Rect(0f, 64f, 180f, 32f), Text.SaveNames, HudStyle.Button))
        {
            // Clearing _buffersFor after saving reloads the fields from the stored names, so they
            // show what was actually kept.
            bool saved = Categories.Rename(category, _nameEs, _nameEn);
            _buffersFor = null;
            Say(saved ? Text.Saved : Text.SaveFailed);
        }

        DrawSwatches(category, width);

        HudStyle.Shadowed(new Rect(2f, 106f, width - 200f, 30f), Text.ItemsHeader(CountRules(category)), HudStyle.Heading);
        // Opens the gallery with the search box focused and its list scrolled back to the top.
        if (GUI.Button(new Rect(width - 190f, 104f, 190f, 34f), Text.AddItems, HudStyle.Button))
        {
            _picking = true;
            _focusSearch = true;
            _scrollItems = Vector2.zero;
        }

        // Must run before _rules is read below, so the list matches this category, the current
        // language and the catalogue.
        RefreshRules(category);
        var rulesArea = new Rect(0f, 146f, width, height - 146f - 48f);
        if (_rules.Count == 0)
        {
            HudStyle.Shadowed(new Rect(rulesArea.x + 2f, rulesArea.y, rulesArea.width, 40f),
                Text.EmptyCategory, HudStyle.Small);
        }
        else
        {
            VirtualRows(rulesArea, ref _scrollRules, _rules.Count, RuleRowHeight,
                (i, rect) => DrawRuleRow(category, _rules[i], rect));
        }

        DrawDelete(category, height);
    }

    /// <summary>
    /// Right-aligns the palette: each swatch takes a 31-unit step, so the last one, 26 wide, ends
    /// exactly at width.
    /// </summary>
    private void DrawSwatches(Category category, float width)
    {
        string[] palette = CategoryEditor.Palette;
        float x = width - palette.Length * 31f + 5f;
        for (int i = 0; i < palette.Length; i++)
        {
            var swatch = new Rect(x + i * 31f, 67f, 26f, 26f);
            ColorUtility.TryParseHtmlString(palette[i], out Color colour);

            // Ring first, then the swatch over it, so the current pick reads as
            // a gold outline rather than drawing on top of its own colour.
            if (string.Equals(category.Color, palette[i], StringComparison.OrdinalIgnoreCase))
            {
                HudStyle.Border(new Rect(swatch.x - 3f, swatch.y - 3f, swatch.width + 6f, swatch.height + 6f),
                    HudStyle.GoldBright, 2f);
            }

            HudStyle.Fill(swatch, Categories.Tame(colour));
            HudStyle.Border(swatch, HudStyle.Edge, 2f);
            HudStyle.Fill(new Rect(swatch.x + 2f, swatch.y + 2f, swatch.width - 4f, 3f), new Color(1f, 1f, 1f, 0.20f));

            // The invisible button is made last so it sits over the drawn swatch; a click stores
            // that palette string and reports whether saving worked.
            if (GUI.Button(swatch, GUIContent.none, HudStyle.Row))
            {
                Say(Categories.SetColor(category, palette[i]) ? Text.Saved : Text.SaveFailed);
            }
        }
    }

    /// <summary>
    /// Item rules get an icon square as tall as the row, with text moved past it; pattern and type
    /// rules have no Sub line, so their title is centred over the full row height.
    /// </summary>
    private void DrawRuleRow(Category category, RuleRow row, Rect rect)
    {
        GUI.Box(rect, GUIContent.none, HudStyle.Slot);
        float textX = rect.x + 14f;
        if (row.Kind == 0)
        {
            HudStyle.SlotIcon(new Rect(rect.x + 5f, rect.y + 2f, rect.height - 4f, rect.height - 4f), row.Icon);
            textX = rect.x + rect.height + 8f;
        }

        float textW = rect.width - textX - 54f;
        if (row.Sub != null)
        {
            HudStyle.Shadowed(new Rect(textX, rect.y + 2f, textW, 22f), row.Title, HudStyle.Label);
            HudStyle.Shadowed(new Rect(textX, rect.y + 22f, textW, 18f), row.Sub, HudStyle.Small);
        }
        else
        {
            HudStyle.Shadowed(new Rect(textX, rect.y, textW, rect.height), row.Title, HudStyle.Label);
        }

        if (GUI.Button(new Rect(rect.xMax - ItemRowHeight, rect.y + 6f, 38f, rect.height - 12f), "X", HudStyle.Button))
        {
            // Kind picks the matching remove call, and Key holds the prefab, pattern or type that
            // call expects.
            bool removed = row.Kind == 0 ? Categories.UnassignItem(category, row.Key)
                : row.Kind == 1 ? Categories.RemovePattern(category, row.Key)
                : Categories.RemoveType(category, row.Key);
            Say(removed ? Text.Removed(row.Title) : Text.SaveFailed);
        }
    }

    /// <summary>
    /// Deleting needs two clicks: the first only changes the label to the confirmation text, and
    /// the second deletes. The flag is also cleared by selecting another category and by reloading
    /// the name buffers.
    /// </summary>
    private void DrawDelete(Category category, float height)
    {
        string label = _confirmDelete ? Text.ConfirmDelete : Text.DeleteCategory;
        if (!GUI.Button(new Rect(0f, height - 42f, 220f, 36f), label, HudStyle.Button))
        {
            return;
        }

        if (!_confirmDelete)
        {
            _confirmDelete = true;
            return;
        }

        // The display name is taken before deletion so the status message can still name the
        // category.
        string name = category.DisplayName(Text.Spanish);
        bool ok = Categories.Delete(category);
        // After deletion the selection moves to the first remaining category, or to null when none
        // are left.
        _selectedId = Categories.All.Count > 0 ? Categories.All[0].Id : null;
        _confirmDelete = false;
        _buffersFor = null;
        Say(ok ? Text.Deleted(name) : Text.SaveFailed);
    }

    /// <summary>
    /// Counts exact items, patterns and types together, the same entries RefreshRules turns into
    /// rows.
    /// </summary>
    private static int CountRules(Category category)
    {
        return category.Items.Count + category.Patterns.Count + category.Types.Count;
    }

    /// <summary>
    /// Rebuilds _rules only when the category, the store version, the UI language or the catalogue
    /// generation has changed; otherwise the cached rows are reused on every GUI event. Item rows
    /// fall back to the raw prefab name when the catalogue has no entry for it.
    /// </summary>
    private void RefreshRules(Category category)
    {
        string language = Text.Language;
        if (_rulesFor == category.Id && _rulesVersion == Categories.Version
            && _rulesLanguage == language && _rulesGeneration == ItemCatalog.Generation)
        {
            return;
        }

        _rules.Clear();
        foreach (var prefab in category.Items)
        {
            var entry = ItemCatalog.Find(prefab);
            _rules.Add(new RuleRow
            {
                Title = entry != null ? entry.Display : prefab,
                Sub = prefab,
                Icon = entry != null ? entry.Icon : null,
                Kind = 0,
                Key = prefab,
            });
        }

        // The sort runs before patterns and types are added, so only item rows are alphabetised;
        // pattern rows and then type rows follow in the category's own order.
        _rules.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase));

        foreach (string pattern in category.Patterns)
        {
            _rules.Add(new RuleRow { Title = Text.RuleName(pattern), Kind = 1, Key = pattern });
        }

        foreach (string type in category.Types)
        {
            _rules.Add(new RuleRow { Title = Text.RuleType(type), Kind = 2, Key = type });
        }

        _rulesFor = category.Id;
        _rulesVersion = Categories.Version;
        _rulesLanguage = language;
        _rulesGeneration = ItemCatalog.Generation;
    }

    // --- gallery ------------------------------------------------------------

    private void DrawItemPicker(Category category, float width, float height)
    {
        GUI.SetNextControlName("search");
        _search = GUI.TextField(new Rect(0f, 0f, width - 334f, 34f), _search, 60, HudStyle.Field);
        if (_focusSearch)
        {
            GUI.FocusControl("search");
            _focusSearch = false;
        }

        string[] filters = { Text.FilterAll, Text.FilterInventory, Text.FilterNone };
        for (int i = 0; i < filters.Length; i++)
        {
            if (GUI.Button(new Rect(width - 326f + i * 110f, 0f, 106f, 34f), filters[i],
                _filter == i ? HudStyle.TabOn : HudStyle.Button))
            {
                // Changing the filter scrolls back to the top, since the old offset may be past
                // the end of a shorter list.
                _filter = i;
                _scrollItems = Vector2.zero;
            }
        }

        HudStyle.Shadowed(new Rect(2f, 38f, width, 22f), Text.SearchHint, HudStyle.Small);

        RefreshFiltered(category);
        var area = new Rect(0f, 66f, width, height - 66f - 48f);
        if (_filtered.Count == 0)
        {
            HudStyle.Shadowed(new Rect(area.x + 2f, area.y, area.width, 30f), Text.NoResults, HudStyle.Small);
        }
        else
        {
            VirtualRows(area, ref _scrollItems, _filtered.Count, ItemRowHeight,
                (i, rect) => DrawItemRow(category, _filtered[i], rect));
        }

        if (GUI.Button(new Rect(0f, height - 42f, 160f, 36f), Text.Done, HudStyle.Button))
        {
            _picking = false;
        }
    }

    /// <summary>
    /// Rows compare by reference, so an item counts as in this category only when its catalogue
    /// entry points to this exact Category instance.
    /// </summary>
    private void DrawItemRow(Category category, CatalogEntry entry, Rect rect)
    {
        bool inThisCategory = ReferenceEquals(entry.Category, category);
        GUI.Box(rect, GUIContent.none, inThisCategory ? HudStyle.SlotOn : HudStyle.Slot);

        HudStyle.SlotIcon(new Rect(rect.x + 5f, rect.y + 2f, rect.height - 4f, rect.height - 4f), entry.Icon);

        float textX = rect.x + rect.height + 8f;
        float half = rect.width * 0.5f;
        HudStyle.Shadowed(new Rect(textX, rect.y + 3f, half - textX, 22f), entry.Display, HudStyle.Label);
        HudStyle.Shadowed(new Rect(textX, rect.y + 24f, half - textX, 18f), entry.Prefab, HudStyle.Small);

        // Where it is, from THIS CATEGORY'S point of view: here (exactly or by a
        // rule), or the other category that owns it.
        var where = new Rect(rect.x + half, rect.y, half - 14f, rect.height);
        var saved = GUI.contentColor;
        if (inThisCategory)
        {
            GUI.contentColor = HudStyle.GoldBright;
            HudStyle.Shadowed(where, entry.Exact ? Text.InThisCategory : Text.InThisCategoryByRule, HudStyle.PlainRight);
        }
        else if (entry.Category != null)
        {
            GUI.contentColor = Categories.ColorOf(entry.Category, HudStyle.Dim);
            HudStyle.Shadowed(where, entry.Category.DisplayName(Text.Spanish), HudStyle.PlainRight);
        }
        GUI.contentColor = saved;

        if (GUI.Button(rect, GUIContent.none, HudStyle.Row))
        {
            ToggleItem(category, entry);
        }
    }

    // A click toggles: an item already here is taken off, every other item is
    // put here — taking it off whatever it belonged to before, which is the
    // point of a category being exclusive.
    private void ToggleItem(Category category, CatalogEntry entry)
    {
        // OWNED BY A RULE, NOT THIS ITEM: adding or removing the item itself
        // changes nothing, so say so instead.
        if (ReferenceEquals(entry.Category, category) && !entry.Exact)
        {
            Say(Text.ByRuleHint);
            return;
        }

        if (ReferenceEquals(entry.Category, category))
        {
            Say(Categories.UnassignItem(category, entry.Prefab) ? Text.Removed(entry.Display) : Text.SaveFailed);
            return;
        }

        bool assigned = Categories.AssignItem(category, entry.Prefab);
        Say(assigned ? Text.Assigned(entry.Display, category.DisplayName(Text.Spanish)) : Text.SaveFailed);
    }

    /// <summary>
    /// Rebuilds the gallery list when the search text, filter, store version, selected category,
    /// inventory stamp or catalogue generation differs from the last build. The search is split on
    /// spaces and lower-cased, and an entry must contain every token, so "bronze axe" needs both
    /// "bronze" and "axe" in entry.Search. Empty text gives no tokens and keeps every entry the
    /// filter allows.
    /// </summary>
    private void RefreshFiltered(Category category)
    {
        // The inventory is read at most once a second, and only while the "in my inventory" filter
        // is active.
        if (_filter == 1 && Time.unscaledTime - _inventoryRead > 1f)
        {
            ReadInventory();
        }

        if (_filteredSearch == _search && _filteredFilter == _filter && _filteredVersion == Categories.Version
            && _filteredFor == category.Id && _filteredInventory == _inventoryStamp
            && _filteredGeneration == ItemCatalog.Generation)
        {
            return;
        }

        _filtered.Clear();
        string[] tokens = _search.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var entry in ItemCatalog.All)
        {
            if (_filter == 1 && !_inventory.Contains(entry.Prefab))
            {
                continue;
            }

            if (_filter == 2 && entry.Category != null)
            {
                continue;
            }

            bool match = true;
            foreach (string token in tokens)
            {
                if (entry.Search.IndexOf(token, StringComparison.Ordinal) < 0)
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                _filtered.Add(entry);
            }
        }

        _filteredSearch = _search;
        _filteredFilter = _filter;
        _filteredVersion = Categories.Version;
        _filteredFor = category.Id;
        _filteredInventory = _inventoryStamp;
        _filteredGeneration = ItemCatalog.Generation;
    }

    /// <summary>
    /// Collects the drop-prefab names of carried items, skipping items that are null or have no
    /// drop prefab. The cached set and its stamp are replaced only when the contents differ, so an
    /// unchanged inventory does not rebuild the gallery.
    /// </summary>
    private void ReadInventory()
    {
        // The read time is updated before the player check, so a missing player is retried a
        // second later rather than on every event.
        _inventoryRead = Time.unscaledTime;
        var player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        var read = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in player.GetInventory().GetAllItems())
        {
            if (item?.m_dropPrefab != null)
            {
                read.Add(item.m_dropPrefab.name);
            }
        }

        if (!read.SetEquals(_inventory))
        {
            _inventory.Clear();
            _inventory.UnionWith(read);
            _inventoryStamp++;
        }
    }

    // Rows are only drawn while they are on screen. A scroll view otherwise lays
    // out and submits every row on every GUI pass — a thousand of them once the
    // catalogue is full — and IMGUI runs many passes a frame once there is mouse
    // or keyboard input, hovering over the panel included.
    private static void VirtualRows(Rect view, ref Vector2 scroll, int count, float rowHeight, Action<int, Rect> drawRow)
    {
        var content = new Rect(0f, 0f, view.width - 16f, count * rowHeight);
        scroll = GUI.BeginScrollView(view, scroll, content);
        int first = Mathf.Clamp(Mathf.FloorToInt(scroll.y / rowHeight), 0, Mathf.Max(0, count - 1));
        // With count 0, last is clamped to -1, below first, so no row is drawn.
        int last = Mathf.Clamp(Mathf.CeilToInt((scroll.y + view.height) / rowHeight), 0, count - 1);

        for (int i = first; i <= last; i++)
        {
            // Each row is drawn 4 units shorter than its slot, which leaves the gap between rows.
            drawRow(i, new Rect(0f, i * rowHeight, content.width, rowHeight - 4f));
        }

        GUI.EndScrollView();
    }
}

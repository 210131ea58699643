using System;
using System.Collections.Generic;
using UnityEngine;

namespace prinerix.ChestCategories;

/// <summary>
/// One item of the game as the HUD's gallery and rule rows show it.
/// </summary>
internal sealed class CatalogEntry
{
    internal string Prefab;     // the console spawn name, which the item rules use
    internal string Display;    // localised name
    internal string Search;     // lower-case display name and prefab
    internal Sprite Icon;
    internal Category Category;
    internal bool Exact;        // held by its exact name, not by a * pattern or a type
    internal ItemDrop.ItemData.SharedData Shared;
}

/// <summary>
/// Every item prefab of the ObjectDB, sorted by display name. Built once the ObjectDB has its
/// items; the categories are resolved again when they change and the names when the game
/// language changes. The window reads it every frame, so each read only compares two values
/// unless something did change.
/// </summary>
internal static class ItemCatalog
{
    private static readonly List<CatalogEntry> Entries = new List<CatalogEntry>(700);
    private static readonly Dictionary<string, CatalogEntry> ByPrefab =
        new Dictionary<string, CatalogEntry>(StringComparer.OrdinalIgnoreCase);
    private static bool _built;
    private static string _language;
    private static int _version = -1;
    private static int _generation;

    internal static IReadOnlyList<CatalogEntry> All
    {
        get
        {
            Refresh();
            return Entries;
        }
    }

    /// <summary>
    /// Changes whenever the entries do (built, re-resolved or renamed), so callers can cache on it.
    /// </summary>
    internal static int Generation
    {
        get
        {
            Refresh();
            return _generation;
        }
    }

    /// <summary>
    /// Null for an item the game lacks; a rule row then shows the raw name.
    /// </summary>
    internal static CatalogEntry Find(string prefab)
    {
        Refresh();
        return ByPrefab.TryGetValue(prefab, out CatalogEntry entry) ? entry : null;
    }

    private static void Refresh()
    {
        if (!_built && !Build())
        {
            return;
        }

        // A new build leaves both markers unset, so it also gets its names and categories here.
        string language = Text.Language;
        if (_language != language)
        {
            _language = language;
            foreach (CatalogEntry entry in Entries)
            {
                entry.Display = Localization.instance.Localize(entry.Shared.m_name);
                entry.Search = (entry.Display + " " + entry.Prefab).ToLowerInvariant();
            }

            Entries.Sort((a, b) => string.Compare(a.Display, b.Display, StringComparison.CurrentCultureIgnoreCase));
            _generation++;
        }

        if (_version != Categories.Version)
        {
            _version = Categories.Version;
            foreach (CatalogEntry entry in Entries)
            {
                entry.Category = Categories.Resolve(entry.Prefab, entry.Shared);
                entry.Exact = entry.Category != null && entry.Category.MatchesExact(entry.Prefab, entry.Shared.m_name);
            }

            _generation++;
        }
    }

    private static bool Build()
    {
        ObjectDB db = ObjectDB.instance;
        // Stays empty, and is tried again on the next read, until the ObjectDB has its items.
        if (db == null || db.m_items == null || db.m_items.Count == 0)
        {
            return false;
        }

        foreach (GameObject prefab in db.m_items)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }

            var shared = drop.m_itemData.m_shared;
            var entry = new CatalogEntry
            {
                Prefab = prefab.name,
                Icon = shared.m_icons.Length > 0 ? shared.m_icons[0] : null,
                Shared = shared,
            };
            Entries.Add(entry);
            ByPrefab[entry.Prefab] = entry;
        }

        _built = true;
        return true;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace prinerix.ChestCategories
{
    // The categories live in a text file next to the mod's config so they can
    // be edited by hand, and also from the in-game HUD. A world's categories
    // can also travel with the world: they are published under a server-wide
    // ZoneSystem global key and the other players adopt them.
    internal static partial class Categories
    {
        /// <summary>
        /// Categories in file order; the order matters because within each match level the first
        /// category in the list wins.
        /// </summary>
        private static readonly List<Category> Loaded = new List<Category>();
        /// <summary>
        /// Ids are matched without regard to case, and a later duplicate id replaces an earlier one
        /// here while both stay in Loaded.
        /// </summary>
        private static readonly Dictionary<string, Category> ByIdMap =
            new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
        // Items are asked about constantly, and the type/consumable/prefab
        // decision only changes with the category list. Reindex() clears this
        // on every change.
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Category> Cache =
            new Dictionary<ItemDrop.ItemData.SharedData, Category>();
        /// <summary>
        /// Built once from the ObjectDB on first use and never cleared, so it reflects the item
        /// list seen at that moment.
        /// </summary>
        private static Dictionary<string, string> _prefabBySharedName;

        /// <summary>
        /// Incremented by every Reindex, so callers can tell that the list changed; also used to
        /// warn only once per list about a store that is too big.
        /// </summary>
        internal static int Version { get; private set; }
        internal static IReadOnlyList<Category> All => Loaded;
        internal static string FilePath => _path;

        private static string _path;
        private static DateTime _stamp;
        /// <summary>
        /// Compared with the file before a save to notice edits made outside the game since the
        /// last read.
        /// </summary>
        private static string _diskText;    // what the file held when last read or written
        /// <summary>
        /// When set, Save refuses to write, so a file that failed to read is never replaced by the
        /// built-in list.
        /// </summary>
        private static bool _readFailed;    // the last read failed (=> don't save then)
        private static string _sharedMine;  // last shared store we read or wrote
        /// <summary>
        /// Cleared once the world's key is read back equal to _sharedMine; until then Decide can
        /// tell our own recent write from somebody else's.
        /// </summary>
        private static bool _sharedPending; // we wrote it and have not seen it in the world yet
        private static float _sharedPublishedAt;
        private static bool _sharedSynced;  // the world's key has been read in this world
        private static bool _sharedWarned;
        private static bool _sharedFirst = true;
        private static bool _backedUpBeforeShared;
        /// <summary>
        /// The world UID the sharing state belongs to; a different UID resets it.
        /// </summary>
        private static long _sharedWorld;
        /// <summary>
        /// Version of the list that was too big to publish; -1 means none, so seeding is retried
        /// only after the list changes.
        /// </summary>
        private static int _sharedTooBigVersion = -1;
        private static bool _sharedDirty;   // edited locally, not yet written to the world
        private static float _sharedDirtySince;
        /// <summary>
        /// A list edited while the HUD stays open is still published after this many seconds.
        /// </summary>
        private const float MaxUnpublishedSeconds = 60f; // see SyncShared

        internal static void Initialize()
        {
            _path = Path.Combine(Paths.ConfigPath, CategoryDefaults.FileName);

            // A missing file is created from the defaults; a failure here only logs, and Load then
            // falls back to the built-in list because the read fails.
            if (!File.Exists(_path))
            {
                try
                {
                    WriteFile(DefaultFile);
                    Plugin.Log.LogInfo("Created the default categories file: " + _path);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not create " + _path +
                        "; using the built-in categories. " + e.Message);
                }
            }
            else
            {
                // Only an existing file is checked, so a freshly written default is never compared
                // against older defaults.
                UpgradeUntouchedDefaults();
            }

            // Runs on every path, including a failed create, so Loaded is always filled.
            Load();
        }

        // A categories file that is still byte-for-byte a previous built-in
        // default (never edited) is replaced by the new defaults, so an update
        // can fix a default that turned out to be wrong. The old file is kept
        // next to it. Any edit makes the text not match, so the file is left
        // alone.
        private static void UpgradeUntouchedDefaults()
        {
            try
            {
                string text = File.ReadAllText(_path, Encoding.UTF8);
                if (!CategoryDefaults.IsUntouchedPreviousDefault(text))
                {
                    return;
                }

                // The copy overwrites an earlier .old-defaults.bak, so only the latest replaced
                // default is kept.
                File.Copy(_path, _path + ".old-defaults.bak", true);
                WriteFile(DefaultFile);
                Plugin.Log.LogInfo("The categories file was never edited, so it was updated to the new default " +
                    "categories (the old one is kept as " + Path.GetFileName(_path) + ".old-defaults.bak)");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not update the default categories file: " + e.Message);
            }
        }

        // Called regularly from the HUD: lets people edit the file by hand
        // while the game runs. While the categories are shared, edited file
        // contents are published instead of being left to go stale.
        internal static void ReloadIfChanged()
        {
            try
            {
                // The timestamp is compared by inequality, so a file restored to an older time is
                // reloaded as well.
                if (File.Exists(_path) && File.GetLastWriteTimeUtc(_path) != _stamp)
                {
                    Load();
                    if (SharedActive)
                    {
                        // A file with parse problems or no categories is loaded locally but not
                        // published, so one bad hand edit does not empty the list for every
                        // player.
                        if (Loaded.Count > 0 && _lastLoadProblems == 0)
                        {
                            MarkSharedDirty();
                        }
                        else
                        {
                            Plugin.Log.LogWarning("The categories file has problems or no " +
                                "categories, so this change is not shared with the world until it is fixed.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not check the categories file: " + e.Message);
            }
        }

        internal static Category Get(string id)
        {
            Category category;
            // A null or empty id returns null without a lookup.
            return !string.IsNullOrEmpty(id) && ByIdMap.TryGetValue(id, out category)
                ? category : null;
        }

        private static int _lastLoadProblems;

        // The one place a category's color is parsed, so a bad value (typed
        // into the file by hand or sent in a store) cannot break the HUD:
        // ColorUtility.TryParseHtmlString reports false on a bad string.
        internal static Color ColorOf(Category category, Color fallback)
        {
            Color parsed;
            return category?.Color != null && ColorUtility.TryParseHtmlString(category.Color, out parsed)
                ? Tame(parsed)
                : fallback;
        }

        // Keeps the hue of a configured color but mutes its saturation and
        // keeps its value in a middle range, so a category color drawn as a
        // backdrop reads against the theme instead of pasting a neon
        // rectangle behind the text.
        internal static Color Tame(Color color)
        {
            float h, s, v;
            Color.RGBToHSV(color, out h, out s, out v);
            // Only saturation above 0.55 is compressed: for example 1.0 becomes 0.55 + 0.45 * 0.3
            // = 0.685, while 0.4 stays 0.4.
            if (s > 0.55f)
            {
                s = 0.55f + (s - 0.55f) * 0.3f;
            }
            // The value is clamped to 0.55–0.9, so black comes out as a mid grey and pure white is
            // dimmed.
            return Color.HSVToRGB(h, s, Mathf.Clamp(v, 0.55f, 0.9f));
        }

        // What the HUD asks about every item slot. Cached per item until the
        // categories change. Consumables that give health, stamina or eitr
        // count as Food, the other consumables as Potion.
        internal static Category Of(ItemDrop.ItemData item)
        {
            var shared = item?.m_shared;
            if (shared == null)
            {
                return null;
            }
            Category known;
            // The key is the SharedData instance, so all stacks of one item share a single entry,
            // including a null result for unmatched items.
            if (!Cache.TryGetValue(shared, out known))
            {
                known = Resolve(PrefabName(item), shared);
                Cache[shared] = known;
            }
            return known;
        }

        internal static Category Resolve(string prefab, ItemDrop.ItemData.SharedData shared)
        {
            // The enum name is passed as text so that it matches the type names written in the
            // file.
            string type = shared.m_itemType.ToString();
            bool consumable = type == "Consumable";
            // Food means a consumable that gives any health, stamina or eitr; Potion means every
            // other consumable; the two never overlap.
            bool food = consumable &&
                (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);
            return CategoryFile.Classify(Loaded, prefab, shared.m_name, type, food, consumable && !food);
        }

        internal static Category Create(string name, out bool saved)
        {
            // Each edit first re-reads the world's store, so it is applied on top of the latest
            // shared list.
            BeforeEdit();
            Category category = CategoryEditor.Add(Loaded, name);
            // Nothing was added, so there is nothing to save and the call counts as saved.
            saved = category == null || Commit();
            return category;
        }

        internal static bool Delete(Category category)
        {
            BeforeEdit();
            if (!CategoryEditor.Remove(Loaded, category.Id))
            {
                // When the id was not present nothing changed, so the call reports success without
                // writing.
                return true;
            }
            return Commit();
        }

        internal static bool Rename(Category category, string spanish, string english)
        {
            BeforeEdit();
            // An edit that changes nothing returns true without committing; the same pattern
            // follows in the other edits.
            return !CategoryEditor.Rename(Fresh(category), spanish, english) || Commit();
        }

        internal static bool SetColor(Category category, string color)
        {
            BeforeEdit();
            category = Fresh(category);
            // An invalid color or the current color (compared without case) is ignored and
            // reported as saved.
            if (!CategoryFile.IsValidColor(color) ||
                string.Equals(category.Color, color, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Stored in upper case, so the written file stays consistent with the defaults.
            category.Color = color.ToUpperInvariant();
            return Commit();
        }

        internal static bool AssignItem(Category category, string prefab)
        {
            BeforeEdit();
            CategoryEditor.Assign(Loaded, Fresh(category), prefab);
            return Commit();
        }

        internal static bool UnassignItem(Category category, string prefab)
        {
            BeforeEdit();
            return !CategoryEditor.Unassign(Fresh(category), prefab) || Commit();
        }

        internal static bool RemovePattern(Category category, string pattern)
        {
            BeforeEdit();
            return !Fresh(category).Patterns.Remove(pattern) || Commit();
        }

        internal static bool RemoveType(Category category, string type)
        {
            BeforeEdit();
            return !Fresh(category).Types.Remove(type) || Commit();
        }

        // Applies an edit: rebuilds the lookups, writes the file and marks
        // the list for sharing. Returns whether the file was written.
        private static bool Commit()
        {
            // Reindex runs before Save and the sharing mark, so the lookups and cache never lag
            // the list that gets written or shared.
            Reindex();
            bool saved = Save();
            // The edit is marked for sharing even when the file could not be written.
            MarkSharedDirty();
            return saved;
        }

        private static void Reindex()
        {
            ByIdMap.Clear();
            foreach (Category category in Loaded)
            {
                ByIdMap[category.Id] = category;
            }
            // The item cache is cleared with every list change, because a cached category may no
            // longer exist or match.
            Cache.Clear();
            Version++;
        }

        private static bool Save()
        {
            if (_readFailed)
            {
                Plugin.Log.LogError("Not saving: " + _path + " could not be read earlier, and saving " +
                    "now would overwrite it with the built-in categories.");
                return false;
            }
            try
            {
                // The order matters: the one-time .bak keeps the very first file, and the
                // timestamped copy keeps any outside edit before this save overwrites it.
                BackUpOnce();
                BackUpIfEditedElsewhere();
                _diskText = WriteFile(CategoryFile.Serialize(Loaded));
                // Recording the new timestamp keeps ReloadIfChanged from reloading our own write.
                _stamp = File.GetLastWriteTimeUtc(_path);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not save " + _path + ": " + e.Message);
                return false;
            }
        }

        // The first save ever keeps the original file as *.bak.
        private static void BackUpOnce()
        {
            string backup = _path + ".bak";
            // Never overwritten, so the .bak keeps the file as it was before the first save.
            if (File.Exists(_path) && !File.Exists(backup))
            {
                File.Copy(_path, backup);
            }
        }

        private static void BackUpIfEditedElsewhere()
        {
            // With no known disk text, after a failed read or before any read, there is nothing to
            // compare against and no copy is made.
            if (_diskText == null || !File.Exists(_path) ||
                File.ReadAllText(_path, Encoding.UTF8) == _diskText)
            {
                return;
            }
            // A local timestamp to the second, so two saves within one second share a name and the
            // later copy overwrites the earlier.
            string backup = string.Format("{0}.bak-{1:yyyyMMdd-HHmmss}", _path, DateTime.Now);
            File.Copy(_path, backup, true);
            Plugin.Log.LogWarning("The categories file was changed outside the game since it was loaded; " +
                "its content was kept as " + Path.GetFileName(backup) + " before saving.");
        }

        // Writes through a temporary file, so a crash mid-write cannot leave
        // a half-written categories file. Returns the text as written.
        private static string WriteFile(string text)
        {
            // Any line endings are first folded to \n and then expanded to the platform newline,
            // so mixed input does not give doubled \r.
            string normalized = text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            string temp = _path + ".tmp";
            // Written with a UTF-8 BOM; reading with Encoding.UTF8 strips it again.
            File.WriteAllText(temp, normalized, new UTF8Encoding(true));
            try
            {
                if (File.Exists(_path))
                {
                    // File.Replace also keeps the replaced file as .prev.
                    File.Replace(temp, _path, _path + ".prev");
                }
                else
                {
                    File.Move(temp, _path);
                }
            }
            catch (Exception)
            {
                // When the replace or move fails, the file is overwritten directly; the text is
                // still fully written to the temp file first.
                File.Copy(temp, _path, true);
                try
                {
                    File.Delete(temp);
                }
                catch (Exception)
                {
                }
            }
            // The normalized text is returned so that _diskText matches what is actually on disk.
            return normalized;
        }

        private static void Load()
        {
            var problems = new List<string>();
            List<Category> categories;
            DateTime stamp = DateTime.MinValue;
            string text = null;
            bool failed = false;
            try
            {
                // The stamp is taken before the read, so a write that lands during the read shows
                // up as a change on the next check.
                stamp = File.GetLastWriteTimeUtc(_path);
                text = File.ReadAllText(_path, Encoding.UTF8);
                // The lines are split on \n only; any \r left over must be tolerated by Parse.
                categories = CategoryFile.Parse(text.Split('\n'), problems);
            }
            catch (Exception e)
            {
                failed = true;
                // A MinValue stamp differs from any real file time, so the next ReloadIfChanged
                // tries the read again.
                stamp = DateTime.MinValue;
                text = null;
                Plugin.Log.LogWarning("Could not read " + _path +
                    "; using the built-in categories until it can be read. " + e.Message);
                // The defaults stand in without being written, and _readFailed then blocks saves.
                categories = CategoryFile.Parse(DefaultFile.Split('\n'), problems);
            }

            _readFailed = failed;
            _diskText = text;
            _lastLoadProblems = problems.Count;
            foreach (string problem in problems)
            {
                Plugin.Log.LogWarning(CategoryDefaults.FileName + ": " + problem);
            }
            // Unknown types are only reported; the category keeps them, since they cannot match
            // any item in this game version.
            ValidateTypes(categories);
            Loaded.Clear();
            Loaded.AddRange(categories);
            Reindex();
            _stamp = stamp;
            Plugin.Log.LogInfo(string.Format("Loaded {0} chest categories", Loaded.Count));
            if (Loaded.Count == 0)
            {
                Plugin.Log.LogWarning("The categories file defines no categories, so chests cannot be tagged.");
            }
        }

        private static void ValidateTypes(List<Category> categories)
        {
            // Food and Potion are the derived types that Resolve adds alongside the game's item
            // types.
            var known = new HashSet<string>(Enum.GetNames(typeof(ItemDrop.ItemData.ItemType)),
                StringComparer.OrdinalIgnoreCase)
            {
                "Food",
                "Potion",
            };
            foreach (Category category in categories)
            {
                foreach (string type in category.Types)
                {
                    if (!known.Contains(type))
                    {
                        Plugin.Log.LogWarning(CategoryDefaults.FileName + ": [" + category.Id +
                            "] type '" + type + "' is not an item type of this game version");
                    }
                }
            }
        }

        // The prefab name (the console's spawn name) that the item rules use;
        // items without a drop prefab are looked up in the ObjectDB by their
        // shared name.
        private static string PrefabName(ItemDrop.ItemData item)
        {
            GameObject prefab = item.m_dropPrefab;
            if (prefab != null)
            {
                // A spawned drop's name carries the "(Clone)" suffix; it is stripped to get the
                // spawn name.
                return StripClone(prefab.name);
            }
            return PrefabNameFromObjectDb(item.m_shared.m_name);
        }

        private static string PrefabNameFromObjectDb(string sharedName)
        {
            if (_prefabBySharedName == null)
            {
                ObjectDB db = ObjectDB.instance;
                // Returns null without caching while the ObjectDB is not ready, so the map is
                // built on a later call.
                if (db == null || db.m_items == null || db.m_items.Count == 0)
                {
                    return null;
                }
                var map = new Dictionary<string, string>();
                foreach (GameObject prefab in db.m_items)
                {
                    string itemName = prefab != null
                        ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name
                        : null;
                    // The first prefab with a given shared name wins; later duplicates are
                    // skipped.
                    if (!string.IsNullOrEmpty(itemName) && !map.ContainsKey(itemName))
                    {
                        map[itemName] = prefab.name;
                    }
                }
                _prefabBySharedName = map;
            }
            string name;
            // The item rules then get a null prefab, leaving only the shared-name and type rules.
            return _prefabBySharedName.TryGetValue(sharedName, out name) ? name : null;
        }

        private static string StripClone(string name)
        {
            return name.EndsWith("(Clone)", StringComparison.Ordinal)
                ? name.Substring(0, name.Length - "(Clone)".Length)
                : name;
        }

        /// <summary>
        /// The category order in the defaults sets priority inside each match level, so reordering
        /// their blocks changes which category wins.
        /// </summary>
        private const string DefaultFile = CategoryDefaults.Text;
    }
}

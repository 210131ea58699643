using System;
using System.Collections.Generic;
using System.IO;

namespace prinerix.ChestCategories
{
    // The server-wide half of Categories: the global key, its revision
    // protocol, and the decisions around it. Kept apart from Categories so the
    // file logic and the sharing logic can be read on their own; the wire
    // format itself is SharedCodec.
    internal static partial class Categories
    {
        // Whether the categories are currently being taken from the world.
        internal static bool SharedActive { get; private set; }

        // Revision of the last store this client read or wrote; 0 until then.
        internal static int SharedRevision { get { return SharedCodec.RevisionOf(_sharedMine); } }

        // Called regularly while in a world. A local edit is published once
        // the HUD is closed, or after MaxUnpublishedSeconds at the latest;
        // otherwise the world's key is adopted, or seeded when it has none.
        internal static void SyncShared(bool hudOpen)
        {
            // Nothing happens when sharing is off or the networking objects do not exist yet, for
            // example in the main menu.
            ZoneSystem zones = ZoneSystem.instance;
            if (!Plugin.ShareCategories.Value || zones == null || ZRoutedRpc.instance == null ||
                ZNet.instance == null)
            {
                return;
            }

            // The state belongs to one world; joining another resets it before its key is read.
            long world = ZNet.instance.GetWorldUID();
            if (world != _sharedWorld)
            {
                ResetShared();
                _sharedWorld = world;
            }

            string store = StoreValue(zones);
            // Set before any publish, because PublishShared and MarkSharedDirty do nothing until
            // the key has been read in this world.
            _sharedSynced = true;

            // While a local edit is pending, the world's key is not adopted, so a store that
            // arrives meanwhile does not discard the edit; the publish that follows wins.
            if (_sharedDirty)
            {
                // The clock is unscaled, so a paused or slowed game time does not hold back the
                // timeout.
                if (!hudOpen || UnityEngine.Time.unscaledTime - _sharedDirtySince >= MaxUnpublishedSeconds)
                {
                    PublishShared();
                }
                return;
            }

            AdoptOrSeed(store);
        }

        // Adopts the world's store when somebody else wrote it, and seeds the
        // key from this game's list when the world has none.
        private static void AdoptOrSeed(string store)
        {
            // Seeing our own write back in the world confirms it and ends the pending state.
            if (store == _sharedMine)
            {
                _sharedPending = false;
            }

            SyncAction action = SharedCodec.Decide(store, _sharedMine, _sharedPending,
                UnityEngine.Time.unscaledTime - _sharedPublishedAt);
            if (action == SyncAction.Adopt)
            {
                AdoptShared(store);
                return;
            }

            // Seeding needs a non-empty list and is skipped for a list version already found too
            // big, which would otherwise retry on every call.
            if (action == SyncAction.Seed && Loaded.Count > 0 && _sharedTooBigVersion != Version)
            {
                PublishShared();
                return;
            }

            // A negative revision marks a store this code cannot read; it is reported once per
            // world and never overwritten.
            if (action == SyncAction.None && store != null && SharedCodec.RevisionOf(store) < 0 &&
                !_sharedWarned)
            {
                _sharedWarned = true;
                Plugin.Log.LogWarning("The world has a value under the shared categories key that " +
                    "this version cannot read (a newer version of the mod?); it is left alone and " +
                    "the categories are not shared.");
            }
        }

        // Called right before one of the player's own edits is applied:
        // re-reads the world's key first, so the edit is made on top of the
        // latest shared list instead of rolling it back.
        private static void BeforeEdit()
        {
            ZoneSystem zones = ZoneSystem.instance;
            // Skipped while a local edit is already pending, so a second edit builds on the first
            // instead of on the world's copy.
            if (Plugin.ShareCategories.Value && _sharedSynced && !_sharedDirty && zones != null && ZRoutedRpc.instance != null)
            {
                AdoptOrSeed(StoreValue(zones));
            }
        }

        // Look a category up by id again before changing it: adopting a store
        // right before an edit (BeforeEdit) builds new Category instances, and
        // an edit to the one the click captured would be lost. Falls back to
        // the given category when its id is gone.
        private static Category Fresh(Category category)
        {
            if (category == null)
            {
                return null;
            }
            // Returns the original when the id no longer exists after adopting, so the edit lands
            // on an instance outside Loaded and is not saved in the list.
            return Get(category.Id) ?? category;
        }

        private static void MarkSharedDirty()
        {
            // The time of the first edit is kept, so further edits do not push back the
            // MaxUnpublishedSeconds limit.
            if (Plugin.ShareCategories.Value && _sharedSynced && !_sharedDirty)
            {
                _sharedDirty = true;
                _sharedDirtySince = UnityEngine.Time.unscaledTime;
            }
        }

        // Forget the sharing state when the world changes; the categories
        // file itself is untouched.
        private static void ResetShared()
        {
            _sharedMine = null;
            _sharedPending = false;
            _sharedSynced = false;
            _sharedFirst = true;
            _sharedWarned = false;
            _backedUpBeforeShared = false;
            _sharedDirty = false;
            _sharedTooBigVersion = -1;
            SharedActive = false;
        }

        // The world's store, or null when the key is not set. The key holds
        // no space, since SetGlobalKey takes the key and its value separated
        // by one.
        private static string StoreValue(ZoneSystem zones)
        {
            string value;
            return zones.GetGlobalKey(SharedCodec.KeyName, out value) ? value : null;
        }

        // Adopt the world's list. The local file is rewritten with it, after
        // the player's own list was kept aside once (KeepListBeforeShared).
        private static void AdoptShared(string store)
        {
            int revision;
            string body;
            // An unreadable store is left in place and _sharedMine is not updated, so the same
            // store is tried again on the next call.
            if (!SharedCodec.TryDecode(store, out revision, out body))
            {
                if (!_sharedWarned)
                {
                    _sharedWarned = true;
                    Plugin.Log.LogWarning("The world's shared categories could not be read (damaged?); " +
                        "they are left alone.");
                }
                return;
            }

            var problems = new List<string>();
            List<Category> parsed = CategoryFile.Parse(body.Split('\n'), problems);
            foreach (string problem in problems)
            {
                Plugin.Log.LogWarning("Shared categories: " + problem);
            }

            ValidateTypes(parsed);
            // Must run before Loaded is replaced, since it compares the current list with the
            // adopted one.
            KeepListBeforeShared(parsed);

            // A pending edit that was overwritten by somebody else's store is
            // reported.
            bool lostPending = _sharedPending && _sharedMine != null;

            Loaded.Clear();
            Loaded.AddRange(parsed);
            Reindex();
            // The local file follows the world's list; when saving fails (for example after a
            // failed read) only the copy in memory changes.
            bool saved = Save();
            _sharedMine = store;
            _sharedPending = false;
            SharedActive = true;
            if (lostPending)
            {
                Plugin.Log.LogWarning("The last change to the shared categories did not reach " +
                    "the world (or another player's change replaced it); using the world's list.");
            }
            Plugin.Log.LogInfo("Using the world's shared categories (revision " + revision +
                ", " + Loaded.Count + " categories)" +
                (saved ? string.Empty : "; the local file could not be updated"));
            // The first adoption in a world shows a different message from later updates.
            Actions.Notify(_sharedFirst ? Text.SharedLoaded : Text.SharedUpdated, false);
            _sharedFirst = false;
        }

        // Writes this game's list to the world's key under the next revision.
        private static void PublishShared()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (!Plugin.ShareCategories.Value || !_sharedSynced || zones == null ||
                ZRoutedRpc.instance == null || _readFailed)
            {
                return;
            }

            // Cleared before the checks, so an edit that cannot be published is not retried on
            // every call.
            _sharedDirty = false;
            string store = StoreValue(zones);
            if (store != null && SharedCodec.RevisionOf(store) < 0)
            {
                if (!_sharedWarned)
                {
                    _sharedWarned = true;
                    Plugin.Log.LogWarning("The world has a value under the shared categories key that " +
                        "this version cannot read; it is left alone and the categories are not shared.");
                }
                return;
            }

            // Based on the higher of the world's and our own revision, so a new store always
            // passes every revision either side has seen.
            int current = Math.Max(SharedCodec.RevisionOf(store),
                Math.Max(SharedCodec.RevisionOf(_sharedMine), 0));
            // Stops before int.MaxValue, so revision + 1 cannot overflow.
            if (current >= int.MaxValue - 1)
            {
                Plugin.Log.LogWarning("The shared categories have reached the highest revision there is; " +
                    "they cannot be shared any more.");
                return;
            }

            int revision = current + 1;
            string encoded = SharedCodec.Encode(revision, CategoryFile.SerializeBody(Loaded));
            // Global keys travel in the world's saved state and to every client, so a store larger
            // than this is kept off the key.
            if (encoded.Length > SharedCodec.MaxValueLength)
            {
                if (_sharedTooBigVersion != Version)
                {
                    _sharedTooBigVersion = Version;
                    Plugin.Log.LogWarning(string.Format("The category list is too big to share ({0} characters; " +
                        "the limit is {1}); it stays on this game only.", encoded.Length, SharedCodec.MaxValueLength));
                }
                return;
            }

            // Key and value in one string, separated by the single space.
            zones.SetGlobalKey(SharedCodec.KeyName + " " + encoded);
            _sharedMine = encoded;
            _sharedPending = true;
            _sharedPublishedAt = UnityEngine.Time.unscaledTime;
            SharedActive = true;
            Plugin.Log.LogInfo(string.Format("Shared the categories with the world (revision {0}, {1} categories)",
                revision, Loaded.Count));
        }

        // Before the world's list first replaces a different local one, the
        // local file is copied aside; the five newest copies are kept.
        private static void KeepListBeforeShared(List<Category> adopted)
        {
            if (_backedUpBeforeShared)
            {
                return;
            }
            // Set before the copy, so a failed copy is not retried in this world.
            _backedUpBeforeShared = true;
            try
            {
                // An identical list needs no copy.
                if (!File.Exists(_path) ||
                    CategoryFile.SerializeBody(Loaded) == CategoryFile.SerializeBody(adopted))
                {
                    return;
                }

                string backup = string.Format("{0}.before-shared-{1:yyyyMMdd-HHmmss}", _path, DateTime.Now);
                File.Copy(_path, backup, true);
                Plugin.Log.LogInfo("Kept the local categories as " + Path.GetFileName(backup) +
                    " before using the world's.");

                string[] backups = Directory.GetFiles(Path.GetDirectoryName(_path),
                    Path.GetFileName(_path) + ".before-shared-*");
                // The timestamp in each name sorts in time order as text, so the oldest names come
                // first and are deleted until five remain.
                Array.Sort(backups, StringComparer.Ordinal);
                for (int i = 0; i < backups.Length - 5; i++)
                {
                    File.Delete(backups[i]);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not keep the local categories before using the world's: " + e.Message);
            }
        }
    }
}

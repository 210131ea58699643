using System;
using System.Diagnostics;

namespace prinerix.ChestCategories
{
  /// <summary>
  /// The things the mod does, in one place: choosing a chest, tagging it,
  /// sorting and ordering nearby storage, and telling the player the outcome.
  /// </summary>
  internal static class Actions
  {
    /// <summary>
    /// The storage container the player is looking at right now, resolved
    /// through the player's hover object.
    /// </summary>
    internal static Container? HoveredStorage(Player? player)
    {
      var hovered = player?.GetHoverObject();
      var container = hovered != null
        ? hovered.GetComponentInParent<Container>()
        : null;

      // Only what the ChestRegistry counts as storage is returned.
      return container != null && ChestRegistry.IsStorage(container)
          ? container
          : null;
    }

    /// <summary>
    /// Open the category menu for whatever chest the player is looking at.
    /// </summary>
    internal static void OpenHud()
    {
      // Reload first so the menu shows categories edited since it was last opened.
      Categories.ReloadIfChanged();
      CategoryHud.Open(HoveredStorage(Player.m_localPlayer));
    }

    /// <summary>
    /// Set (or, with null, clear) the category on one chest. Returns what
    /// happened, phrased for the player.
    ///
    /// A chest that is gone, not usable by the player or in use is refused,
    /// and so is a chest whose tag could not be written.
    /// </summary>
    internal static string AssignChest(Container chest, Category? category)
    {
      var player = Player.m_localPlayer;
      if (chest == null || player == null || !ChestRegistry.IsStorage(chest))
        return Text.ChestGone;

      if (!ChestRegistry.CanUse(chest, player.GetPlayerID()))
        return Text.NoAccess;

      // A chest someone has open is left alone even when the player may use it.
      if (ChestTag.InUse(chest))
        return Text.ChestInUse;

      // Clearing writes an empty id rather than removing the tag, and a failed write is reported
      // the same as having no access.
      if (!ChestTag.Set(chest, category != null ? category.Id : string.Empty))
        return Text.NoAccess;

      return category == null
        ? Text.ChestCleared
        : Text.ChestSet(category.DisplayName(Text.Spanish));
    }

    /// <summary>
    /// Move the category tag on the chest the player is looking at, one step
    /// in either direction. Wrapping past the end clears the tag, so one key
    /// walks every category and then puts the chest back to untagged.
    /// </summary>
    internal static void CycleHoveredChest(bool backwards)
    {
      var chest = HoveredStorage(Player.m_localPlayer);
      if (chest == null)
      {
        Notify(Text.LookAtChest);
        return;
      }

      // Reload before reading the list, so the indexes below match the catalogue the chest is
      // assigned from.
      Categories.ReloadIfChanged();
      var all = Categories.All;
      if (all.Count == 0)
      {
        Notify(Text.NoCategoriesDefined);
        return;
      }

      var id = ChestTag.Get(chest);
      // An unknown or empty tag gives -1, so a chest with a stale tag starts the cycle as if
      // untagged.
      var i = IndexOf(id);
      // -1 past either end means "no category at all"; anything else wraps.
      var next = backwards ? i - 1 : i + 1;
      // With 3 categories, forward from index 2 gives -1 (untagged) and back from -1 gives 2, so
      // the cycle has 4 stops: 0, 1, 2, untagged.
      if (next >= all.Count) next = -1;
      else if (next < -1) next = all.Count - 1;

      Notify(AssignChest(chest, next >= 0 ? all[next] : null));
    }

    /// <summary>
    /// Sort every categorised chest inside the sort range, locally. Reports
    /// the outcome and how long it took.
    /// </summary>
    internal static void SortNearby()
    {
      var player = Player.m_localPlayer;
      // Only the sort itself is timed, so the message and log work are left out of the figure.
      var stopwatch = Stopwatch.StartNew();
      var report = Sorter.Run(player);
      stopwatch.Stop();

      if (!report.HadTargets)
        Notify(Text.NoTaggedChests(Plugin.MenuKeyLabel), center: true);
      else if (report.Moved == 0 && report.Stuck == 0)
        Notify(Text.NothingToSort, center: true);
      else
        Notify(Text.Sorted(report.Moved, report.Stuck), center: true);

      Plugin.Log.LogInfo($"Sort: moved {report.Moved}, did not fit {report.Stuck}, " +
        $"took {stopwatch.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// Bring the nearby shared inventories into the catalogue's order, locally.
    /// Returns the outcome as the player saw it.
    /// </summary>
    internal static string OrderNearby()
    {
      var player = Player.m_localPlayer;
      var stopwatch = Stopwatch.StartNew();
      var report = Orderer.Run(player);
      stopwatch.Stop();

      // Any skipped inventory outranks the move count, so a partial run never reports success.
      var message = report.Skipped > 0
        ? Text.OrderSkipped
        : report.Moved == 0
          ? Text.AlreadyOrdered
          : Text.Ordered(report.Moved, report.Inventories);

      Notify(message, center: true);
      Plugin.Log.LogInfo($"Order: moved {report.Moved} in {report.Inventories} places, " +
        $"skipped {report.Skipped}, took {stopwatch.ElapsedMilliseconds} ms");
      return message;
    }

    /// <summary>Show a line with the game's own small message box.</summary>
    internal static void Notify(string message, bool center = false)
    {
      // Without a local player there is nowhere to show the line, so it is dropped.
      var player = Player.m_localPlayer;
      if (player != null)
        player.Message(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, message);
    }

    private static int IndexOf(string id)
    {
      var all = Categories.All;
      // Ids are matched ignoring case, so the first category whose id differs only in case wins.
      for (var i = 0; i < all.Count; i++)
        if (string.Equals(all[i].Id, id, StringComparison.OrdinalIgnoreCase))
          return i;
      return -1;
    }
  }
}

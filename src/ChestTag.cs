namespace prinerix.ChestCategories;

/// <summary>
/// A chest's category id, kept on its network object so every player sees
/// the same tag and it is saved with the world.
/// </summary>
internal static class ChestTag
{
    private const string Key = "prinerix.ChestCategories.category";

    /// <summary>
    /// The category id, or "" for a chest without one.
    /// </summary>
    internal static string Get(Container chest)
    {
        ZNetView nview = ChestRegistry.NetViewOf(chest);
        return nview != null && nview.IsValid() ? nview.GetZDO().GetString(Key, string.Empty) : string.Empty;
    }

    /// <summary>
    /// Writes the id ("" clears it). Only the owner's values reach the other
    /// players, so the chest is claimed first.
    /// </summary>
    internal static bool Set(Container chest, string id)
    {
        ZNetView nview = ChestRegistry.NetViewOf(chest);
        if (nview == null || !nview.IsValid())
        {
            return false;
        }

        nview.ClaimOwnership();
        nview.GetZDO().Set(Key, id);
        return true;
    }

    // Somebody has the chest open.
    internal static bool InUse(Container chest) => chest.IsInUse();

    /// <summary>
    /// Claims a network object this player does not own yet, so the changes
    /// made to it are the ones saved.
    /// </summary>
    internal static void Own(ZNetView nview)
    {
        if (nview != null && nview.IsValid() && !nview.IsOwner())
        {
            nview.ClaimOwnership();
        }
    }
}

namespace prinerix.ChestCategories;

/// <summary>
/// What to do with the category list found in the world.
/// </summary>
internal enum SyncAction
{
    /// <summary>
    /// None keeps the local list, Adopt replaces it with the world's, and Seed writes the local
    /// list into the world.
    /// </summary>
    None,
    Adopt,
    Seed,
}

/// <summary>
/// An item to be ordered: its category position, name, id, quality and variant.
/// </summary>
internal struct OrderItem
{
    internal int Category;
    internal string Name;
    internal string Id;
    internal int Quality;
    internal int Variant;
}

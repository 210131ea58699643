namespace prinerix.ChestCategories;
internal static class ItemLock
{
    internal static bool IsLocked(ItemDrop.ItemData item) => throw new System.NotImplementedException();
    internal static void Prune() => throw new System.NotImplementedException();
}
internal static class ItemLockPatch { }

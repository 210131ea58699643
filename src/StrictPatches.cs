namespace prinerix.ChestCategories;
internal static class StrictDropItemPatch { }
internal static class StrictQuickMovePatch { }

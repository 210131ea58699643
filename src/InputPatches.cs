namespace prinerix.ChestCategories;
internal static class TextInputVisiblePatch { }
internal static class ScrollWheelPatch { }

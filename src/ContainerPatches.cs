namespace prinerix.ChestCategories;
internal static class ContainerAwakePatch { }
internal static class ContainerHoverTextPatch { }

namespace prinerix.ChestCategories;
internal static class GameAccess { internal static bool Ready => throw new System.NotImplementedException(); }

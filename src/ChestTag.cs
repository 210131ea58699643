namespace prinerix.ChestCategories;
internal static class ChestTag
{
    internal static string Get(Container c) => throw new System.NotImplementedException();
    internal static bool Set(Container c, string id) => throw new System.NotImplementedException();
    internal static bool InUse(Container c) => throw new System.NotImplementedException();
    internal static void Own(ZNetView v) => throw new System.NotImplementedException();
}

using System.Reflection;
using HarmonyLib;

namespace prinerix.ChestCategories;

/// <summary>
/// The private members of the game's Container that the plug-in reaches by
/// reflection. A game update may rename or remove them; Ready tells.
/// </summary>
internal static class GameAccess
{
    internal static readonly MethodInfo CheckAccess =
        AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });

    internal static readonly FieldInfo NetView = AccessTools.Field(typeof(Container), "m_nview");

    internal static bool Ready => CheckAccess != null && NetView != null;
}

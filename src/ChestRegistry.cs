using System.Collections.Generic;
using UnityEngine;
namespace prinerix.ChestCategories;
internal static class ChestRegistry
{
    internal static void SeedFromScene() => throw new System.NotImplementedException();
    internal static void Prune() => throw new System.NotImplementedException();
    internal static bool IsStorage(Container c) => throw new System.NotImplementedException();
    internal static bool CanUse(Container c, long id) => throw new System.NotImplementedException();
    internal static void Find(Vector3 p, float r, long id, List<Container> l) => throw new System.NotImplementedException();
    internal static ZNetView NetViewOf(Container c) => throw new System.NotImplementedException();
}

using System.Collections.Generic;
using UnityEngine;
namespace prinerix.ChestCategories;
internal sealed class CatalogEntry { internal string Prefab, Display, Search; internal Sprite Icon; internal Category Category; internal bool Exact; }
internal static class ItemCatalog
{
    internal static IReadOnlyList<CatalogEntry> All => throw new System.NotImplementedException();
    internal static int Generation => throw new System.NotImplementedException();
    internal static CatalogEntry Find(string prefab) => throw new System.NotImplementedException();
}

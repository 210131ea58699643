namespace prinerix.ChestCategories;
internal static class Orderer
{
    internal struct Report { internal int Moved; internal int Inventories; internal int Skipped; }
    internal static Report Run(Player player) => throw new System.NotImplementedException();
}

using Xunit;

namespace prinerix.ChestCategories.Tests;

public class SmokeTests : InWorld
{
    [Fact]
    public void F8WithNothingTaggedSaysSo()
    {
        Example.World.Press(UnityEngine.KeyCode.F8);
        Assert.Equal("No nearby chest has a category (look at one and press F7)", LastMessage);
        Assert.Contains("ChestCategories 1.2.0 loaded (F7 opens the HUD, F8 sorts)", Log);
    }
}

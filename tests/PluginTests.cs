using System.Linq;
using LethalLib.Modules;
using Xunit;

namespace SkateCompany.Tests;

public class PluginTests
{
    [Fact]
    public void LoadBindsTheConfigFileAndStocksBothItemsAtItsPrices()
    {
        Host.Ensure();

        Assert.Contains("loaded", Host.LoadLog);
        Assert.Equal(3f, Plugin.SpeedMultiplier.Value);
        var store = Items.shopItems.Select(s => (s.item.itemName, s.price));
        Assert.Equal(new[] { ("Skateboard", 75), ("Rollerblades", 120) }, store);
    }
}

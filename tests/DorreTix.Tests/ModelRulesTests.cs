using DorreTix.Models;
using Xunit;

namespace DorreTix.Tests;

public class ModelRulesTests
{
    [Fact]
    public void SpeedMapping_AnchorsInterpolatesClampsAndSnaps()
    {
        Assert.Equal(new[] { -6, -3, 0, 4, 7, 10 }, new[] { 0.5, 0.75, 1.0, 1.5, 2.0, 3.0 }.Select(SpeedMapping.MultiplierToRate));
        Assert.Equal(6, SpeedMapping.MultiplierToRate(1.75));
        Assert.Equal((-6, 10), (SpeedMapping.MultiplierToRate(0.1), SpeedMapping.MultiplierToRate(9)));
        Assert.Equal(new[] { 1.3, 0.5, 3.0 }, new[] { 1.26, 0.2, 4.0 }.Select(SpeedMapping.SnapMultiplier));
    }

    [Fact]
    public void HotkeySpec_DescribesAndCompares()
    {
        var readSelection = new AppSettings().ReadSelectionHotkey;
        Assert.Equal("Ctrl + Shift + Space", readSelection.Describe());
        Assert.Equal("Ctrl + Alt + Shift + Win + F5", new HotkeySpec { Modifiers = 0xF, Key = 0x74 }.Describe());
        Assert.Equal("VK_0x1B", new HotkeySpec { Key = 0x1B }.Describe());
        Assert.Equal("(none)", new HotkeySpec { Modifiers = 2 }.Describe());

        Assert.True(readSelection.SameAs(HotkeySpec.Default(VirtualKey.Space, ctrl: true, shift: true)));
        Assert.False(readSelection.SameAs(HotkeySpec.Default(VirtualKey.Space, ctrl: true)));
        Assert.False(readSelection.SameAs(null));
    }
}

/*
 * Checks RemoteInteraction's static helpers. DesktopPoint maps coordinates from 0 to 1 onto the
 * desktop pixels and refuses points outside every monitor. Normalize maps a pixel of the shown
 * image back to 0 to 1, both letterboxed and stretched. ParseShortcut turns "+"-joined key names
 * into key codes in the order given.
 */
namespace Syrivan.Protocol.Tests;

public class RemoteInteractionTests
{
    // Two monitors side by side with a gap of 80 pixels between them.
    static readonly RemoteMonitor[] monitors=[new("1","Tela 1",0,0,1920,1080,true),new("2","Tela 2",2000,0,1920,1080,false)];

    [Fact]
    public void DesktopPointMapsTheCornersOntoTheFirstAndLastPixel()
    {
        // The 3920x1080 desktop covers both monitors. The value 1 lands on pixel 3919, so the
        // scale uses width-1: 1*(3920-1)=3919.
        Assert.True(RemoteInteraction.DesktopPoint(0,0,0,0,3920,1080,monitors,out var px,out var py));
        Assert.Equal((0,0),(px,py));
        Assert.True(RemoteInteraction.DesktopPoint(1,1,0,0,3920,1080,monitors,out px,out py));
        Assert.Equal((3919,1079),(px,py));
    }

    [Theory]
    [InlineData(double.NaN,0.5)]
    [InlineData(-0.1,0.5)]
    [InlineData(0.5,1.1)]
    [InlineData(1950.0/3919,0.5)]
    public void DesktopPointRefusesInvalidValuesAndGaps(double x,double y)=>
        Assert.False(RemoteInteraction.DesktopPoint(x,y,0,0,3920,1080,monitors,out _,out _));

    [Theory]
    [InlineData(false,250,749)]
    [InlineData(true,0,999)]
    public void NormalizeMapsTheImagesFirstAndLastPixelTo0And1(bool stretch,double top,double bottom)
    {
        // Unstretched, the 1000x500 image is centered in the 1000x1000 area, so its rows run from
        // 250 to 749. Stretched, they run from 0 to 999.
        Assert.True(RemoteInteraction.Normalize(0,top,1000,500,1000,1000,stretch,out var x,out var y));
        Assert.Equal((0.0,0.0),(x,y));
        Assert.True(RemoteInteraction.Normalize(999,bottom,1000,500,1000,1000,stretch,out x,out y));
        Assert.Equal((1.0,1.0),(x,y));
        // y=100 is inside the image only when it is stretched.
        Assert.Equal(stretch,RemoteInteraction.Normalize(500,100,1000,500,1000,1000,stretch,out _,out _));
    }

    [Theory]
    [InlineData("Ctrl+Shift+Esc",new[]{0x11,0x10,0x1B})]
    [InlineData("Win+R",new[]{0x5B,0x52})]
    [InlineData("F5",new[]{0x74})]
    public void ParseShortcutGivesKeyCodes(string shortcut,int[] keys)=>Assert.Equal(keys,RemoteInteraction.ParseShortcut(shortcut));

    /// <summary>
    /// The rows are an unknown key name, a repeated key, six keys, and Ctrl+Alt+Del.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Nada")]
    [InlineData("Ctrl+Ctrl")]
    [InlineData("A+B+C+D+E+F")]
    [InlineData("Ctrl+Alt+Del")]
    public void ParseShortcutRefusesInvalidCombinations(string shortcut)=>
        Assert.Throws<ArgumentException>(()=>RemoteInteraction.ParseShortcut(shortcut));
}

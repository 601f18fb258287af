/*
 * Builds a menu through NativeMenu.Instance, simulates a click with the library's ChooseMenuItem,
 * and checks that CheckAction hands each chosen item back once and then an empty string.
 */
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class NativeMenuTests
{
    // The native stand-in's own call, in place of a click on a menu item.
    [DllImport("NativeMenu")]
    static extern int ChooseMenuItem(string action);

    [Fact]
    public void ChosenItemIsHandedBackOnce()
    {
        var menu = NativeMenu.Instance;
        menu.ClearAll();
        menu.AddMenu("File", 0);
        menu.AddSubmenu("File", "Save", "s", NativeMenu.CTRL_KEY, false);
        menu.AddSubmenu2("File", "Export", "Maps", "e", NativeMenu.CTRL_KEY | NativeMenu.SHIFT_KEY);
        menu.CheckMenuItem("Save");
        Assert.Equal("", menu.CheckAction());
        Assert.Equal(1, ChooseMenuItem("Maps"));
        Assert.Equal("Maps", menu.CheckAction());
        Assert.Equal("", menu.CheckAction());
        // A top-level menu is not an item, so choosing it returns 0, as does an item after
        // ClearAll.
        Assert.Equal(0, ChooseMenuItem("File"));
        menu.ClearAll();
        Assert.Equal(0, ChooseMenuItem("Save"));
    }
}

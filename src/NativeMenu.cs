/*
 * Wraps a native library named NativeMenu, reached through P/Invoke, behind one shared object. The
 * first read of Instance calls StartMenu, so the native side starts before any menu is added,
 * checked, polled or cleared. Every public Add method forwards to the single native AddMenu and
 * passes empty strings for unused levels.
 */
using System.Runtime.InteropServices;
using System.Text;

public class NativeMenu {
    /// <summary>
    /// Each modifier is a distinct single bit, so they can be OR-ed together, e.g. SHIFT_KEY |
    /// CTRL_KEY = 393216.
    /// </summary>
    public const uint SHIFT_KEY = 131072;
    public const uint CTRL_KEY = 262144;
    public const uint ALT_KEY = 524288;
    public const uint CMD_KEY = 1048576;
    static NativeMenu instance;
    [DllImport("NativeMenu")]
    private static extern void StartMenu();
    [DllImport("NativeMenu")]
    private static extern void GetAction(StringBuilder strAct);
    [DllImport("NativeMenu")]
    private static extern void AddMenu(string menu, string submenu, string subSubmenu, int index, string shortcutCode, uint code, bool hasSubmenus);
    [DllImport("NativeMenu")]
    private static extern void CheckMenu(string submenuStr);
    [DllImport("NativeMenu")]
    private static extern void CleanData();
    NativeMenu() {
        StartMenu();
    }

    public static NativeMenu Instance {
        get {
            if (instance == null) {
                instance = new NativeMenu();
            }
            return instance;
        }
    }

    /// <summary>
    /// A top-level entry passes empty submenu and shortcut strings, code 0 and hasSubmenus true.
    /// </summary>
    public void AddMenu(string menu, int index) {
        AddMenu(menu, string.Empty, string.Empty, index, string.Empty, 0, true);
    }

    public void AddSubmenu(string menu, string submenu, string shortCut, uint code, bool hasSubmenu) {
        AddMenu(menu, submenu, string.Empty, 0, shortCut, code, hasSubmenu);
    }

    /// <summary>
    /// A third-level entry always passes index 0 and hasSubmenus false.
    /// </summary>
    public void AddSubmenu2(string menu, string submenu, string submenu2, string shortCut, uint code) {
        AddMenu(menu, submenu, submenu2, 0, shortCut, code, false);
    }

    public void AddMenuComplete(string menu, string submenu, string submenu2, string shortCut, uint code, int index, bool hasSubmenu) {
        AddMenu(menu, submenu, submenu2, index, shortCut, code, hasSubmenu);
    }

    public void CheckMenuItem(string submenuStr) {
        CheckMenu(submenuStr);
    }

    StringBuilder strAction;

    public string CheckAction() {
        // Each call makes a new 260-character buffer for the native GetAction to write into.
        strAction = new StringBuilder(260);
        GetAction(strAction);
        return strAction.ToString();
    }

    public void ClearAll() {
        CleanData();
    }
}

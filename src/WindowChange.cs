using System;
using System.Runtime.InteropServices;
using UnityEngine;

public class WindowChange : MonoBehaviour
{
    /// <summary>
    /// Values follow the Win32 ShowWindow commands; ShowMaximized and Maximize share 3.
    /// </summary>
    private enum WindowShowStyle : uint
    {
        Hide = 0,
        ShowNormal = 1,
        ShowMinimized = 2,
        ShowMaximized = 3,
        Maximize = 3,
        ShowNormalNoActivate = 4,
        Show = 5,
        Minimize = 6,
        ShowMinNoActivate = 7,
        ShowNoActivate = 8,
        Restore = 9,
        ShowDefault = 10,
        ForceMinimized = 11
    };
    // Use this for initialization
    void Start () {
        // Finds the window by its current title, so this has to run while the title still equals
        // the product name; once renamed a later call finds nothing, and on non-Windows platforms
        // user32 cannot load.
        IntPtr window = FindWindow(null, Application.productName);
        // Example: product "Mixer" with version 2.1 gives "Mixer 2.1 - Beta".
        string windowName = Application.productName + " " + Singleton<MixerManager>.Instance.versionNumber + " - Beta";
        SetWindowText(window, windowName);
	}
	


    void OnApplicationQuit()
    {

    }
    /// <summary>
    /// Changes the title of a window. Use FindWindow to get the pointer.
    /// http://stackoverflow.com/questions/16717120/how-to-change-titlebar-text-of-another-application-given-its-process-id
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool SetWindowText(IntPtr hwnd, string lpString);

    /// <summary>
    /// Finds a window by className or windowName. Use for getting the pointer to send to SetWindowText
    /// </summary>
    [DllImport("user32.dll")]
    public static extern IntPtr FindWindow(string className, string windowName);

    /// <summary>
    /// SHows the window
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, WindowShowStyle nCmdShow);
}

/*
 * Shared interface colours as fixed constants, all opaque except TextSelection, whose alpha of 0.5
 * lets what lies beneath show through at half strength.
 */
using UnityEngine;

/// <summary>
/// The interface colours shared by the windows: backgrounds of rows and tabs, and text.
/// </summary>
public static class ColorPalette
{
    /// <summary>
    /// DefaultGray at 0.22 sits between Header at 0.17 and UnselectedTab at 0.27, so headers read
    /// darker and unselected tabs lighter than rows.
    /// </summary>
    public static readonly Color DefaultGray = new Color(0.22f, 0.22f, 0.22f, 1f);
    public static readonly Color Header = new Color(0.17f, 0.17f, 0.17f, 1f);
    public static readonly Color UnselectedTab = new Color(0.27f, 0.27f, 0.27f, 1f);
    public static readonly Color Active = new Color(0.19f, 0.40f, 0.62f, 1f);
    public static readonly Color BrightFlash = new Color(0.45f, 0.72f, 1f, 1f);
    public static readonly Color TextStandard = new Color(0.86f, 0.86f, 0.86f, 1f);
    public static readonly Color TextDim = new Color(0.55f, 0.55f, 0.55f, 1f);
    public static readonly Color TextPopupGray = new Color(0.70f, 0.70f, 0.70f, 1f);
    public static readonly Color TextSelection = new Color(0.25f, 0.50f, 0.80f, 0.5f);
    public static readonly Color Warning = new Color(0.95f, 0.60f, 0.15f, 1f);
}

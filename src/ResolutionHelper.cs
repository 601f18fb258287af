using UnityEngine;

/// <summary>
/// Helper for supporting resolutions and converting between pixel widths and index.
/// </summary>
public static class ResolutionHelper
{

    /// <summary>
    /// Textures are generated at resolutions from 256 to 8192.
    /// </summary>
    public static readonly int[] SupportedWorkingResolutions = { 256, 512, 1024, 2048, 4096, 8192 };
    public static readonly int[] SupporedImportResolutions = { 256, 512, 1024, 2048, 4096, 8192 };
    /// <summary>
    /// Exact match only, so 300 is rejected rather than rounded.
    /// </summary>
    public  static bool ImportResSupported(int res)
    {
        for (int i = 0; i < SupporedImportResolutions.Length; ++i)
        {
            if (SupporedImportResolutions[i] == res) return true;
        }
        return false;
    }

    /// <summary>
    /// Get the pixel width of a texture with a given resolution index.
    /// </summary>
    /// <param name="index">The index to look up</param>
    /// <returns>The number of pixels wide</returns>
    public static int PixelsFromIndex(int index)
    {
        // 256 × 2^index. Example: 0 → 256, 3 → 2048, 5 → 8192. There is no range check: -1 → 128.
        return Mathf.RoundToInt(Mathf.Pow(2, index) * 256);
    }

    /// <summary>
    /// Get the list index for a given texture size
    /// </summary>
    /// <param name="pixels">The pixel width</param>
    /// <returns>The global enumeration index, mapped to SupportedWorkingResolutions</returns>
    public static int IndexFromPixels(int pixels)
    {
        switch (pixels)
        {
            case 256:
                return 0;
            case 512:
                return 1;
            case 1024:
                return 2;
            case 2048:
                return 3;
            case 4096:
                return 4;
            case 8192:
                return 5;
            // 16384 maps to 6 even though it is absent from both supported arrays. Other widths
            // warn and return -1.
            case 16384:
                return 6;
            default:
                Debug.LogWarning("Unsupported resolution " + pixels);
                return -1;
        }
    }

    /// <summary>
    /// Covers indices up to 7 (32K), beyond the supported arrays. Unknown indices, including -1,
    /// return null.
    /// </summary>
    public static string ResolutionNameFromIndex(int index)
    {
        switch (index)
        {
            case 0:
                return "256";
            case 1:                
                return "512";
            case 2:               
                return "1K";
            case 3:
                return "2K";
            case 4:
                return "4K";
            case 5:
                return "8K";
            case 6:
                return "16K";
            case 7:
                return "32K";
            default:
                return null;
        }
    }

    public static string ResolutionNameFromPixels(int pixels)
    {
        // An unsupported width becomes -1, so the name is null.
        int index = IndexFromPixels(pixels);        
        Debug.Log(pixels + " gets index " + index);
        return ResolutionNameFromIndex(index);
    }

    /// <summary>
    /// Smallest power of two not below the value, clamped to 2..16384. Example: 3 → 4, 1000 → 1024,
    /// 20000 → 16384.
    /// </summary>
    public static int PotRoundUp(float exactValue)
    {
        if (exactValue <= 0x2)
        {
            return 0x2;
        }
        if (exactValue <= 0x4)
        {
            return 0x4;
        }
        if (exactValue <= 0x8)
        {
            return 0x8;
        }
        if (exactValue <= 0x10)
        {
            return 0x10;
        }
        if (exactValue <= 0x20)
        {
            return 0x20;
        }
        if (exactValue <= 0x40)
        {
            return 0x40;
        }
        if (exactValue <= 0x80)
        {
            return 0x80;
        }
        if (exactValue <= 0x100)
        {
            return 0x100;
        }
        if (exactValue <= 0x200)
        {
            return 0x200;
        }
        if (exactValue <= 0x400)
        {
            return 0x400;
        }
        if (exactValue <= 0x800)
        {
            return 0x800;
        }
        if (exactValue <= 0x1000)
        {
            return 0x1000;
        }
        if (exactValue <= 0x2000)
        {
            return 0x2000;
        }
        return 0x4000;
    }
}

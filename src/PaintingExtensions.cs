/*
 * Flag set of six single-bit maps, where All is 63, the sum of bits 1 through 32. IsSpecificMap is
 * true for any value but Off and All, e.g. Diffuse|Gloss = 5 is specific.
 */
using System;
using Slash.Unity.DataBind.Core.Utils;

public static class PaintingExtensions
{
    [Flags]
    public enum SoloMap
    {
        Off = 0,
        Diffuse = 1 << 0,
        Specular = 1 << 1,
        Gloss = 1 << 2,
        Displacement = 1 << 3,
        Metalness = 1 << 4,
		Albedo = 1 << 5,
        All = 63
    }

    public static bool AnyOptionSet(this SoloMap value, SoloMap option)
    {
        return EnumExtensions.AnyOptionSet(value, option);
    }

    public static bool IsOptionSet(this SoloMap value, SoloMap option)
    {
        return EnumExtensions.IsOptionSet(value, option);
    }

    public static bool IsSpecificMap(this SoloMap value)
    {
        return value != SoloMap.All && value != SoloMap.Off;
    }
}

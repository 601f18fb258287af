using System;
using UnityEngine;

/// <summary>
/// Colour conversions (hex, HSV, gamma) and the average colours of textures and of the mix.
/// </summary>
public static class ColorHelper
{
    public enum HSV { Hue, Saturation, Value }

    /// <summary>Six uppercase hex digits of the RGB, without '#'.</summary>
    public static string ColorToHex(Color c)
    {
        return Byte(c.r).ToString("X2") + Byte(c.g).ToString("X2") + Byte(c.b).ToString("X2");
    }

    static int Byte(float v)
    {
        return (int)Math.Round(Mathf.Clamp01(v) * 255f);
    }

    /// <summary>An sRGB-encoded value in linear light.</summary>
    public static float RemoveGamma(float value)
    {
        return new Color(value, value, value).linear.r;
    }

    /// <summary>
    /// The mean RGB of the texture (alpha 1 when opaque, else the mean alpha). Texels that are not
    /// linear are sRGB-encoded: they are averaged in linear light and the mean encoded back.
    /// </summary>
    public static Color AverageColorFromTextureRGB(RenderTexture tex, bool linear, bool opaque)
    {
        if (tex == null)
        {
            return Color.gray;
        }
        Color[] px = TextureHelper.Read(tex);
        double r = 0, g = 0, b = 0, a = 0;
        foreach (Color texel in px)
        {
            Color c = linear ? texel : texel.linear;
            r += c.r;
            g += c.g;
            b += c.b;
            a += c.a;
        }
        int n = Math.Max(1, px.Length);
        var mean = new Color((float)(r / n), (float)(g / n), (float)(b / n), opaque ? 1f : (float)(a / n));
        return linear ? mean : mean.gamma;
    }

    public static string AverageHexFromTextureRGB(RenderTexture tex, bool linear, bool opaque)
    {
        return ColorToHex(AverageColorFromTextureRGB(tex, linear, opaque));
    }

    /// <summary>
    /// Hex of the mix's mean base colour (albedo or diffuse of the workflow in use), which the loop
    /// holds in linear light; the hex is sRGB.
    /// </summary>
    public static string AssetColorAverage(BlitLoop loop)
    {
        RenderTexture colorMap = loop == null ? null : Mixer.UsingMetalnessWorkflow ? loop.AlbedoRT : loop.DiffuseRT;
        if (colorMap == null)
        {
            return "808080";
        }
        return ColorToHex(AverageColorFromTextureRGB(colorMap, true, true).gamma);
    }

    public static float HSVChannelFromColor(Color c, HSV channel)
    {
        Vector3 hsv = ToHSV(c);
        return channel == HSV.Hue ? hsv.x : channel == HSV.Saturation ? hsv.y : hsv.z;
    }

    /// <summary>The colour with one HSV channel set to value; alpha kept.</summary>
    public static Color HSVChannelReplace(Color c, HSV channel, float value)
    {
        Vector3 hsv = ToHSV(c);
        if (channel == HSV.Hue)
        {
            hsv.x = value;
        }
        else if (channel == HSV.Saturation)
        {
            hsv.y = value;
        }
        else
        {
            hsv.z = value;
        }
        Color result = FromHSV(hsv.x, hsv.y, hsv.z);
        result.a = c.a;
        return result;
    }

    // Hue, saturation and value, each 0..1.
    static Vector3 ToHSV(Color c)
    {
        float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b)), d = max - min;
        float h = 0f;
        if (d > 0f)
        {
            h = max == c.r ? (c.g - c.b) / d : max == c.g ? 2f + (c.b - c.r) / d : 4f + (c.r - c.g) / d;
            h /= 6f;
            if (h < 0f)
            {
                h += 1f;
            }
        }
        return new Vector3(h, max > 0f ? d / max : 0f, max);
    }

    static Color FromHSV(float h, float s, float v)
    {
        h = (h - (float)Math.Floor(h)) * 6f;
        int sector = (int)h % 6;
        float f = h - (int)h, p = v * (1f - s), q = v * (1f - s * f), t = v * (1f - s * (1f - f));
        switch (sector)
        {
            case 0: return new Color(v, t, p);
            case 1: return new Color(q, v, p);
            case 2: return new Color(p, v, t);
            case 3: return new Color(p, q, v);
            case 4: return new Color(t, p, v);
            default: return new Color(v, p, q);
        }
    }
}

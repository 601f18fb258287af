/*
 * Packs channels of a BlitLoop's render textures into one image file, and averages standard maps
 * into a colour. Export and GetAverageColorFromLoop both build ChannelData, call Size to pick the
 * output size, then call Extract once per channel. Extract turns the channel into one float per
 * pixel. It reads each source map through ReadLinear and caches the pixels in a dictionary that
 * lives for one call, keyed by render texture. Export then assembles the pixels and hands PNG and
 * EXR to TextureHelper; the Jpg, Tga and Tiff encoders here write the other formats.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Packs chosen channels of the mix's maps (a BlitLoop's render textures) into one image and writes it.
/// Each ChannelData names its source map and one of the extraction shaders below, which say what is taken
/// from it; the packing itself is done on the maps' pixels.
/// </summary>
public class ChannelPacker : MonoBehaviour
{
    public static ChannelPacker Instance;

    /// <summary>
    /// Size and Extract only compare these shaders by reference to choose how a channel is read;
    /// nothing is rendered with them here. In Extract, any other shader, null included, reads the
    /// red component.
    /// </summary>
    public Shader ExtractR;
    public Shader ExtractG;
    public Shader ExtractB;
    public Shader ExtractA;
    public Shader ExtractCavity;
    public Shader ExtractDisplacement;
    public Shader ExtractValue;

    void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// The mean colour of a standard map as it would be exported. gammaCorrect: colour maps (those exported
    /// sRGB by default) are sRGB-encoded, otherwise every map is linear.
    /// </summary>
    public Color GetAverageColorFromLoop(StandardMap.MapType type, BlitLoop loop, bool gammaCorrect)
    {
        // A map type missing from the switch leaves source null. Source then returns null, so
        // Extract warns and yields zeros, and the mean comes out black.
        string source = null;
        Shader r = ExtractR, g = ExtractG, b = ExtractB;
        // gamma is 0 for colour maps, which are sRGB-encoded, and 1 for maps that stay linear.
        // Each channel gets it as its gamma setting.
        int gamma = 0;
        bool invert = false;
        switch (type)
        {
            case StandardMap.MapType.Diffuse:
                source = "DiffuseRT";
                break;
            case StandardMap.MapType.Albedo:
                source = "AlbedoRT";
                break;
            case StandardMap.MapType.Specular:
                source = "SpecularRT";
                break;
            case StandardMap.MapType.Cavity:
                source = "SpecularRT";
                r = g = b = ExtractCavity;
                break;
            case StandardMap.MapType.Gloss:
            // Gloss and Roughness both read the normals map's alpha. Roughness is that value
            // inverted, so an alpha of 0.3 gives 0.7.
            case StandardMap.MapType.Roughness:
                source = "NormalsRT";
                r = g = b = ExtractA;
                gamma = 1;
                invert = type == StandardMap.MapType.Roughness;
                break;
            case StandardMap.MapType.AO:
                source = Mixer.UsingMetalnessWorkflow ? "AlbedoRT" : "DiffuseRT";
                r = g = b = ExtractA;
                break;
            case StandardMap.MapType.Normal:
                source = "NormalsRT";
                gamma = 1;
                break;
            case StandardMap.MapType.Displacement:
                source = "DisplaceRT";
                r = g = b = ExtractDisplacement;
                gamma = 1;
                break;
            case StandardMap.MapType.Metalness:
                source = "MetalnessRT";
                r = g = b = ExtractR;
                break;
        }
        // Without gammaCorrect every channel is averaged linear (1). With it, each map keeps its
        // own gamma, so colour maps get sRGB-encoded in Extract: a linear 0.214 averages as about
        // 0.5.
        int selection = gammaCorrect ? gamma : 1;
        bool reCenter = type == StandardMap.MapType.Displacement;
        ChannelData[] channels =
        {
            new ChannelData(true, null, source, r, gamma, selection, invert, 0f, false, reCenter),
            new ChannelData(true, null, source, g, gamma, selection, invert, 0f, false, reCenter),
            new ChannelData(true, null, source, b, gamma, selection, invert, 0f, false, reCenter)
        };
        int width, height;
        Size(channels, loop, out width, out height);
        // All three channels read the same source, so the cache reads it from the GPU once.
        Dictionary<RenderTexture, Color[]> read = new Dictionary<RenderTexture, Color[]>();
        float[] mean = new float[3];
        for (int c = 0; c < 3; c++)
        {
            float[] values = Extract(channels[c], loop, width, height, read);
            double sum = 0;
            foreach (float v in values)
            {
                sum += v;
            }
            // values is empty only when the size is zero; the mean is then 0 instead of NaN.
            mean[c] = values.Length > 0 ? (float)(sum / values.Length) : 0f;
        }
        return new Color(mean[0], mean[1], mean[2], 1f);
    }

    /// <summary>
    /// Packs the used channels into one image and writes it as filePathNoExt plus the format's extension
    /// (for example ".png"), with bitDepth bits a channel. Only red used gives a grey image; an unused alpha
    /// gives RGB. PNG and EXR go through TextureHelper, JPG, TGA and TIFF are written here; the progress bar
    /// steps once for the file.
    /// </summary>
    public void Export(ChannelData r, ChannelData g, ChannelData b, ChannelData a, string filePathNoExt, BlitLoop loop, string format, int bitDepth, Evvezo.ProgressBar progressBar)
    {
        ChannelData[] channels = { r, g, b, a };
        int width, height;
        // Channels are checked in r, g, b, a order, and the first used source map sets the size.
        Size(channels, loop, out width, out height);
        Dictionary<RenderTexture, Color[]> read = new Dictionary<RenderTexture, Color[]>();
        float[][] values = new float[4][];
        for (int c = 0; c < 4; c++)
        {
            // Unused channels keep a null array. Below, null colour channels become 0 and a null
            // alpha becomes 1.
            if (channels[c].Used)
            {
                values[c] = Extract(channels[c], loop, width, height, read);
            }
        }

        // Examples: only r used gives R; r and b give RGB with green 0; a used gives RGBA even
        // when g and b are unused.
        FreeImageManager.ChannelsPerMap layout = a.Used ? FreeImageManager.ChannelsPerMap.RGBA
            : (g.Used || b.Used) ? FreeImageManager.ChannelsPerMap.RGB : FreeImageManager.ChannelsPerMap.R;
        Color[] pixels = new Color[width * height];
        for (int i = 0; i < pixels.Length; i++)
        {
            float red = values[0] != null ? values[0][i] : 0f;
            // In the grey layout red is copied into all three colour channels, with alpha 1.
            pixels[i] = layout == FreeImageManager.ChannelsPerMap.R ? new Color(red, red, red, 1f)
                : new Color(red, values[1] != null ? values[1][i] : 0f, values[2] != null ? values[2][i] : 0f, values[3] != null ? values[3][i] : 1f);
        }

        // Only "png", "exr", "jpg" and "tga" are matched. Any other format is written as TIFF
        // bytes under the given extension.
        string extension = format.ToLowerInvariant();
        string directory = Path.GetDirectoryName(filePathNoExt);
        Debug.Log(string.Format("Packing {0}.{1} ({2}, {3}-bit)", filePathNoExt, extension, layout, bitDepth));
        if (extension == "png" || extension == "exr")
        {
            // The writer names the file .png up to 16 bits and .exr at 32, the depths these formats hold.
            RenderTexture packed = Packed(pixels, width, height, layout, bitDepth);
            TextureHelper.SaveRenderTextureToDisk(packed, directory, Path.GetFileName(filePathNoExt), layout, true, progressBar);
            // The saver has already written the texture, so its GPU memory is freed here. This
            // path returns before the increment below and passes the progress bar to the saver
            // instead.
            packed.Release();
            return;
        }
        // A write failure is logged, not thrown, and the progress bar still steps.
        try
        {
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(filePathNoExt + "." + extension, extension == "jpg" ? Jpg(pixels, width, height)
                : extension == "tga" ? Tga(pixels, width, height, layout) : Tiff(pixels, width, height, layout, bitDepth));
        }
        catch (System.Exception e)
        {
            Debug.LogError("Could not write " + filePathNoExt + "." + extension + ": " + e.Message);
        }
        if (progressBar != null)
        {
            progressBar.Increment();
        }
    }

    /// <summary>
    /// The pixels in a linear render texture of the bit depth: they are final, so they are written as they are.
    /// </summary>
    static RenderTexture Packed(Color[] pixels, int width, int height, FreeImageManager.ChannelsPerMap layout, int bitDepth)
    {
        bool grey = layout == FreeImageManager.ChannelsPerMap.R;
        // Above 16 bits the texture is float, above 8 half, otherwise 8-bit. For example, bitDepth
        // 16 gives RHalf for grey or ARGBHalf for colour.
        RenderTextureFormat format = bitDepth > 16 ? (grey ? RenderTextureFormat.RFloat : RenderTextureFormat.ARGBFloat)
            : bitDepth > 8 ? (grey ? RenderTextureFormat.RHalf : RenderTextureFormat.ARGBHalf) : (grey ? RenderTextureFormat.R8 : RenderTextureFormat.ARGB32);
        RenderTexture packed = new RenderTexture(width, height, 0, format, RenderTextureReadWrite.Linear);
        packed.Create();
        TextureHelper.Write(packed, pixels);
        return packed;
    }

    static byte[] Jpg(Color[] pixels, int width, int height)
    {
        // RGB24 has no alpha, so JPG drops it. The linear flag stores the values as given, with no
        // conversion; 95 is the JPG quality.
        Texture2D tex = new Texture2D(width, height, TextureFormat.RGB24, false, true);
        tex.SetPixels(pixels);
        byte[] bytes = tex.EncodeToJPG(95);
        Destroy(tex);
        return bytes;
    }

    static byte Byte(float v)
    {
        // Clamps to 0..1, then rounds. For example, 0.5 gives 127.5, which rounds to 128.
        return (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
    }

    static float Sample(Color c, int k)
    {
        // Index 0 to 2 picks r, g, b; any other index picks alpha.
        return k == 0 ? c.r : k == 1 ? c.g : k == 2 ? c.b : c.a;
    }

    /// <summary>
    /// Uncompressed 8-bit Truevision TGA, grey or BGR(A), bottom row first.
    /// </summary>
    static byte[] Tga(Color[] pixels, int width, int height, FreeImageManager.ChannelsPerMap layout)
    {
        int bpp = layout == FreeImageManager.ChannelsPerMap.R ? 1 : layout == FreeImageManager.ChannelsPerMap.RGB ? 3 : 4;
        // The header is 18 bytes and the pixels follow. Header bytes not set below stay zero: no
        // image ID, no colour map and a zero origin.
        byte[] d = new byte[18 + pixels.Length * bpp];
        // Image type 3 is uncompressed grey and 2 is uncompressed true colour.
        d[2] = (byte)(bpp == 1 ? 3 : 2);
        // Width and height are 16-bit little-endian values.
        d[12] = (byte)width;
        d[13] = (byte)(width >> 8);
        d[14] = (byte)height;
        d[15] = (byte)(height >> 8);
        d[16] = (byte)(bpp * 8);
        // The descriptor gives 8 alpha bits for 32-bit pixels. Its top-left bit stays clear, so
        // rows run bottom first, which matches the bottom-first order of Unity's pixel arrays.
        d[17] = (byte)(bpp == 4 ? 8 : 0);
        int at = 18;
        // For 1920 x 1080 RGB this fills 18 + 2073600 × 3 bytes.
        foreach (Color c in pixels)
        {
            if (bpp == 1)
            {
                d[at++] = Byte(c.r);
                continue;
            }
            d[at++] = Byte(c.b);
            d[at++] = Byte(c.g);
            d[at++] = Byte(c.r);
            if (bpp == 4)
            {
                d[at++] = Byte(c.a);
            }
        }
        return d;
    }

    /// <summary>
    /// Uncompressed baseline TIFF, one strip, top row first: 8 or 16-bit integer or 32-bit float samples.
    /// </summary>
    static byte[] Tiff(Color[] pixels, int width, int height, FreeImageManager.ChannelsPerMap layout, int bitDepth)
    {
        int spp = layout == FreeImageManager.ChannelsPerMap.R ? 1 : layout == FreeImageManager.ChannelsPerMap.RGB ? 3 : 4;
        int bits = bitDepth > 16 ? 32 : bitDepth > 8 ? 16 : 8;
        using (MemoryStream ms = new MemoryStream())
        using (BinaryWriter w = new BinaryWriter(ms))
        {
            // "II" marks little-endian and 42 is the TIFF magic number. The zero is a placeholder
            // for the first IFD offset, patched at the end, so the pixel data starts at byte 8.
            w.Write((ushort)0x4949);
            w.Write((ushort)42);
            w.Write(0u);
            // The array is bottom row first, so rows are written from the last down to give TIFF
            // its top-first order.
            for (int y = height - 1; y >= 0; y--)
            {
                for (int x = 0; x < width; x++)
                {
                    for (int k = 0; k < spp; k++)
                    {
                        float v = Sample(pixels[y * width + x], k);
                        if (bits == 8) w.Write(Byte(v));
                        else if (bits == 16) w.Write((ushort)Mathf.RoundToInt(Mathf.Clamp01(v) * 65535f));
                        else w.Write(v);
                    }
                }
            }
            // The strip's byte count is everything written after the 8-byte header.
            uint dataSize = (uint)ms.Position - 8;
            // One pad byte keeps the arrays and the IFD that follow on a word boundary, where TIFF
            // offsets belong.
            if ((ms.Position & 1) != 0)
            {
                w.Write((byte)0);
            }
            // Two arrays of spp shorts are written here: BitsPerSample, then SampleFormat, which
            // starts at arrays + spp × 2. Three or four shorts do not fit in an entry's 4-byte
            // value field, so the entries point here; a single sample is stored inline.
            uint arrays = (uint)ms.Position;
            for (int k = 0; k < spp; k++) w.Write((ushort)bits);
            for (int k = 0; k < spp; k++) w.Write((ushort)(bits == 32 ? 3 : 1));
            uint ifd = (uint)ms.Position;
            // Each entry holds tag, type (3 = SHORT, 4 = LONG), count, and a value or offset, in
            // ascending tag order. Photometric is 1 for grey or 2 for RGB. StripOffsets is 8, and
            // RowsPerStrip equals the height, giving one strip. A SHORT written as a little-endian
            // uint lands in the field's first two bytes.
            List<uint[]> entries = new List<uint[]>
            {
                new uint[] { 256, 4, 1, (uint)width },
                new uint[] { 257, 4, 1, (uint)height },
                new uint[] { 258, 3, (uint)spp, spp == 1 ? (uint)bits : arrays },
                new uint[] { 259, 3, 1, 1 },
                new uint[] { 262, 3, 1, spp == 1 ? 1u : 2u },
                new uint[] { 273, 4, 1, 8 },
                new uint[] { 277, 3, 1, (uint)spp },
                new uint[] { 278, 4, 1, (uint)height },
                new uint[] { 279, 4, 1, dataSize },
                new uint[] { 284, 3, 1, 1 }
            };
            if (spp == 4)
            {
                // ExtraSamples 2 marks the fourth sample as unassociated alpha.
                entries.Add(new uint[] { 338, 3, 1, 2 });
            }
            // SampleFormat 3 is IEEE float and 1 is unsigned integer.
            entries.Add(new uint[] { 339, 3, (uint)spp, spp == 1 ? (bits == 32 ? 3u : 1u) : arrays + (uint)spp * 2 });
            w.Write((ushort)entries.Count);
            foreach (uint[] e in entries)
            {
                w.Write((ushort)e[0]);
                w.Write((ushort)e[1]);
                w.Write(e[2]);
                w.Write(e[3]);
            }
            // A zero next-IFD offset ends the chain. The header placeholder is then pointed at
            // this IFD.
            w.Write(0u);
            ms.Position = 4;
            w.Write(ifd);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// The size of the first used source map, or the loop's resolution when only values are packed.
    /// </summary>
    void Size(ChannelData[] channels, BlitLoop loop, out int width, out int height)
    {
        foreach (ChannelData c in channels)
        {
            // Constant-value channels and unused channels are skipped. Sources of a different size
            // are resampled later, in ReadLinear.
            RenderTexture source = c.Used && c.ExtractionShader != ExtractValue ? Source(loop, c.SourceTextureName) : null;
            if (source != null)
            {
                width = source.width;
                height = source.height;
                return;
            }
        }
        // Used when no channel has a source map, such as all constant values.
        width = height = ResolutionHelper.PixelsFromIndex(loop.ResolutionIndex);
    }

    static RenderTexture Source(BlitLoop loop, string name)
    {
        // An unknown name, null included, gives null; Extract then warns.
        switch (name)
        {
            case "DiffuseRT": return loop.DiffuseRT;
            case "SpecularRT": return loop.SpecularRT;
            case "AlbedoRT": return loop.AlbedoRT;
            case "MetalnessRT": return loop.MetalnessRT;
            case "NormalsRT": return loop.NormalsRT;
            case "DisplaceRT": return loop.DisplaceRT;
            default: return null;
        }
    }

    /// <summary>
    /// One channel's values, as the extraction shader would write them: inverted if asked, and sRGB-encoded
    /// for GammaSelection 0 (1 is linear).
    /// </summary>
    float[] Extract(ChannelData c, BlitLoop loop, int width, int height, Dictionary<RenderTexture, Color[]> read)
    {
        float[] v = new float[width * height];
        Shader shader = c.ExtractionShader;
        // A missing source leaves all zeros. Inverting and encoding below still apply, so an
        // inverted missing channel becomes 1.
        RenderTexture source = shader == ExtractValue ? null : Source(loop, c.SourceTextureName);
        if (shader == ExtractValue)
        {
            for (int i = 0; i < v.Length; i++)
            {
                v[i] = c.CustomValue;
            }
        }
        else if (source == null)
        {
            Debug.LogWarning("No " + c.SourceTextureName + " to export " + c.ChannelName + " from");
        }
        else
        {
            Color[] px;
            if (!read.TryGetValue(source, out px))
            {
                // A source is read once per call, however many channels use it.
                read[source] = px = ReadLinear(source, width, height);
            }
            if (shader == ExtractDisplacement)
            {
                Displacement(c, px, v);
            }
            else if (shader == ExtractCavity)
            {
                // Cavity is the specular brightness relative to its brightest point.
                float max = 0f;
                for (int i = 0; i < v.Length; i++)
                {
                    // Rec. 709 luminance weights. For example, with a brightest point of 0.8, a
                    // pixel of luminance 0.4 becomes 0.5; an all-black map stays 0.
                    v[i] = 0.2126f * px[i].r + 0.7152f * px[i].g + 0.0722f * px[i].b;
                    max = Mathf.Max(max, v[i]);
                }
                for (int i = 0; max > 0f && i < v.Length; i++)
                {
                    v[i] /= max;
                }
            }
            else
            {
                int component = shader == ExtractG ? 1 : shader == ExtractB ? 2 : shader == ExtractA ? 3 : 0;
                for (int i = 0; i < v.Length; i++)
                {
                    v[i] = component == 0 ? px[i].r : component == 1 ? px[i].g : component == 2 ? px[i].b : px[i].a;
                }
            }
        }
        // Inverting comes before encoding: 0.8 inverts to 0.2, which encodes to about 0.48.
        // Encoding first would give a different value.
        for (int i = 0; i < v.Length; i++)
        {
            if (c.InvertExtraction)
            {
                v[i] = 1f - v[i];
            }
            if (c.GammaSelection == 0)
            {
                // Color.gamma encodes linear to sRGB; only the red channel carries the value.
                v[i] = new Color(v[i], 0f, 0f).gamma.r;
            }
        }
        return v;
    }

    /// <summary>
    /// Height (1 = StandardHeight) to 0..1: normalised stretches the lowest to 0 and the highest to 1; otherwise
    /// DisplacementZeroToOneRange centimetres span 0..1, around 0.5 when ReCenter is set.
    /// </summary>
    static void Displacement(ChannelData c, Color[] px, float[] v)
    {
        // The range comes from the whole map, which ReadLinear has already brought to width ×
        // height.
        float min = float.MaxValue, max = float.MinValue;
        foreach (Color p in px)
        {
            min = Mathf.Min(min, p.r);
            max = Mathf.Max(max, p.r);
        }
        // A range equal to StandardHeight × 100 gives scale 1, and half that range doubles
        // heights. A range of zero or less leaves the heights unscaled.
        float scale = c.DisplacementZeroToOneRange > 0f ? LayerPrePacker.StandardHeight * 100f / c.DisplacementZeroToOneRange : 1f;
        float mid = (min + max) / 2f;
        for (int i = 0; i < v.Length; i++)
        {
            float h = px[i].r;
            if (c.NormalizeBrightness)
            {
                // A flat map, where the highest equals the lowest, becomes 0.5 everywhere.
                v[i] = max > min ? (h - min) / (max - min) : 0.5f;
            }
            else
            {
                // For example, heights from 0.8 to 1.2 give mid 1.0. With scale 2, a height of 1.2
                // becomes 0.9.
                v[i] = c.ReCenter ? (h - mid) * scale + 0.5f : h * scale;
            }
        }
    }

    /// <summary>
    /// The map's pixels at the given size, decoded to linear when the map stores sRGB.
    /// </summary>
    static Color[] ReadLinear(RenderTexture source, int width, int height)
    {
        // ReadPixels reads RenderTexture.active, so the caller's active texture is saved here and
        // restored afterwards.
        RenderTexture previous = RenderTexture.active;
        RenderTexture from = source;
        if (source.width != width || source.height != height)
        {
            // A size mismatch is resampled by blitting into a temporary texture of the requested
            // size, released once read.
            from = RenderTexture.GetTemporary(width, height, 0, source.format, RenderTextureReadWrite.Linear);
            Graphics.Blit(source, from);
        }
        RenderTexture.active = from;
        // RGBAFloat keeps full precision, and the linear flag stops any conversion on read.
        Texture2D tex = new Texture2D(width, height, TextureFormat.RGBAFloat, false, true);
        tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        tex.Apply();
        RenderTexture.active = previous;
        if (from != source)
        {
            RenderTexture.ReleaseTemporary(from);
        }
        Color[] px = tex.GetPixels();
        Destroy(tex);
        // Color.linear decodes sRGB, so a stored 0.5 becomes about 0.214.
        if (source.sRGB)
        {
            for (int i = 0; i < px.Length; i++)
            {
                px[i] = px[i].linear;
            }
        }
        return px;
    }
}

/*
 * Turns an image file on disk into a render texture. LoadImage hands the path to ReadFile, which
 * picks a decoder by file extension and returns a Color array ordered bottom row first, together
 * with the bits per channel of the file's data. LoadImage may then convert the pixels to luminance
 * and flip the rows, picks a render texture format from the bit depth and the grayscale flag, and
 * writes the pixels. The TGA, EXR and HDR decoders parse the bytes themselves; EXR relies on
 * helpers that undo RLE, zlib and the byte predictor, and that convert half floats. Any exception
 * while reading is logged as a warning and gives a null texture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

/// <summary>
/// Loads image files into render textures. PNG, JPG, BMP, GIF and TIFF are decoded by Texture2D.LoadImage;
/// TGA, EXR and Radiance HDR are read here. 8-bit files give 8-bit textures, half EXRs 16-bit, float ones 32-bit.
/// </summary>
public class FreeImageManager : Singleton<FreeImageManager>
{
    /// <summary>
    /// The channels an image file is written with.
    /// </summary>
    public enum ChannelsPerMap { R, RGB, RGBA }

    /// <summary>
    /// linear: the file holds data, not sRGB colour (an 8-bit colour file gives an sRGB texture). grayscale: one
    /// channel of luminance. floatPrecision: always a 32-bit float texture. Null when the file cannot be read, as
    /// the callers check.
    /// </summary>
    public RenderTexture LoadImage(string path, bool linear = false, bool grayscale = false, bool floatPrecision = false, bool mipMaps = false, bool flipVertically = false)
    {
        int width, height, bits;
        Color[] pixels;
        try
        {
            // ReadFile throws on unreadable, unsupported or truncated data, and a short byte array
            // throws index errors too; every such exception ends here as a warning and a null
            // result.
            pixels = ReadFile(path, out width, out height, out bits);
        }
        catch (Exception e)
        {
            Debug.LogWarning(e.Message);
            return null;
        }
        // Forcing 32 changes only the texture format chosen below, since the pixels are already
        // floats.
        if (floatPrecision)
        {
            bits = 32;
        }
        if (grayscale)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                Color c = pixels[i];
                // Rec. 709 luminance weights: pure red (1,0,0) becomes 0.2126 in all three
                // channels, and alpha is kept.
                float y = 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
                pixels[i] = new Color(y, y, y, c.a);
            }
        }
        if (flipVertically)
        {
            Color[] flipped = new Color[pixels.Length];
            for (int y = 0; y < height; y++)
            {
                // Source row y lands at row height-1-y: with height 4, row 0 goes to 3 and row 3
                // goes to 0.
                Array.Copy(pixels, y * width, flipped, (height - 1 - y) * width, width);
            }
            pixels = flipped;
        }

        RenderTextureFormat format;
        // 8 bits give ARGB32 or R8, 16 bits (an all-half EXR) give the half formats, and anything
        // else (32) gives the float formats.
        if (bits == 8)
        {
            format = grayscale ? RenderTextureFormat.R8 : RenderTextureFormat.ARGB32;
        }
        else if (bits == 16)
        {
            format = grayscale ? RenderTextureFormat.RHalf : RenderTextureFormat.ARGBHalf;
        }
        else
        {
            format = grayscale ? RenderTextureFormat.RFloat : RenderTextureFormat.ARGBFloat;
        }
        // Only 8-bit colour can be stored sRGB-encoded; float files hold linear values already.
        RenderTextureReadWrite readWrite = (!linear && bits == 8) ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear;
        RenderTexture rt = new RenderTexture(width, height, 0, format, readWrite);
        rt.name = Path.GetFileName(path);
        rt.useMipMap = mipMaps;
        // Create allocates the texture at once, so the pixel write that follows has storage to
        // fill.
        rt.Create();

        TextureHelper.Write(rt, pixels);
        return rt;
    }

    /// <summary>
    /// Pixels bottom row first, and the bits per channel of the file's data (8, 16 or 32).
    /// </summary>
    static Color[] ReadFile(string path, out int width, out int height, out int bits)
    {
        byte[] data = File.ReadAllBytes(path);
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // This default holds for the formats Texture2D decodes and for TGA; EXR sets its own
        // depth, and HDR is always 32.
        bits = 8;
        if (ext == ".tga")
        {
            return ReadTga(data, out width, out height);
        }
        if (ext == ".exr")
        {
            return ReadExr(data, out width, out height, out bits);
        }
        if (ext == ".hdr")
        {
            bits = 32;
            return ReadHdr(data, out width, out height);
        }
        // LoadImage replaces the 2×2 size with the file's own size.
        Texture2D tex = new Texture2D(2, 2);
        if (!tex.LoadImage(data))
        {
            throw new NotSupportedException("Cannot read the image " + path);
        }
        width = tex.width;
        height = tex.height;
        // GetPixels returns the bottom row first, the same order every decoder here produces.
        Color[] pixels = tex.GetPixels();
        // The temporary texture serves only as a decoder and is destroyed once its pixels are
        // copied out.
        Destroy(tex);
        return pixels;
    }

    /// <summary>
    /// Truevision TGA: true-colour and grey images (types 2, 3), raw or run-length encoded (10, 11), at 8, 16, 24
    /// or 32 bits a pixel.
    /// </summary>
    static Color[] ReadTga(byte[] d, out int width, out int height)
    {
        // Header bytes: 2 holds the image type, 12–15 the width and height (little-endian), 16 the
        // bits per pixel and 17 the descriptor.
        int type = d[2], depth = d[16], descriptor = d[17];
        width = d[12] | d[13] << 8;
        height = d[14] | d[15] << 8;
        if (type != 2 && type != 3 && type != 10 && type != 11)
        {
            throw new NotSupportedException("TGA image type " + type + " is not supported");
        }
        // Bits are rounded up to whole bytes, so 15 or 16 bits give 2 and 24 bits give 3.
        int bpp = (depth + 7) / 8;
        // Pixel data starts after the 18-byte header and the image ID (its length is in byte 0);
        // when byte 1 marks a colour map, its entries are skipped too, so 256 entries of 24 bits
        // skip 768 bytes.
        int at = 18 + d[0] + (d[1] == 1 ? (d[5] | d[6] << 8) * ((d[7] + 7) / 8) : 0);
        // Types 10 and 11 are the run-length forms of types 2 and 3.
        bool rle = type >= 9;
        bool grey = type == 3 || type == 11;
        // Descriptor bit 0x20 means rows are stored top first; bit 0x10 means columns run right to
        // left.
        bool topDown = (descriptor & 0x20) != 0, rightToLeft = (descriptor & 0x10) != 0;
        Color[] pixels = new Color[width * height];
        int count = width * height, run = 0;
        bool repeat = false;
        Color c = Color.black;
        for (int i = 0; i < count; i++)
        {
            // A pixel value is read for every raw pixel and for the first pixel of each packet,
            // while a repeat packet reuses c. Trace: header 0x83 gives a repeat packet with run 4,
            // so one pixel is read and used for four outputs.
            if (!rle || run == 0 || !repeat)
            {
                if (rle && run == 0)
                {
                    // In a packet header the high bit marks a repeat packet and the low seven bits
                    // hold the length minus one.
                    repeat = (d[at] & 0x80) != 0;
                    run = (d[at] & 0x7f) + 1;
                    at++;
                }
                c = TgaPixel(d, at, bpp, grey);
                at += bpp;
            }
            if (rle)
            {
                run--;
            }
            // i walks the file's order; x and y are mirrored as needed so that pixels ends up
            // bottom row first, left to right.
            int x = i % width, y = i / width;
            if (rightToLeft)
            {
                x = width - 1 - x;
            }
            if (topDown)
            {
                y = height - 1 - y;
            }
            pixels[y * width + x] = c;
        }
        return pixels;
    }

    static Color TgaPixel(byte[] d, int at, int bpp, bool grey)
    {
        if (grey)
        {
            // For grey images the first byte is the value and the second, at 16 bits, is alpha.
            float v = d[at] / 255f;
            return new Color(v, v, v, bpp > 1 ? d[at + 1] / 255f : 1f);
        }
        if (bpp == 2)
        {
            // 16-bit pixels are little-endian 5-5-5, with red in bits 10–14, green in 5–9 and blue
            // in 0–4; the top bit is ignored and alpha is 1. For example, 0x7C00 gives pure red.
            int p = d[at] | d[at + 1] << 8;
            return new Color((p >> 10 & 31) / 31f, (p >> 5 & 31) / 31f, (p & 31) / 31f, 1f);
        }
        // True-colour bytes are stored blue, green, red, followed by alpha at 32 bits.
        return new Color(d[at + 2] / 255f, d[at + 1] / 255f, d[at] / 255f, bpp == 4 ? d[at + 3] / 255f : 1f);
    }

    /// <summary>
    /// OpenEXR scan-line images, uncompressed or RLE, ZIPS or ZIP compressed, with half, float or uint channels
    /// named R, G, B, A or Y (layer prefixes ignored).
    /// </summary>
    static Color[] ReadExr(byte[] d, out int width, out int height, out int bits)
    {
        // The first four bytes must hold the format's magic number; byte 5 carries version flags.
        if (BitConverter.ToInt32(d, 0) != 20000630)
        {
            throw new NotSupportedException("Not an EXR file");
        }
        if ((d[5] & 0x1A) != 0)
        {
            throw new NotSupportedException("Tiled, multi-part and deep EXR images are not supported");
        }
        // With no dataWindow attribute, xMax -1 and xMin 0 give a width of 0.
        int at = 8, compression = 0, xMin = 0, yMin = 0, xMax = -1, yMax = -1;
        string[] names = new string[0];
        int[] types = new int[0];
        // The header is a list of attributes (name, type name, 4-byte size, value) ended by a zero
        // byte; attributes not used here are skipped by their size.
        while (d[at] != 0)
        {
            string name = CString(d, ref at);
            string type = CString(d, ref at);
            int size = BitConverter.ToInt32(d, at);
            at += 4;
            if (name == "channels" && type == "chlist")
            {
                int p = at;
                List<string> n = new List<string>();
                List<int> t = new List<int>();
                while (d[p] != 0)
                {
                    n.Add(CString(d, ref p));
                    t.Add(BitConverter.ToInt32(d, p));
                    // Each channel entry is its name followed by 16 bytes, the first four of which
                    // give the pixel type: 1 half, 2 float, otherwise uint.
                    p += 16;
                }
                names = n.ToArray();
                types = t.ToArray();
            }
            else if (name == "compression")
            {
                compression = d[at];
            }
            else if (name == "dataWindow")
            {
                xMin = BitConverter.ToInt32(d, at);
                yMin = BitConverter.ToInt32(d, at + 4);
                xMax = BitConverter.ToInt32(d, at + 8);
                yMax = BitConverter.ToInt32(d, at + 12);
            }
            at += size;
        }
        // Skips the zero byte that ends the header, so at now points at the offset table, which
        // holds one 8-byte file offset per block.
        at++;
        if (compression > 3)
        {
            throw new NotSupportedException("EXR compression " + compression + " is not supported (only none, RLE, ZIPS and ZIP)");
        }
        width = xMax - xMin + 1;
        height = yMax - yMin + 1;
        bits = 16;
        int lineBytes = 0;
        for (int c = 0; c < types.Length; c++)
        {
            // Bytes in one uncompressed scan line: half channels take 2 bytes a pixel, float and
            // uint take 4; RGB half at width 100 gives 600.
            lineBytes += width * (types[c] == 1 ? 2 : 4);
            if (types[c] != 1)
            {
                bits = 32;
            }
        }
        // ZIP blocks hold 16 lines and the other modes hold one, so height 40 with ZIP gives 3
        // blocks, the last with 8 lines.
        int linesPerBlock = compression == 3 ? 16 : 1;
        int blocks = (height + linesPerBlock - 1) / linesPerBlock;
        Color[] pixels = new Color[width * height];
        for (int i = 0; i < pixels.Length; i++)
        {
            // Black has alpha 1, so images without an A channel come out opaque, and any colour
            // channel the file lacks stays 0.
            pixels[i] = Color.black;
        }
        for (int b = 0; b < blocks; b++)
        {
            int chunk = (int)BitConverter.ToInt64(d, at + b * 8);
            // Each block starts with its first line's y, made relative to the data window,
            // followed by its data size.
            int y0 = BitConverter.ToInt32(d, chunk) - yMin;
            int size = BitConverter.ToInt32(d, chunk + 4);
            int lines = Math.Min(linesPerBlock, height - y0);
            byte[] block = new byte[size];
            Array.Copy(d, chunk + 8, block, 0, size);
            // A block stored no smaller than its raw size is used as raw bytes; only smaller
            // blocks are decompressed and then unpredicted.
            if (size < lines * lineBytes)
            {
                block = compression == 1 ? UnRle(block, lines * lineBytes) : Inflate(block, lines * lineBytes);
                block = UnPredict(block);
            }
            int p = 0;
            for (int l = 0; l < lines; l++)
            {
                int row = (height - 1 - (y0 + l)) * width;
                for (int c = 0; c < names.Length; c++)
                {
                    // Only the part after the last dot counts, so a channel named "diffuse.R"
                    // fills red.
                    string n = names[c].Substring(names[c].LastIndexOf('.') + 1).ToUpperInvariant();
                    for (int x = 0; x < width; x++)
                    {
                        float v;
                        if (types[c] == 1)
                        {
                            v = Half(BitConverter.ToUInt16(block, p));
                            p += 2;
                        }
                        else
                        {
                            // uint values are used as their plain number, without scaling.
                            v = types[c] == 2 ? BitConverter.ToSingle(block, p) : BitConverter.ToUInt32(block, p);
                            p += 4;
                        }
                        Color px = pixels[row + x];
                        if (n == "R") px.r = v;
                        else if (n == "G") px.g = v;
                        else if (n == "B") px.b = v;
                        else if (n == "A") px.a = v;
                        else if (n == "Y") px.r = px.g = px.b = v;
                        pixels[row + x] = px;
                    }
                }
            }
        }
        return pixels;
    }

    static string CString(byte[] d, ref int at)
    {
        int start = at;
        while (d[at] != 0)
        {
            at++;
        }
        // The returned string excludes the terminator, and at++ leaves at just past it.
        return Encoding.ASCII.GetString(d, start, at++ - start);
    }

    static byte[] UnRle(byte[] src, int size)
    {
        byte[] o = new byte[size];
        int i = 0, n = 0;
        while (i < src.Length && n < size)
        {
            // A negative count copies -count literal bytes; a count of zero or more repeats the
            // next byte count+1 times.
            int count = (sbyte)src[i++];
            if (count < 0)
            {
                for (int k = 0; k < -count; k++) o[n++] = src[i++];
            }
            else
            {
                for (int k = 0; k <= count; k++) o[n++] = src[i];
                i++;
            }
        }
        return o;
    }

    static byte[] Inflate(byte[] src, int size)
    {
        byte[] o = new byte[size];
        // A zlib stream: two header bytes, then deflate.
        using (DeflateStream z = new DeflateStream(new MemoryStream(src, 2, src.Length - 2), CompressionMode.Decompress))
        {
            int n = 0, r;
            // Read can return fewer bytes than asked for, so the loop runs until size bytes are
            // read or the stream ends; the zlib checksum after the deflate data is never read.
            while (n < size && (r = z.Read(o, n, size - n)) > 0)
            {
                n += r;
            }
        }
        return o;
    }

    // Undoes the byte-delta predictor, then the split of even and odd bytes into two halves.
    static byte[] UnPredict(byte[] t)
    {
        for (int i = 1; i < t.Length; i++)
        {
            // Each stored byte is the difference from the previous decoded byte plus 128.
            t[i] = (byte)(t[i - 1] + t[i] - 128);
        }
        byte[] o = new byte[t.Length];
        int half = (t.Length + 1) / 2;
        for (int i = 0; i < t.Length; i++)
        {
            // Even positions come from the first half and odd positions from the second: for
            // length 5, half is 3, giving t0, t3, t1, t4, t2.
            o[i] = (i & 1) == 0 ? t[i / 2] : t[half + i / 2];
        }
        return o;
    }

    static float Half(ushort h)
    {
        // For example, 0x3C00 gives exp 15 and man 0, which is 1.0, and 0x0001 is the smallest
        // subnormal, 2^-24.
        int sign = h >> 15, exp = h >> 10 & 31, man = h & 1023;
        double v = exp == 0 ? man * Math.Pow(2, -24) : exp == 31 ? (man == 0 ? double.PositiveInfinity : double.NaN) : (1 + man / 1024.0) * Math.Pow(2, exp - 15);
        return (float)(sign == 1 ? -v : v);
    }

    /// <summary>
    /// Radiance RGBE (.hdr) with the standard "-Y height +X width" orientation, flat or run-length encoded.
    /// </summary>
    static Color[] ReadHdr(byte[] d, out int width, out int height)
    {
        int at = 0;
        string line;
        do
        {
            // Header lines are read up to the first empty line; the line after it gives the size.
            line = HdrLine(d, ref at);
        }
        while (line.Length > 0);
        string[] size = HdrLine(d, ref at).Split(' ');
        if (size.Length != 4 || size[0] != "-Y" || size[2] != "+X")
        {
            throw new NotSupportedException("HDR orientation " + string.Join(" ", size) + " is not supported");
        }
        height = int.Parse(size[1]);
        width = int.Parse(size[3]);
        Color[] pixels = new Color[width * height];
        byte[] scan = new byte[width * 4];
        for (int y = 0; y < height; y++)
        {
            // Run-length lines start with 2, 2 and the width as two big-endian bytes, and each of
            // the four components is encoded in turn; any other line is read as flat 4-byte
            // pixels.
            if (width >= 8 && width < 32768 && d[at] == 2 && d[at + 1] == 2 && (d[at + 2] << 8 | d[at + 3]) == width)
            {
                at += 4;
                for (int c = 0; c < 4; c++)
                {
                    int x = 0;
                    while (x < width)
                    {
                        int count = d[at++];
                        if (count > 128)
                        {
                            // A count above 128 is a run of count-128 copies of one byte; a
                            // smaller count is followed by that many literal bytes.
                            count -= 128;
                            byte v = d[at++];
                            for (int k = 0; k < count; k++) scan[(x++) * 4 + c] = v;
                        }
                        else
                        {
                            for (int k = 0; k < count; k++) scan[(x++) * 4 + c] = d[at++];
                        }
                    }
                }
            }
            else
            {
                Array.Copy(d, at, scan, 0, scan.Length);
                at += scan.Length;
            }
            // "-Y" means the file's first line is the top, so it is written to the last row.
            int row = (height - 1 - y) * width;
            for (int x = 0; x < width; x++)
            {
                int e = scan[x * 4 + 3];
                // RGBE gives mantissa × 2^(e-128) / 256, which is mantissa × 2^(e-136); mantissa
                // 128 with e 129 gives 1.0, and exponent 0 means black.
                float f = e == 0 ? 0f : (float)Math.Pow(2, e - 136);
                pixels[row + x] = new Color(scan[x * 4] * f, scan[x * 4 + 1] * f, scan[x * 4 + 2] * f, 1f);
            }
        }
        return pixels;
    }

    static string HdrLine(byte[] d, ref int at)
    {
        int start = at;
        while (d[at] != '\n')
        {
            at++;
        }
        // Trim drops a carriage return left before the newline.
        return Encoding.ASCII.GetString(d, start, at++ - start).Trim();
    }
}

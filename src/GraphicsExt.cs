/*
 * Static drawing and texture helpers. The color Blit fills a render texture through a fill
 * material that is created on first use and then cached, while the mesh Blit overloads bind the
 * target and draw meshes at once with one pass or every pass of a material through the private
 * DrawMesh overloads. SetPixelsFloat packs a row-major Vector4 array into the raw bytes of a float
 * or half texture, and RenderColorsIntoRT uses it to push arbitrary values into a render texture.
 * CreateTextureWithFormat builds a texture whose raw data comes from GenerateTextureData, a
 * horizontal ramp written in the same byte layout.
 */
using UnityEngine;
using System.IO;
using System;

public static class GraphicsExt
{
    /// <summary>
    /// Shared by every color blit, created from the shader on first use and reused afterwards.
    /// </summary>
    static Material colorFill;
    public static void Blit(RenderTexture destination, Color color)
    {
        if (destination == null)
        {
            Debug.LogError("NULL DESTINATION FOR COLOR BLIT :(");
        }

        if (colorFill == null)
        {
            colorFill = new Material(Shader.Find("Evvezo/Rendering/ColorFill"));
        }
        // The fill material's color is set right before the blit, so it decides what the whole
        // target is filled with.
        colorFill.color = color;
        Graphics.Blit(colorFill.mainTexture, destination, colorFill);
    }
    
    public static void Blit(RenderTexture destination, Material material, Mesh mesh, int pass = -1)
    {
        // DrawMeshNow draws into the active render target, so the target must be bound before any
        // pass is drawn.
        Graphics.SetRenderTarget(destination);
        // A pass of -1 draws every pass of the material in index order, e.g. a two-pass material
        // draws pass 0 and then pass 1.
        if (pass == -1)
        {
            for (int i = 0; i < material.passCount; i++)
            {
                DrawMesh(mesh, material, i);
            }
        }
        else
        {
            DrawMesh(mesh, material, pass);
        }
    }

    public static void Blit(RenderTexture destination, Material material, Mesh[] meshes, int pass = -1)
    {
        Graphics.SetRenderTarget(destination);
        if (pass == -1)
        {
            for (int i = 0; i < material.passCount; i++)
            {
                DrawMesh(meshes, material, i);
            }
        }
        else
        {
            DrawMesh(meshes, material, pass);
        }
    }

    public static void Blit(RenderTexture destination, Material material, Mesh mesh, Matrix4x4 matrix, int pass = -1)
    {
        Graphics.SetRenderTarget(destination);
        if (pass == -1)
        {
            for (int i = 0; i < material.passCount; i++)
            {
                DrawMesh(mesh, material, i, matrix);
            }
        }
        else
        {
            DrawMesh(mesh, material, pass, matrix);
        }
    }

    /// <summary>
    /// matrices is read by index in step with meshes, so it needs at least as many entries as
    /// meshes.
    /// </summary>
    public static void Blit(RenderTexture destination, Material material, Mesh[] meshes, Matrix4x4[] matrices, int pass = -1)
    {
        Graphics.SetRenderTarget(destination);
        if (pass == -1)
        {
            for (int i = 0; i < material.passCount; i++)
            {
                DrawMesh(meshes, material, i, matrices);
            }
        }
        else
        {
            DrawMesh(meshes, material, pass, matrices);
        }
    }

    static void DrawMesh(Mesh mesh, Material mat, int pass, Matrix4x4 matrix)
    {
        // SetPass activates the pass for the immediate draws that follow, so it has to come before
        // DrawMeshNow.
        mat.SetPass(pass);
        Graphics.DrawMeshNow(mesh, matrix);
    }

    static void DrawMesh(Mesh[] meshes, Material mat, int pass, Matrix4x4[] matrices)
    {
        mat.SetPass(pass);
        for (int i = 0; i < meshes.Length; i++)
        {
            Graphics.DrawMeshNow(meshes[i], matrices[i]);
        }
    }

    static void DrawMesh(Mesh mesh, Material mat, int pass)
    {
        mat.SetPass(pass);
        // The identity matrix draws the mesh at its own vertex coordinates, with no transform
        // applied.
        Graphics.DrawMeshNow(mesh, Matrix4x4.identity);
    }

    static void DrawMesh(Mesh[] meshes, Material mat, int pass)
    {
        mat.SetPass(pass);
        for (int i = 0; i < meshes.Length; i++)
        {
            Graphics.DrawMeshNow(meshes[i], Matrix4x4.identity);
        }
    }

    static Color32 FloatToColor(float value)
    {
        // Reinterprets the float's four bytes as r, g, b and a in BitConverter's byte order rather
        // than converting the value; ColorToFloat reverses this.
        var bytes = BitConverter.GetBytes(value);
        return new Color32(bytes[0], bytes[1], bytes[2], bytes[3]);
    }

    static float ColorToFloat(Color32 color)
    {
        byte[] bytes = new byte[4] { color.r, color.g, color.b, color.a };
        return BitConverter.ToSingle(bytes, 0);
    }

    static Vector4 Frac(Vector4 v)
    {
        return new Vector4(Frac(v.x), Frac(v.y), Frac(v.z), Frac(v.w));
    }

    static float Frac(float x)
    {
        // Keeps only the part above the floor, so negative input wraps into 0 to 1, e.g. -0.25
        // gives 0.75.
        return x - Mathf.Floor(x);
    }

    public static void RenderColorsIntoRT(RenderTexture target, Vector4[] colors)
    {
        // A linear RGBAFloat texture of the target's size, so each Vector4 maps to one texel;
        // colors must hold width times height entries.
        Texture2D fpTx = new Texture2D(target.width, target.height, TextureFormat.RGBAFloat, false, true);
        SetPixelsFloat(fpTx, colors);
        fpTx.Apply();
        Graphics.Blit(fpTx, target);
        // The temporary texture is only needed for the blit, so it is destroyed straight away.
        UnityEngine.Object.DestroyImmediate(fpTx);
    }

    public static void SetPixelsFloat(Texture2D texture, Vector4[] colors)
    {
        TextureFormat format = texture.format;
        int width = texture.width;
        int height = texture.height;

        // Formats outside the six float and half ones leave channels at 0, so no bytes are written
        // for any pixel.
        int channels = 0;
        if (format == TextureFormat.RFloat || format == TextureFormat.RHalf)
        {
            channels = 1;
        }
        else if (format == TextureFormat.RGFloat || format == TextureFormat.RGHalf)
        {
            channels = 2;
        }
        else if (format == TextureFormat.RGBAFloat || format == TextureFormat.RGBAHalf)
        {
            channels = 4;
        }

        // Float formats store 4-byte values, and half formats store the 2-byte value from
        // Mathf.FloatToHalf.
        bool singlePrecision = format == TextureFormat.RFloat || format == TextureFormat.RGFloat || format == TextureFormat.RGBAFloat;

        using (var ms = new MemoryStream())
        {
            using (var bw = new BinaryWriter(ms))
            {
                for (int row = 0; row < height; ++row)
                {
                    for (int col = 0; col < width; ++col)
                    {
                        // colors is row-major with row 0 first, and only the first channels
                        // components are used, e.g. x and y for RGFloat; a 4 by 2 RGBAHalf texture
                        // needs 8 entries and gets 8 × 4 × 2 = 64 bytes.
                        Vector4 color = colors[row * width + col];
                        for (int chan = 0; chan < channels; ++chan)
                        {
                            if (singlePrecision)
                            {
                                bw.Write(color[chan]);
                            }
                            else
                            {
                                bw.Write(Mathf.FloatToHalf(color[chan]));
                            }      
                        }
                    }
                }
            }

            // This only loads the raw bytes; the caller still has to call Apply to upload them, as
            // RenderColorsIntoRT does.
            texture.LoadRawTextureData(ms.ToArray());
        }
    }  

    private static byte[] GenerateTextureData(int w, int h, float gradientVal, TextureFormat fmt)
    {
        int channels = 0;
        if (fmt == TextureFormat.RFloat || fmt == TextureFormat.RHalf)
        {
            channels = 1;
        }
        else if (fmt == TextureFormat.RGFloat || fmt == TextureFormat.RGHalf)
        {
            channels = 2;
        }
        else if (fmt == TextureFormat.RGBAFloat || fmt == TextureFormat.RGBAHalf)
        {
            channels = 4;
        }

        bool singlePrecision = fmt == TextureFormat.RFloat || fmt == TextureFormat.RGFloat || fmt == TextureFormat.RGBAFloat;

        using (MemoryStream ms = new MemoryStream())
        {
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                for (int row = 0; row < h; ++row)
                {
                    for (int col = 0; col < w; ++col)
                    {		
						// The value depends only on the column and rises from -gradientVal/2, e.g.
						// w 4 and gradientVal 2 give -1, -0.5, 0 and 0.5 in every row, with the
						// same value in each channel.
						float colorVal = gradientVal * ((float)col / w - 0.5f);
                        for (int chan = 0; chan < channels; ++chan)
                        {
                            if (singlePrecision)
                            {
                                bw.Write(colorVal);
                            }
                            else
                            {
                                bw.Write(Mathf.FloatToHalf(colorVal));
                            }
                        }
                    }
                }		
                return ms.ToArray();
            }
        }
    }

    public static Texture2D CreateTextureWithFormat(int w, int h, float gradientVal, TextureFormat fmt)
    {
        Texture2D tx = new Texture2D(w, h, fmt, false);
        tx.wrapMode = TextureWrapMode.Clamp;
        // No mipmaps, clamped edges and point filtering keep each column's value exact when
        // sampled.
        tx.filterMode = FilterMode.Point;
        tx.LoadRawTextureData(GenerateTextureData(w, h, gradientVal, fmt));
        tx.Apply();
        return tx;
    }
}

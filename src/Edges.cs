/*
 * Works like Downsample, but the upscale back to the screen goes through Mat, so its shader
 * processes the reduced image. The source is set to bilinear with automatic mips before it is
 * shrunk by the downsample shift.
 */
using UnityEngine;

public class Edges : MonoBehaviour
{
    [Range(0, 6)]
    public int downsample = 3;
    public Material Mat;
    private void Awake()
    {
        QualitySettings.antiAliasing = 0;

    }

    public void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        source.filterMode = FilterMode.Bilinear;
        source.autoGenerateMips = true;
        // Downsample
        int rtW = source.width >> downsample;
        int rtH = source.height >> downsample;
        RenderTexture rt = RenderTexture.GetTemporary(rtW, rtH, 0, source.format);
        rt.filterMode = FilterMode.Bilinear;
        Graphics.Blit(source, rt);

        // Render the texture
        Graphics.Blit(rt, destination, Mat);

        RenderTexture.ReleaseTemporary(rt);
    }
}

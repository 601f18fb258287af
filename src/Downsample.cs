/*
 * Camera image effect that shrinks each frame into a bilinear temporary and stretches it back to
 * the screen. The temporary is 2^downsample times smaller per axis, so 1920 >> 3 = 240.
 */
using UnityEngine;

public class Downsample : MonoBehaviour {
    [Range(0, 6)]
    public int downsample = 3;

    private void Awake()
    {
        QualitySettings.antiAliasing = 0;

    }

    public void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        source.filterMode = FilterMode.Bilinear;
        // Downsample
        int rtW = source.width >> downsample;
        int rtH = source.height >> downsample;
        RenderTexture rt = RenderTexture.GetTemporary(rtW, rtH, 0, source.format);
        rt.filterMode = FilterMode.Bilinear;
        Graphics.Blit(source, rt);

        // Render the texture
        Graphics.Blit(rt, destination);
        RenderTexture.ReleaseTemporary(rt);
    }
}

/*
 * Scales each rendered image up by the upsample factor: the source is bilinearly blitted into a
 * larger temporary, which is then blitted to the destination and released.
 */
using UnityEngine;

public class Upsample : MonoBehaviour {
    [Range(1, 6)]
    public int upsample = 1;

    private void Awake()
    {

    }

    public void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        source.filterMode = FilterMode.Bilinear;
        // Multiplies the size, e.g. 512 * 2 = 1024.
        int rtW = source.width * upsample;
        int rtH = source.height * upsample;
        // Keeps the source's format, with no depth buffer.
        RenderTexture rt = RenderTexture.GetTemporary(rtW, rtH, 0, source.format);
        rt.filterMode = FilterMode.Bilinear;
        Graphics.Blit(source, rt);

        // Render the texture
        Graphics.Blit(rt, destination);
        RenderTexture.ReleaseTemporary(rt);
    }
}

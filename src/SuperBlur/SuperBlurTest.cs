/*
 * Runs SuperBlur's frame logic as a public method, BlurImage, so a caller can blur any source into
 * any destination on demand. It shrinks by the downsample shift and branches on renderMode, and in
 * the UI modes it hands the blurred temporary to UIMaterial. It does nothing unless both blur and
 * UI materials are set.
 */
using UnityEngine;

namespace SuperBlur
{
    public class SuperBlurTest : SuperBlurBase
    {
        public Vector3[] Settings;

        public void BlurImage(RenderTexture source, RenderTexture destination)
        {
            if (blurMaterial == null || UIMaterial == null)
                return;

            int width = source.width >> downsample;
            int height = source.height >> downsample;

            RenderTexture blurredSource = RenderTexture.GetTemporary(width, height, 0, source.format);
            Graphics.Blit(source, blurredSource);

            if (renderMode == RenderMode.Normal)
            {
                Blur(blurredSource, destination);
            }
            else if (renderMode == RenderMode.UI)
            {
                Blur(blurredSource, blurredSource);
                UIMaterial.SetTexture(Uniforms._BackgroundTexture, blurredSource);

                Graphics.Blit(source, destination);
            }
            else if (renderMode == RenderMode.OnlyUI)
            {
                Blur(blurredSource, blurredSource);
                UIMaterial.SetTexture(Uniforms._BackgroundTexture, blurredSource);
            }

            RenderTexture.ReleaseTemporary(blurredSource);
        }
    }
}

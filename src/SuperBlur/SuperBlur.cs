/*
 * Camera image effect that shrinks the frame by the downsample shift and blurs it according to
 * renderMode. Normal writes the blur to the destination. UI blurs in place, hands the result to
 * UIMaterial as the background texture and passes the unblurred frame through. OnlyUI does the
 * same but writes nothing to the destination.
 */
using UnityEngine;

namespace SuperBlur
{
    [RequireComponent(typeof(Camera))]
    [AddComponentMenu("Effects/Super Blur", -1)]
    public class SuperBlur : SuperBlurBase
    {

        void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            // Without both materials it returns before any Blit, so nothing is written to the
            // destination.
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

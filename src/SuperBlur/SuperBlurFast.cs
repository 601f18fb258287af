/*
 * Renders the camera straight into a downsized temporary instead of shrinking a full-size frame.
 * OnPreCull creates the temporary and sets it as the camera target, and OnPostRender blurs it and
 * releases it, so the two always run as a pair each frame. A null Blit destination means the
 * screen.
 */
using UnityEngine;

namespace SuperBlur
{
    [RequireComponent(typeof(Camera))]
    [AddComponentMenu("Effects/Super Blur Fast", -1)]
    public class SuperBlurFast : SuperBlurBase
    {

        private Camera m_Camera;

        void OnEnable()
        {
            // The camera is cached once here, because both render callbacks use it every frame.
            m_Camera = GetComponent<Camera>();
        }

        RenderTexture rt;
        void OnPreCull()
        {
            if (blurMaterial == null || UIMaterial == null)
                return;

            int width = Screen.width >> downsample;
            int height = Screen.height >> downsample;

            // Needs a 24-bit depth buffer because the scene is rendered straight into it, at
            // Screen size shifted by downsample.
            rt = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.Default);
            m_Camera.targetTexture = rt;
        }


        void OnPostRender()
        {
            if (blurMaterial == null || UIMaterial == null)
                return;

            // Detaching the target first sends the following Blits and later rendering back to the
            // screen.
            m_Camera.targetTexture = null;


            if (renderMode == RenderMode.Normal)
            {
                Blur(rt, null);
            }
            else if (renderMode == RenderMode.UI)
            {
                Blur(rt, rt);
                UIMaterial.SetTexture(Uniforms._BackgroundTexture, rt);
                // UI mode draws the blurred texture to the screen through pass 0 of blurMaterial.
                Graphics.Blit(rt, null, blurMaterial, 0);
            }
            else if (renderMode == RenderMode.OnlyUI)
            {
                Blur(rt, rt);
                UIMaterial.SetTexture(Uniforms._BackgroundTexture, rt);
            }

            RenderTexture.ReleaseTemporary(rt);
        }

    }
}

/*
 * Freezes the main camera's view by rendering one frame into a temporary texture shown on a quad,
 * then fading it away later. ShowStoredFrame captures the frame with a chosen culling mask and
 * switches the camera to WaitCulling while the quad covers the view; HideStoredFrame restores the
 * default mask and fades the quad's "_Opacity" to zero over frames, after which
 * HideStoredFrameImmediate disables the quad and releases the texture. showingStoredFrame stops a
 * second capture, and the static Instance points at the last awakened fader.
 */
using System.Collections;
using UnityEngine;

public class ViewportFader : MonoBehaviour {

    public static ViewportFader Instance;
    private RenderTexture storedFrameTexture;
    private GameObject storedFrameQuad;
    private Renderer storedFrameRenderer;
    private int opacityShaderID;
    public float FadeSpeed = 0.2f;

    private Camera cam;

    private bool showingStoredFrame;

    private int defaultMask;

    public LayerMask PhotoCulling;
    public LayerMask WaitCulling;

    private void Awake()
    {
        Instance = this;
        // The camera and quad are found by name and must exist when Awake runs; the camera's mask
        // at this moment becomes the default restored on hide.
        cam = GameObject.Find("MixerMainCamera").GetComponent<Camera>();
        defaultMask = cam.cullingMask;
        opacityShaderID = Shader.PropertyToID("_Opacity");
        storedFrameQuad = GameObject.Find("StoredFrameQuad");
        storedFrameRenderer = storedFrameQuad.GetComponent<Renderer>();
        HideStoredFrameImmediate();
    }

    public void ShowStoredFrame(bool onlySkybox=false, bool keepPotentialStoredFrame = true)
    {
        if (showingStoredFrame)
        {
            Debug.LogWarning("Already showing stored frame.");
            // With keepPotentialStoredFrame the existing capture is reused at full opacity;
            // otherwise it is discarded and a fresh frame is captured below.
            if (keepPotentialStoredFrame)
            {
                // A hide fade still running is stopped, so the frame stays shown.
                StopAllCoroutines();
                storedFrameRenderer.material.SetFloat(opacityShaderID, 1);
                cam.cullingMask = WaitCulling;
                return;
            }
            else
            {
                HideStoredFrameImmediate();
            }
        }
        if (onlySkybox)
        {
            // Mask 0 renders no layers, so the capture holds only the camera's background, such as
            // the skybox.
            cam.cullingMask = 0;
        }
        else
        {
            cam.cullingMask = PhotoCulling;    
        }

        showingStoredFrame = true;
        // Screen-sized with a 32-bit depth buffer and the current antialiasing level;
        // HideStoredFrameImmediate releases it.
        storedFrameTexture = RenderTexture.GetTemporary(Screen.width, Screen.height, 32, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB, QualitySettings.antiAliasing);
        storedFrameRenderer.material.SetFloat(opacityShaderID, 1);
        cam.targetTexture = storedFrameTexture;
        // Render draws into the texture at once; the target is cleared right after so normal
        // rendering goes back to the screen.
        cam.Render();
        cam.targetTexture = null;
        storedFrameRenderer.material.mainTexture = storedFrameTexture;
        // Scaling by the viewport rect makes the quad show only the area the camera covered, e.g.
        // xMax 0.75 uses 75% of the width.
        storedFrameRenderer.material.mainTextureScale = new Vector2(cam.rect.xMax, cam.rect.yMax);
        storedFrameQuad.SetActive(true);
        cam.cullingMask = WaitCulling;
    }

    public void HideStoredFrame()
    {
        StopAllCoroutines();
        // Stopping first makes a repeated call restart the fade rather than run two at once.
        StartCoroutine(KillStoredFrame());
    }

    private IEnumerator KillStoredFrame()
    {
        
        cam.cullingMask = defaultMask;

     

        // The fade begins only after the current frame has finished rendering.
        yield return new WaitForEndOfFrame();

     

        float op = 1;
        while (op > 0)
        {
            // Opacity drops by FadeSpeed per frame, not per second: at 0.2 the fade takes five
            // frames.
            op -= FadeSpeed;
            if (op < 0)
            {
                op = 0;
            }
            storedFrameRenderer.material.SetFloat(opacityShaderID, op);
            yield return null;
        }
        HideStoredFrameImmediate();
    }

    private void HideStoredFrameImmediate()
    {
        cam.cullingMask = defaultMask;
        storedFrameQuad.SetActive(false);
        storedFrameRenderer.material.mainTexture = null;
        if (storedFrameTexture)
        {
            RenderTexture.ReleaseTemporary(storedFrameTexture);
            storedFrameTexture = null;
        }
        showingStoredFrame = false;
        StopAllCoroutines();
    }
}

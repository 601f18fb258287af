/*
 * Blurs InputTex to a chosen mip level on key presses, shows the result on Preview and logs how
 * long the blur took. Start must run before any blur, because it creates the Stopwatch and calls
 * TextureHelper.Initialize. B blurs at the current Mip, and the arrow keys step Mip by one before
 * blurring again. Mip 0 skips blurring and shows the source texture instead. Render textures held
 * from the previous blur are released at the start of the next one.
 */
using System.Diagnostics;
using UnityEngine;

public class BlurTest : MonoBehaviour {
    public Texture2D InputTex;
    public int Mip;
    public Renderer Preview;
    public bool UseSmallerResolutions;
    public bool TwoPass;

    private RenderTexture blurredCopy;
    private RenderTexture blurredCopy2;
    public RenderTextureFormat BlurFormat;

    private Stopwatch timer;

    private SuperBlur.SuperBlurTest sbt;
    public Material mat1;
    public Material mat2;

	void Start () {
        sbt = GetComponent<SuperBlur.SuperBlurTest>();
        timer = new Stopwatch();
        TextureHelper.Initialize();
	}
	void Update () {

        if (Input.GetKeyDown(KeyCode.B))
        {
            BlurNow();
        }
        // Mip has no clamp here, so each arrow press moves it by exactly one, and reaching 0 sends
        // BlurNow down the unblurred path.
        if (Input.GetKeyDown(KeyCode.DownArrow))
        {
            Mip--;
            BlurNow();
        }
        else if (Input.GetKeyDown(KeyCode.UpArrow))
        {
            Mip++;
            BlurNow();
        }
    }
    void BlurNow()
    {
        // Mip 0 means no blur: both materials get the source texture and the method returns before
        // any temporary is released or replaced.
        if (Mip == 0)
        {
            mat1.mainTexture = InputTex;
            mat2.mainTexture = InputTex;
            mat1.SetInt("_MIP", Mip);
            return;
        }

        // Unity's Object bool test is false for null or destroyed textures, so the first call
        // skips the release.
        if (blurredCopy2) {
            RenderTexture.ReleaseTemporary(blurredCopy2);
        }
        mat1.SetInt("_MIP", Mip);
        // Release temp render texture (if possible) to avoid memory leak.
        if (blurredCopy)
        {
            RenderTexture.ReleaseTemporary(blurredCopy);
        }
        if (UseSmallerResolutions)
        {
            timer.Restart();
            if (!TwoPass)
            {
                timer.Stop();
            }

            UnityEngine.Debug.Log("Optimized blur time " + timer.Elapsed);
        }
        else
        {
            timer.Restart();
            // BlurTemporary returns a temporary render texture that stays in blurredCopy until the
            // next BlurNow releases it.
            blurredCopy = TextureHelper.BlurTemporary(InputTex, Mip, BlurFormat);
            timer.Stop();
            UnityEngine.Debug.Log("Original blur time " + timer.Elapsed);
        }

        // Point filtering shows the blurred texels as they are, without bilinear sampling
        // smoothing them further.
        blurredCopy.filterMode = FilterMode.Point;
        Preview.material.mainTexture = blurredCopy;
    }

}

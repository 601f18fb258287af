/*
 * Grows colour outward in a copy of the renderer's original texture, held in a 512x512
 * point-filtered render texture that replaces it on the material. Dilate uses either
 * TextureHelper.BleedWithAlphaMask or `iterations` passes of DilationShader, and D reruns it.
 */
using UnityEngine;

public class DilationTest : MonoBehaviour {
    public Texture2D Mask;
    private Texture original;
    private RenderTexture rt;
    public int iterations = 20;
    public Shader DilationShader;
    public bool TextureHelpe;
    void Start () {
        // Taken before the swap to rt, so every Dilate can start again from the untouched source.
        original = GetComponent<Renderer>().material.mainTexture;
        TextureHelper.Initialize();

        rt = new RenderTexture(512, 512, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        rt.filterMode = FilterMode.Point;
        GetComponent<Renderer>().material.mainTexture = rt;
        Dilate();
    }
	
	// Update is called once per frame
	void Update () {
        if (Input.GetKeyDown(KeyCode.D))
        {
            Dilate();
        }
	}

    void Dilate()
    {
        // Resetting rt from the original keeps repeated D presses from compounding earlier
        // dilation.
        Graphics.Blit(original, rt);

        if (TextureHelpe)
        {
            TextureHelper.BleedWithAlphaMask(rt, iterations);
            return;
        }


        Material mat = new Material(DilationShader);

        mat.SetFloat("_Resolution", rt.width);
        for (int i = 0; i < iterations; i++)
        {
            // Each pass writes into a separate copy and then copies it back, so the next pass
            // reads the latest result.
            RenderTexture tmp = TextureHelper.CopyRenderTexture(rt, true, false, false);
            Graphics.Blit(rt, tmp, mat);
            Graphics.Blit(tmp, rt);
            RenderTexture.ReleaseTemporary(tmp);
        }
        Destroy(mat);
    }
}

/*
 * Blurs the renderer's Texture2D into a render texture of the same size and shows that on its
 * material. The two methods are timed with Stopwatch: Y runs BlurDownsized and U runs BlurMipped.
 * Awake must run first to capture the material instance, input and output. Both methods size their
 * temporaries from input.width alone, so every temporary is square.
 */
using UnityEngine;
using System.Diagnostics;
using UnityEngine.Rendering;

public class DownsampleBlur : MonoBehaviour {
    [Range(0, 6)]
    public int downsample = 3;

    private Material mat;
    private RenderTexture output;
    private Texture2D input;
    public FilterMode Filter;
    public Material BlurMat;

    void Awake()
    {
        mat = GetComponent<Renderer>().material;
        input = mat.mainTexture as Texture2D;
        // Created once and reused by both methods as the final target.
        output = new RenderTexture(input.width, input.height, 0);
    }


    public void BlurDownsized()
    {
        Stopwatch timer = new Stopwatch();
        timer.Start();
        BlurMat.SetFloat("_MIP", 0);
        output.filterMode = Filter;
        mat.mainTexture = output;

        // For a 1024-wide input with downsample 3, the first copy is 1024 >> 3 = 128.
        int rtRes = input.width >> downsample;
        RenderTexture prev = RenderTexture.GetTemporary(rtRes, rtRes, 0);
        prev.filterMode = Filter;
        Graphics.Blit(input, prev);
        for (var i = 0; i < downsample; i++)
        {
            // Resolutions rise during the loop: i = 0 gives 128, i = 1 gives 256 and i = 2 gives
            // 512, so each blur pass doubles the size. The last Blit then stretches the 512 result
            // to the full 1024 output.
            rtRes = input.width >> (downsample - i);

            BlurMat.SetFloat("_Resolution", rtRes);

            RenderTexture curr = RenderTexture.GetTemporary(rtRes, rtRes, 0);
            Graphics.Blit(prev, curr, BlurMat);
            // The previous target is released once read, so at most two temporaries are alive at a
            // time.
            RenderTexture.ReleaseTemporary(prev);
            prev = curr;
        }
        Graphics.Blit(prev, output);
        RenderTexture.ReleaseTemporary(prev);
        timer.Stop();
        UnityEngine.Debug.Log("D time: " + timer.Elapsed);

    }

    public void BlurMipped()
    {
        Stopwatch timer = new Stopwatch();
        timer.Start();

        output.filterMode = Filter;
        mat.mainTexture = output;

        int rtRes = input.width;
        // Every pass runs at full input resolution, and _MIP tells the material which level to
        // sample.
        BlurMat.SetFloat("_Resolution", rtRes);

        BlurMat.SetFloat("_MIP", downsample);
        // Halved before each pass, so downsample 3 gives offsets 1, 0.5 and 0.25.
        float offset = 2f;
        RenderTexture prev = RenderTexture.GetTemporary(rtRes, rtRes, 0);
        prev.filterMode = Filter;
        for (var i = 0; i < downsample; i++)
        {
            offset *= 0.5f;
            BlurMat.SetFloat("_Offset", offset);
            // Only the first pass reads input directly; later passes move from one full-size
            // temporary to a new one.
            if (i == 0)
            {
                Graphics.Blit(input, prev, BlurMat);
                continue;
            }
            RenderTexture curr = RenderTexture.GetTemporary(rtRes, rtRes, 0);
            Graphics.Blit(prev, curr, BlurMat);
            RenderTexture.ReleaseTemporary(prev);
            prev = curr;
        }

        Graphics.Blit(prev, output);

        RenderTexture.ReleaseTemporary(prev);
        timer.Stop();
        UnityEngine.Debug.Log("M time: " + timer.Elapsed);
    }

    void Update () {
        if (Input.GetKeyDown(KeyCode.Y))
        {
            BlurDownsized();
        }
        if (Input.GetKeyDown(KeyCode.U))
        {
            BlurMipped();
        }
    }
}

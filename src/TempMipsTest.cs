using UnityEngine;

public class TempMipsTest : MonoBehaviour {
    public Texture OriginalTex;
    RenderTexture tempTex;
    // Use this for initialization
    void Start () {
        MakeTempTexWithMips();
    }
	
	// Update is called once per frame
	void Update () {
		
	}

    void MakeTempTexWithMips()
    {
        Renderer rend = GetComponent<Renderer>();
        // Float target of the original's size with no depth. Mips are generated automatically when
        // the Blit writes it.
        RenderTextureDescriptor rtd = new RenderTextureDescriptor(OriginalTex.width, OriginalTex.height, RenderTextureFormat.ARGBFloat, 0);
        rtd.useMipMap = true;
        rtd.autoGenerateMips = true;
        tempTex = RenderTexture.GetTemporary(rtd);
        Graphics.Blit(OriginalTex, tempTex);
        // The material keeps the temporary, so it is released only when this is destroyed.
        rend.material.mainTexture = tempTex;
    }

    void OnDestroy () {
        if (tempTex)
            RenderTexture.ReleaseTemporary(tempTex);
    }
}

using UnityEngine;

public class TempMipsTest : MonoBehaviour {
    public Texture OriginalTex;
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
        RenderTexture tempTex = RenderTexture.GetTemporary(rtd);
        Graphics.Blit(OriginalTex, tempTex);
        // The material keeps the temporary, so it is not released here.
        rend.material.mainTexture = tempTex;
    }
}

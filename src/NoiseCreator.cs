using UnityEngine;

public class NoiseCreator : MonoBehaviour
{

	public static NoiseCreator Instance;

	//These are shaders used for creating noise
	public Shader SimplexShader;
	public Shader AddNormalsShader;

	//This texture is needed by the simplex shader
	public Texture PermTex;
	public Texture Grad4Tex;

	//ClampInfluence controls how much the camera affects noise
	//Set to zero for baked noises

	private int resolutionID;
	//Randomizer
	private int seedID;
	private int amplitudeID;
	private int frequencyID;

	private int octavesID;
	private int lacunarityID;
	private int persistanceID;
	private int lowCutID;
	private int highCutID;

	private int grad4ID;

	private int clampInfluenceID;

	private Material simplexNoiseMat;

	//initialize ids
	void Awake()
	{
		// Set in Awake, so other scripts may only call into Instance once this object has woken.
		Instance = this;

		resolutionID = Shader.PropertyToID("_Resolution");
		seedID = Shader.PropertyToID("_Seed");
		amplitudeID = Shader.PropertyToID("_Amplitude");
		frequencyID = Shader.PropertyToID("_Frequency");
		octavesID = Shader.PropertyToID("_Octaves");
		lacunarityID = Shader.PropertyToID("_Lacunarity");
		persistanceID = Shader.PropertyToID("_Persistance");
		lowCutID = Shader.PropertyToID("_LowCut");
		highCutID = Shader.PropertyToID("_HighCut");
		grad4ID = Shader.PropertyToID("_Grad4Tex");
		clampInfluenceID = Shader.PropertyToID("_ClampInfluence");

		// Built once here, so SimplexShader, PermTex and Grad4Tex must be assigned in the
		// inspector beforehand. Swapping them later has no effect.
		simplexNoiseMat = new Material(SimplexShader);
		simplexNoiseMat.mainTexture = PermTex;
		simplexNoiseMat.SetTexture(grad4ID, Grad4Tex);
	}

	//Generate Simplex
	public void GenerateHeightNoise(ref RenderTexture noiseTex, int res, NoiseLayerSettings layerValues)
	{
		//Check resolution
		if (noiseTex == null || noiseTex.width != res)
		{
			// Only width is compared because the texture is always square. RFloat in linear space
			// keeps raw float heights with no gamma conversion. The texture it replaces is released.
			if (noiseTex != null)
				noiseTex.Release();
			noiseTex = new RenderTexture(res, res, 0, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear);
			noiseTex.wrapMode = TextureWrapMode.Repeat;
		}

		//Calculate scale
		//Factor in the base type - ground scale is larger atlasscale
		float textureScale;
		if (BaseLayer.CurrentBaseType == BaseLayer.BaseType.Plane)
		{
			// Frequency is multiplied by this below, so on ground the noise is spread over the
			// whole plane width instead of one unit.
			textureScale = Singleton<GroundPlanes>.Instance.Width;
		}
		else
		{
			textureScale = 1.0f;
		}

		GenerateSimplexNoise(noiseTex, res, textureScale, layerValues);
	}

	void GenerateSimplexNoise(RenderTexture targetTex, int resolution, float textureScale, NoiseLayerSettings settings)
	{
		simplexNoiseMat.SetFloat(seedID, settings.Seed);
		simplexNoiseMat.SetFloat(amplitudeID, settings.Amplitude);
		simplexNoiseMat.SetFloat(frequencyID, settings.Frequency * textureScale);
		simplexNoiseMat.SetInt(octavesID, settings.Octaves);
		simplexNoiseMat.SetFloat(lacunarityID, settings.Lacunarity);
		simplexNoiseMat.SetFloat(persistanceID, settings.Persistance);
		// Cuts are fractions of half the amplitude, e.g. Amplitude 4 with LowCut 0.5 gives 1.0.
		simplexNoiseMat.SetFloat(lowCutID, settings.Amplitude / 2.0f * settings.LowCut);
		simplexNoiseMat.SetFloat(highCutID, settings.Amplitude / 2.0f * settings.HighCut);
		simplexNoiseMat.SetFloat(clampInfluenceID, settings.ClampInfluence);

		// The source is null because the shader builds the noise itself from the material values
		// and textures set above.
		Graphics.Blit(null, targetTex, simplexNoiseMat, 0);
	}
	
	public int SimplexNoiseSmartRes(NoiseLayerSettings layerValues)
	{
		//Lacunarity having minimum of 1 and lacunarity times frequency to the power of octaves.
		int octaves = layerValues.Octaves;
		// Frequency below 1 counts as 1 here. E.g. Frequency 2, Lacunarity 2, Octaves 3 gives 2 +
		// 2*2*3 - 1 = 11, so 11*32 = 352 goes to PotRoundUp.
		float largestDetail = Mathf.Max(1.0f, layerValues.Frequency);
		largestDetail += layerValues.Lacunarity * layerValues.Frequency * octaves - 1.0f;

		//Round up
		int minimumDetail = Mathf.CeilToInt(largestDetail);

		//Texture resoltuion (times level of detail)
		return ResolutionHelper.PotRoundUp(minimumDetail * 32);
	}
}

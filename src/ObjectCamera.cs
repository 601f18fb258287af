/*
 * Renders a layer's source maps through a disabled camera into temporary square render textures,
 * choosing a card or object shader by layer type. UpdateDiffuseMap and UpdateNormalMap each take
 * two snapshots sized from the target texture's width. They publish one as a global shader
 * texture, blit the other into the target through a conversion material, then release both.
 * ObjectMaterial is shared: each snapshot swaps its shader and main texture before rendering.
 */
using UnityEngine;

//This is a utiltiy camera. It uses its object to make modifications to the scanlayers
public class ObjectCamera : MonoBehaviour
{

	//Texture type for fetching snapshot
	public enum TextureType
	{
		Diffuse,
		Specular,
		Gloss,
		Normal,
		Displacement
	}

	/// <summary>
	/// Kept disabled, so it draws only when SnapShot or SnapShotTemp call Render.
	/// </summary>
	private Camera cam;

	/// <summary>
	/// Depth-buffer bits for every temporary snapshot texture.
	/// </summary>
	public int Bitdepth = 24;

	public Material ObjectMaterial;

	GroundPlanes groundplanes;

	//These convert from Classic PBS lighting to simple textures
	public Shader DiffuseToLoop;
	public Shader OcclusionToLoop;
	public Shader NormalToLoop;
	public Shader DisplacementToLoop;

	public Shader PreviewShader;
	public Shader BlurShader;
	public Shader EdgeDetection;




	private int scatterOpacity;
	private int layerSpec;
	private int layerGloss;


	//!mask objects
	public Shader ShaderMaskObject;
	public Shader ShaderDisplaceObject;
	public Shader ShaderDiffuseObject;
	public Shader ShaderSpecObject;
	public Shader ShaderGlossObject;
	public Shader ShaderNormalsObject;
	//!mask cards
	public Shader ShaderMaskCard;
	public Shader ShaderDisplaceCard;
	public Shader ShaderDiffuseCard;
	public Shader ShaderSpecCard;
	public Shader ShaderGlossCard;
	public Shader ShaderNormalsCard;

	private Mixer mixer;

	private int blurUnderlying;
	private int offsetValue;
	private int opacity;

	private int softenColors;
	private int maskRTID;

	void Awake()
	{
		groundplanes = Singleton<GroundPlanes>.Instance;
		mixer = FindObjectOfType<Mixer>();

		cam = GetComponent<Camera>();
		cam.enabled = false;
		// Opaque objects sort front to back, and transparency sorting is set to orthographic.
		cam.opaqueSortMode = UnityEngine.Rendering.OpaqueSortMode.FrontToBack;
		cam.transparencySortMode = TransparencySortMode.Orthographic;

		scatterOpacity = Shader.PropertyToID("_ScatterOpacity");
		layerSpec = Shader.PropertyToID("_LayerSpec");
		layerGloss = Shader.PropertyToID("_LayerGloss");

		maskRTID = Shader.PropertyToID("_MaskRT");

		// Property IDs are cached once here and reused on every call.
		blurUnderlying = Shader.PropertyToID("_ReplaceHeightMip");
		offsetValue = Shader.PropertyToID("_OffsetValue");
		opacity = Shader.PropertyToID("_Opacity");
		softenColors = Shader.PropertyToID("_BorderColors");
	}


	//Make a snapshot of a texture based on supplied light
	private RenderTexture SnapShotTemp(int resolution, RenderTextureFormat format, bool createMips, Color bgColor, RenderTextureReadWrite gammaStyle)
	{
		// Width and height both come from resolution, so snapshots are square whatever the
		// target's height.
		RenderTexture tempBake = RenderTexture.GetTemporary(resolution, resolution, Bitdepth, format, gammaStyle);
		
		// Mipmap use can only be changed before the texture is created, so a pooled texture that
		// is already created keeps its setting.
		if (!tempBake.IsCreated())
		{
			tempBake.useMipMap = createMips;
		}

		cam.backgroundColor = bgColor;
		cam.targetTexture = tempBake;

		cam.Render();

		// Clearing the target leaves the camera free for the next snapshot.
		cam.targetTexture = null;

		return tempBake;
	}

	private void SnapShot(RenderTexture tex, Color bgColor)
	{
		cam.backgroundColor = bgColor;
		cam.targetTexture = tex;
		cam.Render();
		cam.targetTexture = null;
	}

	public void ObjectPreview(ScanLayer layer)
	{
		//Render stuff
		ObjectMaterial.shader = PreviewShader;
		ObjectMaterial.mainTexture = layer.SourceDiffuse;
		if (layer.Settings.Type == ScanLayer.LayerType.Atlas)
		{
			// Published globally, so any shader sampling _ScatterOpacity sees it; non-atlas layers
			// clear it to null.
			Shader.SetGlobalTexture(scatterOpacity, layer.ScatterOpacity);
		}
		else
		{
			Shader.SetGlobalTexture(scatterOpacity, null);
		}

	}


	public void UpdateDiffuseMap(RenderTexture oldTex, ScanLayer layer)
	{
		//New spec rt
		Material MatDiffuseToLoop = new Material(DiffuseToLoop);



		// The specular snapshot is taken first and set as the _LayerSpec global before the diffuse
		// blit. It is released only after that blit.
		RenderTexture newSpec = RequestSnapshot(layer, oldTex, TextureType.Specular);

		Shader.SetGlobalTexture(layerSpec, newSpec);

		//Get a new diffuse
		RenderTexture newDiffuseTex = RequestSnapshot(layer, oldTex, TextureType.Diffuse);

		//Output back to rt
		Graphics.Blit(newDiffuseTex, oldTex, MatDiffuseToLoop);
		// A new conversion material is made and destroyed on every call.
		Destroy(MatDiffuseToLoop);

		//Release the snapshots
		RenderTexture.ReleaseTemporary(newDiffuseTex);


		RenderTexture.ReleaseTemporary(newSpec);

		// Drops the layer texture reference left on the shared material by the last snapshot.
		ObjectMaterial.mainTexture = null;
	}

	//This normal handles updating normals based on changing the mips.
	public void UpdateNormalMap(RenderTexture oldTex, ScanLayer layer)
	{

		//initialize references for snapshot math
		RenderTexture newNormals = RequestSnapshot(layer, oldTex, TextureType.Normal);

		Material MatNormalToLoop = new Material(NormalToLoop);

		//Bake gloss from current mips
		RenderTexture newGloss = RequestSnapshot(layer, oldTex, TextureType.Gloss);

		// The gloss snapshot is the _LayerGloss global during the normal blit. Like the specular
		// one, it is released only after the blit.
		Shader.SetGlobalTexture(layerGloss, newGloss);

		Graphics.Blit(newNormals, oldTex, MatNormalToLoop);
		Destroy(MatNormalToLoop);

		RenderTexture.ReleaseTemporary(newNormals);

		RenderTexture.ReleaseTemporary(newGloss);

		ObjectMaterial.mainTexture = null;
	}

	//Houses all of the rendertexture scans
	private RenderTexture RequestSnapshot(ScanLayer layer, RenderTexture tex, TextureType type)
	{
		// Each case sets a shader, background color, format and color space that fit its map, then
		// renders once at tex.width.
		switch (type)
		{
			case TextureType.Diffuse:
				if (layer.Settings.Type == ScanLayer.LayerType.Atlas)
				{
					ObjectMaterial.shader = ShaderDiffuseCard;
				}
				else
				{
					ObjectMaterial.shader = ShaderDiffuseObject;
				}

				ObjectMaterial.mainTexture = layer.SourceDiffuse;
				// Diffuse renders as 8-bit color in sRGB over black.
				return SnapShotTemp(tex.width, RenderTextureFormat.ARGB32, false, Color.black, RenderTextureReadWrite.sRGB);
			case TextureType.Specular:
				if (layer.Settings.Type == ScanLayer.LayerType.Atlas)
				{
					ObjectMaterial.shader = ShaderSpecCard;
				}
				else
				{
					ObjectMaterial.shader = ShaderSpecObject;
				}

				ObjectMaterial.mainTexture = layer.SourceSpecular;
				// Specular uses a single 8-bit channel over dark grey in sRGB.
				return SnapShotTemp(tex.width, RenderTextureFormat.R8, false, new Color(0.2f, 0.2f, 0.2f), RenderTextureReadWrite.sRGB);
			case TextureType.Gloss:
				if (layer.Settings.Type == ScanLayer.LayerType.Atlas)
				{
					ObjectMaterial.shader = ShaderGlossCard;
				}
				else
				{
					ObjectMaterial.shader = ShaderGlossObject;
				}

				ObjectMaterial.mainTexture = layer.SourceGloss;
				// Gloss is single-channel over mid grey, written linear.
				return SnapShotTemp(tex.width, RenderTextureFormat.R8, false, Color.gray, RenderTextureReadWrite.Linear);
			case TextureType.Normal:
				if (layer.Settings.Type == ScanLayer.LayerType.Atlas)
				{
					ObjectMaterial.shader = ShaderNormalsCard;
				}
				else
				{
					ObjectMaterial.shader = ShaderNormalsObject;
				}

				ObjectMaterial.mainTexture = layer.SourceNormals;
				// The background encodes a flat tangent-space normal pointing straight up; linear
				// space keeps the vectors unchanged.
				return SnapShotTemp(tex.width, RenderTextureFormat.ARGB32, false, new Color(0.5f, 0.5f, 1.0f), RenderTextureReadWrite.Linear);
			case TextureType.Displacement:
				bool isAtlas = (layer.Settings.Type == ScanLayer.LayerType.Atlas);
				if (isAtlas)
				{
					ObjectMaterial.shader = ShaderDisplaceCard;
				}
				else
				{
					ObjectMaterial.shader = ShaderDisplaceObject;
				}

				// No main texture is set here, so the material keeps whatever the previous call
				// left. The result is a single float channel.
				return SnapShotTemp(tex.width, RenderTextureFormat.RFloat, false, Color.black, RenderTextureReadWrite.Linear);
			default:
				// Unknown types log a warning and return null rather than a texture.
				Debug.LogWarning("Type mismatch for TextureType of " + name);
				return null;
		}
	}

}

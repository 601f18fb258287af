/*
 * Builds the small preview icons for scan layers and fits them to their image's aspect ratio.
 * UpdateLayerIcon is the entry point. It runs Init lazily the first time to create the shared
 * thumbnail material and cache shader property IDs. It then sets the icon sprite, tint and
 * material colors according to the layer type. Paint layers get one thumbnail per channel plus a
 * merged thumbnail from MakePaintThumb, which blits the visible channels through the shared
 * material into a temporary render texture.
 */
using UnityEngine;
using UnityEngine.UI;


public static class LayerThumbCreator {

    /// <summary>
    /// Filled once by Init. inited guards that lazy setup and is never reset.
    /// </summary>
    private static int averageColorID;
    private static int averageColorOriginalID;
    private static int baseShaderID;
    private static bool inited;

	/// <summary>
	/// One instance is shared by all MakePaintThumb calls, so any float left set on it carries over
	/// to later blits.
	/// </summary>
	private static Material mergePaintAlphasMaterial;
    

	private static void Init(){
		mergePaintAlphasMaterial = new Material (Shader.Find ("Shader Forge/PaintThumb"));
        baseShaderID = Shader.PropertyToID("_Base");
        averageColorID = Shader.PropertyToID("_AverageColor");
        averageColorOriginalID = Shader.PropertyToID("_AverageColorOriginal");
        inited = true;
    }

	/// <summary>
	/// Clears one temporary texture, then blits displacement, specular, gloss and diffuse into it
	/// in that order through the shared material. Each channel is skipped unless it has a source
	/// texture and its channel is Visible. When none qualifies, the texture is released and null is
	/// returned.
	/// </summary>
	private static Sprite MakePaintThumb(ScanLayer layer, int res){

		RenderTexture rt = RenderTexture.GetTemporary (res, res, 0, RenderTextureFormat.ARGB32);
		TextureHelper.ClearRenderTexture (rt);

		int countChannelsMerged = 0;
		if (layer.SourceDisplacement && layer.Settings.DisplacementChannel.Visible) {
			// _AddRed is on only for the displacement pass and reset right after, so the later
			// channel blits run with it off.
			mergePaintAlphasMaterial.SetFloat ("_AddRed", 1.0f);
			Graphics.Blit (layer.SourceDisplacement, rt, mergePaintAlphasMaterial);
			mergePaintAlphasMaterial.SetFloat ("_AddRed", 0.0f);
			countChannelsMerged++;
		}

		if (layer.SourceSpecular && layer.Settings.SpecularChannel.Visible) {
			Graphics.Blit (layer.SourceSpecular, rt, mergePaintAlphasMaterial);
			countChannelsMerged++;
		}

		if (layer.SourceGloss && layer.Settings.GlossChannel.Visible) {
			Graphics.Blit (layer.SourceGloss, rt, mergePaintAlphasMaterial);
			countChannelsMerged++;
		}

		if (layer.SourceDiffuse && layer.Settings.AlbedoChannel.Visible) {
			Graphics.Blit (layer.SourceDiffuse, rt, mergePaintAlphasMaterial);
			countChannelsMerged++;
		}

		if (countChannelsMerged==0){
			mergePaintAlphasMaterial.SetTexture (baseShaderID, null);
			RenderTexture.ReleaseTemporary (rt);
			rt = null;
			return null;
		}

		// The sprite is created from rt before rt goes back to the temporary pool.
		Sprite sprite = TextureHelper.SpriteFromTexture (rt, res, res, false, false, false);
		RenderTexture.ReleaseTemporary (rt);
		rt = null;
		return sprite;
	}

	public static void UpdateLayerIcon(ScanLayer layer, Image layerIcon, GameObject backgroundObject, int resolution) {
		if (!inited) {
			Init ();
		}
		// A new material instance is made from the icon's shader, so the white average colors
		// apply to this icon alone. The magenta tint marks the layer as invalid.
		if (layer.InvalidLayer) {
			layerIcon.material = new Material (layerIcon.material.shader);
			layerIcon.color = Color.magenta;		
			layerIcon.material.SetColor (averageColorID, Color.white);
			layerIcon.material.SetColor (averageColorOriginalID, Color.white);
		} else {
			switch (layer.Settings.Type) {
			case ScanLayer.LayerType.Paint:
				// Displacement and gloss thumbnails are made unconditionally, while the albedo,
				// diffuse, specular and metalness thumbnails are guarded by null checks on their
				// channel settings. The merged thumbnail becomes PresImage and can be null when no
				// channel qualifies.
				layer.Settings.DisplacementChannel.Thumb = TextureHelper.SpriteFromTexture (layer.SourceDisplacement, resolution, resolution, false, true, false);
				if (layer.Settings.AlbedoChannel != null) {
					layer.Settings.AlbedoChannel.Thumb = TextureHelper.SpriteFromTexture (layer.SourceAlbedo, resolution, resolution, true, false, false);
				}
				if (layer.Settings.DiffuseChannel != null) {
					layer.Settings.DiffuseChannel.Thumb = TextureHelper.SpriteFromTexture (layer.SourceDiffuse, resolution, resolution, true, false, false);
				}

				if (layer.Settings.SpecularChannel != null) {
					layer.Settings.SpecularChannel.Thumb = TextureHelper.SpriteFromTexture (layer.SourceSpecular, resolution, resolution, true, false, false);
				}
				if (layer.Settings.MetalnessChannel != null) {
					layer.Settings.MetalnessChannel.Thumb = TextureHelper.SpriteFromTexture (layer.SourceMetalness, resolution, resolution, false, false, true);
				}
				layer.Settings.GlossChannel.Thumb = TextureHelper.SpriteFromTexture (layer.SourceGloss, resolution, resolution, false, false, true);
				layer.PaintSettings.MergedThumb = MakePaintThumb (layer, resolution);
				layer.PresImage = layer.PaintSettings.MergedThumb;
				break;
			case ScanLayer.LayerType.Surface:
			case ScanLayer.LayerType.Object:
			case ScanLayer.LayerType.Atlas:
				// The background is hidden and a fresh material gets the average colors.
				// UsingMetalnessWorkflow picks the albedo channel's colors, otherwise the diffuse
				// channel's.
				backgroundObject.SetActive (false);
				layerIcon.material = new Material (layerIcon.material.shader);
				if (Mixer.UsingMetalnessWorkflow) {
					layerIcon.material.SetColor (averageColorID, layer.Settings.AlbedoChannel.AverageColor);
					layerIcon.material.SetColor (averageColorOriginalID, layer.Settings.AlbedoChannel.AverageColorOriginal);
				} else {
					layerIcon.material.SetColor (averageColorID, layer.Settings.DiffuseChannel.AverageColor);
					layerIcon.material.SetColor (averageColorOriginalID, layer.Settings.DiffuseChannel.AverageColorOriginal);

				}
				layerIcon.sprite = layer.PresImage;
				if (layer.TweakedOpacity != null) {
					layer.MaskImage.sprite = TextureHelper.SpriteFromTexture (layer.TweakedOpacity, 28, 28, false, false, true); // hardcoded lowres minimask thumbs
				} else {
					layer.MaskImage.sprite = null;
				}
				break;
			case ScanLayer.LayerType.Solid:
			case ScanLayer.LayerType.Liquid:
				
				// simple color fill in the thumb
				if (Mixer.UsingMetalnessWorkflow) {
					// The fill color travels in the Image tint, while the shader's average colors
					// are held at gray.
					layerIcon.color = layer.Settings.AlbedoChannel.AverageColor;
				} else {
					layerIcon.color = layer.Settings.DiffuseChannel.AverageColor;
				}
				layerIcon.material.SetColor (averageColorID, Color.gray);
				layerIcon.material.SetColor (averageColorOriginalID, Color.gray);
				backgroundObject.SetActive (true);
				layerIcon.sprite = layer.PresImage;
				break;
			case ScanLayer.LayerType.Noise:
				backgroundObject.SetActive (false);
				layerIcon.material.SetColor(averageColorID, Color.gray);
				layerIcon.material.SetColor(averageColorOriginalID, Color.gray);


				// update or generate thumb
				if (layer.SourceDisplacement) {
					layer.PresImage = TextureHelper.SpriteFromTexture (layer.SourceDisplacement, resolution, resolution, false, true, false);
				} else {
					RenderTexture heightNoiseThumb = RenderTexture.GetTemporary (resolution, resolution, 0, RenderTextureFormat.ARGBHalf);
                    NoiseCreator.Instance.GenerateHeightNoise(ref heightNoiseThumb, resolution, layer.Settings.Noise);

					layer.PresImage = TextureHelper.SpriteFromTexture (heightNoiseThumb, resolution, resolution, false, true, false);
					RenderTexture.ReleaseTemporary (heightNoiseThumb);
					heightNoiseThumb = null;
				}
				// simple b/w map
				layerIcon.color = Color.white;
				layerIcon.sprite = layer.PresImage;
				break;
			default:
				break;
			}
			// MaskObject is shown only when MaskImage has a sprite. In this method only the
			// Surface, Object and Atlas branch assigns that sprite.
			if (layer.MaskObject != null) {
				layer.MaskObject.SetActive (layer.MaskImage.sprite != null);
			}
			// fit layer image to square:

			if (layer.PresImage) {
					float iconWidth = layerIcon.rectTransform.sizeDelta.x;
					float aspect = layer.PresImage.texture.height / (float)layer.PresImage.texture.width;
					float newHeight = aspect * iconWidth;
					layerIcon.rectTransform.sizeDelta = new Vector2 (iconWidth, newHeight);  
			}
		}
	}


}

using UnityEngine;

/// <summary>
/// Used to store initial textures state
/// </summary>
public class PaintStartingPoint : PaintHistoryBase
{
	/// <summary>
	/// Copy of the Metalness Source target that will live outside of the reach of the GPUPaint
	/// </summary>
	RenderTexture Metalness;

	/// <summary>
	/// Copy of the Diffuse Source target that will live outside of the reach of the GPUPaint
	/// </summary>
	RenderTexture Diffuse;

	/// <summary>
	/// Copy of the Albedo Source target that will live outside of the reach of the GPUPaint
	/// </summary>
	RenderTexture Albedo;
	/// <summary>
	/// Copy of the Specular Source target that will live outside of the reach of the GPUPaint
	/// </summary>
	RenderTexture Specular;
	/// <summary>
	/// Copy of the Gloss Source target that will live outside of the reach of the GPUPaint
	/// </summary>
	RenderTexture Gloss;

	/// <summary>
	/// Copy of the Displacement Source target that will live outside of the reach of the GPUPaint
	/// </summary>
	RenderTexture Displacement;
	/// <summary>
	/// The six flags passed to the base say which channels this snapshot holds; they are computed
	/// from the same null checks used below, so the flags and the stored copies always agree.
	/// </summary>
	public PaintStartingPoint(ScanLayer paintLayer) : base(paintLayer, paintLayer.SourceAlbedo != null, paintLayer.SourceDiffuse != null, paintLayer.SourceSpecular != null, paintLayer.SourceMetalness != null, paintLayer.SourceGloss != null, paintLayer.SourceDisplacement != null)
	{
		if (paintLayer.SourceAlbedo != null)
		{
			// Each channel is copied rather than referenced so later painting on the layer's
			// source targets cannot alter the saved starting state.
			Albedo = TextureHelper.CopyRenderTexture(paintLayer.SourceAlbedo, false, true, false);
		}
		if (paintLayer.SourceMetalness != null)
		{
			Metalness = TextureHelper.CopyRenderTexture(paintLayer.SourceMetalness, false, true, false);
		}
		if (paintLayer.SourceDiffuse != null)
		{
			Diffuse = TextureHelper.CopyRenderTexture(paintLayer.SourceDiffuse, false, true, false);
		}
		if (paintLayer.SourceSpecular != null)
		{
			Specular = TextureHelper.CopyRenderTexture(paintLayer.SourceSpecular, false, true, false);
		}
		if (paintLayer.SourceGloss != null)
		{
			Gloss = TextureHelper.CopyRenderTexture(paintLayer.SourceGloss, false, true, false);
		}
		if (paintLayer.SourceDisplacement != null)
		{
			Displacement = TextureHelper.CopyRenderTexture(paintLayer.SourceDisplacement, false, true, false);
		}
	}

	/// <summary>
	/// Checks if any source texture is available
	/// </summary>
	public static bool EligibleForStartingPoint(ScanLayer paintLayer)
	{
		// Returns true as soon as one source texture exists; a layer with none of the six has
		// nothing to snapshot.
		if (paintLayer.SourceAlbedo != null)
		{
			return true;
		}
		if (paintLayer.SourceMetalness != null)
		{
			return true;
		}
		if (paintLayer.SourceDiffuse != null)
		{
			return true;
		}
		if (paintLayer.SourceSpecular != null)
		{
			return true;
		}
		if (paintLayer.SourceGloss != null)
		{
			return true;
		}
		if (paintLayer.SourceDisplacement != null)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// This is used to copy the Initial textures to the targeted paint layer. Restoring back to the initial "white base" state as such
	/// </summary>
	public void CopyTexturesToLayer(ScanLayer targetLayer)
	{
		// A fresh copy is handed to the layer each time, so the snapshot itself stays untouched
		// and can restore the layer again and again.
		if (Albedo != null)
		{
			// Channels that had no source when the snapshot was taken are skipped, leaving
			// whatever the target layer currently holds for them.
			targetLayer.SourceAlbedo = TextureHelper.CopyRenderTexture(Albedo, false, true, false);
		}
		if (Metalness != null)
		{
			targetLayer.SourceMetalness = TextureHelper.CopyRenderTexture(Metalness, false, true, false);
		}
		if (Diffuse != null)
		{
			targetLayer.SourceDiffuse = TextureHelper.CopyRenderTexture(Diffuse, false, true, false);
		}
		if (Specular != null)
		{
			targetLayer.SourceSpecular = TextureHelper.CopyRenderTexture(Specular, false, true, false);
		}
		if (Gloss != null)
		{
			targetLayer.SourceGloss = TextureHelper.CopyRenderTexture(Gloss, false, true, false);
		}
		if (Displacement != null)
		{
			targetLayer.SourceDisplacement = TextureHelper.CopyRenderTexture(Displacement, false, true, false);
		}
	}
}

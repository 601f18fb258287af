/*
 * Drives one texture slot of the surface UI, in one of two modes. For export, InitializeForOutput
 * picks the source render target and channel extractors for the map type and sets the export
 * toggle from saved preferences. ExportMap then chooses bit depth and format and hands the three
 * channels to ChannelPacker. For import, InitializeForInput sets labels and color space; a browsed
 * or typed path is checked, loaded in a coroutine, validated as square and at a supported size,
 * and reported to the ImportSurface. Import copies the source file, and ToJSON describes either
 * result, so it must run after ExportMap or a successful load.
 */
using Newtonsoft.Json.Linq;
using Evvezo;
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class StandardMap : MonoBehaviour
{
	public enum MapType { Diffuse, Albedo, Specular, Cavity, Gloss, Roughness, AO, Normal, Displacement, Metalness }
	/// <summary>
	/// Recolored with DisableColor when the map is required and its toggle is locked.
	/// </summary>
	public Image[] disableImages;

	public Text[] disableText;

	public Color DisableColor;

	public InputField PathField;

	public Text DefaultText;

	private ImportSurface importSurface;

	/// <summary>
	/// Texture owned by this slot for an import; destroyed before each reload and in DestroyMap.
	/// </summary>
	public RenderTexture LoadedMap;

	/// <summary>
	/// Folder of the last browsed file; typed file names are also resolved against it.
	/// </summary>
	private string dirPath;

	private string fileName;

	/// <summary>
	/// Matched case-insensitively against the end of a path in BrowsedTo.
	/// </summary>
	public static readonly string[] AcceptedExtensions = new string[]
	{
		".jpg",
		".jpeg",
		".png",
		".exr",
		".tga",
		".tiff",
		".tif"
	};

	/// <summary>
	/// True from the start of LoadMap until the image is loaded or the import is reset.
	/// </summary>
	public bool CurrentlyLoading;

	/// <summary>
	/// Returned by ColorSpace when no Gamma label is assigned; null after ResetImport.
	/// </summary>
	private string importGammaString;

	private bool importLinear;

	/// <summary>
	/// Width of the last accepted import, which always equals its height.
	/// </summary>
	private int importResolution;

	public MapType MyMapType;

	public Text Label;

	public Text Gamma;

	public Toggle ExportToggle;

	/// <summary>
	/// Set by ExportMap or Import and written to JSON as hex.
	/// </summary>
	private Color AverageColor;

	/// <summary>
	/// Channel sources for export, built by InitializeForOutput; single-value map types reuse R's
	/// data for G and B.
	/// </summary>
	private ChannelData contentR;

	private ChannelData contentG;

	private ChannelData contentB;

	private const string nAlbedo = "Albedo";

	private const string nDiffuse = "Diffuse";

	private const string nSpecular = "Specular";

	private const string nGloss = "Gloss";

	private const string nCavity = "Cavity";

	private const string nRoughness = "Roughness";

	private const string nNormal = "Normal";

	private const string nOcclusion = "AO";

	private const string nDisplacement = "Displacement";

	private const string nMetalness = "Metalness";

	private const string prefsAlbedoOn = "StandardMapOnAlbedo";

	private const string prefsSpecularOn = "StandardMapOnSpecular";

	private const string prefsGlossOn = "StandardMapOnGloss";

	private const string prefsNormalOn = "StandardMapOnNormal";

	private const string prefsOcclusionOn = "StandardMapOnOcclusion";

	private const string prefsDisplacementOn = "StandardMapOnDisplacement";

	private const string prefsCavityOn = "StandardMapOnCavity";

	private const string prefsRoughnessOn = "StandardMapOnRoughness";

	private const string prefsMetalnessOn = "StandardMapOnMetalness";

	private const string srgb = "sRGB";

	private const string linear = "Linear";

	private const string png = ".png";

	/// <summary>
	/// Export path without an extension after ExportMap, or the full source path after a browse.
	/// </summary>
	public string FilePath;

	public string Resolution;

	/// <summary>
	/// Set by the ExportMap overload that selects a format; when empty, ToJSON falls back to
	/// FilePath's extension.
	/// </summary>
	public string ExportFormat;

	public int BitDepth = 8;

	/// <summary>
	/// Negative means unset, so ToJSON uses the standard height; set by
	/// CheckForNormalizedHeightMultiplier.
	/// </summary>
	public float CustomHeightCM = -1f;

	public string AverageColorHex()
	{
		return ColorHelper.ColorToHex(AverageColor);
	}

	public string Name()
	{
		return Label.text;
	}

	public string Type()
	{
		// Lowercased label, so "AO" gives "ao".
		return Label.text.ToLower();
	}

	public string ColorSpace()
	{
		// Output slots carry a Gamma label set at initialization; import slots fall back to the
		// string set by InitializeForInput.
		if (Gamma)
		{
			return Gamma.text;
		}
		return importGammaString;
	}

	/// <summary>
	/// Sets up an export slot. It records the resolution string, then, for each type, sets the
	/// gamma label, name and preference key, and builds the R, G and B channel sources from the
	/// named render target. If PixelsFromIndex gives 2048, Resolution becomes "2048x2048". The
	/// object is activated only at the end.
	/// </summary>
	public void InitializeForOutput(MapType mapType, BlitLoop loop, bool required)
	{
		MyMapType = mapType;
		int pixels = ResolutionHelper.PixelsFromIndex(loop.ResolutionIndex);
		Resolution = pixels + "x" + pixels;
		switch (MyMapType)
		{
		case MapType.Albedo:
			Gamma.text = "sRGB";
			Label.text = "Albedo";
			SetupRequired("StandardMapOnAlbedo", required);
			contentR = new ChannelData(true, null, "AlbedoRT", ChannelPacker.Instance.ExtractR, 0, 0, false, 0f, false, false);
			contentG = new ChannelData(true, null, "AlbedoRT", ChannelPacker.Instance.ExtractG, 0, 0, false, 0f, false, false);
			contentB = new ChannelData(true, null, "AlbedoRT", ChannelPacker.Instance.ExtractB, 0, 0, false, 0f, false, false);
			break;
		case MapType.Diffuse:
			Gamma.text = "sRGB";
			Label.text = "Diffuse";
			// Diffuse reads the Albedo preference key, matching ToggleExport.
			SetupRequired("StandardMapOnAlbedo", required);
			contentR = new ChannelData(true, null, "DiffuseRT", ChannelPacker.Instance.ExtractR, 0, 0, false, 0f, false, false);
			contentG = new ChannelData(true, null, "DiffuseRT", ChannelPacker.Instance.ExtractG, 0, 0, false, 0f, false, false);
			contentB = new ChannelData(true, null, "DiffuseRT", ChannelPacker.Instance.ExtractB, 0, 0, false, 0f, false, false);
			break;
		case MapType.Specular:
			Gamma.text = "sRGB";
			Label.text = "Specular";
			SetupRequired("StandardMapOnSpecular", required);
			contentR = new ChannelData(true, null, "SpecularRT", ChannelPacker.Instance.ExtractR, 0, 0, false, 0f, false, false);
			contentG = new ChannelData(true, null, "SpecularRT", ChannelPacker.Instance.ExtractG, 0, 0, false, 0f, false, false);
			contentB = new ChannelData(true, null, "SpecularRT", ChannelPacker.Instance.ExtractB, 0, 0, false, 0f, false, false);
			break;
		case MapType.Cavity:
			Gamma.text = "sRGB";
			Label.text = "Cavity";
			SetupRequired("StandardMapOnCavity", required);
			// Cavity is taken from SpecularRT with its own extractor and repeated across G and B.
			contentR = new ChannelData(true, null, "SpecularRT", ChannelPacker.Instance.ExtractCavity, 0, 0, false, 0f, false, false);
			contentG = contentR;
			contentB = contentR;
			break;
		case MapType.Gloss:
		{
			Gamma.text = "Linear";
			Label.text = "Gloss";
			// With no saved preference, Gloss starts on in the specular workflow and off in the
			// metalness workflow; Roughness below does the reverse.
			int defaultVal = 1;
			if (Mixer.UsingMetalnessWorkflow)
			{
				defaultVal = 0;
			}
			SetupRequired("StandardMapOnGloss", required, defaultVal);
			contentR = new ChannelData(true, null, "NormalsRT", ChannelPacker.Instance.ExtractA, 1, 1, false, 0f, false, false);
			contentG = contentR;
			contentB = contentR;
			break;
		}
		case MapType.Roughness:
		{
			Gamma.text = "Linear";
			Label.text = "Roughness";
			int defaultVal = 0;
			if (Mixer.UsingMetalnessWorkflow)
			{
				defaultVal = 1;
			}
			SetupRequired("StandardMapOnRoughness", required, defaultVal);
			// Same source and extractor as Gloss; only the seventh argument differs.
			contentR = new ChannelData(true, null, "NormalsRT", ChannelPacker.Instance.ExtractA, 1, 1, true, 0f, false, false);
			contentG = contentR;
			contentB = contentR;
			break;
		}
		case MapType.AO:
			Gamma.text = "sRGB";
			Label.text = "AO";
			SetupRequired("StandardMapOnOcclusion", required);
			// Occlusion is read from the alpha channel of whichever color target the current
			// workflow fills.
			if (Mixer.UsingMetalnessWorkflow)
			{
				contentR = new ChannelData(true, null, "AlbedoRT", ChannelPacker.Instance.ExtractA, 0, 0, false, 0f, false, false);
			}
			else
			{
				contentR = new ChannelData(true, null, "DiffuseRT", ChannelPacker.Instance.ExtractA, 0, 0, false, 0f, false, false);
			}
			contentG = contentR;
			contentB = contentR;
			break;
		case MapType.Normal:
			Gamma.text = "Linear";
			Label.text = "Normal";
			SetupRequired("StandardMapOnNormal", required);
			contentR = new ChannelData(true, null, "NormalsRT", ChannelPacker.Instance.ExtractR, 1, 1, false, 0f, false, false);
			contentG = new ChannelData(true, null, "NormalsRT", ChannelPacker.Instance.ExtractG, 1, 1, false, 0f, false, false);
			contentB = new ChannelData(true, null, "NormalsRT", ChannelPacker.Instance.ExtractB, 1, 1, false, 0f, false, false);
			break;
		case MapType.Displacement:
			Gamma.text = "Linear";
			Label.text = "Displacement";
			SetupRequired("StandardMapOnDisplacement", required);
			contentR = new ChannelData(true, null, "DisplaceRT", ChannelPacker.Instance.ExtractDisplacement, 1, 1, false, 0f, false, true);
			contentG = contentR;
			contentB = contentR;
			break;
		case MapType.Metalness:
			Gamma.text = "sRGB";
			Label.text = "Metalness";
			SetupRequired("StandardMapOnMetalness", required);
			contentR = new ChannelData(true, null, "MetalnessRT", ChannelPacker.Instance.ExtractR, 0, 0, false, 0f, false, false);
			contentG = contentR;
			contentB = contentR;
			break;
		}
		gameObject.SetActive(true);
	}

	/// <summary>
	/// Required maps are forced on, locked and greyed out, and the preference is not read.
	/// Otherwise the toggle follows the saved value, with defaultVal used when nothing is stored;
	/// only a stored 1 turns it on.
	/// </summary>
	private void SetupRequired(string prefsString, bool required, int defaultVal = 1)
	{
		if (required)
		{
			ExportToggle.isOn = true;
			ExportToggle.interactable = false;
			foreach (Image image in disableImages)
			{
				image.color = DisableColor;
			}
			foreach (Text text in disableText)
			{
				text.color = DisableColor;
			}
		}
		else if (PlayerPrefs.GetInt(prefsString, defaultVal) == 1)
		{
			ExportToggle.isOn = true;
		}
		else
		{
			ExportToggle.isOn = false;
		}
	}

	/// <summary>
	/// Saves the toggle state under the map type's preference key. Diffuse shares the Albedo key,
	/// which it is set up from.
	/// </summary>
	public void ToggleExport(bool on)
	{
		int value = 0;
		if (on)
		{
			value = 1;
		}
		switch (MyMapType)
		{
		case MapType.Diffuse:
		case MapType.Albedo:
			PlayerPrefs.SetInt("StandardMapOnAlbedo", value);
			break;
		case MapType.Specular:
			PlayerPrefs.SetInt("StandardMapOnSpecular", value);
			break;
		case MapType.Cavity:
			PlayerPrefs.SetInt("StandardMapOnCavity", value);
			break;
		case MapType.Gloss:
			PlayerPrefs.SetInt("StandardMapOnGloss", value);
			break;
		case MapType.Roughness:
			PlayerPrefs.SetInt("StandardMapOnRoughness", value);
			break;
		case MapType.AO:
			PlayerPrefs.SetInt("StandardMapOnOcclusion", value);
			break;
		case MapType.Normal:
			PlayerPrefs.SetInt("StandardMapOnNormal", value);
			break;
		case MapType.Displacement:
			PlayerPrefs.SetInt("StandardMapOnDisplacement", value);
			break;
		case MapType.Metalness:
			PlayerPrefs.SetInt("StandardMapOnMetalness", value);
			break;
		}
	}

	/// <summary>
	/// Computes the average color from the loop and builds the output path as
	/// dir/assetID_resolutionName_Label with no extension. It then passes the three channels, plus
	/// a mask built with false as its first argument, to ChannelPacker with the given format and
	/// depth.
	/// </summary>
	public void ExportMap(string dir, string assetID, BlitLoop sourceLoop, Evvezo.ProgressBar progressBar, string exportFormat, int bitDepth)
	{
		Debug.Log("Exporting " + Label.text);
		AverageColor = ChannelPacker.Instance.GetAverageColorFromLoop(MyMapType, sourceLoop, true);
		ChannelData mask = new ChannelData(false, null, null, new Shader(), 0, 0, false, 0f, false, false);
		FilePath = Path.Combine(dir, assetID + "_" + ResolutionHelper.ResolutionNameFromIndex(sourceLoop.ResolutionIndex) + "_" + Label.text);
		// Below 32 bits, displacement cannot hold values outside 0..1, so brightness is
		// normalized. CheckForNormalizedHeightMultiplier then scales the reported height to match.
		if (MyMapType == MapType.Displacement)
		{
			contentR.NormalizeBrightness = bitDepth < 32;
			contentG.NormalizeBrightness = bitDepth < 32;
			contentB.NormalizeBrightness = bitDepth < 32;
		}
		ChannelPacker.Instance.Export(contentR, contentG, contentB, mask, FilePath, sourceLoop, exportFormat, bitDepth, progressBar);
	}

	public void ExportMap(string dir, string assetID, BlitLoop sourceLoop, Evvezo.ProgressBar progressBar)
	{
		// Stores the chosen format and depth in ExportFormat and BitDepth, which ToJSON and
		// CheckForNormalizedHeightMultiplier read afterwards.
		ExportFormat = SelectExportFormat(out BitDepth, sourceLoop);
		ExportMap(dir, assetID, sourceLoop, progressBar, ExportFormat, BitDepth);
	}

	/// <summary>
	/// Rounds the source target's bit depth up to 8, 16 or 32. Above 16 gives EXR at 32 bits, 9 to
	/// 16 gives a 16-bit PNG, and anything else gives an 8-bit PNG; for example, a depth of 10
	/// becomes 16. The deeper formats set GammaSelection to 1 on every channel, while 8 bits sets
	/// all three from contentR.DefaultGammaSelection.
	/// </summary>
	private string SelectExportFormat(out int bitsPerChannel, BlitLoop sourceLoop)
	{
		bitsPerChannel = WantedBitDepthPerChannel(MyMapType, sourceLoop);
		if (bitsPerChannel > 16)
		{
			bitsPerChannel = 32;
			contentR.GammaSelection = 1;
			contentG.GammaSelection = 1;
			contentB.GammaSelection = 1;
			return "EXR";
		}
		if (bitsPerChannel > 8)
		{
			bitsPerChannel = 16;
			contentR.GammaSelection = 1;
			contentG.GammaSelection = 1;
			contentB.GammaSelection = 1;
			return "PNG";
		}
		bitsPerChannel = 8;
		contentR.GammaSelection = contentR.DefaultGammaSelection;
		contentG.GammaSelection = contentR.DefaultGammaSelection;
		contentB.GammaSelection = contentR.DefaultGammaSelection;
		return "PNG";
	}

	/// <summary>
	/// Reports the bit depth of the render target that InitializeForOutput reads for this map type;
	/// Gloss, Roughness and Normal all share NormalsRT.
	/// </summary>
	private int WantedBitDepthPerChannel(MapType type, BlitLoop loop)
	{
		switch (MyMapType)
		{
		case MapType.Diffuse:
			return TextureHelper.TextureFormatBitDepth(loop.DiffuseRT.format);
		case MapType.Albedo:
			return TextureHelper.TextureFormatBitDepth(loop.AlbedoRT.format);
		case MapType.AO:
			if (Mixer.UsingMetalnessWorkflow)
			{
				return TextureHelper.TextureFormatBitDepth(loop.AlbedoRT.format);
			}
			return TextureHelper.TextureFormatBitDepth(loop.DiffuseRT.format);
		case MapType.Metalness:
			return TextureHelper.TextureFormatBitDepth(loop.MetalnessRT.format);
		case MapType.Specular:
			return TextureHelper.TextureFormatBitDepth(loop.SpecularRT.format);
		case MapType.Gloss:
		case MapType.Roughness:
		case MapType.Normal:
			return TextureHelper.TextureFormatBitDepth(loop.NormalsRT.format);
		case MapType.Displacement:
			return TextureHelper.TextureFormatBitDepth(loop.DisplaceRT.format);
		default:
			Debug.LogError("StandardMap cannot get wanted bit depth for uspecified map types. Defaulting to 8-bits per channel");
			return 8;
		}
	}

	/// <summary>
	/// Sets up an import slot. It names the label, marks Gloss, Roughness, Normal and Displacement
	/// as linear, writes the placeholder hint, finds the ImportSurface and binds path editing.
	/// </summary>
	public void InitializeForInput()
	{
		importLinear = false;
		switch (MyMapType)
		{
		case MapType.Albedo:
			Label.text = "Albedo";
			break;
		case MapType.Diffuse:
			Label.text = "Diffuse";
			break;
		case MapType.Specular:
			Label.text = "Specular";
			break;
		case MapType.Cavity:
			Label.text = "Cavity";
			break;
		case MapType.Gloss:
			Label.text = "Gloss";
			importLinear = true;
			break;
		case MapType.Roughness:
			Label.text = "Roughness";
			importLinear = true;
			break;
		case MapType.AO:
			Label.text = "AO";
			break;
		case MapType.Normal:
			Label.text = "Normal";
			importLinear = true;
			break;
		case MapType.Displacement:
			Label.text = "Displacement";
			importLinear = true;
			break;
		case MapType.Metalness:
			Label.text = "Metalness";
			break;
		}
		if (importLinear)
		{
			importGammaString = "Linear";
		}
		else
		{
			importGammaString = "sRGB";
		}
		switch (MyMapType)
		{
		case MapType.Albedo:
			DefaultText.text = string.Format("{0}...", Label.text + " (metalness workflow)");
			break;
		case MapType.Diffuse:
			DefaultText.text = string.Format("{0}...", Label.text + " or Albedo (specular workflow)");
			break;
		default:
			DefaultText.text = string.Format("{0}...", Label.text);
			break;
		}
		importSurface = UnityEngine.Object.FindObjectOfType<ImportSurface>();
		// Clearing first keeps repeated initialization from stacking EnteredPath handlers.
		PathField.onEndEdit.RemoveAllListeners();
		PathField.onEndEdit.AddListener(EnteredPath);
		gameObject.name = Label.text;
	}

	public void BrowseDisk()
	{
		// The dialog title reuses the placeholder hint, so an AO slot shows "Select AO...".
		Singleton<BrowseWrapper>.Instance.Browse(BrowsedWrapper, BrowseWrapper.Type.FileOpen, "Select " + DefaultText.text, string.Empty, BrowseWrapper.ExtensionFilterPreset.Images);
	}

	public void BrowsedWrapper(string path)
	{
		BrowsedTo(path);
	}

	/// <summary>
	/// Accepts a path from the dialog, a typed entry or an automatic pass. Picking the path that is
	/// already loaded does nothing. Unsupported extensions stop here, with a popup only when auto
	/// is false. Setting auto also skips telling ImportSurface which folder was chosen.
	/// </summary>
	public void BrowsedTo(string path, bool auto = false)
	{
		if (LoadedMap && path == FilePath)
		{
			return;
		}
		Debug.Log("Browsed to " + path);
		int index = 0;
		// Walks the accepted list: a match breaks out to load, and reaching the last entry without
		// one lists every extension and returns. For "wood.BMP", no entry matches.
		while (true)
		{
			if (index < AcceptedExtensions.Length)
			{
				if (path.ToLower().EndsWith(AcceptedExtensions[index]))
				{
					break;
				}
				if (index == AcceptedExtensions.Length - 1)
				{
					string extensionList = AcceptedExtensions[0];
					for (int i = 1; i < AcceptedExtensions.Length; i++)
					{
						extensionList = extensionList + "   " + AcceptedExtensions[i];
					}
					if (!auto)
					{
						PopupManager.Instance.ShowErrorPanel("File Unsupported", "Currently the supported file types are:\n\n" + extensionList);
					}
					return;
				}
				index++;
				continue;
			}
			return;
		}
		FilePath = path;
		dirPath = Path.GetDirectoryName(path);
		fileName = Path.GetFileName(path);
		PathField.text = Path.GetFileName(path);
		if (!auto)
		{
			importSurface.SingleMapBrowsed(dirPath, MyMapType);
		}
		// Cancels any load still pending, so only the newest path ends up in LoadedMap.
		StopAllCoroutines();
		StartCoroutine(LoadMap(path, MyMapType, auto));
	}

	/// <summary>
	/// Chooses linear and grayscale loading by type, then loads synchronously on the next frame.
	/// The result is rejected and the slot reset if it is not square, such as 2048x1024, or if its
	/// width is not a supported import size. Otherwise its width becomes the resolution and
	/// ImportSurface is told the map loaded.
	/// </summary>
	private IEnumerator LoadMap(string path, MapType mapType, bool auto)
	{
		CurrentlyLoading = true;
		bool linear = false;
		bool isGrayscale = false;
		switch (mapType)
		{
		case MapType.Gloss:
			linear = true;
			isGrayscale = true;
			break;
		case MapType.Roughness:
			linear = true;
			isGrayscale = true;
			break;
		case MapType.Normal:
			linear = true;
			break;
		case MapType.Displacement:
			linear = true;
			isGrayscale = true;
			break;
		case MapType.Metalness:
			linear = true;
			isGrayscale = true;
			break;
		case MapType.AO:
		case MapType.Cavity:
			isGrayscale = true;
			break;
		}
		yield return null;
		// Frees the previous texture before replacing it.
		UnityEngine.Object.Destroy(LoadedMap);
		LoadedMap = Singleton<FreeImageManager>.Instance.LoadImage(path, linear, isGrayscale, false, false, false);
		LoadedMap.filterMode = FilterMode.Trilinear;
		CurrentlyLoading = false;
		if (LoadedMap.width != LoadedMap.height)
		{
			if (!auto)
			{
				// Popups are shown only for loads the user started; the abort is reported to
				// ImportSurface either way.
				ReportNonSquareMap();
			}
			ResetImport();
			importSurface.LoadingMapAborted();
		}
		else if (!ResolutionHelper.ImportResSupported(LoadedMap.width))
		{
			if (!auto)
			{
				ReportUnsupportedResolution();
			}
			ResetImport();
			importSurface.LoadingMapAborted();
		}
		else
		{
			importResolution = LoadedMap.width;
			Resolution = importResolution + "x" + importResolution;
			importSurface.MapLoaded();
		}
		yield return null;
	}

	/// <summary>
	/// Returns the slot to empty: it frees the texture, clears the path state, cancels a pending
	/// load and drops the import color space.
	/// </summary>
	public void ResetImport()
	{
		DestroyMap();
		PathField.text = string.Empty;
		FilePath = null;
		fileName = null;
		dirPath = null;
		StopAllCoroutines();
		CurrentlyLoading = false;
		importGammaString = null;
	}

	public void Rename(string newName)
	{
		Label.text = newName;
	}

	private void DestroyMap()
	{
		UnityEngine.Object.Destroy(LoadedMap);
		LoadedMap = null;
		PathField.text = string.Empty;
	}

	public void AutoBrowsed(string path)
	{
		Debug.Log(MyMapType.ToString() + " auto Browsed to " + path);
	}

	/// <summary>
	/// Handles a typed path. An empty entry clears the slot, and an existing path loads. Otherwise
	/// the text is tried relative to the last browsed folder, so entering "rough.png" after
	/// browsing in a folder resolves there. Anything else reports a missing file and frees the
	/// texture, but dirPath is kept.
	/// </summary>
	private void EnteredPath(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			ResetImport();
			importSurface.UpdatePreview();
		}
		else if (File.Exists(path))
		{
			BrowsedTo(path);
		}
		else if (!string.IsNullOrEmpty(dirPath) && File.Exists(Path.Combine(dirPath, path)))
		{
			BrowsedTo(Path.Combine(dirPath, path));
		}
		else
		{
			ReportMissingMap();
			DestroyMap();
			importSurface.UpdatePreview();
		}
	}

	private void ReportMissingMap()
	{
		PopupManager.Instance.ShowErrorPanel("Missing File", string.Format("Could not find the {0} map on disk.\n\nPlease point to a valid texture map!", Label.text), PopupManager.Instance.StudioLogo);
	}

	private void ReportNonSquareMap()
	{
		PopupManager.Instance.ShowErrorPanel("Unsupported Ratio", string.Format("{0} is not square. ({1}x{2} pixels)\n\nPlease point to a square texture map!", fileName, LoadedMap.width, LoadedMap.height), PopupManager.Instance.StudioLogo);
	}

	private void ReportUnsupportedResolution()
	{
		// Builds a comma-separated list of the supported sizes for the message.
		string resolutionList = ResolutionHelper.SupporedImportResolutions[0].ToString();
		for (int i = 1; i < ResolutionHelper.SupporedImportResolutions.Length; i++)
		{
			resolutionList = resolutionList + ", " + ResolutionHelper.SupporedImportResolutions[i];
		}
		PopupManager.Instance.ShowErrorPanel("Unsupported Resolution", string.Format("{0} has an unsupported resolution.\n{1}x{2} pixels\n\nSupported resolutions are:\n{3}", fileName, LoadedMap.width, LoadedMap.height, resolutionList), PopupManager.Instance.StudioLogo);
	}

	/// <summary>
	/// Applies the same lookup as EnteredPath to the field text and shows the missing-file message
	/// when it fails.
	/// </summary>
	public bool BrowsedPathEmptyOrValid()
	{
		if (string.IsNullOrEmpty(PathField.text) || File.Exists(PathField.text) || File.Exists(Path.Combine(dirPath, PathField.text)))
		{
			return true;
		}
		ReportMissingMap();
		return false;
	}

	/// <summary>
	/// Copies the browsed source file into targetDirectory as assetID_resolutionName_Label, keeping
	/// its original extension, and returns the new path. It returns an empty string when nothing is
	/// loaded or when the copy throws, for example because File.Copy does not overwrite an existing
	/// file.
	/// </summary>
	public string Import(string targetDirectory, string assetID)
	{
		Debug.Log("Importing " + Label.text);
		string result = string.Empty;
		AverageColor = ColorHelper.AverageColorFromTextureRGB(LoadedMap, importLinear, true);
		try
		{
			if (LoadedMap && !string.IsNullOrEmpty(FilePath))
			{
				string extension = Path.GetExtension(FilePath);
				result = Path.Combine(targetDirectory, assetID + "_" + ResolutionHelper.ResolutionNameFromPixels(importResolution) + "_" + Label.text + extension);
				File.Copy(FilePath, result);
			}
			return result;
		}
		catch (Exception ex)
		{
			PopupManager.Instance.ShowErrorPanel("Could not copy", ex.Message, PopupManager.Instance.StudioLogo);
			return string.Empty;
		}
	}

	/// <summary>
	/// Builds a JSON description from the label, color space, average color, resolution, format and
	/// file size.
	/// </summary>
	public JObject ToJSON()
	{
		JObject jObject = new JObject();
		jObject["name"] = Name();
		jObject["type"] = Type();
		jObject["colorSpace"] = ColorSpace();
		jObject["averageColor"] = "#" + AverageColorHex();
		if (MyMapType == MapType.Displacement)
		{
			// A negative CustomHeightCM falls back to the standard height times 100.
			float heightCM = CustomHeightCM;
			if (heightCM < 0f)
			{
				heightCM = LayerPrePacker.StandardHeight * 100f;
			}
			jObject["heightMultiplier"] = heightCM;
		}
		jObject["resolution"] = Resolution;
		// After export, ExportFormat gives the extension, so "EXR" becomes ".exr"; for an import,
		// the extension comes from the source path.
		string extension = string.IsNullOrEmpty(ExportFormat) ? Path.GetExtension(FilePath) : ("." + ExportFormat.ToLower());
		jObject["uri"] = Path.GetFileNameWithoutExtension(FilePath) + extension;
		string mimeType = string.Empty;
		// Extensions without a case, such as .tif, leave mimeType empty.
		switch (extension)
		{
		case ".png":
			mimeType = "image/png";
			break;
		case ".exr":
			mimeType = "image/x-exr";
			break;
		case ".jpeg":
		case ".jpg":
			mimeType = "image/jpeg";
			break;
		case ".targa":
			mimeType = "image/x-targa";
			break;
		case ".tga":
			mimeType = "image/x-tga";
			break;
		}
		jObject["mimeType"] = mimeType;
		jObject["bitDepth"] = BitDepth;
		// Export paths carry no extension, so one is added before measuring the written file.
		jObject["contentLength"] = new FileInfo(Path.ChangeExtension(FilePath, extension)).Length;
		return jObject;
	}

	/// <summary>
	/// Call after ExportMap has set BitDepth and before ToJSON. Below 32 bits, it scales the
	/// standard height by the displacement range found in DisplaceRT, starting from 0 to 1. With a
	/// standard height of 5 cm and a range of 0.2 to 0.6, CustomHeightCM becomes 2.
	/// </summary>
	public void CheckForNormalizedHeightMultiplier(BlitLoop loop)
	{
		if (MyMapType == MapType.Displacement && BitDepth < 32)
		{
			float standardHeightCM = LayerPrePacker.StandardHeight * 100f;
			float low = 0f;
			float high = 1f;
			TextureHelper.DisplacementRange(loop.DisplaceRT, ref low, ref high);
			float range = high - low;
			Debug.Log("Displacement range = " + range);
			CustomHeightCM = standardHeightCM * range;
		}
	}
}

/*
 * Holds the asset download options bound to the UI: which texture maps to fetch and in which image
 * format, texture resolution, mesh format, LOD normals and source extras. The constructor builds
 * the preset and resolution lists and then applies defaults. Picking a material preset, or loading
 * a saved file, replaces the map settings, and every such replacement recomputes which maps the
 * current asset offers. Save and Load round-trip the settings as XML. GetConfigJSON and
 * GetComponentsJSON turn the current state into the JSON request payloads, with the resolution
 * clamped to the limits of the user and of the asset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evvezo;
using Assets.Scripts.Settings;
using UnityEngine;

[XmlRoot("DownloadSettings")]
public class DownloadSettingsUIContext : global::Slash.Unity.DataBind.Core.Data.Context
{
	/// <summary>
	/// Each option is stored in a data-bind Property so bound UI controls see changes; the public
	/// properties below only read and write these values.
	/// </summary>
	private readonly global::Slash.Unity.DataBind.Core.Data.Property<bool> isEXRAllowedProperty = new global::Slash.Unity.DataBind.Core.Data.Property<bool>();

	private readonly global::Slash.Unity.DataBind.Core.Data.Property<int> resolutionDropdownSelectionProperty = new global::Slash.Unity.DataBind.Core.Data.Property<int>();

	private readonly global::Slash.Unity.DataBind.Core.Data.Property<int> materialPresetsDropdownSelectionProperty = new global::Slash.Unity.DataBind.Core.Data.Property<int>();

	private readonly global::Slash.Unity.DataBind.Core.Data.Property<int> meshFormatDropdownSelectionProperty = new global::Slash.Unity.DataBind.Core.Data.Property<int>();

	private readonly global::Slash.Unity.DataBind.Core.Data.Property<bool> lod0NormalSelectedProperty = new global::Slash.Unity.DataBind.Core.Data.Property<bool>();

	private readonly global::Slash.Unity.DataBind.Core.Data.Property<bool> lod1NormalSelectedProperty = new global::Slash.Unity.DataBind.Core.Data.Property<bool>();

	private readonly global::Slash.Unity.DataBind.Core.Data.Property<bool> lod2NormalSelectedProperty = new global::Slash.Unity.DataBind.Core.Data.Property<bool>();

	private readonly global::Slash.Unity.DataBind.Core.Data.Property<bool> lod3NormalSelectedProperty = new global::Slash.Unity.DataBind.Core.Data.Property<bool>();

	private readonly global::Slash.Unity.DataBind.Core.Data.Property<bool> lod4NormalSelectedProperty = new global::Slash.Unity.DataBind.Core.Data.Property<bool>();

	private readonly global::Slash.Unity.DataBind.Core.Data.Property<bool> lod5NormalSelectedProperty = new global::Slash.Unity.DataBind.Core.Data.Property<bool>();

	private readonly global::Slash.Unity.DataBind.Core.Data.Property<bool> isSourceZToolSelectedProperty = new global::Slash.Unity.DataBind.Core.Data.Property<bool>();

	private readonly global::Slash.Unity.DataBind.Core.Data.Property<bool> isBrushesSelectedProperty = new global::Slash.Unity.DataBind.Core.Data.Property<bool>();

	private readonly global::Slash.Unity.DataBind.Core.Data.Property<bool> isHighPolySourceSelectedProperty = new global::Slash.Unity.DataBind.Core.Data.Property<bool>();

	/// <summary>
	/// The map selection object; EnableMapsOnAvailability writes availability flags into it, so it
	/// must be non-null before that method runs.
	/// </summary>
	private readonly global::Slash.Unity.DataBind.Core.Data.Property<global::Assets.Scripts.Settings.DownloadSettingsMaps> downloadSettingsMapsProperty = new global::Slash.Unity.DataBind.Core.Data.Property<global::Assets.Scripts.Settings.DownloadSettingsMaps>();

	private readonly global::Slash.Unity.DataBind.Core.Data.Property<global::Assets.Scripts.Settings.DownloadSettingsMapsVisibility> mapsVisibilityProperty = new global::Slash.Unity.DataBind.Core.Data.Property<global::Assets.Scripts.Settings.DownloadSettingsMapsVisibility>();

	private readonly global::Slash.Unity.DataBind.Core.Data.Property<List<bool>> listLODProperty = new global::Slash.Unity.DataBind.Core.Data.Property<List<bool>>();

	private readonly global::Slash.Unity.DataBind.Core.Data.Property<List<string>> resolutionsListProperty = new global::Slash.Unity.DataBind.Core.Data.Property<List<string>>();

	private readonly global::Slash.Unity.DataBind.Core.Data.Property<List<string>> materialPresetsListProperty = new global::Slash.Unity.DataBind.Core.Data.Property<List<string>>();

	/// <summary>
	/// Preset files in directory order; dropdown entry i (i ≥ 1) maps to materialPresetsPaths[i -
	/// 1], because entry 0 is "Custom".
	/// </summary>
	private List<string> materialPresetsPaths = new List<string>();

	/// <summary>
	/// Written as an attribute on the root element; Load rejects any file where this attribute is
	/// missing or empty.
	/// </summary>
	[XmlAttribute]
	public int PresetVersion = 1;

	/// <summary>
	/// Indexed by each map's format dropdown value: 0 gives JPEG, 1 gives EXR.
	/// </summary>
	private static readonly string[] ImageFormats = new string[2] { "image/jpeg", "image/x-exr" };

	public DownloadSettingsUIContext()
	{
		// Directory.GetFiles throws if StreamingAssets/MaterialPresets does not exist, so
		// constructing this class needs that folder.
		string[] files = Directory.GetFiles(Path.Combine(Application.streamingAssetsPath, "MaterialPresets") + Path.DirectorySeparatorChar, "*.xml");
		materialPresetsPaths = new List<string>(files);
		MaterialPresetsList = new List<string>();
		// "Custom" sits at index 0, which is why MaterialPresetsDropdownSelection subtracts one
		// before indexing materialPresetsPaths.
		MaterialPresetsList.Add("Custom");
		foreach (string materialPresetsPath in materialPresetsPaths)
		{
			MaterialPresetsList.Add(Path.GetFileNameWithoutExtension(materialPresetsPath));
		}
		// Dropdown index n stands for 2^(n+10) pixels, matching the formula in GetComponentsJSON:
		// 0 → 1024, 3 → 8192.
		List<string> list = new List<string>();
		list.Add("1024");
		list.Add("2048");
		list.Add("4096");
		list.Add("8192");
		ResolutionsList = list;
		SetupDefaults();
	}

	/// <summary>
	/// Resets every option and replaces both map objects with fresh instances. Also runs from the
	/// constructor, and therefore on each XML deserialization, which reads the MegascansBrowser
	/// singleton.
	/// </summary>
	public void SetupDefaults()
	{
		mapsVisibilityProperty.Value = new DownloadSettingsMapsVisibility();
		// The maps object must exist before the next call, which writes availability flags into
		// it.
		downloadSettingsMapsProperty.Value = new DownloadSettingsMaps();
		EnableMapsOnAvailability(global::Singleton<MegascansBrowser>.Instance.CurrentAssetAllowedMaps);
		isEXRAllowedProperty.Value = true;
		resolutionDropdownSelectionProperty.Value = 1;
		materialPresetsDropdownSelectionProperty.Value = 0;
		meshFormatDropdownSelectionProperty.Value = 0;
		isSourceZToolSelectedProperty.Value = false;
		isBrushesSelectedProperty.Value = false;
		isHighPolySourceSelectedProperty.Value = false;
		// This later assignment decides the final default: index 2, which is 4096.
		resolutionDropdownSelectionProperty.Value = 2;
		lod0NormalSelectedProperty.Value = true;
		lod1NormalSelectedProperty.Value = true;
		lod2NormalSelectedProperty.Value = true;
		lod3NormalSelectedProperty.Value = true;
		lod4NormalSelectedProperty.Value = true;
		lod5NormalSelectedProperty.Value = true;
	}

	public List<string> MaterialPresetsList
	{
		get
		{
			return materialPresetsListProperty.Value;
		}
		set
		{
			materialPresetsListProperty.Value = value;
		}
	}

	[XmlIgnore]
	public DownloadSettingsMapsVisibility MapsVisibility
	{
		get
		{
			return mapsVisibilityProperty.Value;
		}
		set
		{
			mapsVisibilityProperty.Value = value;
		}
	}

	public DownloadSettingsMaps DownloadSettingsMaps
	{
		get
		{
			return downloadSettingsMapsProperty.Value;
		}
		set
		{
			// A newly assigned map set, whether from a preset or from Load, gets its availability
			// flags recomputed for the current asset instead of keeping the ones it carried.
			downloadSettingsMapsProperty.Value = value;
			EnableMapsOnAvailability(global::Singleton<MegascansBrowser>.Instance.CurrentAssetAllowedMaps);
		}
	}

	public bool IsExrAvailable
	{
		get
		{
			return isEXRAllowedProperty.Value;
		}
		set
		{
			isEXRAllowedProperty.Value = value;
		}
	}

	public int ResolutionDropdownSelection
	{
		get
		{
			return resolutionDropdownSelectionProperty.Value;
		}
		set
		{
			resolutionDropdownSelectionProperty.Value = value;
		}
	}

	public int MaterialPresetsDropdownSelection
	{
		get
		{
			return materialPresetsDropdownSelectionProperty.Value;
		}
		set
		{
			materialPresetsDropdownSelectionProperty.Value = value;
			// Index 0 ("Custom") loads nothing. Any higher index loads the matching preset file
			// through the DownloadSettingsMaps setter. A preset that fails to load is logged and
			// skipped, and the previous maps stay in place.
			try
			{
				if (value >= 1)
				{
					DownloadSettingsMaps = global::Assets.Scripts.Settings.DownloadSettingsMaps.Load(materialPresetsPaths[value - 1]);
				}
			}
			catch (Exception ex)
			{
				Debug.LogWarning("Skipping DownloadSettingsMaps Preset at " + materialPresetsPaths[value - 1] + " \n" + ex.Message);
			}
		}
	}

	public int MeshFormatDropdownSelection
	{
		get
		{
			return meshFormatDropdownSelectionProperty.Value;
		}
		set
		{
			meshFormatDropdownSelectionProperty.Value = value;
		}
	}

	public List<bool> ListLODs
	{
		get
		{
			return listLODProperty.Value;
		}
		set
		{
			listLODProperty.Value = value;
		}
	}

	public bool Lod0NormalSelected
	{
		get
		{
			return lod0NormalSelectedProperty.Value;
		}
		set
		{
			lod0NormalSelectedProperty.Value = value;
		}
	}

	public bool Lod1NormalSelected
	{
		get
		{
			return lod1NormalSelectedProperty.Value;
		}
		set
		{
			lod1NormalSelectedProperty.Value = value;
		}
	}

	public bool Lod2NormalSelected
	{
		get
		{
			return lod2NormalSelectedProperty.Value;
		}
		set
		{
			lod2NormalSelectedProperty.Value = value;
		}
	}

	public bool Lod3NormalSelected
	{
		get
		{
			return lod3NormalSelectedProperty.Value;
		}
		set
		{
			lod3NormalSelectedProperty.Value = value;
		}
	}

	public bool Lod4NormalSelected
	{
		get
		{
			return lod4NormalSelectedProperty.Value;
		}
		set
		{
			lod4NormalSelectedProperty.Value = value;
		}
	}

	public bool Lod5NormalSelected
	{
		get
		{
			return lod5NormalSelectedProperty.Value;
		}
		set
		{
			lod5NormalSelectedProperty.Value = value;
		}
	}

	public bool IsSourceZToolSelected
	{
		get
		{
			return isSourceZToolSelectedProperty.Value;
		}
		set
		{
			isSourceZToolSelectedProperty.Value = value;
		}
	}

	public bool IsBrushesSelected
	{
		get
		{
			return isBrushesSelectedProperty.Value;
		}
		set
		{
			isBrushesSelectedProperty.Value = value;
		}
	}

	public bool IsHighPolySourceSelected
	{
		get
		{
			return isHighPolySourceSelectedProperty.Value;
		}
		set
		{
			isHighPolySourceSelectedProperty.Value = value;
		}
	}

	[XmlIgnore]
	public List<string> ResolutionsList
	{
		get
		{
			return resolutionsListProperty.Value;
		}
		set
		{
			// A null assignment is ignored and the previous list is kept.
			if (value != null)
			{
				resolutionsListProperty.Value = value;
			}
		}
	}

	/// <summary>
	/// Serializes the public, non-XmlIgnore members, with PresetVersion as a root attribute, as
	/// indented UTF-8 XML; FileMode.Create overwrites any existing file.
	/// </summary>
	public void Save(string path)
	{
		XmlSerializer xmlSerializer = new XmlSerializer(typeof(DownloadSettingsUIContext));
		using (FileStream output = new FileStream(path, FileMode.Create))
		{
			XmlWriterSettings xmlWriterSettings = new XmlWriterSettings
			{
				Indent = true
			};
			xmlWriterSettings.Encoding = Encoding.UTF8;
			XmlWriter xmlWriter = XmlWriter.Create(output, xmlWriterSettings);
			xmlSerializer.Serialize(xmlWriter, this);
		}
	}

	/// <summary>
	/// Reads the file twice: once to check the version attribute, then to deserialize it fully.
	/// </summary>
	public void Load(string path)
	{
		string version = string.Empty;
		XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
		xmlReaderSettings.IgnoreWhitespace = true;
		using (XmlReader xmlReader = XmlReader.Create(path, xmlReaderSettings))
		{
			// Only the root element's PresetVersion attribute is checked; its value is not
			// compared with anything, only required to be present.
			if (xmlReader.MoveToContent() == XmlNodeType.Element)
			{
				version = xmlReader.GetAttribute("PresetVersion");
			}
		}
		if (string.IsNullOrEmpty(version))
		{
			throw new Exception("Empty version for DownloadSettings");
		}
		// Deserializing constructs a throwaway instance, which runs the constructor and
		// SetupDefaults. Only the six values assigned below are copied into this instance. The LOD
		// flags, the EXR flag and the preset dropdown keep their current values.
		XmlSerializer xmlSerializer = new XmlSerializer(typeof(DownloadSettingsUIContext));
		using (FileStream stream = new FileStream(path, FileMode.Open))
		{
			DownloadSettingsUIContext downloadSettingsUIContext = xmlSerializer.Deserialize(stream) as DownloadSettingsUIContext;
			DownloadSettingsMaps = downloadSettingsUIContext.DownloadSettingsMaps;
			IsHighPolySourceSelected = downloadSettingsUIContext.IsHighPolySourceSelected;
			IsSourceZToolSelected = downloadSettingsUIContext.IsSourceZToolSelected;
			MeshFormatDropdownSelection = downloadSettingsUIContext.MeshFormatDropdownSelection;
			IsBrushesSelected = downloadSettingsUIContext.IsBrushesSelected;
			ResolutionDropdownSelection = downloadSettingsUIContext.ResolutionDropdownSelection;
		}
	}

	/// <summary>
	/// Builds the mesh config object. orderedListOfTris holds one triangle count per LOD, where LOD
	/// N reads entry N.
	/// </summary>
	internal string GetConfigJSON(List<int> orderedListOfTris = null)
	{
		JObject jObject = new JObject();
		jObject["highpoly"] = IsHighPolySourceSelected;
		// Always true, whatever the per-LOD flags say.
		jObject["lowerlod_normals"] = true;
		jObject["ztool"] = IsSourceZToolSelected;
		jObject["brushes"] = IsBrushesSelected;
		// Only when counts are supplied is "lods" added. The list must reach the highest selected
		// LOD index, up to 5 when Lod5 is selected. Example: counts [1000, 500, 250, 125, 60, 30]
		// with only LOD0 and LOD2 selected give [1000, 250].
		if (orderedListOfTris != null && orderedListOfTris.Count > 0)
		{
			List<int> list = new List<int>();
			if (Lod0NormalSelected)
			{
				list.Add(orderedListOfTris[0]);
			}
			if (Lod1NormalSelected)
			{
				list.Add(orderedListOfTris[1]);
			}
			if (Lod2NormalSelected)
			{
				list.Add(orderedListOfTris[2]);
			}
			if (Lod3NormalSelected)
			{
				list.Add(orderedListOfTris[3]);
			}
			if (Lod4NormalSelected)
			{
				list.Add(orderedListOfTris[4]);
			}
			if (Lod5NormalSelected)
			{
				list.Add(orderedListOfTris[5]);
			}
			// The value is stored as a JSON string holding the array text, such as "[1000,250]",
			// not as a nested array.
			jObject["lods"] = JsonConvert.SerializeObject(list.ToArray());
		}
		// Selection 0 gives FBX; any other value gives OBJ.
		jObject["meshMimeType"] = ((MeshFormatDropdownSelection != 0) ? "application/x-obj" : "application/x-fbx");
		return jObject.ToString();
	}

	/// <summary>
	/// Returns a JSON array with one entry per map that is both selected in DownloadSettingsMaps
	/// and listed in assetComponents, in the fixed order below.
	/// </summary>
	internal string GetComponentsJSON(int maxAllowedResolutionAsset = int.MaxValue, List<string> assetComponents = null, Dictionary<int, string> availableResolutions = null)
	{
		JArray jArray = new JArray();
		// Dropdown index n maps to 2^(n+10): 2 → 4096.
		int selectedResolution = (int)Mathf.Pow(2f, ResolutionDropdownSelection + 10);
		int accessResolution = global::Singleton<global::Evvezo.MegascansAPI.MegascansAPIManager>.Instance.AccessResolution;
		Debug.Log("maxAllowedResolutionUser:" + accessResolution);
		Debug.Log("resolutionFromDownloadSettings:" + selectedResolution);
		Debug.Log("maxAllowedResolutionAsset:" + maxAllowedResolutionAsset);
		// Takes the smallest of the three limits. Example: selection 4096, account access 2048,
		// asset max 8192 gives 2048, labelled "2048x2048".
		int resolution = Mathf.Min(maxAllowedResolutionAsset, selectedResolution, accessResolution);
		string resolutionLabel = resolution + "x" + resolution;
		// When a lookup is given, it must contain the clamped resolution as a key or the indexer
		// throws.
		if (availableResolutions != null)
		{
			resolutionLabel = availableResolutions[resolution];
		}
		// A null list becomes empty, so no map passes the Contains checks and the result is "[]".
		if (assetComponents == null)
		{
			assetComponents = new List<string>();
		}
		if (DownloadSettingsMaps.IsAlbedoSelected && assetComponents.Contains("albedo"))
		{
			JObject component = new JObject();
			component["type"] = "albedo";
			component["resolution"] = resolutionLabel;
			// The format dropdown value indexes ImageFormats, so it must be 0 or 1.
			component["mimeType"] = ImageFormats[DownloadSettingsMaps.AlbedoFormatDropdownSelection];
			jArray.Add(component);
		}
		if (DownloadSettingsMaps.IsDiffuseSelected && assetComponents.Contains("diffuse"))
		{
			JObject component = new JObject();
			component["type"] = "diffuse";
			component["resolution"] = resolutionLabel;
			component["mimeType"] = ImageFormats[DownloadSettingsMaps.DiffuseFormatDropdownSelection];
			jArray.Add(component);
		}
		if (DownloadSettingsMaps.IsAOSelected && assetComponents.Contains("ao"))
		{
			JObject component = new JObject();
			component["type"] = "ao";
			component["resolution"] = resolutionLabel;
			component["mimeType"] = ImageFormats[DownloadSettingsMaps.AOFormatDropdownSelection];
			jArray.Add(component);
		}
		if (DownloadSettingsMaps.IsCavitySelected && assetComponents.Contains("cavity"))
		{
			JObject component = new JObject();
			component["type"] = "cavity";
			component["resolution"] = resolutionLabel;
			component["mimeType"] = ImageFormats[DownloadSettingsMaps.CavityFormatDropdownSelection];
			jArray.Add(component);
		}
		if (DownloadSettingsMaps.IsDisplacementSelected && assetComponents.Contains("displacement"))
		{
			JObject component = new JObject();
			component["type"] = "displacement";
			component["resolution"] = resolutionLabel;
			component["mimeType"] = ImageFormats[DownloadSettingsMaps.DisplacementFormatDropdownSelection];
			jArray.Add(component);
		}
		if (DownloadSettingsMaps.IsGlossSelected && assetComponents.Contains("gloss"))
		{
			JObject component = new JObject();
			component["type"] = "gloss";
			component["resolution"] = resolutionLabel;
			component["mimeType"] = ImageFormats[DownloadSettingsMaps.GlossFormatDropdownSelection];
			jArray.Add(component);
		}
		if (DownloadSettingsMaps.IsSpecularSelected && assetComponents.Contains("specular"))
		{
			JObject component = new JObject();
			component["type"] = "specular";
			component["resolution"] = resolutionLabel;
			component["mimeType"] = ImageFormats[DownloadSettingsMaps.SpecularFormatDropdownSelection];
			jArray.Add(component);
		}
		if (DownloadSettingsMaps.IsRoughnessSelected && assetComponents.Contains("roughness"))
		{
			JObject component = new JObject();
			component["type"] = "roughness";
			component["resolution"] = resolutionLabel;
			component["mimeType"] = ImageFormats[DownloadSettingsMaps.RoughnessFormatDropdownSelection];
			jArray.Add(component);
		}
		if (DownloadSettingsMaps.IsMetalnessSelected && assetComponents.Contains("metalness"))
		{
			JObject component = new JObject();
			component["type"] = "metalness";
			component["resolution"] = resolutionLabel;
			component["mimeType"] = ImageFormats[DownloadSettingsMaps.MetalnessFormatDropdownSelection];
			jArray.Add(component);
		}
		if (DownloadSettingsMaps.IsNormalMapSelected && assetComponents.Contains("normal"))
		{
			JObject component = new JObject();
			component["type"] = "normal";
			component["resolution"] = resolutionLabel;
			component["mimeType"] = ImageFormats[DownloadSettingsMaps.NormalFormatDropdownSelection];
			jArray.Add(component);
		}
		if (DownloadSettingsMaps.IsBrushSelected && assetComponents.Contains("brush"))
		{
			JObject component = new JObject();
			component["type"] = "brush";
			component["resolution"] = resolutionLabel;
			component["mimeType"] = ImageFormats[DownloadSettingsMaps.BrushFormatDropdownSelection];
			jArray.Add(component);
		}
		if (DownloadSettingsMaps.IsOpacitySelected && assetComponents.Contains("opacity"))
		{
			JObject component = new JObject();
			component["type"] = "opacity";
			component["resolution"] = resolutionLabel;
			component["mimeType"] = ImageFormats[DownloadSettingsMaps.OpacityFormatDropdownSelection];
			jArray.Add(component);
		}
		return jArray.ToString();
	}

	/// <summary>
	/// Writes availability flags for ten maps into the current DownloadSettingsMaps: a map is
	/// available when its type name appears in assetComponents. Brush availability is not touched
	/// here.
	/// </summary>
	public void EnableMapsOnAvailability(List<string> assetComponents)
	{
		// With no list, or an empty one, every one of the ten maps is marked available.
		if (assetComponents == null || assetComponents.Count == 0)
		{
			DownloadSettingsMaps.IsAlbedoAvailable = true;
			DownloadSettingsMaps.IsDiffuseAvailable = true;
			DownloadSettingsMaps.IsOpacityAvailable = true;
			DownloadSettingsMaps.IsRoughnessAvailable = true;
			DownloadSettingsMaps.IsGlossAvailable = true;
			DownloadSettingsMaps.IsMetalnessAvailable = true;
			DownloadSettingsMaps.IsSpecularAvailable = true;
			DownloadSettingsMaps.IsDisplacementAvailable = true;
			DownloadSettingsMaps.IsNormalAvailable = true;
			DownloadSettingsMaps.IsCavityAvailable = true;
		}
		else
		{
			DownloadSettingsMaps.IsAlbedoAvailable = assetComponents.Contains("albedo");
			DownloadSettingsMaps.IsDiffuseAvailable = assetComponents.Contains("diffuse");
			DownloadSettingsMaps.IsOpacityAvailable = assetComponents.Contains("opacity");
			DownloadSettingsMaps.IsRoughnessAvailable = assetComponents.Contains("roughness");
			DownloadSettingsMaps.IsGlossAvailable = assetComponents.Contains("gloss");
			DownloadSettingsMaps.IsMetalnessAvailable = assetComponents.Contains("metalness");
			DownloadSettingsMaps.IsSpecularAvailable = assetComponents.Contains("specular");
			DownloadSettingsMaps.IsDisplacementAvailable = assetComponents.Contains("displacement");
			DownloadSettingsMaps.IsNormalAvailable = assetComponents.Contains("normal");
			DownloadSettingsMaps.IsCavityAvailable = assetComponents.Contains("cavity");
		}
	}
}

/*
 * Runs a two-step dialog that turns texture maps picked from disk into a custom surface in the
 * library. On the maps panel the user fills map slots, and when auto-populate is on, one browsed
 * file makes AutoBrowse fill the other empty slots from same-folder files whose names match
 * keyword lists. Next requires the key maps and valid paths; the settings panel then checks name,
 * side length and category before the AddToLibrary coroutine writes the preview and maps into a
 * folder named after the surface and registers it with MixerManager. The shared previewTex is
 * rebuilt when maps finish loading or the height changes, and destroyed on close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Evvezo;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using LitJson;

public class ImportSurface : MonoBehaviour
{
	public StandardMap Diffuse;
	public StandardMap Albedo;
	public StandardMap Specular;
	public StandardMap Cavity;
	public StandardMap Gloss;
	public StandardMap Roughness;
	public StandardMap AO;
	public StandardMap Normal;
	public StandardMap Displacement;
	public StandardMap Metalness;
	public GameObject MapsPanel;
	public GameObject SettingsPanel;
	public ThumbCamera PreviewCam;
	public Toggle AutoPopulate;
	public InputField LengthField;
	public InputField WidthField;
	public InputField NameField;
	public InputField LocationField;
	public Dropdown AreaDropdown;
	public Slider HeightSlider;
	public SliderInputField HeightInputField;
	public DatabaseDropdown MaterialDropdown;
	public AssetTagField TagField;
	public Image PreviewImage;
	private Texture2D previewTex;
	public Button ProgressButton;
	public Text ProgressButtonText;
	public Button BackButton;
	public Text BackButtonText;

	/// <summary>
	/// PlayerPrefs key for the auto-populate toggle, stored as 1 or 0; Open reads it with a default
	/// of 1, so auto-populate starts on until the user turns it off.
	/// </summary>
	private const string autoPopPref = "ImportCustomAutopop";

	//Helper arrays for identification
	public List<StandardMap> AllMaps;

	/// <summary>
	/// Side length in metres parsed from the length field; 0 means nothing usable was entered and
	/// makes ImportClicked refuse to import.
	/// </summary>
	private float areaSide = 0; //Calculated from width

	/// <summary>
	/// True while AddToLibrary waits on the replace prompt; OverwriteApproved clears it to let the
	/// coroutine go on, while OverwriteCanceled stops the coroutine instead.
	/// </summary>
	private bool askingToReplace = false;

	public BusyCanvas ProgressBar;
	private PopupManager popupManager;
	private const string previewSuffix = "_Preview.png";
	private Coroutine adjustHeightCoroutine;

	/// <summary>
	/// AutoBrowse tries index 0 of every list against all files, then index 1, and so on, so
	/// earlier keywords win over later ones; entries ending in a dot match text just before the
	/// file extension. A keyword may sit in two lists ("sm" is index 13 for gloss but index 4 for
	/// specular), and the list that reaches it first claims the file.
	/// </summary>
	private readonly string[] matchAlbedo = {"albedo", "albdo", "albd", "alb", "al", "_a."};
	private readonly string[] matchOcclusion = {"_ao.", "ambient", "occlusion", "ambocc", "occl", "occ", "ao", "amb", "am"};
	private readonly string[] matchDiffuse = {"diffuse", "diff", "dff", "df", "dm", "difuse", "defuse", "deffuse", "_d."};
	private readonly string[] matchGloss = {"gloss", "glo", "smoothness", "smooth", "_g.", "gmap", "glss", "gls", "gl", "sharpness", "pow", "eccentricity", "gm", "sm", "ecc", "sheen"};
	private readonly string[] matchDisplacement = {"displacement", "displace", "disp", "dis", "height", "_z.", "_h.", "hmap", "hm", "he", "di", "bumpmap", "bump", "bmap", "bm", "zmap", "zm"};
	private readonly string[] matchMetalness = {"_m.", "metalness", "metallic", "metal", "met", "mtl", "me"};
	private readonly string[] matchNormal = {"_n.", "normal", "tangent", "nmap", "nm", "nor", "no", "tan", "nd", "ns", "nrm"};
	private readonly string[] matchRoughness = {"_r.", "roughness", "rough", "rog", "ro", "rghns", "rgh"};
	private readonly string[] matchSpecular = {"specular", "specmap", "spec", "spc", "sm", "_s."};
	private readonly string[] matchCavity = {"_c.", "cavity", "cav", "cv", "ca"};

	private void Awake()
	{
		Initialize();
	}

	private void OnEnable() 
	{
		// Runs on every activation, including the one in Open, so the dialog always reopens on the
		// maps step.
		StepOne();
	}

	/// <summary>
	/// AllMaps order decides the order LoadedMaps returns, and so the order maps are exported and
	/// written to the JSON array.
	/// </summary>
	private void Initialize()
	{
		AllMaps = new List<StandardMap>();

		AllMaps.Add(Diffuse);
		AllMaps.Add(Albedo);
		AllMaps.Add(Specular);
		AllMaps.Add(Cavity);
		AllMaps.Add(Gloss);
		AllMaps.Add(Roughness);
		AllMaps.Add(AO);
		AllMaps.Add(Normal);
		AllMaps.Add(Displacement);
		AllMaps.Add(Metalness);

		foreach(StandardMap m in AllMaps)
		{
			m.InitializeForInput();
		}

		popupManager = PopupManager.Instance;
	}

	/// <summary>
	/// Listens to the length field's end edit and keeps only the leading number: "2.5 m" gives
	/// "2.5", shows "2.5 m" and sets areaSide to 2.5. For "abc" the regex matches an empty string
	/// at the start, float.Parse throws, and the catch reruns with an empty string, which becomes
	/// "0 m" and areaSide 0.
	/// </summary>
	void WidthUpdated(string w)
	{
		if(string.IsNullOrEmpty(w))
			w = "0";

		try { 
			string valueString = Regex.Match(w, @"[0-9]*\.*[0-9]*").Value;
			string inputValue = valueString + " m";
			WidthField.text = inputValue;
			// Both fields end up showing the same text; LengthField is only assigned when it
			// differs.
			if(LengthField.text != inputValue)
				LengthField.text = inputValue;

			areaSide = float.Parse(valueString, System.Globalization.CultureInfo.InvariantCulture);
		}
		catch { WidthUpdated(string.Empty);}
	}

	public void ToggleAutoPopulate(bool autoPop)
	{
		int prefVal = 0;
		if(autoPop)
			prefVal = 1;

		PlayerPrefs.SetInt(autoPopPref, prefVal);
	}

	string SurfacesDir()
	{
		return PathManager.CustomSurfacesDir();
	}

	public void Open()
	{
		gameObject.SetActive(true);
		MaterialDropdown.Reset();

		//Set autopop
		bool prefVal = false;
		// Missing key defaults to 1, so auto-populate is on unless the user turned it off.
		if(PlayerPrefs.GetInt(autoPopPref, 1) == 1)
			prefVal = true;

		AutoPopulate.isOn = prefVal;

		//Prepopulate import dir
		LocationField.text = SurfacesDir();

		HeightSlider.value = LayerPrePacker.StandardHeight * 100; //Our cm is the Unity m space.
		HeightInputField.EmptyValue = HeightSlider.value;

		// First preview is made with no maps loaded at the current height; CreatePreviewRoutine
		// and AdjustHeight replace it later.
		previewTex = PreviewCam.CreateThumbForImport(PreviewImage, 360, this, HeightSlider.value);

		// The handler is removed before the field is cleared and areaSide reset, then attached
		// once, so repeated Open calls don't stack duplicate WidthUpdated listeners.
		LengthField.onEndEdit.RemoveAllListeners();
		LengthField.text = string.Empty;
		areaSide = 0;
		LengthField.onEndEdit.AddListener(WidthUpdated);
		WidthField.text = string.Empty;//Set this last as the width slider isn't working when there are no maps.
	}

	public void Close()
	{
		// Teardown waits until the fade finishes, then CloseAction runs.
		GetComponent<CanvasFader>().FadeOut(CloseAction);
	}

	/// <summary>
	/// Releases the preview camera and every loaded map, and destroys both the sprite and the
	/// texture, since Open and the preview routines always make new ones.
	/// </summary>
	void CloseAction()
	{
		PreviewCam.Finished();

		gameObject.SetActive(false);

		//Remove all loaded sprites.
		foreach(StandardMap m in AllMaps)
		{
			m.ResetImport();
		}

		Destroy(PreviewImage.sprite);
		PreviewImage.sprite = null;
		Destroy(previewTex);

		NameField.text = string.Empty;
		LengthField.text = string.Empty;
	}

	public void Cancel()
	{
		Close();
	}

	private void NextClicked()
	{
		// && short-circuits, so path checks only run once the required maps are present; each
		// failing check shows its own popup.
		bool canContinue = RequiredMapsPresent() && AllPathsValid();

		if(canContinue)
			StepTwo();
	}

	private void BackClicked()
	{
		StepOne();
	}

	/// <summary>
	/// Checks run in order and the first failure shows its error and returns, so at most one popup
	/// appears per click.
	/// </summary>
	private void ImportClicked()
	{
		if(string.IsNullOrEmpty(NameField.text))
		{
			popupManager.ShowErrorPanel("No Surface Name", "Please enter a name for your surface.", popupManager.StudioLogo, null, null);
			return;
		}

		if(areaSide == 0)
		{
			popupManager.ShowErrorPanel("No Area Specified", "Please specify the area of your surface.", popupManager.StudioLogo, null, null);
			return;
		}

		// Dropdown index 0 counts as no category chosen.
		if(MaterialDropdown.GetComponent<Dropdown>().value == 0)
		{
			popupManager.ShowErrorPanel("No Category Selected", "Please select a category for your surface.", popupManager.StudioLogo, null, null);
			return;
		}

		// Started by name so OverwriteCanceled can stop it by the same name while it waits on the
		// replace prompt.
		StartCoroutine("AddToLibrary");
		PlayerPrefs.Save();
	}

	private void OverwriteApproved()
	{
		Debug.Log("Overwrite custom surface approved by user");
		askingToReplace = false;
	}

	private void OverwriteCanceled()
	{
		Debug.Log("Overwrite custom surface canceled by user");
		// Stopping here, while AddToLibrary is still in its wait loop, ends the import before
		// anything is deleted or written.
		StopCoroutine("AddToLibrary");
	}

	private IEnumerator AddToLibrary()
	{
		askingToReplace = false;

		//Remove diffuse if alebdo and diffuse are the same.
		if(Albedo.LoadedMap && Diffuse.LoadedMap && Diffuse.FilePath == Albedo.FilePath)
		{
			// When albedo and diffuse point at the same file, as AutoBrowse's fallback can make
			// them, only the albedo is exported.
			Diffuse.ResetImport();
		}

		//Surface values
		string assetName = NameField.text;
		// Folder and preview file names come straight from the typed surface name.
		string assetRootDir = Path.Combine(SurfacesDir(), NameField.text);
		// A new ID is used unless an existing surface is replaced, in which case its stored id is
		// read back below.
		string assetID = DatabaseHelper.RandomID();
		string assetPreviewPath = Path.Combine(assetRootDir, NameField.text + previewSuffix);
		string assetMaterial = MaterialDropdown.UnalteredSelection();
		// For example areaSide 2.5 gives "2.5x2.5 m".
		string assetArea = ScanArea(areaSide);

		//Prepare new array of maps
		List <StandardMap> loadedMaps = LoadedMaps();

		if(!Directory.Exists(assetRootDir))
			Directory.CreateDirectory(assetRootDir);
		else
		{
			//Remove anything that existed before export
			string[] ofiles = Directory.GetFiles(assetRootDir);
			string[] subdirs = Directory.GetDirectories(assetRootDir);

			// Only a non-empty folder triggers the prompt; an existing empty folder is reused
			// without asking.
			int existingElements = subdirs.Length + ofiles.Length;
			if(existingElements > 0)
			{
				popupManager.AskUserToProceed(OverwriteApproved, OverwriteCanceled, "Replace Surface", 
					"There is already a custom surface called " + assetName + " in this Library.\n\nDo you wish to replace it?",
					"Replace", "Cancel");
				askingToReplace = true;

				// Yields one frame at a time until OverwriteApproved clears the flag; a cancel
				// stops the coroutine here.
				while(askingToReplace)
				{
					yield return null;
				}

				//When we know we can proceed, get the original ID.
				string existingJsonFilePath = null;

				// Takes the first top-level .json file in the folder as the surface's metadata.
				foreach(string s in ofiles)
				{
					if(s.EndsWith(".json"))
					{
						existingJsonFilePath = s;
						break;
					}
				}

				//Set original id
				if(!string.IsNullOrEmpty(existingJsonFilePath))
				{
					string[] jsonLines = File.ReadAllLines(existingJsonFilePath);

					string jString = string.Join(string.Empty, jsonLines);
					JsonData o = JsonMapper.ToObject(jString);
					// Reusing the old "id" lets the replacement keep the identity of the surface
					// it overwrites.
					assetID = o["id"].ToString();
				}

				yield return new WaitForEndOfFrame();

				//Remove previous items - it's our best chance
				DatabaseHelper.RemoveFromDatabase(assetID);

				// A failed delete shows the exception message and ends the import without writing
				// anything.
				try { Directory.Delete(assetRootDir, true); }
				catch(Exception e)
				{
					//Stop the import
					popupManager.ShowErrorPanel("Could not delete.", e.Message, popupManager.StudioLogo, null, null);

					yield break;
				}

				yield return new WaitForEndOfFrame();

				//Recreate the folder
				Directory.CreateDirectory(assetRootDir);
			}
		}

		//Display progress while the assets are being saved
		ProgressBar.BigStart("Importing maps", 0f, loadedMaps.Count, Evvezo.ProgressBar.MessageFormat.CountMode, false);

		yield return new WaitForEndOfFrame();

		//Save the preview texture
		byte[] bytes = previewTex.EncodeToPNG();
		File.WriteAllBytes(assetPreviewPath, bytes);

		//Copy and/or create all files - at this point they're all valid.
		//Export the file, move it to the new directory, Pack it, update file path.
		List<StandardMap> exportedMaps = new List<StandardMap>();
		int current = 0;
		foreach(StandardMap map in loadedMaps)
		{
			ProgressBar.BigUpdate(current, Evvezo.ProgressBar.MessageFormat.CountMode);
			yield return new WaitForEndOfFrame();

			//Save Map, get new file path.
			map.FilePath = map.Import(assetRootDir, assetID);

			exportedMaps.Add(map);

			current ++;
		}

		//Get tags
		string[] assetTags = TagField.GetTags();

		//Create average color pixel.
		string assetColorAverage;
		// Average colour comes from albedo, then diffuse, else the gray hex "808080".
		if(Albedo.LoadedMap)
			assetColorAverage = ColorHelper.AverageHexFromTextureRGB(Albedo.LoadedMap, false, true);
		else if(Diffuse.LoadedMap)
			assetColorAverage = ColorHelper.AverageHexFromTextureRGB(Diffuse.LoadedMap, false, true);
		else
		{
			Debug.LogWarning("No albedo to calculate average color from. Defaulting to gray");
			assetColorAverage = "808080";
		}

		//Create JSON
		ProgressBar.BigInstaKill();
		JArray maps = new JArray();

		foreach(StandardMap s in exportedMaps)
		{
			maps.Add(s.ToJSON());
		}

		// Registers the finished surface with the mixer, passing the JSON map list, tags and area
		// string built above.
		Singleton<MixerManager>.Instance.AddCustomAsset(false, assetName, assetID, assetRootDir, assetColorAverage, 
											 maps, assetTags, "surface", assetMaterial, assetArea, assetPreviewPath);

		Close();
	}

	private string ScanArea(float side)
	{
		// The side is written twice as a square, in invariant culture so the decimal point stays a
		// dot: 1.5 gives "1.5x1.5 m".
		return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}x{0} m", side);
	}

	#region UIButtons
	/// <summary>
	/// Both steps share the same two buttons; clearing listeners before adding the new one keeps a
	/// click from firing handlers of both steps.
	/// </summary>
	void StepOne()
	{
		BackButton.onClick.RemoveAllListeners();
		BackButton.onClick.AddListener(Cancel);
		BackButtonText.text = "Cancel";

		//Set the Progress button to work with these functions
		ProgressButtonText.text = "Next";
		ProgressButton.onClick.RemoveAllListeners();
		ProgressButton.onClick.AddListener(NextClicked);

		MapsPanel.SetActive(true);
		SettingsPanel.SetActive(false);
	}

	void StepTwo()
	{
		BackButton.onClick.RemoveAllListeners();
		BackButton.onClick.AddListener(BackClicked);
		BackButtonText.text = "Back";

		MapsPanel.SetActive(false);
		SettingsPanel.SetActive(true);
		ProgressButtonText.text = "Import";
		ProgressButton.onClick.RemoveAllListeners();
		ProgressButton.onClick.AddListener(ImportClicked);
	}
	#endregion

	#region Map Management
	private bool MapsAreLoading()
	{
		foreach(StandardMap m in AllMaps)
		{
			if(m.CurrentlyLoading)
				return true;
		}

		return false;
	}

	/// <summary>
	/// Counts the slots that are still loading; 0 when none are.
	/// </summary>
	private int NrOfLoadingMaps()
	{
		int nr = 0;
		foreach(StandardMap m in AllMaps)
		{
			if(m.CurrentlyLoading)
				nr += 1;
		}

		return nr;
	}

	/// <summary>
	/// A slot counts only with both a loaded texture and a non-empty path, in AllMaps order.
	/// </summary>
	private List<StandardMap> LoadedMaps()
	{
		List<StandardMap> maps = new List<StandardMap>();

		foreach(StandardMap m in AllMaps)
		{
			if(m.LoadedMap && !string.IsNullOrEmpty(m.FilePath))
				maps.Add(m);
		}

		return maps;
	}

	/// <summary>
	/// Every finished map asks for a preview; UpdatePreview merges these into one rebuild.
	/// </summary>
	public void MapLoaded()
	{
		UpdatePreview();
	}

	public void LoadingMapAborted()
	{
		// The progress bar stays up until no slot is still loading.
		if(!MapsAreLoading())
			ProgressBar.BigInstaKill();
	}

	public void SingleMapBrowsed(string directory, StandardMap.MapType soloMap)
	{
		//SingleMapBrowsed can happen before PopulateMaps, resulting in two sets of maps populating
		//at the same time - the browse loads one set, and then Populate starts its own set.
		if(AutoPopulate.isOn)
			AutoBrowse(directory, soloMap);

		// Shown after auto-populate starts its loads; CreatePreviewRoutine or LoadingMapAborted
		// closes it.
		ProgressBar.BigStatic("Loading Maps...");
	}

	/// <summary>
	/// Lets only one preview coroutine run at a time; requests arriving while it waits are dropped,
	/// and the running one rebuilds after all loads end, so it includes their maps.
	/// </summary>
	private bool creatingPreview = false;
	public void UpdatePreview()
	{
		if(!creatingPreview)
			StartCoroutine(CreatePreviewRoutine());
	}

	private IEnumerator CreatePreviewRoutine()
	{
		creatingPreview = true;

		//Wait until current maps are loaded
		while(MapsAreLoading())
		{
			yield return null;
		}

		// The old texture is destroyed before it is replaced, so repeated rebuilds don't leave
		// textures behind.
		Destroy(previewTex);
		previewTex = PreviewCam.CreateThumbForImport(PreviewImage, 360, this, HeightSlider.value); //needs to account for changes
		creatingPreview = false;
		ProgressBar.BigInstaKill();
	}

	private bool AllPathsValid()
	{
		// Every slot is checked rather than stopping at the first bad one.
		bool valid = true;

		foreach(StandardMap m in AllMaps)
		{
			if(!m.BrowsedPathEmptyOrValid())
			valid = false;
		}

		return valid;
	}

	/// <summary>
	/// Needs albedo or diffuse, gloss or roughness, displacement and normal; all missing ones are
	/// listed in one popup. With only albedo and normal loaded, the popup lists Displacement and
	/// Gloss or Roughness.
	/// </summary>
	private bool RequiredMapsPresent()
	{
		bool missingAlbedo = false;
		bool missingGlossRough = false;
		bool missingHeight = false;
		bool missingBump = false;

		if(!Albedo.LoadedMap && !Diffuse.LoadedMap)
			missingAlbedo = true;

		if(!Gloss.LoadedMap && !Roughness.LoadedMap)
			missingGlossRough = true;

		if(!Displacement.LoadedMap)
			missingHeight = true;

		if(!Normal.LoadedMap)
			missingBump = true;

		if(missingAlbedo || missingHeight || missingGlossRough || missingBump)
		{
			string missingMaps = string.Empty;

			if(missingAlbedo)
				missingMaps += "• Albedo (specular or metalness workflow)\n";

			if(missingHeight)
				missingMaps += "• Displacement\n";

			if(missingBump)
				missingMaps += "• Normal\n";

			if(missingGlossRough)
				missingMaps += "• Gloss or Roughness";

			popupManager.ShowErrorPanel("Missing Maps!", "Content required by " + Application.productName + " is missing:\n\n" + missingMaps
										, popupManager.StudioLogo, null, null);
			return false;
		}
		else
			return true;
	}
	#endregion

	#region Autopopulate
	private void AutoBrowse(string directory, StandardMap.MapType soloType)
	{
		// Candidates are files in the browsed folder with an accepted texture extension.
		IEnumerable<FileInfo> texturePathsInDir = FileHelper.GetFilePathsOfTypes(directory, StandardMap.AcceptedExtensions, string.Empty);

		//match against this list
		string matchedAlbedoPath = null;
		string matchedDiffusePath = null;
		string matchedSpecularPath = null;
		string matchedCavityPath = null;
		string matchedGlossPath = null;
		string matchedRoughnessPath = null;
		string matchedNormalPath = null;
		string matchedDisplacementPath = null;
		string matchedMetalnessPath = null;
		string matchedOcclusionPath = null;

		//fill our in-priority list with matches for the dedicated types
		//Get longest list of possible matches (excuding glob)
		int longestList = 0;

		if(matchDiffuse.Length > longestList)
			longestList = matchDiffuse.Length;
		if(matchAlbedo.Length > longestList)
			longestList = matchAlbedo.Length;
		if(matchSpecular.Length > longestList)
			longestList = matchSpecular.Length;
		if(matchCavity.Length > longestList)
			longestList = matchCavity.Length;
		if(matchOcclusion.Length > longestList)
			longestList = matchOcclusion.Length;
		if(matchGloss.Length > longestList)
			longestList = matchGloss.Length;
		if(matchRoughness.Length > longestList)
			longestList = matchRoughness.Length;
		if(matchNormal.Length > longestList)
			longestList = matchNormal.Length;
		if(matchDisplacement.Length > longestList)
			longestList = matchDisplacement.Length;
		if(matchMetalness.Length > longestList)
			longestList = matchMetalness.Length;

		Debug.Log("Longest list of matching words is " + longestList);

		//Consider what already has been grabbed to avoid duplicates.
		List<string> takenPaths = new List<string>();

		if(!string.IsNullOrEmpty(Diffuse.FilePath))
			takenPaths.Add(Diffuse.FilePath);
		if(!string.IsNullOrEmpty(Albedo.FilePath))
			takenPaths.Add(Albedo.FilePath);
		if(!string.IsNullOrEmpty(Specular.FilePath))
			takenPaths.Add(Specular.FilePath);
		if(!string.IsNullOrEmpty(Displacement.FilePath))
			takenPaths.Add(Displacement.FilePath);
		if(!string.IsNullOrEmpty(Gloss.FilePath))
			takenPaths.Add(Gloss.FilePath);
		if(!string.IsNullOrEmpty(AO.FilePath))
			takenPaths.Add(AO.FilePath);
		if(!string.IsNullOrEmpty(Normal.FilePath))
			takenPaths.Add(Normal.FilePath);
		if(!string.IsNullOrEmpty(Metalness.FilePath))
			takenPaths.Add(Metalness.FilePath);
		if(!string.IsNullOrEmpty(Cavity.FilePath))
			takenPaths.Add(Cavity.FilePath);
		if(!string.IsNullOrEmpty(Roughness.FilePath))
			takenPaths.Add(Roughness.FilePath);



		// Keyword index is the outer loop: every file is tried against each type's first keyword
		// before any second keyword, and for one file and index, types are tried in call order,
		// diffuse before albedo. Matching uses the lowercased file name only, not the folder.
		for(int keywordIndex = 0; keywordIndex < longestList; keywordIndex ++)
		{
			foreach(FileInfo fi in texturePathsInDir)
			{
				//Stop searching once first match is found - that's our priority.
				string fullName = fi.FullName;
				string fileName = fi.Name.ToLower();

				CheckMatch(ref matchedDiffusePath, matchDiffuse, keywordIndex, ref takenPaths, fullName, fileName);
				CheckMatch(ref matchedAlbedoPath, matchAlbedo, keywordIndex, ref takenPaths, fullName, fileName);
				CheckMatch(ref matchedSpecularPath, matchSpecular, keywordIndex, ref takenPaths, fullName, fileName);
				CheckMatch(ref matchedCavityPath, matchCavity, keywordIndex, ref takenPaths, fullName, fileName);
				CheckMatch(ref matchedOcclusionPath, matchOcclusion, keywordIndex, ref takenPaths, fullName, fileName);
				CheckMatch(ref matchedGlossPath, matchGloss, keywordIndex, ref takenPaths, fullName, fileName);
				CheckMatch(ref matchedRoughnessPath, matchRoughness, keywordIndex, ref takenPaths, fullName, fileName);
				CheckMatch(ref matchedNormalPath, matchNormal, keywordIndex, ref takenPaths, fullName, fileName);
				CheckMatch(ref matchedDisplacementPath, matchDisplacement, keywordIndex, ref takenPaths, fullName, fileName);
				CheckMatch(ref matchedMetalnessPath, matchMetalness, keywordIndex, ref takenPaths, fullName, fileName);
			}
		}

		//albedo to diffuse or diffuse to albedo if all are empty
		if(string.IsNullOrEmpty(matchedDiffusePath) && string.IsNullOrEmpty(matchedMetalnessPath))
			matchedDiffusePath = matchedAlbedoPath;
		// Runs after the diffuse fallback above: without a metalness match, a found albedo fills
		// diffuse and a found diffuse fills albedo, so "rock_albedo.png" alone ends up in both
		// slots.
		if(string.IsNullOrEmpty(matchedAlbedoPath) && string.IsNullOrEmpty(matchedMetalnessPath))
			matchedAlbedoPath = matchedDiffusePath;

		//this takes a soloType - the solely browsed map is already loaded - skip that since we know this is a populate
		//skip this type, and all other loaded types
		if(soloType != StandardMap.MapType.Diffuse && !Diffuse.LoadedMap)
		{
			// Skips the slot the user just browsed and any slot already loaded, so only empty
			// slots are filled.
			if(!string.IsNullOrEmpty(matchedDiffusePath))
				Diffuse.BrowsedTo(matchedDiffusePath, true);
		}
		if(soloType != StandardMap.MapType.Albedo && !Albedo.LoadedMap)
		{
			if(!string.IsNullOrEmpty(matchedAlbedoPath))
				Albedo.BrowsedTo(matchedAlbedoPath, true);	
		}
		if(soloType != StandardMap.MapType.Specular && !Specular.LoadedMap)
		{
			if(!string.IsNullOrEmpty(matchedSpecularPath))
				Specular.BrowsedTo(matchedSpecularPath, true);	
		}
		if(soloType != StandardMap.MapType.Cavity && !Cavity.LoadedMap)
		{
			if(!string.IsNullOrEmpty(matchedCavityPath))
				Cavity.BrowsedTo(matchedCavityPath, true);	
		}
		if(soloType != StandardMap.MapType.Gloss && !Gloss.LoadedMap)
		{
			if(!string.IsNullOrEmpty(matchedGlossPath))
				Gloss.BrowsedTo(matchedGlossPath, true);	
		}
		if(soloType != StandardMap.MapType.Roughness && !Roughness.LoadedMap)
		{
			if(!string.IsNullOrEmpty(matchedRoughnessPath))
				Roughness.BrowsedTo(matchedRoughnessPath, true);	
		}
		if(soloType != StandardMap.MapType.Normal && !Normal.LoadedMap)
		{
			if(!string.IsNullOrEmpty(matchedNormalPath))
				Normal.BrowsedTo(matchedNormalPath, true);	
		}
		if(soloType != StandardMap.MapType.Displacement && !Displacement.LoadedMap)
		{
			if(!string.IsNullOrEmpty(matchedDisplacementPath))
				Displacement.BrowsedTo(matchedDisplacementPath, true);	
		}
		if(soloType != StandardMap.MapType.Metalness && !Metalness.LoadedMap)
		{
			if(!string.IsNullOrEmpty(matchedMetalnessPath))
				Metalness.BrowsedTo(matchedMetalnessPath, true);	
		}
		if(soloType != StandardMap.MapType.AO && !AO.LoadedMap)
		{
			if(!string.IsNullOrEmpty(matchedOcclusionPath))
				AO.BrowsedTo(matchedOcclusionPath, true);	
		}
	}

	/// <summary>
	/// Claims the file only if the slot is still empty, the list has a keyword at index i, the
	/// lowercased name contains it and no other slot holds the path; adding it to takenPaths stops
	/// later types taking the same file.
	/// </summary>
	private void CheckMatch(ref string targetPath, string[] matchArray, int i, ref List<string> takenPaths, string filePath, string fileName)
	{
		if(string.IsNullOrEmpty(targetPath) && matchArray.Length > i && fileName.Contains(matchArray[i]) && !takenPaths.Contains(filePath))
		{
			targetPath = filePath;
			takenPaths.Add(filePath);
		}
	}
	#endregion

	/// <summary>
	/// Rebuilds only the thumbnail at the new height and stores the value on the displacement map
	/// as its height in centimetres.
	/// </summary>
	public void AdjustHeight(float val)
	{
		//I'm not actually relaoding the texture here, which saves us some performance!
		Destroy(previewTex);
		previewTex = PreviewCam.UpdateThumbWithHeight(PreviewImage, 360, val, true);

		if(Displacement)
			Displacement.CustomHeightCM = val;
	}
}

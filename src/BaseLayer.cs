/*
 * Controls the base of the layer stack: whether the viewport shows a ground plane, a bundled 3D
 * asset or a custom mesh, and how large the plane is. The MeshType setter switches the base type,
 * toggles the matching objects and UI, then calls PostLoadMesh. The custom mesh loader's event
 * also triggers PostLoadMesh, which refreshes scale, the UV mask, layer prepacking and brushes.
 * Load3DAsset picks a LOD from the mesh files in a folder, adds the asset's textures as a child
 * scan layer kept in meshAssetLayer, and selects the base layer once loading ends. Instance and
 * CurrentBaseType are static, so the last instance to wake and one base type are shared by all
 * code.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Slash.Unity.DataBind.Core.Presentation;
using UnityEngine.Events;

public class BaseLayer : MonoBehaviour
{
	/// <summary>
	/// UpdateUVMask creates and resizes this mask. It is destroyed and set to null while the base
	/// is a plane.
	/// </summary>
	public RenderTexture uvMask;
	public Shader UVMask;
	private Material UVMaskMat;

	public enum BaseType
	{
		Plane,
		MeshAsset,
		MeshCustom
	}
	public GameObject[] PlaneObjects;
	public GameObject[] MeshAssetObjects;
	public GameObject[] MeshCustomObjects;
	public CanvasGroup[] PlaneCanvasGroups;
	public Sprite IconCustom;
	public Sprite IconAsset;
	public Sprite IconPlane;
	public Image Icon;
	public Text Label;
	public Dropdown tesselationDropdown;
	public Dropdown groundSizeDropdown;

	public static BaseType CurrentBaseType = BaseType.Plane;
	public int GroundSizeIndex = 0;
	public int TesselationIndex = 0;
	public ScanLayer meshAssetLayer = null;
	public GameObject ViewportObjects;
	LayerOrganizer layerOrganizer;
	GroundPlanes groundPlanes;
	Mixer mixer;

	public static BaseLayer Instance;
	public ContextHolder mainContextHolder;
	public LayerStackItem layerStackItem { get; private set; }
	public BaseLayerUIContext UIContext
	{ 
		get
		{
			// Returns null when no context holder is assigned. The MeshType setter checks for
			// this, but its getter does not.
			if (mainContextHolder)
			{
				return ((BaseLayerUIContext) mainContextHolder.Context);
			}
			return null;
		}
	}

	/// <summary>
	/// PlayerPrefs key under which SelectGroundSize stores the last chosen index.
	/// </summary>
	public const string LastGroundSize = "LastNewGroundSize";

	private void Awake()
	{
		Instance = this;
		layerStackItem = GetComponent<LayerStackItem>();
		// A plane base has no child rows. The hierarchy becomes Parent only while a 3D asset is
		// shown.
		layerStackItem.Hierarchy = LayerStackItem.HierarchyType.Single;
		useDisplacementID = Shader.PropertyToID("_UseDisplacement");
		mixer = FindObjectOfType<Mixer>();
		layerOrganizer = FindObjectOfType<LayerOrganizer>();
		groundPlanes = Singleton<GroundPlanes>.Instance;
		// The mask material is built once here and reused by every UpdateUVMask call.
		UVMaskMat = new Material(UVMask);
	}

	private void OnEnable()
	{
		// Subscribing while the object is enabled means every finished mesh load runs
		// PostLoadMesh. OnDisable checks that the loader still exists before it unsubscribes.
		Singleton<CustomMeshLoader>.Instance.PostMeshLoadEvent += PostLoadMesh;
	}

	private void OnDisable()
	{
		if (Singleton<CustomMeshLoader>.Instance != null)
		{
			Singleton<CustomMeshLoader>.Instance.PostMeshLoadEvent -= PostLoadMesh;
		}
	}

	// Use this for initialization
	void Start()
	{
		tesselationDropdown.value = 4;
		Label.color = ColorPalette.TextStandard;
	}

	public void SelectMe()
	{
		LayerStackItem LSI = GetComponent<LayerStackItem>();
		if (LSI.CurrentInteractionState != LayerStackItem.InteractionState.Selected)
		{
			LSI.SelectMe();
		}
	}

	public void SelectGroundSize(int sel)
	{
		if (groundSizeDropdown.value != sel)
			groundSizeDropdown.value = sel;

		GroundSizeIndex = sel;

		// The old width is read before the planes are updated, so that layer scale and repetitions
		// can be rescaled from the old width to the new one.
		float oldWidth = groundPlanes.Width;
		float newWidth = groundPlanes.MetersFromGroundSizeIndex(sel);
		
		PlanePainter.Instance.SetPlaneSize(newWidth);
		groundPlanes.UpdateWidth(newWidth);

		layerOrganizer.RecalculateAllLayerScaleAndRepetitions(oldWidth, groundPlanes.Width);

		// Nothing is refreshed while layers are still loading. If there are scan layers, their
		// maps are reloaded and then prepacked in PostReloadMaps. If there are none, the mixer
		// just runs a full update.
		if (!layerOrganizer.LoadingStuff())
		{
			if (layerOrganizer.ScanLayers.Count > 0)
			{
				StartCoroutine(layerOrganizer.ReloadLayerMaps(PostReloadMaps));
			}
			else
			{
				mixer.TotalUpdate();
			}
		}

		PlayerPrefs.SetInt(BaseLayer.LastGroundSize, sel);

		UpdateUI();
		BrushManager.Instance.SetCustomBrushDirty();
	}

	void PostReloadMaps()
	{
		LayerPrePacker.Instance.PrepackAllLayers(true, false);
	}

	public int MeshType
	{
		get
		{
			return UIContext.MeshType;
		}

		set
		{
			if (UIContext != null)
			{
				UIContext.MeshType = value;

				// 0 is the plane, 1 the bundled 3D asset and 2 the custom mesh. Any other value
				// leaves CurrentBaseType as it was, but the objects, mesh refresh and UI still
				// update.
				switch (value)
				{
					case 0:
						CurrentBaseType = BaseType.Plane;
						if (meshAssetLayer)
						{
							// Leaving the asset view stores whether the asset layer was visible
							// and then hides it. Choosing 1 again restores the stored visibility.
							assetLayerWasVisible = meshAssetLayer.Settings.Visible;
							meshAssetLayer.VisibilityToggle.isOn = false;
							layerStackItem.Hierarchy = LayerStackItem.HierarchyType.Single;
						}
						break;
					case 1:
						CurrentBaseType = BaseType.MeshAsset;
						if (meshAssetLayer)
						{
							meshAssetLayer.VisibilityToggle.isOn = assetLayerWasVisible;
							layerStackItem.Hierarchy = LayerStackItem.HierarchyType.Parent;
						}
						break;
					case 2:
						CurrentBaseType = BaseType.MeshCustom;
						if (meshAssetLayer)
						{
							assetLayerWasVisible = meshAssetLayer.Settings.Visible;
							meshAssetLayer.VisibilityToggle.isOn = false;
							layerStackItem.Hierarchy = LayerStackItem.HierarchyType.Single;
						}
						break;
					default:
						break;
				}

				for (int i = 0; i < MeshAssetObjects.Length; i++)
				{
					MeshAssetObjects[i].SetActive(CurrentBaseType == BaseType.MeshAsset);
				}
				for (int i = 0; i < MeshCustomObjects.Length; i++)
				{
					MeshCustomObjects[i].SetActive(CurrentBaseType == BaseType.MeshCustom);
				}
				for (int i = 0; i < PlaneObjects.Length; i++)
				{
					PlaneObjects[i].SetActive(CurrentBaseType == BaseType.Plane);
				}
				for (int i = 0; i < PlaneCanvasGroups.Length; i++)
				{
					// Plane-only controls stay on screen at quarter opacity for mesh bases but
					// cannot be used.
					PlaneCanvasGroups[i].alpha = (CurrentBaseType == BaseType.Plane) ? 1 : 0.25f;
					PlaneCanvasGroups[i].interactable = CurrentBaseType == BaseType.Plane;
				}

				PostLoadMesh();
				Debug.Log("Base Type set to " + CurrentBaseType.ToString());
				UpdateUI();
			}
		}
	}

	public int useDisplacementID;

	public void PostLoadMesh()
	{
		Debug.Log("Running PostLoadMesh");
		var meshScaleListener = FindObjectOfType<MeshScaleListener>();
		meshScaleListener.UpdateScale();
		UpdateUVMask();
		LayerPrePacker.Instance.UpdateViewportMeshInfo();
		LayerPrePacker.Instance.PrepackAllLayers(true, false);
		CameraSettings.Instance.DrawBackfaces = CameraSettings.Instance.DrawBackfaces;
		BrushManager.Instance.SetCustomBrushDirty();
	}

	public void UpdateUVMask()
	{
		if (CurrentBaseType == BaseType.Plane)
		{
			if (uvMask)
				Destroy(uvMask);
			uvMask = null;
		}
		else
		{
			UpdateUVMask(mixer.WorkingResolution);
		}
	}

	public void UpdateUVMask(int resolution)
	{
		// The mask is square at the given resolution and is rebuilt only when it is missing or its
		// width has changed. A single 8-bit channel with point filtering and no mips keeps each
		// texel unblended.
		if (uvMask == null || uvMask.width != resolution)
		{
			var rtDesc = new RenderTextureDescriptor(resolution, resolution, RenderTextureFormat.R8);
			rtDesc.msaaSamples = 1;
			rtDesc.sRGB = false;
			rtDesc.useMipMap = false;
			rtDesc.autoGenerateMips = false;

			if (uvMask)
				Destroy(uvMask);
			uvMask = new RenderTexture(rtDesc);
			uvMask.filterMode = FilterMode.Point;
		}

		// The mask is cleared to black on every call before the FrontFaces meshes are drawn into
		// it.
		TextureHelper.ClearRenderTexture(uvMask, Color.black);
		GraphicsExt.Blit(uvMask, UVMaskMat, FrontfaceMeshes(), -1);
	}

	const string frontFaces = "FrontFaces";

	public void LoadCustomMesh()
	{
		Singleton<CustomMeshLoader>.Instance.BrowsePressed();
	}

	public void UpdateUI()
	{
		switch (CurrentBaseType)
		{
			case BaseType.Plane:
				Icon.sprite = IconPlane;
				// {0} is used twice, so a width of 4 shows as Plane - 4x4 m.
				Label.text = string.Format("Plane - {0}x{0} m", groundPlanes.Width);
				break;
			case BaseType.MeshAsset:
				Label.text = "3D Asset";
				Icon.sprite = IconAsset;
				break;
			case BaseType.MeshCustom:
				Label.text = "Custom Mesh";
				Icon.sprite = IconCustom;
				break;
			default:
				break;
		}
	}

	public void Load3DAsset(string folderPath, int savedIndex = -1)
	{
		SelectMe();
		var viewportFader = FindObjectOfType<ViewportFader>();
		if (viewportFader)
			viewportFader.ShowStoredFrame(false, true);

		int lodToLoad = ChooseLODtoLoad(folderPath);
		// If the folder has no .obj or .fbx file, the method stops here, after the stored viewport
		// frame has been shown and before any LOD or layer changes.
		if (lodToLoad < 0)
		{
			return;
		}

		Singleton<CustomMeshLoader>.Instance.LODDropdown.transform.parent.gameObject.SetActive(true);

		if (savedIndex > -1)
		{
			lodToLoad = savedIndex;
			Singleton<CustomMeshLoader>.Instance.LODDropdown.value = lodToLoad; //Always event
		}
		// When the value already matches, as it does after a saved index is applied, or when the
		// dropdown is inactive in the hierarchy, OnLODchanged is called directly.
		if (Singleton<CustomMeshLoader>.Instance.LODDropdown.value != lodToLoad && Singleton<CustomMeshLoader>.Instance.LODDropdown.gameObject.activeInHierarchy)
		{
			Singleton<CustomMeshLoader>.Instance.LODDropdown.value = lodToLoad; //Change lodToLoad, it will call event Singleton<CustomMeshLoader>.Instance.OnLODchanged(lodToLoad);
		}
		else
		{
			Singleton<CustomMeshLoader>.Instance.OnLODchanged(lodToLoad);
		}

		// The previous asset layer is deleted before the new one is added, so only one asset layer
		// sits under the base.
		if (meshAssetLayer != null)
		{
			meshAssetLayer.DeleteMe();
		}

		string textLOD = Singleton<CustomMeshLoader>.Instance.LODDropdown.options[lodToLoad].text;
		// The normal map is the first file whose name contains _Normal_ followed by the LOD label,
		// for example _Normal_High. It is null when no file matches.
		string normalMapLODPath = Directory.GetFiles(folderPath, "*_Normal_" + textLOD + "*").FirstOrDefault();
		Debug.Log("NormalMapLODPath = " + normalMapLODPath);

		meshAssetLayer = layerOrganizer.AddLayerFromFolder(folderPath, null, normalMapLODPath, true, null, true, ScanLayer.LayerType.Object);

		UIContext.FoldoutShow = true;
		UIContext.FoldoutOpen = true;
		LayerStackItem LSI = meshAssetLayer.GetComponent<LayerStackItem>();
		// The child row gets no drag targets and shows the base-layer texture controls.
		LSI.PossibleDragTargets = null;
		LSI.Controls = LayerStackItem.ControlsType.BaseLayerTextures;
		layerStackItem.AddChild(LSI);

		StartCoroutine(SelectBaseLayerAfterLoading());
	}

	IEnumerator SelectBaseLayerAfterLoading()
	{
		// Skips two frames, then waits until the data loader reports that nothing is loading
		// before it selects the base layer.
		yield return null;
		yield return null;
		yield return new WaitWhile(() => LayerDataLoader.Instance.CurrentlyLoadingSomething);
		
		layerStackItem.SelectMe();
	}

	public void UpdateNormalLOD(int index)
	{
		if (meshAssetLayer == null)
		{
			return;
		}
				
		string textLOD = Singleton<CustomMeshLoader>.Instance.LODDropdown.options[index].text;
		// Normal maps are searched for in the folder of the mesh prefix stored by ChooseLODtoLoad.
		string prePath = Path.GetDirectoryName(Singleton<CustomMeshLoader>.Instance.Custom3DAssetMeshPrePath);
		string[] normalsPathsAll = Directory.GetFiles(prePath, "*_Normal*");

		//Need normals without displacement
		if (textLOD == "High")
		{
			textLOD = "NormalBump"; //Will be normal with 'NormalBump' containing
		}

		string normalMapLODPath = normalsPathsAll.Where(x => x.Contains(textLOD)).FirstOrDefault();

		if (string.IsNullOrEmpty(normalMapLODPath)) //When normal with 'NormalBump' is not selected will take any of normals
		{
			normalMapLODPath = normalsPathsAll.FirstOrDefault();
		}
		Debug.Log("UpdateNormalLOD::NormalMapLODPath = " + normalMapLODPath);

		meshAssetLayer.ReplaceNormalMap(normalMapLODPath);
	}

	int ChooseLODtoLoad(string folderPath)
	{
		Dictionary<string, string> pathsAll = new Dictionary<string, string>();
		// Matches .obj and .fbx extensions without regard to case, then sorts the paths by name.
		// An empty result gives -1.
		var meshesPaths = Directory.GetFiles(folderPath, "*.*")
							.Where(s => s.ToLower().EndsWith(".obj") || s.ToLower().EndsWith(".fbx")).OrderBy(s => s);
		if(meshesPaths.Count() == 0)
		{
			return -1;
		}
		foreach (string str in meshesPaths)
		{
			// Keys drop the extension, so an .obj and an .fbx with the same name share one entry,
			// and the later path in the sorted order wins.
			string key = Path.GetFileNameWithoutExtension(str);//Remove extension
			pathsAll[key] = str;
		}

		// Each LOD label is the file name after its last underscore, so Rock_LOD0.fbx gives LOD0.
		// The stored prefix is the first path up to and including its last underscore.
		var listFileNames = pathsAll.Values.Select(r => Path.GetFileNameWithoutExtension(r.Substring(r.LastIndexOf("_") + 1))).ToList();
		string normalsPre = pathsAll.Values.First().Substring(0, pathsAll.Values.First().LastIndexOf("_") + 1); //all paths should have same prepath, so can use First

		BaseLayerUIContext baseLayerContext = (BaseLayerUIContext)Singleton<CustomMeshLoader>.Instance.mainContextHolder.Context;
		baseLayerContext.MeshLODsList = listFileNames;

		Singleton<CustomMeshLoader>.Instance.Custom3DAssetMeshPrePath = normalsPre;
		int lodToLoad = 0;
		// Index 0 is chosen unless the first label is High and there are other labels; then index
		// 1 is chosen.
		if (listFileNames.First() == "High" && listFileNames.Count > 1)
			lodToLoad++;//Skip high

		return lodToLoad;
	}

	public Mesh[] FrontfaceMeshes()
	{
		List<Mesh> meshes = new List<Mesh>();
		// GetComponentsInChildren skips inactive objects by default, so only active viewport
		// meshes tagged FrontFaces are collected.
		var filters = ViewportObjects.GetComponentsInChildren<MeshFilter>();
		for (int i = 0; i < filters.Length; i++)
		{
			if (filters[i].CompareTag(frontFaces))
			{
				meshes.Add(filters[i].sharedMesh);
			}
		}
		Debug.Log("Found " + meshes.Count + " relevant meshes in viewport.");
		return meshes.ToArray();
	}

	/// <summary>
	/// Returns the world scale of the first active renderer tagged FrontFaces, or one on every axis
	/// when there is none.
	/// </summary>
	public Vector3 FrontfaceMeshesScale()
	{
		var renderers = ViewportObjects.GetComponentsInChildren<Renderer>();
		for (int i = 0; i < renderers.Length; i++)
		{
			if (renderers[i].CompareTag(frontFaces))
			{
				Vector3 scale = renderers[i].transform.lossyScale;
				Debug.Log("Viewport object scale: " + scale);
				return scale;
			}
		}
		Debug.LogWarning("Viewport object scale not found, defaulting to 1");
		return Vector3.one;
	}
	bool assetLayerWasVisible = true;

	public void NotifyAboutLayerRemoved(ScanLayer layer)
	{
		// The foldout is hidden and closed only when the removed layer is the current asset layer.
		// meshAssetLayer itself is not cleared here.
		if (layer == meshAssetLayer)
		{
			UIContext.FoldoutOpen = false;
			UIContext.FoldoutShow = false;
		}
	}
}

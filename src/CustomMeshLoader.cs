using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Slash.Unity.DataBind.Core.Presentation;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Loads the viewport's meshes: a custom mesh chosen by the user into customMeshParent, and a 3D asset's
/// LOD into _3DMeshParent. Each loaded file becomes one root child of its parent, with one child per
/// part tagged FrontFaces (the objects the UV mask, prepacking and camera use). Wavefront .obj files
/// are read here; other formats are refused with an error panel.
/// </summary>
public class CustomMeshLoader : Singleton<CustomMeshLoader>
{
    public Dropdown LODDropdown;
    public ContextHolder mainContextHolder;
    public GameObject customMeshParent;
    public GameObject _3DMeshParent;
    public Material MeshMaterial;
    public Material BackfaceMaterial;

    /// <summary>
    /// The 3D asset's mesh path up to the LOD label, e.g. ".../rock_" for ".../rock_LOD1.obj". It is set right after the
    /// context's MeshLODsList, and LODDropdown then lists those labels (the options follow that list, as bound in the scene).
    /// </summary>
    public string Custom3DAssetMeshPrePath
    {
        get { return meshPrePath; }
        set
        {
            meshPrePath = value;
            LODDropdown.ClearOptions();
            if (UIContext != null)
            {
                LODDropdown.AddOptions(UIContext.MeshLODsList.Select(label => new Dropdown.OptionData(label)).ToList());
            }
        }
    }
    string meshPrePath;

    public event Action PostMeshLoadEvent;

    const string frontFaces = "FrontFaces";
    const string backfacesName = "Backfaces";
    const string prefsMeshFolder = "CustomMeshFolder";
    bool drawBackfaces = true;

    BaseLayerUIContext UIContext
    {
        get { return mainContextHolder ? mainContextHolder.Context as BaseLayerUIContext : null; }
    }

    void Awake()
    {
        if (LODDropdown)
        {
            LODDropdown.onValueChanged.AddListener(OnLODchanged);
        }
    }

    public void BrowsePressed()
    {
        Singleton<BrowseWrapper>.Instance.Browse(LoadCustomMesh, BrowseWrapper.Type.FileOpen, "Load Custom Mesh",
            PlayerPrefs.GetString(prefsMeshFolder, string.Empty), BrowseWrapper.ExtensionFilterPreset.Custom, new[] { "obj" });
    }

    public void LoadCustomMesh(string path)
    {
        if (!LoadMeshFile(path, customMeshParent))
        {
            return;
        }
        PlayerPrefs.SetString(prefsMeshFolder, Path.GetDirectoryName(path));
        if (UIContext != null)
        {
            UIContext.CustomMeshPath = path;
        }
        PostMeshLoad();
    }

    /// <summary>
    /// Loads the 3D asset's mesh of the LOD at index in LODDropdown: the file named prefix + label,
    /// .obj before .fbx; the asset's layer then takes that LOD's normal map.
    /// </summary>
    public void OnLODchanged(int index)
    {
        if (index < 0 || index >= LODDropdown.options.Count || string.IsNullOrEmpty(Custom3DAssetMeshPrePath))
        {
            Debug.LogWarning("No LOD " + index + " to load.");
            return;
        }
        string folder = Path.GetDirectoryName(Custom3DAssetMeshPrePath);
        string name = Path.GetFileName(Custom3DAssetMeshPrePath) + LODDropdown.options[index].text;
        string path = Directory.GetFiles(folder)
            .Where(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase))
            .Where(f => f.ToLower().EndsWith(".obj") || f.ToLower().EndsWith(".fbx"))
            .OrderBy(f => f.ToLower().EndsWith(".obj") ? 0 : 1)
            .FirstOrDefault();
        if (path == null)
        {
            ShowError("Mesh not found", "No mesh file for " + name + " in " + folder);
            return;
        }
        if (!LoadMeshFile(path, _3DMeshParent))
        {
            return;
        }
        if (UIContext != null)
        {
            UIContext.SelectedLOD = index;
            UIContext.MeshLODPath = path;
        }
        PostMeshLoad();
        BaseLayer.Instance.UpdateNormalLOD(index);
    }

    public void ClearLoadedMeshes()
    {
        DestroyChildren(customMeshParent);
        DestroyChildren(_3DMeshParent);
        if (UIContext != null)
        {
            UIContext.CustomMeshPath = string.Empty;
            UIContext.MeshLODPath = string.Empty;
            UIContext.MeshLODsList = new List<string>();
            UIContext.MeshBoundsSizeText = string.Empty;
        }
        Custom3DAssetMeshPrePath = string.Empty;
    }

    /// <summary>Writes the custom mesh's size as shown now (scale included) into MeshBoundsSizeText.</summary>
    public void UpdateCustomMeshBoundsUI()
    {
        if (UIContext == null)
        {
            return;
        }
        Vector3 size = CalculateRendererBounds(customMeshParent, false).size;
        UIContext.MeshBoundsSizeText = string.Format(CultureInfo.InvariantCulture, "{0:0.##} x {1:0.##} x {2:0.##} m", size.x, size.y, size.z);
    }

    /// <summary>Gives every loaded part a backface child (the same mesh with BackfaceMaterial), or removes them.</summary>
    public void ToggleBackfaces(bool toggle)
    {
        drawBackfaces = toggle;
        foreach (GameObject parent in new[] { customMeshParent, _3DMeshParent })
        {
            foreach (MeshFilter part in parent.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!part.CompareTag(frontFaces))
                {
                    continue;
                }
                Transform backfaces = part.transform.Find(backfacesName);
                if (toggle && backfaces == null)
                {
                    AddBackfaces(part);
                }
                else if (!toggle && backfaces != null)
                {
                    backfaces.SetParent(null);
                    Destroy(backfaces.gameObject);
                }
            }
        }
    }

    /// <summary>Children are detached at once, so counts and bounds taken right after leave them out.</summary>
    public static void DestroyChildren(GameObject parent)
    {
        foreach (Transform child in parent.transform)
        {
            child.SetParent(null);
            Destroy(child.gameObject);
        }
    }

    /// <summary>World box of the renderers under root; a zero box at root when there are none.</summary>
    public static Bounds CalculateRendererBounds(GameObject root, bool includeInactive)
    {
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(includeInactive);
        if (renderers.Length == 0)
        {
            return new Bounds(root.transform.position, Vector3.zero);
        }
        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
        {
            bounds.Encapsulate(renderers[i].bounds);
        }
        return bounds;
    }

    void PostMeshLoad()
    {
        UpdateCustomMeshBoundsUI();
        if (PostMeshLoadEvent != null)
        {
            PostMeshLoadEvent();
        }
    }

    /// <summary>Replaces parent's mesh with the file's parts. False, with an error shown, when it cannot be read.</summary>
    bool LoadMeshFile(string path, GameObject parent)
    {
        if (!File.Exists(path))
        {
            ShowError("Mesh not found", path);
            return false;
        }
        if (!path.ToLower().EndsWith(".obj"))
        {
            ShowError("Unsupported mesh format", Path.GetFileName(path) + " is not a Wavefront .obj file, the only mesh format that can be loaded.");
            return false;
        }
        List<Mesh> parts;
        try
        {
            parts = ReadObj(path);
        }
        catch (Exception e)
        {
            ShowError("Mesh not loaded", Path.GetFileName(path) + ": " + e.Message);
            return false;
        }
        if (parts.Count == 0)
        {
            ShowError("Mesh not loaded", Path.GetFileName(path) + " has no faces.");
            return false;
        }

        DestroyChildren(parent);
        GameObject root = new GameObject(Path.GetFileNameWithoutExtension(path));
        root.transform.SetParent(parent.transform, false);
        Shader shader = Singleton<GroundPlanes>.Instance.CurrentShader;
        foreach (Mesh mesh in parts)
        {
            GameObject part = new GameObject(mesh.name);
            part.transform.SetParent(root.transform, false);
            part.tag = frontFaces;
            MeshFilter filter = part.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            Material material = new Material(MeshMaterial);
            if (shader != null)
            {
                material.shader = shader;
            }
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            part.AddComponent<MeshCollider>().sharedMesh = mesh;
            if (drawBackfaces)
            {
                AddBackfaces(filter);
            }
        }
        Debug.Log("Loaded " + parts.Count + " mesh parts from " + path);
        return true;
    }

    void AddBackfaces(MeshFilter part)
    {
        GameObject backfaces = new GameObject(backfacesName);
        backfaces.transform.SetParent(part.transform, false);
        backfaces.AddComponent<MeshFilter>().sharedMesh = part.sharedMesh;
        backfaces.AddComponent<MeshRenderer>().sharedMaterial = BackfaceMaterial;
    }

    static void ShowError(string header, string message)
    {
        Debug.LogError(header + ": " + message);
        if (PopupManager.Instance != null)
        {
            PopupManager.Instance.ShowErrorPanel(header, message);
        }
    }

    /// <summary>
    /// Reads positions, UVs, normals and faces (polygons as triangle fans), one mesh per o/g group.
    /// X is mirrored and the winding reversed, turning the file's right-handed space into the
    /// engine's left-handed one. Parts without normals in the file get computed ones.
    /// </summary>
    static List<Mesh> ReadObj(string path)
    {
        List<Vector3> positions = new List<Vector3>(), normals = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<Mesh> meshes = new List<Mesh>();
        ObjPart part = new ObjPart(Path.GetFileNameWithoutExtension(path));
        int lineNumber = 0;
        foreach (string line in File.ReadLines(path))
        {
            lineNumber++;
            string[] t = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0 || t[0].StartsWith("#"))
            {
                continue;
            }
            try
            {
                switch (t[0])
                {
                    case "v":
                        positions.Add(new Vector3(-Number(t[1]), Number(t[2]), Number(t[3])));
                        break;
                    case "vt":
                        uvs.Add(new Vector2(Number(t[1]), t.Length > 2 ? Number(t[2]) : 0f));
                        break;
                    case "vn":
                        normals.Add(new Vector3(-Number(t[1]), Number(t[2]), Number(t[3])));
                        break;
                    case "o":
                    case "g":
                        part.AddTo(meshes);
                        part = new ObjPart(t.Length > 1 ? string.Join(" ", t, 1, t.Length - 1) : Path.GetFileNameWithoutExtension(path));
                        break;
                    case "f":
                        int[] corners = new int[t.Length - 1];
                        for (int i = 0; i < corners.Length; i++)
                        {
                            corners[i] = part.Corner(t[i + 1], positions, uvs, normals);
                        }
                        for (int i = 1; i + 1 < corners.Length; i++)
                        {
                            part.Triangles.Add(corners[0]);
                            part.Triangles.Add(corners[i + 1]);
                            part.Triangles.Add(corners[i]);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                throw new FormatException("line " + lineNumber + ": " + e.Message, e);
            }
        }
        part.AddTo(meshes);
        return meshes;
    }

    static float Number(string s)
    {
        return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>One group's vertices: each distinct v/vt/vn corner becomes one vertex.</summary>
    class ObjPart
    {
        readonly string name;
        readonly Dictionary<string, int> known = new Dictionary<string, int>();
        readonly List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
        readonly List<Vector2> uvs = new List<Vector2>();
        public readonly List<int> Triangles = new List<int>();
        bool allNormals = true;

        public ObjPart(string name)
        {
            this.name = name;
        }

        public int Corner(string corner, List<Vector3> positions, List<Vector2> fileUvs, List<Vector3> fileNormals)
        {
            int index;
            if (known.TryGetValue(corner, out index))
            {
                return index;
            }
            string[] refs = corner.Split('/');
            vertices.Add(positions[Resolve(refs[0], positions.Count)]);
            uvs.Add(refs.Length > 1 && refs[1].Length > 0 ? fileUvs[Resolve(refs[1], fileUvs.Count)] : Vector2.zero);
            if (refs.Length > 2 && refs[2].Length > 0)
            {
                normals.Add(fileNormals[Resolve(refs[2], fileNormals.Count)]);
            }
            else
            {
                normals.Add(Vector3.zero);
                allNormals = false;
            }
            known[corner] = vertices.Count - 1;
            return vertices.Count - 1;
        }

        // 1-based, or negative counting back from the last one read: -1 is the latest.
        static int Resolve(string reference, int count)
        {
            int i = int.Parse(reference, CultureInfo.InvariantCulture);
            int index = i > 0 ? i - 1 : count + i;
            if (i == 0 || index < 0 || index >= count)
            {
                throw new IndexOutOfRangeException("index " + i + " refers to none of the " + count + " read so far");
            }
            return index;
        }

        public void AddTo(List<Mesh> meshes)
        {
            if (Triangles.Count == 0)
            {
                return;
            }
            Mesh mesh = new Mesh { name = name };
            mesh.vertices = vertices.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.triangles = Triangles.ToArray();
            if (allNormals)
            {
                mesh.normals = normals.ToArray();
            }
            else
            {
                mesh.RecalculateNormals();
            }
            meshes.Add(mesh);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Slash.Unity.DataBind.Core.Presentation;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Owns the brush: its settings, the alpha texture the painters stamp with (procedural from the
/// shape curves, or an image of a library brush) and the list of library brushes.
/// </summary>
public class BrushManager : MonoBehaviour
{
    public static BrushManager Instance;

    /// <summary>
    /// BrushSettings XML the brush starts with; without one the brush starts from built-in values.
    /// </summary>
    public TextAsset DefaultBrushSettings;
    /// <summary>
    /// BrushShape XML used as the template for brushes added to the library.
    /// </summary>
    public TextAsset DefaultBrushShape;
    public GameObject BrushPanel;
    /// <summary>
    /// One copy per library brush is made beside it; its Text child shows the brush name.
    /// </summary>
    public Toggle BrushTemplate;
    public ContextHolder SettingsHolder;

    public BrushSettings Settings { get; private set; } = new BrushSettings();
    public RenderTexture CurrentBrushTexture { get; private set; }
    /// <summary>
    /// Replaced, never changed in place, when the brush changes: strokes keep the shape they were
    /// made with.
    /// </summary>
    public PaintBlobShape CurrentPaintBlobShape { get; private set; } = new PaintBlobShape();
    /// <summary>
    /// True while values are applied from a file or a brush, so setters that react to the user
    /// (deselecting the brush, rebuilding it, bound brightness sliders) stay quiet.
    /// </summary>
    public bool LoadingValues { get; private set; }

    private static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg", ".tga", ".tif", ".tiff", ".exr", ".bmp" };

    private class Brush
    {
        public string Name;
        public string AlphaPath;
        public BrushShape Shape;
    }

    private readonly List<Brush> brushes = new List<Brush>();
    private readonly List<Toggle> brushToggles = new List<Toggle>();
    private int selectedBrush = -1;
    // Image of the brush in use; null while the procedural brush is used.
    private string alphaPath;
    private bool brushDirty;

    // The brush of the mode (paint or erase) that is not in use, restored when the mode switches back.
    private bool eraserShapeOn;
    private Brush otherModeBrush;
    private int otherModeIndex = -1;

    void Awake()
    {
        Instance = this;

        LoadingValues = true;
        if (DefaultBrushSettings != null)
        {
            // ControlVisibility is not in the XML; the current one keeps the workflow and solo state.
            BrushSettings loaded = BrushSettings.LoadFromText(DefaultBrushSettings.text);
            loaded.ControlVisibility = Settings.ControlVisibility;
            Settings = loaded;
        }
        else
        {
            Settings.Size = 50f;
            Settings.Opacity = 100f;
            Settings.Flow = 100f;
            Settings.DisplacementStrength = 50f;
            Settings.Shape.Spacing = 25f;
            Settings.Colors.Albedo = new Color(0.5f, 0.5f, 0.5f, 1f);
            Settings.Colors.Diffuse = new Color(0.5f, 0.5f, 0.5f, 1f);
            Settings.Colors.Specular = new Color(0.22f, 0.22f, 0.22f, 1f);
            Settings.Colors.Metalness = Color.black;
            Settings.Colors.Gloss = new Color(0.5f, 0.5f, 0.5f, 1f);
        }
        Settings.ControlVisibility.ShowCustomBrushControls = true;

        if (DefaultBrushShape == null)
        {
            DefaultBrushShape = new TextAsset(ShapeToText(Settings.Shape)) { name = "DefaultBrushShape" };
        }
        LoadingValues = false;

        SetShowSymbols();
        SettingsHolder.Context = Settings;
        BrushPanel.SetActive(false);
        brushDirty = true;
    }

    void Start()
    {
        LoadBrushes();
    }

    void Update()
    {
        if (brushDirty && !LoadingValues)
        {
            RefreshBrush();
        }
    }

    public void Show()
    {
        BrushPanel.SetActive(true);
        // The paint layer decides the alpha resolution, and it may have changed.
        brushDirty = true;
    }

    public void Hide()
    {
        BrushPanel.SetActive(false);
    }

    /// <summary>
    /// The alpha is rebuilt on the next frame, so many changes in one frame rebuild it once.
    /// </summary>
    public void SetCustomBrushDirty()
    {
        if (!LoadingValues)
        {
            brushDirty = true;
        }
    }

    /// <summary>
    /// The brush in the list no longer matches the edited values; the alpha in use stays.
    /// </summary>
    public void DeselectSelectedBrush()
    {
        if (LoadingValues || selectedBrush < 0)
        {
            return;
        }

        int index = selectedBrush;
        selectedBrush = -1;
        brushToggles[index].isOn = false;
    }

    public void SetShowSymbols()
    {
        Settings.ControlVisibility.ShowCursorSymbols = Settings.Erase || Settings.DisplacementOn;
    }

    /// <summary>
    /// Paint and erase each keep their own brush: switching mode stores the brush in use and
    /// restores the one the other mode used last.
    /// </summary>
    public void ToggleEraserShape(bool erase)
    {
        if (erase == eraserShapeOn)
        {
            return;
        }
        eraserShapeOn = erase;

        Brush current = new Brush { AlphaPath = alphaPath, Shape = new BrushShape() };
        CopyShape(Settings.Shape, current.Shape);
        int currentIndex = selectedBrush;

        if (otherModeBrush != null)
        {
            ApplyBrush(otherModeBrush, otherModeIndex < brushes.Count ? otherModeIndex : -1);
        }

        otherModeBrush = current;
        otherModeIndex = currentIndex;
    }

    /// <summary>
    /// Selects a library brush by its place in the list; -1 selects the procedural brush, keeping
    /// the current shape values.
    /// </summary>
    public void SelectBrush(int index)
    {
        if (index < 0)
        {
            ApplyBrush(new Brush { Shape = Settings.Shape }, -1);
        }
        else
        {
            ApplyBrush(brushes[index], index);
        }
    }

    /// <summary>
    /// Reads the color preset at path into the brush colors.
    /// </summary>
    public void LoadColorPreset(string path)
    {
        LoadingValues = true;
        try
        {
            Settings.Colors = MaterialValues.Load(path);
        }
        finally
        {
            LoadingValues = false;
        }
    }

    /// <summary>
    /// Rebuilds the brush list from the library's Custom/brush and Downloaded/brush folders. Each
    /// brush folder holds BrushShape XML files naming their alpha image; a folder without XML uses
    /// its alpha image with the default shape.
    /// </summary>
    public void LoadBrushes()
    {
        foreach (Toggle toggle in brushToggles)
        {
            Destroy(toggle.gameObject);
        }
        brushToggles.Clear();
        brushes.Clear();
        selectedBrush = -1;
        otherModeIndex = -1;

        // Without a library the folder properties would point into the working directory.
        if (string.IsNullOrEmpty(PathManager.LibraryFolder))
        {
            return;
        }

        LoadingValues = true;
        try
        {
            foreach (string root in new[] { PathManager.ImportedBrushesFolder, PathManager.MegascansBrushesFolder })
            {
                string[] folders = Directory.GetDirectories(root);
                Array.Sort(folders, StringComparer.OrdinalIgnoreCase);
                foreach (string folder in folders)
                {
                    LoadBrushFolder(folder);
                }
            }
        }
        finally
        {
            LoadingValues = false;
        }

        for (int i = 0; i < brushes.Count; i++)
        {
            int index = i;
            Toggle toggle = Instantiate(BrushTemplate, BrushTemplate.transform.parent);
            toggle.isOn = false;
            toggle.gameObject.SetActive(true);
            Text label = toggle.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.text = brushes[i].Name;
            }
            toggle.onValueChanged.AddListener(on =>
            {
                if (on && selectedBrush != index)
                {
                    SelectBrush(index);
                }
            });
            brushToggles.Add(toggle);
        }
        Debug.Log("Loaded " + brushes.Count + " brushes");
    }

    private void LoadBrushFolder(string folder)
    {
        string[] shapeFiles = Directory.GetFiles(folder, "*.xml");
        Array.Sort(shapeFiles, StringComparer.OrdinalIgnoreCase);

        if (shapeFiles.Length == 0)
        {
            string alpha = GetBrushAlphaFromFolder(folder);
            if (alpha != null)
            {
                brushes.Add(new Brush { Name = Path.GetFileName(folder), AlphaPath = alpha, Shape = BrushShape.LoadFromText(DefaultBrushShape.text) });
            }
            return;
        }

        foreach (string file in shapeFiles)
        {
            try
            {
                BrushShape shape = BrushShape.Load(file);
                string alpha = null;
                if (!string.IsNullOrEmpty(shape.AlphaName))
                {
                    alpha = FindImage(folder, shape.AlphaName);
                    if (alpha == null)
                    {
                        Debug.LogWarning("Brush " + file + " names alpha " + shape.AlphaName + ", which is not in its folder");
                        continue;
                    }
                }
                brushes.Add(new Brush { Name = Path.GetFileNameWithoutExtension(file), AlphaPath = alpha, Shape = shape });
            }
            catch (Exception e)
            {
                Debug.LogWarning("Brush " + file + " failed loading: " + e.Message);
            }
        }
    }

    /// <summary>
    /// The alpha image of a brush asset folder: an image named alpha or opacity if there is one,
    /// else the first image that is not a preview. Null when the folder has no image.
    /// </summary>
    public string GetBrushAlphaFromFolder(string folder)
    {
        string[] files = Directory.GetFiles(folder);
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);

        string found = null;
        foreach (string file in files)
        {
            string name = Path.GetFileName(file).ToLowerInvariant();
            if (!IsImage(file) || name.EndsWith("preview.png"))
            {
                continue;
            }
            if (name.Contains("alpha") || name.Contains("opacity"))
            {
                return file;
            }
            if (found == null)
            {
                found = file;
            }
        }
        return found;
    }

    /// <summary>
    /// Fills target with a new single-channel alpha of the given size: opaque out to the plateau
    /// (percent of the radius), then falling to zero at the edge. TopCurve rounds the shoulder
    /// next to the plateau and BaseCurve the foot at the edge (both percent; zero gives a straight
    /// falloff).
    /// </summary>
    public void CreateProceduralBrushTexture(ref RenderTexture target, int resolution, float baseCurve, float topCurve, float plateau)
    {
        resolution = Mathf.Max(resolution, 1);
        float flat = Mathf.Clamp01(plateau / 100f);
        double top = 1.0 + 4.0 * Mathf.Clamp01(topCurve / 100f);
        double foot = 1.0 + 4.0 * Mathf.Clamp01(baseCurve / 100f);
        float half = resolution / 2f;

        Color[] pixels = new Color[resolution * resolution];
        for (int y = 0; y < resolution; y++)
        {
            for (int x = 0; x < resolution; x++)
            {
                float dx = (x + 0.5f - half) / half;
                float dy = (y + 0.5f - half) / half;
                float r = (float)Math.Sqrt(dx * dx + dy * dy);
                float v;
                if (r >= 1f)
                {
                    v = 0f;
                }
                else if (r <= flat)
                {
                    v = 1f;
                }
                else
                {
                    double t = (r - flat) / (1f - flat);
                    v = (float)Math.Pow(1.0 - Math.Pow(t, top), foot);
                }
                pixels[y * resolution + x] = new Color(v, v, v, v);
            }
        }

        // Always a new texture: history may still hold the previous one for its own shape.
        target = new RenderTexture(resolution, resolution, 0, RenderTextureFormat.RHalf, RenderTextureReadWrite.Linear);
        target.name = "ProceduralBrush";
        target.wrapMode = TextureWrapMode.Clamp;
        TextureHelper.Write(target, pixels);
    }

    private void ApplyBrush(Brush brush, int index)
    {
        // Loaded first: a missing file leaves the brush as it was.
        RenderTexture alphaTexture = null;
        if (brush.AlphaPath != null)
        {
            alphaTexture = Singleton<FreeImageManager>.Instance.LoadImage(brush.AlphaPath, true, true, false, false, false);
        }

        CopyShape(brush.Shape, Settings.Shape);
        Settings.Shape.AlphaName = brush.AlphaPath == null ? null : brush.Shape.AlphaName;

        int previous = selectedBrush;
        selectedBrush = index;
        if (previous >= 0 && previous != index)
        {
            brushToggles[previous].isOn = false;
        }
        if (index >= 0)
        {
            brushToggles[index].isOn = true;
        }

        alphaPath = brush.AlphaPath;
        Settings.ControlVisibility.ShowCustomBrushControls = alphaPath == null;
        if (alphaPath != null)
        {
            CurrentBrushTexture = alphaTexture;
            CurrentPaintBlobShape = new PaintBlobShape { LoadedAlphaPath = alphaPath };
        }
        RefreshBrush();
    }

    /// <summary>
    /// Builds the procedural alpha for the current shape and size, or keeps the loaded image, and
    /// makes the blob shape that new strokes record.
    /// </summary>
    private void RefreshBrush()
    {
        brushDirty = false;
        float brushSize = Settings.Size / 100f;

        if (alphaPath == null)
        {
            RenderTexture texture = null;
            CreateProceduralBrushTexture(ref texture, AlphaResolution(brushSize), Settings.Shape.BaseCurve, Settings.Shape.TopCurve, Settings.Shape.Plateau);
            CurrentBrushTexture = texture;
            CurrentPaintBlobShape = new PaintBlobShape { ProcShape = ProceduralAlphaShape.ProceduralShapeFromBrushSettings(), BrushSize = brushSize };
        }
        else
        {
            // The path may already point at the history's copy of the image.
            CurrentPaintBlobShape = new PaintBlobShape { LoadedAlphaPath = CurrentPaintBlobShape.LoadedAlphaPath, BrushSize = brushSize };
        }

        // The mesh painter's projector and cursor show the alpha too.
        PaintingManager painting = Singleton<PaintingManager>.Instance;
        if (painting.projector != null && painting.projector.material != null && painting.controlCursor != null && painting.controlCursor.sharedMaterial != null)
        {
            painting.SetBrush(CurrentBrushTexture);
        }
    }

    /// <summary>
    /// About one alpha texel per paint texel: on a plane the brush covers size / plane width of the
    /// paint map.
    /// </summary>
    private int AlphaResolution(float brushSize)
    {
        ScanLayer layer = Singleton<PaintingManager>.Instance.output;
        int paintResolution = layer != null ? layer.PaintSettings.Resolution : 1024;
        float share = 1f;
        if (BaseLayer.CurrentBaseType == BaseLayer.BaseType.Plane)
        {
            share = Mathf.Min(1f, brushSize / Singleton<GroundPlanes>.Instance.Width);
        }
        return Mathf.Clamp(Mathf.CeilToInt(paintResolution * share), Mathf.Min(32, paintResolution), paintResolution);
    }

    private void CopyShape(BrushShape from, BrushShape to)
    {
        bool wasLoading = LoadingValues;
        LoadingValues = true;
        to.Spacing = from.Spacing;
        to.Plateau = from.Plateau;
        to.TopCurve = from.TopCurve;
        to.BaseCurve = from.BaseCurve;
        to.AlphaName = from.AlphaName;
        LoadingValues = wasLoading;
    }

    private static string FindImage(string folder, string name)
    {
        foreach (string file in Directory.GetFiles(folder))
        {
            if (IsImage(file) && string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase))
            {
                return file;
            }
        }
        return null;
    }

    private static bool IsImage(string file)
    {
        return Array.IndexOf(imageExtensions, Path.GetExtension(file).ToLowerInvariant()) >= 0;
    }

    private static string ShapeToText(BrushShape shape)
    {
        XmlSerializer serializer = new XmlSerializer(typeof(BrushShape));
        using (StringWriter writer = new StringWriter())
        {
            serializer.Serialize(writer, shape);
            return writer.ToString();
        }
    }
}

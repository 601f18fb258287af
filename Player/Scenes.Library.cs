using System.Linq;

namespace Player
{
    public static partial class Scenes
    {
        static readonly string[] ImportMaps = { "Diffuse", "Albedo", "Specular", "Cavity", "Gloss", "Roughness", "AO", "Normal", "Displacement", "Metalness" };

        /// <summary>The main scene's objects for the local library, import and export (entries as in Scenes.cs), after its core objects.</summary>
        static readonly string[] LibraryObjects = new[]
        {
            // The export list's row template: its widgets are filled as children of their field names.
            "TextureExporter/!MapTemplate: ChannelSetup",
            "+ExportLocationInputField.onEndEdit: TextureExporter.SetExportLocation",
            "+ExportResDropdown: 256 px|512 px|1024 px|2048 px|4096 px|8192 px",
            "TextureExporter/ExportPresets: RectTransform PresetMenu", "=PresetMenu#ExportPresets.Type: TextureExport",
            "=PresetMenu#ExportPresets.SelectedPathEvent: TextureExporter.LoadMapsPreset",
            "=PresetMenu#ExportPresets.LoadDefaultAction: TextureExporter.LoadDefaultMaps",
        }.Concat(new[] { "TextureExporter/ExportPresets", "LayerControls/LayerColorPresets", "BrushManager/BrushColorPresets" }.SelectMany(menu => new[]
        {
            // Each preset menu lists its presets in its own fold-out, from its own button template.
            menu + "/ToggleObject: RectTransform", menu + "/ToggleObject/!TemplateLoaderButton: PresetLoaderButton",
        })).Concat(new[]
        {
            // The import window's map slots, one of each type (with no map loaded yet), and its category choice.
            "ImportSurface/MapsPanel: RectTransform", "ImportSurface/MaterialDropdown: Dropdown DatabaseDropdown",
            // Save as surface: its map row template and the maps it offers in each workflow.
            "SaveAsSurface/!MapTemplate: StandardMap", "SaveAsSurface/Material: Dropdown DatabaseDropdown",
            "SaveAsSurface/SurfaceResolution: Dropdown", "+SurfaceResolution: 256 px|512 px|1024 px|2048 px|4096 px|8192 px",
            "=SaveAsSurface.Resolution: SurfaceResolution",
            "=SaveAsSurface.SpecularMaps: Diffuse Specular Gloss Roughness AO Normal Displacement",
            "=SaveAsSurface.MetalnessMaps: Albedo Metalness Gloss Roughness AO Normal Displacement",
        }.Concat(ImportMaps.SelectMany(m => new[] { "ImportSurface/MapsPanel/" + m + ": StandardMap", "=StandardMap#MapsPanel/" + m + ".MyMapType: " + m,
            "=StandardMap#MapsPanel/" + m + ".LoadedMap:" }))).Concat(new[]
        {
            // The library browser's row template: a row is dragged out over the main canvas.
            "BridgeBrowser/!ItemTemplate: Image CanvasGroup DragObject", "BridgeBrowser/!ItemTemplate/RowText: Text",
            "=DragObject#ItemTemplate.DragParent: MainCanvas",
        }).ToArray();
    }
}

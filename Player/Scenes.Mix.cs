using System.Linq;

namespace Player
{
    public static partial class Scenes
    {
        const string AllButScatter = "Surface Object Atlas Solid Liquid Paint Noise GenerateMap";

        /// <summary>The main scene's objects for mixes, layers, saving and opening (entries as in Scenes.cs), after its core objects.</summary>
        static readonly string[] MixObjects = LayerTemplate("LayerPrefab", "Off", "Surface")
            .Concat(LayerTemplate("PaintLayerPrefab", "All", "PaintLayer"))
            .Concat(new[] { "Diffuse", "Specular", "Albedo", "Metalness", "Gloss", "Displacement" }.SelectMany(c => new[]
            {
                "PaintLayerPrefab/ChildrenRoot/" + c + ": LayerStackItem ContextHolder",
                "=LayerStackItem#" + c + ".PaintMap: " + c, "=LayerStackItem#" + c + ".Controls: PaintChannel", "=LayerStackItem#" + c + ".hType: Child",
            }))
            .Concat(new[]
            {
                // Which layer types may clip onto each type: a paint layer takes only the paint-aware noise and normal blits.
                "=LayerBlitter.CanClipToSurface: " + AllButScatter, "=LayerBlitter.CanClipToObject: " + AllButScatter,
                "=LayerBlitter.CanClipToAtlas: " + AllButScatter, "=LayerBlitter.CanClipToSolid: " + AllButScatter,
                "=LayerBlitter.CanClipToLiquid: " + AllButScatter, "=LayerBlitter.CanClipToNoise: " + AllButScatter,
                "=LayerBlitter.CanClipToPaint: Noise GenerateMap",
                "=PopupNewProject.LoadRecentCanvas: ProjectsCanvas",
                "!PopupNewProject/Resolution: Dropdown", "+Resolution: 256 px|512 px|1024 px|2048 px|4096 px|8192 px",
                "!PopupNewProject/Workflow: Dropdown", "+Workflow: Specular|Metalness",
                "LayerOrganizer/PBRWorkflowDropdown: Dropdown", "+PBRWorkflowDropdown: Specular|Metalness",
                // A few of the layer controls, each showing the selected layer's value: opacity, blend amount and border, noise.
                "LayerControls/OpacityControls: TweakObject", "LayerControls/OpacityControls/OpacitySlider: SliderInputField",
                "=LayerControls.OpacitySliderInput: OpacitySlider",
                "LayerControls/BlendControls: TweakObject", "=TweakObject#BlendControls.ControlTypes: Surface Atlas Solid Liquid",
                "LayerControls/BlendControls/AmountSlider: SliderInputField", "LayerControls/BlendControls/BorderFadeSlider: SliderInputField",
                "=LayerControls.AmountSliderInput: AmountSlider", "=LayerControls.BorderFadeSliderInput: BorderFadeSlider",
                "LayerControls/UVControls: TweakObject", "=TweakObject#UVControls.ControlTypes: Surface Atlas",
                "LayerControls/UVControls/OffsetUSlider: SliderInputField", "LayerControls/UVControls/OffsetVSlider: SliderInputField",
                "LayerControls/UVControls/RotateSlider: SliderInputField", "LayerControls/UVControls/RepetitionGroup: RectTransform",
                "LayerControls/UVControls/RepetitionGroup/RepetitionSlider: SliderInputField", "LayerControls/UVControls/ScaleGroup: RectTransform",
                "LayerControls/UVControls/ScaleGroup/ScaleSlider: SliderInputField",
                "=LayerControls.OffsetUSliderInput: OffsetUSlider", "=LayerControls.OffsetVSliderInput: OffsetVSlider",
                "=LayerControls.RotateUVSliderInput: RotateSlider", "=LayerControls.RepetitionSliderInput: RepetitionSlider",
                "=LayerControls.ScaleSliderInput: ScaleSlider",
                "LayerControls/NoiseControls: TweakObject", "=TweakObject#NoiseControls.ControlTypes: HeightNoise",
                "LayerControls/NoiseControls/NoiseAmplitudeSlider: SliderInputField", "=LayerControls.NoiseAmplitudeSliderInput: NoiseAmplitudeSlider",
                // The start screen's project and mix rows, and the colour preset menus of layers and brushes.
                "ProjectsCanvas/ProjectsRect: RectTransform", "ProjectsCanvas/ProjectsRect/!ProjectTemplate: Image StudioProject",
                "ProjectsCanvas/ProjectsRect/!ProjectTemplate/DeleteButton: Button",
                "ProjectsCanvas/AssetsRect: RectTransform", "ProjectsCanvas/AssetsRect/!AssetTemplate: Image StudioAsset",
                "LayerControls/LayerColorPresets: PresetMenu", "=PresetMenu#LayerColorPresets.Type: MaterialValuesLayer",
                "=PresetMenu#LayerColorPresets.SelectedPathEvent: LayerControls.LoadMaterialPreset",
                "BrushManager/BrushColorPresets: RectTransform PresetMenu", "=PresetMenu#BrushColorPresets.Type: MaterialValues",
                "=PresetMenu#BrushColorPresets.SelectedPathEvent: BrushManager.LoadColorPreset",
                // A new mix's mesh update rescales through the base layer's mesh scale field, and its workflow picks a
                // view mode of that workflow (both in Scenes.View.cs).
            }).ToArray();

        /// <summary>A layer template that LayerOrganizer copies into the stack: the stack item's parts and its drop zones.</summary>
        static string[] LayerTemplate(string name, string paintMap, string controls)
        {
            var parts = new[]
            {
                "Background: Image", "Label: Text", "ChildrenRoot: RectTransform", "IndentObject: RectTransform", "VisibilityToggle: Toggle",
                "ClippingToggle: Toggle",
                "Icon: Image", "IconBackground: RectTransform", "MaskObject: RectTransform", "MaskObject/MaskImage: Image",
                "DropZoneAbove: HoverClickListener", "DropZoneBelow: HoverClickListener",
            };
            return new[] { "!" + name + ": RectTransform ScanLayer" }.Concat(parts.Select(p => name + "/" + p)).Concat(new[]
            {
                "=LayerStackItem#" + name + ".PossibleDragTargets: LayerStack", "=LayerStackItem#" + name + ".PaintMap: " + paintMap,
                "=LayerStackItem#" + name + ".Controls: " + controls,
                // A drop zone takes the hover while the dragging mouse button is held.
                "=HoverClickListener#" + name + "/DropZoneAbove.RequiredHoverKey: Mouse0",
                "=HoverClickListener#" + name + "/DropZoneBelow.RequiredHoverKey: Mouse0",
            }).ToArray();
        }
    }
}

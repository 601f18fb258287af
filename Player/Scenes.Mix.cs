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
                "+PBRWorkflowDropdown.onValueChanged: LayerOrganizer.SetWorkflow",
                // The layer controls: panels shown for the layer types they fit, each control wired to its setter (the sliders below).
                "LayerControls/OpacityControls: TweakObject",
                "LayerControls/BlendControls: TweakObject", "=TweakObject#BlendControls.ControlTypes: Surface Atlas Solid Liquid",
                "LayerControls/StyleControls: TweakObject", "=TweakObject#StyleControls.ControlTypes: Surface Atlas Solid",
                "LayerControls/StyleControls/BlendModeDropdown: Dropdown", "+BlendModeDropdown: Slopes|Overhangs|Masked",
                "=LayerControls.BlendModeDropdowns: BlendModeDropdown", "+BlendModeDropdown.onValueChanged: LayerControls.SetLayerStyle",
                "LayerControls/MaterialControls: TweakObject", "=TweakObject#MaterialControls.ControlTypes: Surface Atlas Solid Liquid",
                "LayerControls/MaterialControls/SoftenColorsSlider: Slider", "=LayerControls.SoftenColorsSliders: SoftenColorsSlider",
                "LayerControls/FrequencyControls: TweakObject", "=TweakObject#FrequencyControls.ControlTypes: Surface Atlas",
                "LayerControls/UVControls: TweakObject", "=TweakObject#UVControls.ControlTypes: Surface Atlas",
                "LayerControls/UVControls/TilingToggleX: Toggle", "+TilingToggleX.onValueChanged: LayerControls.SetTilingX",
                "LayerControls/UVControls/TilingToggleY: Toggle", "+TilingToggleY.onValueChanged: LayerControls.SetTilingY",
                "LayerControls/UVControls/RepetitionGroup: RectTransform", "LayerControls/UVControls/ScaleGroup: RectTransform",
                "LayerControls/NoiseControls: TweakObject", "=TweakObject#NoiseControls.ControlTypes: HeightNoise",
                "LayerControls/LiquidControls: TweakObject", "=TweakObject#LiquidControls.ControlTypes: Liquid",
                "LayerControls/PaintChannelControls: TweakObject", "=TweakObject#PaintChannelControls.ControlTypes: PaintChannel",
                "LayerControls/PaintChannelControls/LayerMapBlendmode: Dropdown", "+LayerMapBlendmode: Normal|Multiply|Add|Overlay",
                "+LayerMapBlendmode.onValueChanged: LayerControls.SetPaintChannelBlendmode",
            }).Concat(new[]
            {
                // Panel/slider, the LayerControls field, its setter, and the range of the values it sets (whole: a count).
                "OpacityControls/OpacitySlider OpacitySliderInput SetOpacity 0 1",
                "BlendControls/AmountSlider AmountSliderInput SetAmount 0 1", "BlendControls/BorderFadeSlider BorderFadeSliderInput SetBorderFade 0 1",
                "BlendControls/BlurUnderlyingSlider BlurUnderlyingSliderInput SetBlurUnderlying 0 8 whole",
                "StyleControls/BorderDetailsSlider BorderDetailsSliderInput SetBorderDetails 0 1",
                "StyleControls/ReplaceHeightSlider ReplaceHeightSliderInput SetReplaceHeight 0 1",
                "StyleControls/OpacityPushSlider OpacityPushSliderInput SetOpacityPush 0 1",
                "MaterialControls/AverageGlossSlider AverageGlossSliderInput SetAverageGloss 0 1",
                // Frequencies scale the low and high bands (1 keeps them); the balance resets to 6.
                "FrequencyControls/FrequencyHighSlider FrequencyHighSliderInput SetFrequencyHigh 0 2",
                "FrequencyControls/FrequencyLowSlider FrequencyLowSliderInput SetFrequencyLow 0 2",
                "FrequencyControls/FrequencyBalanceSlider FrequencyBalanceSliderInput SetFrequencyBalance 0 10",
                // Offsets in textures, rotation in quarter turns, repetitions up to ten per ground width (set by the code).
                "UVControls/OffsetUSlider OffsetUSliderInput SetOffsetU -1 1", "UVControls/OffsetVSlider OffsetVSliderInput SetOffsetV -1 1",
                "UVControls/RotateSlider RotateUVSliderInput SetRotate 0 4",
                "UVControls/RepetitionGroup/RepetitionSlider RepetitionSliderInput SetRepetitions 1 10 whole",
                "UVControls/ScaleGroup/ScaleSlider ScaleSliderInput SetScale 0.1 10",
                // Noise: the cuts are fractions of half the amplitude.
                "NoiseControls/NoiseAmplitudeSlider NoiseAmplitudeSliderInput SetNoiseAmplitude 0 4",
                "NoiseControls/NoiseFrequencySlider NoiseFrequencySliderInput SetNoiseFrequency 0 10",
                "NoiseControls/NoiseOctavesSlider NoiseOctavesSliderInput SetNoiseOctaves 0 8 whole",
                "NoiseControls/NoiseLacunaritySlider NoiseLacunaritySliderInput SetNoiseLacunarity 0 4",
                "NoiseControls/NoisePersistanceSlider NoisePersistanceSliderInput SetNoisePersistance 0 1",
                "NoiseControls/NoiseLowCutSlider NoiseLowCutSliderInput SetNoiseLowCut -1 1",
                "NoiseControls/NoiseHighCutSlider NoiseHighCutSliderInput SetNoiseHighCut -1 1",
                "NoiseControls/NoiseClampInfluenceSlider NoiseClampInfluenceSliderInput SetNoiseClampInfluence 0 1",
                "LiquidControls/Amount2Slider Amount2SliderInput SetAmount2 0 1", "LiquidControls/BorderFade2Slider BorderFade2SliderInput SetBorderFade2 0 1",
                "LiquidControls/MoistGlossSlider MoistGlossSliderInput SetMoistGloss 0 1",
                "LiquidControls/LiquidSurfaceTurbiditySlider LiquidSurfaceTurbitidySliderInput SetLiquidSurfaceTurbidity 0 1",
                "LiquidControls/LiquidDepthTurbiditySlider LiquidDepthTurbiditySliderInput SetLiquidDepthTurbidity 0 1",
                "LiquidControls/LiquidDarkenSlider LiquidDarkenSliderInput SetLiquidDarken 0 1",
                "LiquidControls/LiquidSurfaceDetailSlider LiquidSurfaceDetailSliderInput SetLiquidSurfaceDetail 0 1",
                // A paint channel's opacity and (displacement) intensity in percent.
                "PaintChannelControls/LayerMapOpacity LayerMapOpacity SetPaintChannelOpacity 0 1",
                "PaintChannelControls/LayerMapIntensity LayerMapIntensity SetPaintDisplacementStrength 0 100",
            }.SelectMany(SliderControl)).Concat(new[]
            {
                // The start screen's project and mix rows, and the colour preset menus of layers and brushes.
                "ProjectsCanvas/ProjectsRect: RectTransform", "ProjectsCanvas/ProjectsRect/!ProjectTemplate: Image StudioProject",
                "ProjectsCanvas/ProjectsRect/!ProjectTemplate/DeleteButton: Button",
                // A project row's name field: an edit ends in the row's Rename.
                "ProjectsCanvas/ProjectsRect/!ProjectTemplate/nameField: InputField", "ProjectsCanvas/ProjectsRect/!ProjectTemplate/nameField/Text: Text",
                "=nameField/InputField.m_TextComponent: Text", "+nameField.onEndEdit: ProjectTemplate.Rename",
                "ProjectsCanvas/AssetsRect: RectTransform", "ProjectsCanvas/AssetsRect/!AssetTemplate: Image StudioAsset",
                "LayerControls/LayerColorPresets: PresetMenu", "=PresetMenu#LayerColorPresets.Type: MaterialValuesLayer",
                "=PresetMenu#LayerColorPresets.SelectedPathEvent: LayerControls.LoadMaterialPreset",
                "BrushManager/BrushColorPresets: RectTransform PresetMenu", "=PresetMenu#BrushColorPresets.Type: MaterialValues",
                "=PresetMenu#BrushColorPresets.SelectedPathEvent: BrushManager.LoadColorPreset",
                // A new mix's mesh update rescales through the base layer's mesh scale field, and its workflow picks a
                // view mode of that workflow (both in Scenes.View.cs).
            }).ToArray();

        /// <summary>A slider with its text field ("Panel/Name Field Setter Min Max [whole]"): its range (its value in it), the
        /// LayerControls field holding it and the LayerControls setter that its value change calls.</summary>
        static string[] SliderControl(string control)
        {
            var w = control.Split(' ');
            string name = w[0].Substring(w[0].LastIndexOf('/') + 1);
            return new[]
            {
                "LayerControls/" + w[0] + ": SliderInputField Slider", "=" + name + "/SliderInputField.slider: " + name,
                "=" + name + "/Slider.m_MinValue: " + w[3], "=" + name + "/Slider.m_MaxValue: " + w[4],
                "=" + name + "/Slider.m_Value: " + (w[3].StartsWith("-") ? "0" : w[3]),
                "=" + name + "/Slider.m_WholeNumbers: " + (w.Length > 5), "=LayerControls." + w[1] + ": " + name,
                "+" + name + ".onValueChanged: LayerControls." + w[2],
            };
        }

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

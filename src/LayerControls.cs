/*
 * Mirrors the selected layer's settings into UI controls and writes user edits back into that
 * layer. ToggleControls decides which TweakObject children are visible for the selected stack
 * item, loads any projection, hexaplanar, paint or layer-map context, and then
 * MatchControlValuesToLayer pushes the layer's values into sliders, toggles, dropdowns and
 * swatches. The public setters store a value on layerOrganizer.SelectedLayer and, while runLoop is
 * on, call TweakControl, which picks between a one-shot full remix, the start of a mouse drag, or
 * a drag step. Update ends a drag when the left mouse button is released, and StoppedTweaking then
 * does the heavier deferred work: reimporting maps, regenerating height noise, re-packing textures
 * and refreshing the layer icon. runLoop and LoadingValues are switched off and on around value
 * loading so that control callbacks fired by that loading store values without starting a remix.
 */
using Slash.Unity.DataBind.Core.Presentation;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Linq;
using System;

public class LayerControls : Singleton<LayerControls>
{
    //Contexts
    public ContextHolder LayerMapContextHolder;
    public ContextHolder PaintLayerContextHolder;
    public ContextHolder HexaplaneContextHolder;
    public ContextHolder HexaplanarContextHolder;

    /// <summary>
    /// True while a context or layer-map values are being loaded into bound controls. The
    /// hexaplanar and paint setters skip their work while it is set, and TweakControl's main
    /// condition requires it to be false. It stays true for one frame after a specific paint map is
    /// selected, until UpdateLayerMapPaintValues clears it.
    /// </summary>
    public bool LoadingValues;



    //Color picker
    SimpleColorPicker colorPicker;

    //Input line up elements
    public SliderInputField[] OpacitySliderInput;
    public SliderInputField[] OffsetUSliderInput;
    public SliderInputField[] OffsetVSliderInput;
    public SliderInputField[] RotateUVSliderInput;
    public SliderInputField[] RepetitionSliderInput;
    public SliderInputField[] ScaleSliderInput;
    public SliderInputField[] AmountSliderInput;
    public SliderInputField[] Amount2SliderInput;
    public SliderInputField[] BorderFadeSliderInput;
    public SliderInputField[] BorderFade2SliderInput;
    public SliderInputField[] BorderDetailsSliderInput;
    public SliderInputField[] ReplaceHeightSliderInput;
    public SliderInputField[] BlurUnderlyingSliderInput;
    public SliderInputField[] AverageGlossSliderInput;
    public SliderInputField[] MoistGlossSliderInput;
    public SliderInputField[] LiquidSurfaceTurbitidySliderInput;
    public SliderInputField[] LiquidDepthTurbiditySliderInput;
    public SliderInputField[] LiquidDarkenSliderInput;
    public SliderInputField[] LiquidSurfaceDetailSliderInput;
    public SliderInputField[] NoiseAmplitudeSliderInput;
    public SliderInputField[] NoiseFrequencySliderInput;
    public SliderInputField[] NoisePersistanceSliderInput;
    public SliderInputField[] NoiseOctavesSliderInput;
    public SliderInputField[] NoiseLacunaritySliderInput;
    public SliderInputField[] NoiseLowCutSliderInput;
    public SliderInputField[] NoiseHighCutSliderInput;
    public SliderInputField[] NoiseClampInfluenceSliderInput;
    public SliderInputField[] FrequencyHighSliderInput;
    public SliderInputField[] FrequencyLowSliderInput;
    public SliderInputField[] FrequencyBalanceSliderInput;
    public SliderInputField[] OpacityPushSliderInput;


    //Layer map
    public SliderInputField LayerMapOpacity;
    public SliderInputField LayerMapIntensity;
    public Dropdown LayerMapBlendmode;

    //Misc input elements
    public Slider[] SoftenColorsSliders;
    public Button[] ResetColorButtons;
    public Button[] ResetSpecularButtons;
    public Button[] ResetGlossButtons;
    public Button[] ResetMetalnessButtons;
    public Button[] ResetRepetitionButtons;
    public Button[] ResetAlbedoButtons;
    public Toggle TilingToggleX;
    public Toggle TilingToggleY;

    public Image[] FlatDiffuseColorImages;
    public Image[] FlatSpecularColorImages;
    public Image[] FlatGlossImages;
    public Image[] FlatMetalnessImages;
    public Image[] FlatAlbedoImages;

    public Dropdown[] BlendModeDropdowns;
    public Text RepetitionsInfo;
    public GameObject ViewOnlineButton;

    public CanvasGroup[] RadiusPreserveDetailMaskingGroup;

    /// <summary>
    /// Collected once in Awake. GetComponentsInChildren without includeInactive only returns
    /// components on objects active at that moment.
    /// </summary>
    private TweakObject[] tweakObjects;

    private LayerOrganizer layerOrganizer;
    private RectTransform myTransform;
    /// <summary>
    /// Holds only the direct children of this panel's RectTransform, as filtered in Awake.
    /// </summary>
    private List<RectTransform> childTransforms = new List<RectTransform>();
    private Mixer mixer;

    //Cache for color picker
    private ScanLayer colorTweakLayer;
    private LayerMap colorTweakMap;

    GroundPlanes groundplanes;

    public Text InfoTemplate;
    List<Text> infoTexts = new List<Text>();

    /// <summary>
    /// Turned off while values are pushed into controls, so setter callbacks fired by those
    /// controls store the value but skip TweakControl and texture re-packing.
    /// MatchControlValuesToLayer and ResetFrequency switch it off and restore it.
    /// </summary>
    bool runLoop;
    /// <summary>
    /// Set by TweakControl when a change arrives with the left mouse button held, and cleared by
    /// Update on release. SetRepetitions also reads it to detect the first callback of a drag.
    /// </summary>
    public bool tweaking;
    /// <summary>
    /// Remembers the adjustTweakedTextures argument of the last TweakControl call, so that
    /// StoppedTweaking re-packs the selected layer once more when the drag ends. It is cleared
    /// after that re-pack.
    /// </summary>
    bool ajustTweakLayerWhileTweaking;
    /// <summary>
    /// Set by UV offset, rotation, scale and tiling changes. StoppedTweaking refreshes the layer
    /// icon once and clears it, so a drag does not redraw the icon on every step.
    /// </summary>
    bool maskDirty;
    PivotBall pivotBall;
    /// <summary>
    /// When not null, StoppedTweaking reimports this layer's maps. That replaces the normal
    /// end-of-drag steps. SetTilingX/Y set it when tiling is turned off and maps were loaded below
    /// working resolution. SetRepetitions sets it when the repetition count moved away from its
    /// value at drag start.
    /// </summary>
    ScanLayer ReloadMapsLayer;

    private void Awake()
    {
        groundplanes = Singleton<GroundPlanes>.Instance;
        colorPicker = FindObjectOfType<SimpleColorPicker>();
        pivotBall = FindObjectOfType<PivotBall>();
        mixer = FindObjectOfType<Mixer>();
        myTransform = GetComponent<RectTransform>();
        layerOrganizer = FindObjectOfType<LayerOrganizer>();
        tweakObjects = GetComponentsInChildren<TweakObject>();
        // GetComponentsInChildren also returns this object's own RectTransform. Its parent is not
        // myTransform, so the test below keeps only direct children.
        var children = GetComponentsInChildren<RectTransform>();
        for (int i = 0; i < children.Length; i++)
        {
            if (children[i].parent == myTransform)
            {
                childTransforms.Add(children[i]);
            }
        }
    }

    private void OnEnable()
    {
        // Awake has already run, so layerOrganizer is set. FirstOrDefault gives null for an empty
        // selection, and ToggleControls then hides every tweak object.
        ToggleControls(layerOrganizer.SelectedLayerStackItems.FirstOrDefault());
    }

    void Update()
    {
        if(Input.GetMouseButtonUp(0))
        {
            // tweaking is cleared before StoppedTweaking runs, so each drag is finished once,
            // however many frames follow the release.
            if(tweaking)
            {
                tweaking = false;

                StoppedTweaking();
            }
        }
    }

    void StoppedTweaking()
    {
        // These flags are read before ReloadMapsLayer is cleared. A null selected layer makes
        // hasTarget and heightNoise false.
        var layer = layerOrganizer.SelectedLayer;
        bool hasTarget = layer && layer.ClipTargetLayer != null;
        bool heightNoise = layer && layer.Settings.Type == ScanLayer.LayerType.Noise;
        bool reimportMaps = ReloadMapsLayer != null;
        // A pending reimport replaces every step in the else branch, including mixer.StopTweaking.
        // The reimport is expected to bring the mix up to date.
        if (reimportMaps)
        {
            ReloadMapsLayer.ReimportMaps();
            ReloadMapsLayer = null;
        }
        else
        {
            if (heightNoise)
                layer.HeightNoiseGenerate();
            // Repeats the re-pack for setters that asked for texture adjustment during the drag,
            // then clears the request so the next drag starts without it.
            if(ajustTweakLayerWhileTweaking)
            {
                LayerPrePacker.Instance.AdjustLayerTextures(layerOrganizer.SelectedLayer);
                ajustTweakLayerWhileTweaking = false;
            }
            // A clipped layer's textures depend on its clip target, so the target is re-packed as
            // well.
            if (hasTarget)
                LayerPrePacker.Instance.AdjustLayerTextures(layerOrganizer.SelectedLayer.ClipTargetLayer);
            mixer.StopTweaking();
        }
        // Runs after either branch, so UV changes that also triggered a reimport still refresh the
        // icon.
        if (maskDirty)
        {
            layerOrganizer.SelectedLayer.SetIcon();
            maskDirty = false;
        }
    }

    public void ToggleControls(LayerStackItem lsi, bool multiselect = false)
    {
        // Painting all maps uses the paint-layer context and is the one case where a multiselect
        // still shows controls.
        bool paintingAllMaps = lsi && lsi.PaintMap == global::PaintingExtensions.SoloMap.All;
        ScanLayer layer = null;
        if (lsi)
        {
            layer = lsi.GetComponent<ScanLayer>();
        }

        // Reads as no item, or a multiselect that is not painting all maps. In both cases every
        // tweak object and the online button are hidden, and no values are loaded.
        if (!lsi || multiselect && !paintingAllMaps)
        {
            for (int i = 0; i < tweakObjects.Length; i++)
            {
                tweakObjects[i].gameObject.SetActive(false);
            }
            ViewOnlineButton.SetActive(false);
        }
        else
        {
            // Only the first matching branch loads a context. Each assignment is wrapped in
            // LoadingValues so setters fired by the bound controls during the assignment do
            // nothing.
            if (lsi.Plane != LayerPrePacker.ProjectionPlane.None)
            {
                LoadingValues = true;
                HexaplaneContextHolder.Context = new ProjectionPlane(lsi.GetComponent<ContextHolder>().Context as ProjectionPlane);
                LoadingValues = false;
            }
            else if (layer && layer.HexaplanarMapped)
            {
                LoadingValues = true;
                HexaplanarContextHolder.Context = new HexaplanarProjectionSettings(layer.Settings.Hexaplanar);
                LoadingValues = false;
            }
            else if (paintingAllMaps)
            {
                LoadingValues = true;
                PaintLayerContextHolder.Context = new PaintLayerSettings(lsi.GetComponent<ScanLayer>().Settings.Paint);
                LoadingValues = false;
            }
            else if (PaintingExtensions.IsSpecificMap(lsi.PaintMap))
            {
                //Assigning the map context is coroutine'd because the control is still deactivated at this point
                LoadingValues = true;
                LayerMap foundMap = lsi.GetComponent<ContextHolder>().Context as LayerMap;
                // LoadingValues is left true here. UpdateLayerMapPaintValues clears it after
                // pushing the blend mode, intensity and opacity one frame later.
                LayerMapContextHolder.Context = new LayerMap(foundMap);

                StartCoroutine(UpdateLayerMapPaintValues(foundMap));
            }
            ScanLayer trackedLayer = lsi.GetComponent<ScanLayer>();
            // An object is shown only when all four tests pass. For example, a hexaplanar-only
            // control on a first, non-hexaplanar layer fails the hexaplanar test and stays hidden
            // even if the other three match.
            for (int i = 0; i < tweakObjects.Length; i++)
            {
                bool controlMatch = ObjectMatchingControlType(lsi, tweakObjects[i]);
                bool layerMatch = ObjectMatchingLayerIndex(trackedLayer, tweakObjects[i]);
                bool hexaplanarMatch = ObjectMatchingHexaplanar(trackedLayer, tweakObjects[i]);
                bool workflowMatch = ObjectMatchingWorkflow(tweakObjects[i]);
                tweakObjects[i].gameObject.SetActive(controlMatch && layerMatch && hexaplanarMatch && workflowMatch);
            }

            // The button needs a layer, a content ID accepted by DatabaseHelper's asset check, and
            // a layer type listed in TypeAllowsViewOnline.
            bool showOnline = trackedLayer != null && DatabaseHelper.IsMegascansAsset(trackedLayer.Settings.ContentID) && TypeAllowsViewOnline(trackedLayer.Settings.Type);
            ViewOnlineButton.SetActive(showOnline);
            if (trackedLayer)
            {
                
                // Runs after the visibility loop because MatchControlValuesToLayer skips controls
                // that are not active in the hierarchy.
                MatchControlValuesToLayer(trackedLayer);
                UpdateLayerInfo(trackedLayer);
            }
            // Unity cannot start a coroutine on an inactive object, so the scroll correction only
            // runs while the panel is shown.
            if (gameObject.activeInHierarchy)
                StartCoroutine(AdjustScrollHeight());
        }
    }

    bool TypeAllowsViewOnline(ScanLayer.LayerType type)
    {
        // Surface, Object, Scatter and Atlas layers return true. Every other type returns false.
        switch (type)
        {
            case ScanLayer.LayerType.Surface:
            case ScanLayer.LayerType.Object:
            case ScanLayer.LayerType.Scatter:
            case ScanLayer.LayerType.Atlas:
                return true;
            default:
                return false;
        }
    }

    IEnumerator UpdateLayerMapPaintValues(LayerMap layerMap)
    {
        // Waits one frame so the layer-map controls activated in ToggleControls are active in the
        // hierarchy before their values are set.
        yield return null;

        // The dropdown index is the enum's integer value, so the dropdown options must follow the
        // blend mode enum order.
        int blendmode = (int)layerMap.BlendMode;
        if (LayerMapBlendmode.gameObject.activeInHierarchy)
            LayerMapBlendmode.value = blendmode;

        if (LayerMapIntensity.gameObject.activeInHierarchy)
            SetSliderValue(LayerMapIntensity, layerMap.Intensity);

        if (LayerMapOpacity.gameObject.activeInHierarchy)
            SetSliderValue(LayerMapOpacity, layerMap.Opacity);
        // Cleared only after the values are written, so the setters bound to these controls ignore
        // the loading writes.
        LoadingValues = false;

    }

    IEnumerator AdjustScrollHeight()
    {
        // Stores the scroll position as a fraction of the content height before the layout
        // changes. For example, y 300 in a height of 1200 gives 0.25. If the height becomes 800
        // after the frame, y is set to 200.
        float scrollValue = myTransform.anchoredPosition.y / myTransform.sizeDelta.y;


        // WaitForEndOfFrame lets the layout pass resize the content for the newly shown or hidden
        // controls before the fraction is reapplied.
        yield return new WaitForEndOfFrame();

        float newScrollHeight = scrollValue * myTransform.sizeDelta.y;
        myTransform.anchoredPosition = new Vector2(myTransform.anchoredPosition.x, newScrollHeight);
    }

    public void GoToTop()
    {
        myTransform.anchoredPosition = new Vector2(myTransform.anchoredPosition.x, 0);
    }

    bool ObjectMatchingWorkflow(TweakObject obj)
    {
        // Both-workflow controls always match. Otherwise a control matches only when its workflow
        // equals the mixer's current metalness or specular mode.
        if (obj.TargetWorkflow == TweakObject.Workflow.Both)
        {
            return true;
        }
        else if (Mixer.UsingMetalnessWorkflow && obj.TargetWorkflow == TweakObject.Workflow.Metalness ||
            (!Mixer.UsingMetalnessWorkflow && obj.TargetWorkflow == TweakObject.Workflow.Specular))
        {
            return true;
        }
        return false;
    }

    bool ObjectMatchingHexaplanar(ScanLayer layer, TweakObject obj)
    {
        // With no scan layer, only controls limited to hexaplanar layers are hidden.
        if (layer == null)
            return !obj.OnlyOnHexaplanar;

        // Hexaplanar layers show only controls flagged for them, including ones not limited to
        // hexaplanar. Other layers hide the hexaplanar-only controls.
        if (layer.HexaplanarMapped)
            return obj.ShowOnHexaplanar;
        else
        {
            if (obj.OnlyOnHexaplanar)
                return false;
            else
                return true;
        }
    }

    bool ObjectMatchingControlType(LayerStackItem lsi, TweakObject obj)
    {
        // An empty ControlTypes list means the object matches every stack item's control type.
        if (obj.ControlTypes.Length == 0)
        {
            return true;
        }
        for (int i = 0; i < obj.ControlTypes.Length; i++)
        {
            if (obj.ControlTypes[i] == lsi.Controls)
            {
                return true;
            }
        }
        return false;
    }

    bool ObjectMatchingLayerIndex(ScanLayer layer, TweakObject obj)
    {
        // Items without a scan layer pass this test.
        if (layer == null)
            return true;

        // The first layer shows objects flagged ShowOnFirstLayer. Every other layer hides those
        // flagged OnlyOnFirstLayer.
        if (layerOrganizer.IsFirstLayer(layer))
            return obj.ShowOnFirstLayer;
        else
            return !obj.OnlyOnFirstLayer;
    }

    void UpdateLayerInfo(ScanLayer layer)
    {
        // With no template assigned, nothing is cleared or built, and RepetitionsInfo and the
        // reset buttons keep their last state.
        if (InfoTemplate)
        {
            // Texts built on the previous call are destroyed first, so repeated calls do not stack
            // lines.
            foreach (var text in infoTexts)
            {
                Destroy(text.gameObject);
            }
            infoTexts.Clear();

            // Only Surface and Atlas layers get info lines. For every other type the list simply
            // ends up empty.
            if (layer.Settings.Type == ScanLayer.LayerType.Surface || layer.Settings.Type == ScanLayer.LayerType.Atlas)
            {
                // The template stays hidden and is only used as the source for clones under the
                // same parent.
                InfoTemplate.gameObject.SetActive(false);
                Text sizeInfo = Instantiate(InfoTemplate, InfoTemplate.transform.parent);
                sizeInfo.gameObject.SetActive(true);
                infoTexts.Add(sizeInfo);
                sizeInfo.text = string.Format("{0}x{1} m surface", layer.ScanAreaVector.x, layer.ScanAreaVector.y);

                Debug.Log("Update info for " + layer.Settings.Label);

                // With no tiling axis the user scale is shown. With either axis tiling, the
                // stretch value from the repetition count is shown instead.
                bool autoTiled = !(layer.Settings.UV.TilingX || layer.Settings.UV.TilingY);
                float usedUVScale = autoTiled ? layer.Settings.UV.Scale : layer.RepetitionsStretchValue;
                // Exact float comparison. For example, 0.85 gives the warning "Scaled to 85.0% of
                // correct size." and enables the reset buttons, while exactly 1 disables them.
                if(usedUVScale == 1)
                {
                    RepetitionsInfo.color = ColorPalette.TextDim;
                    RepetitionsInfo.text = "Layer scale is correct.";
                    foreach (var resetButton in ResetRepetitionButtons)
                    {
                        resetButton.interactable = false;
                    }
                }
                else
                {
                    RepetitionsInfo.color = ColorPalette.Warning;
                    RepetitionsInfo.text = string.Format("Scaled to {0}% of correct size.", (usedUVScale * 100).ToString("F1"));

                    foreach (var resetButton in ResetRepetitionButtons)
                    {
                        resetButton.interactable = true;
                    }
                }

                // One warning line per bad status. The content name has each underscore replaced
                // by " / ", and the status name is spaced into words by TextHelper.
                if(layer.badStatuses != null)
                {
                    foreach (var status in layer.badStatuses)
                    {
                        var additionalInfo = Instantiate(InfoTemplate, InfoTemplate.transform.parent);
                        additionalInfo.gameObject.SetActive(true);
                        infoTexts.Add(additionalInfo);
                        additionalInfo.color = ColorPalette.Warning;
                        additionalInfo.text = string.Format("{0} — {1}", status.Content.ToString().Replace("_", " / "), TextHelper.AddSpacesToSentence(status.Status.ToString()));
                    }
                    // The closing hint is added only when there is at least one bad status and the
                    // content ID passes DatabaseHelper's asset check.
                    if(layer.badStatuses.Length > 0 && DatabaseHelper.IsMegascansAsset(layer.Settings.ContentID))
                    {
                        var finalInfo = Instantiate(InfoTemplate, InfoTemplate.transform.parent);
                        finalInfo.gameObject.SetActive(true);
                        infoTexts.Add(finalInfo);
                        finalInfo.text = "To complement you can click View Online below, download the missing maps and reload the mix.";
                    }

                }
            }

            
        }
    }

    void MatchControlValuesToLayer(ScanLayer layer)
    {
        Debug.Log("Matching controls to " + layer.Settings.Label);
        // Off for the whole method, so setter callbacks fired by the slider and toggle writes
        // below only store values. It is restored at the end.
        runLoop = false;

        if (layer.Settings.UV != null)
        {
            // Tiling is applied first, and UpdateUIBasedOnTilingXY shows either the repetition
            // group or the scale group. That way the activeInHierarchy checks below see the right
            // controls.
            TilingToggleX.isOn = layer.Settings.UV.TilingX;
            TilingToggleY.isOn = layer.Settings.UV.TilingY;
            UpdateUIBasedOnTilingXY();
        }

        // Each loop skips controls that are not active in the hierarchy. Hidden duplicates are
        // filled the next time they are shown and this method runs again.
        foreach (var opacitySlider in OpacitySliderInput)
        {
            if(opacitySlider.gameObject.activeInHierarchy)
                SetSliderValue(opacitySlider, layer.Settings.Opacity);
        }
        foreach (var offsetUSlider in OffsetUSliderInput)
        {
            if (offsetUSlider.gameObject.activeInHierarchy)
                SetSliderValue(offsetUSlider, layer.Settings.UV.OffsetU);
        }
        foreach (var offsetVSlider in OffsetVSliderInput)
        {
            if (offsetVSlider.gameObject.activeInHierarchy)
                SetSliderValue(offsetVSlider, layer.Settings.UV.OffsetV);
        }
        foreach (var rotateUVSlider in RotateUVSliderInput)
        {
            if (rotateUVSlider.gameObject.activeInHierarchy)
                SetSliderValue(rotateUVSlider, layer.Settings.UV.RotateUV);
        }
        foreach (var rotateSlider in RotateUVSliderInput)
        {
            if (rotateSlider.gameObject.activeInHierarchy)
                SetSliderValue(rotateSlider, layer.Settings.UV.RotateUV);
        }
        foreach (var repetitionSlider in RepetitionSliderInput)
        {
            // The maximum is raised before the value is written, including on inactive sliders, so
            // the value is not clamped to an older range. A ground plane width of 20 gives a
            // maximum of 200.
            repetitionSlider.slider.maxValue = groundplanes.Width * 10f;
            if (repetitionSlider.gameObject.activeInHierarchy)
                SetSliderValue(repetitionSlider, layer.Settings.UV.Repetitions);
        }
        foreach (var scaleSlider in ScaleSliderInput)
        {
            if (scaleSlider.gameObject.activeInHierarchy)
                SetSliderValue(scaleSlider, layer.Settings.UV.Scale);
        }
        foreach (var amountSlider in AmountSliderInput)
        {
            if (amountSlider.gameObject.activeInHierarchy)
                SetSliderValue(amountSlider, layer.Settings.Blend.Amount);
        }
        foreach (var amountSlider in Amount2SliderInput)
        {
            if (amountSlider.gameObject.activeInHierarchy)
                SetSliderValue(amountSlider, layer.Settings.Liquid.MoistAmount);
        }
        foreach (var borderSlider in BorderFadeSliderInput)
        {
            if (borderSlider.gameObject.activeInHierarchy)
                SetSliderValue(borderSlider, layer.Settings.Blend.BorderRadius);
        }
        foreach (var borderSlider in BorderFade2SliderInput)
        {
            if (borderSlider.gameObject.activeInHierarchy)
                SetSliderValue(borderSlider, layer.Settings.Liquid.MoistBorder);
        }
        foreach (var borderDetailsSlider in BorderDetailsSliderInput)
        {
            if (borderDetailsSlider.gameObject.activeInHierarchy)
                SetSliderValue(borderDetailsSlider, layer.Settings.Blend.BorderDetails);
        }
        foreach (var heightReplaceSlider in ReplaceHeightSliderInput)
        {
            if (heightReplaceSlider.gameObject.activeInHierarchy)
                SetSliderValue(heightReplaceSlider, layer.Settings.Blend.UseUnderlying);
        }
        foreach (var blurSlider in BlurUnderlyingSliderInput)
        {
            if (blurSlider.gameObject.activeInHierarchy)
                SetSliderValue(blurSlider, layer.Settings.Blend.BlurUnderlying);
        }
        foreach (var glossSlider in AverageGlossSliderInput)
        {
            // The slider shows the red channel of the gloss average color. SetAverageGloss writes
            // the same value to red, green and blue.
            if (glossSlider.gameObject.activeInHierarchy)
                SetSliderValue(glossSlider, layer.Settings.GlossChannel.AverageColor.r);
        }
        foreach (var glossSlider in MoistGlossSliderInput)
        {
            if (glossSlider.gameObject.activeInHierarchy)
                SetSliderValue(glossSlider, layer.Settings.Liquid.MoistGloss);
        }
        foreach (var slider in NoiseAmplitudeSliderInput)
        {
            if (slider.gameObject.activeInHierarchy)
                SetSliderValue(slider, layer.Settings.Noise.Amplitude);
        }
        foreach (var slider in NoiseFrequencySliderInput)
        {
            if (slider.gameObject.activeInHierarchy)
                SetSliderValue(slider, layer.Settings.Noise.Frequency);
        }
        foreach (var slider in NoiseHighCutSliderInput)
        {
            if (slider.gameObject.activeInHierarchy)
                SetSliderValue(slider, layer.Settings.Noise.HighCut);
        }
        foreach (var slider in NoiseLowCutSliderInput)
        {
            if (slider.gameObject.activeInHierarchy)
                SetSliderValue(slider, layer.Settings.Noise.LowCut);
        }
        foreach (var slider in NoiseOctavesSliderInput)
        {
            if (slider.gameObject.activeInHierarchy)
                SetSliderValue(slider, layer.Settings.Noise.Octaves);
        }
        foreach (var slider in NoisePersistanceSliderInput)
        {
            if (slider.gameObject.activeInHierarchy)
                SetSliderValue(slider, layer.Settings.Noise.Persistance);
        }
        foreach (var slider in NoiseLacunaritySliderInput)
        {
            if (slider.gameObject.activeInHierarchy)
                SetSliderValue(slider, layer.Settings.Noise.Lacunarity);
        }
        foreach (var slider in NoiseClampInfluenceSliderInput)
        {
            if (slider.gameObject.activeInHierarchy)
                SetSliderValue(slider, layer.Settings.Noise.ClampInfluence);
        }

        foreach (var slider in LiquidDarkenSliderInput)
        {
            if (slider.gameObject.activeInHierarchy)
                SetSliderValue(slider, layer.Settings.Liquid.Darken);
        }
        foreach (var slider in LiquidSurfaceTurbitidySliderInput)
        {
            if (slider.gameObject.activeInHierarchy)
                SetSliderValue(slider, layer.Settings.Liquid.SurfaceTurbidity);
        }
        foreach (var slider in LiquidSurfaceDetailSliderInput)
        {
            if (slider.gameObject.activeInHierarchy)
                SetSliderValue(slider, layer.Settings.Liquid.SurfaceDetail);
        }
        foreach (var slider in LiquidDepthTurbiditySliderInput)
        {
            if (slider.gameObject.activeInHierarchy)
                SetSliderValue(slider, layer.Settings.Liquid.DepthTurbidity);
        }
        foreach (var slider in OpacityPushSliderInput)
        {
            if (slider.gameObject.activeInHierarchy)
                SetSliderValue(slider, layer.Settings.Blend.BendEdges);
        }
        foreach (var slider in FrequencyBalanceSliderInput)
        {
            if (slider.gameObject.activeInHierarchy)
                SetSliderValue(slider, layer.Settings.Blend.FrequencyBalance);
        }
        foreach (var slider in FrequencyHighSliderInput)
        {
            if (slider.gameObject.activeInHierarchy)
                SetSliderValue(slider, layer.Settings.Blend.FrequencyHigh);
        }
        foreach (var slider in FrequencyLowSliderInput)
        {
            if (slider.gameObject.activeInHierarchy)
                SetSliderValue(slider, layer.Settings.Blend.FrequencyLow);
        }

        //Enable reset color buttons for tweaked layers
        if (layer.Settings.DiffuseChannel != null)
            foreach (var resetColorButton in ResetColorButtons)
                resetColorButton.interactable = layer.Settings.DiffuseChannel.IsColorTweaked();

        if (layer.Settings.SpecularChannel != null)
            foreach (var resetSpecularButton in ResetSpecularButtons)
                resetSpecularButton.interactable = layer.Settings.SpecularChannel.IsColorTweaked();

        if (layer.Settings.GlossChannel != null)
            foreach (var resetGlossButton in ResetGlossButtons)
                resetGlossButton.interactable = layer.Settings.GlossChannel.IsColorTweaked();

        if (layer.Settings.MetalnessChannel != null)
            foreach (var resetMetalnessButton in ResetMetalnessButtons)
                resetMetalnessButton.interactable = layer.Settings.MetalnessChannel.IsColorTweaked();

        if (layer.Settings.AlbedoChannel != null)
            foreach (var resetAlbedoButton in ResetAlbedoButtons)
                resetAlbedoButton.interactable = layer.Settings.AlbedoChannel.IsColorTweaked();


        // Swatches show each channel's current average color. Null channels are skipped, as with
        // the reset buttons.
        if (layer.Settings.DiffuseChannel != null)
            foreach (var swatch in FlatDiffuseColorImages)
                swatch.color = layer.Settings.DiffuseChannel.AverageColor;

        if (layer.Settings.SpecularChannel != null)
            foreach (var swatch in FlatSpecularColorImages)
                swatch.color = layer.Settings.SpecularChannel.AverageColor;

        if (layer.Settings.GlossChannel != null)
            foreach (var swatch in FlatGlossImages)
                swatch.color = layer.Settings.GlossChannel.AverageColor;

        if (layer.Settings.MetalnessChannel != null)

            foreach (var swatch in FlatMetalnessImages)
                swatch.color = layer.Settings.MetalnessChannel.AverageColor;

        if (layer.Settings.AlbedoChannel != null)
            foreach (var swatch in FlatAlbedoImages)
                swatch.color = layer.Settings.AlbedoChannel.AverageColor;

        foreach (var dropdown in BlendModeDropdowns)
        {
            // IsActive also covers the dropdown's own enabled state, not only the hierarchy.
            if (dropdown.IsActive())
                dropdown.value = (int)layer.Settings.Blend.LayerStyle;
        }

        // Dims or enables the radius and preserve-detail groups to match the current layer style.
        if (layer.Settings.Blend != null)
            UpdateRadiusPreserveDetails();

        runLoop = true;
    }

    void SetSliderValue(SliderInputField sliderInput, float value)
    {
        // The value is passed to FieldInput as text, the same route as typed input, so the control
        // raises its own change callback and reaches the matching setter.
        sliderInput.FieldInput(value.ToString());
    }

    #region Value change functions

    /// <summary>
    /// Setters in this region share one pattern: write the selected layer's setting, then call
    /// TweakControl only while runLoop is on. A true first argument also moves the pivot ball to
    /// the UV offset.
    /// </summary>
    public void SetReplaceHeight(float input)
    {
        layerOrganizer.SelectedLayer.Settings.Blend.UseUnderlying = input;

        if (runLoop)
            TweakControl(true);
    }

    public void SetOpacity(float input)
    {
        layerOrganizer.SelectedLayer.Settings.Opacity = input;

        if (runLoop)
            TweakControl(true);
    }

    public void SetLiquidSurfaceTurbidity(float input)
    {
        layerOrganizer.SelectedLayer.Settings.Liquid.SurfaceTurbidity = input;

        if (runLoop)
            TweakControl(true);
    }

    public void SetLiquidDepthTurbidity(float input)
    {
        layerOrganizer.SelectedLayer.Settings.Liquid.DepthTurbidity = input;

        if (runLoop)
            TweakControl(true);
    }

    public void SetLiquidDarken(float input)
    {
        layerOrganizer.SelectedLayer.Settings.Liquid.Darken = input;

        if (runLoop)
            TweakControl(true);
    }

    public void SetAverageGloss(float input)
    {

        var layer = layerOrganizer.SelectedLayer;

        // The gloss value becomes a gray color with full alpha. For example, 0.4 gives (0.4, 0.4,
        // 0.4, 1).
        layer.Settings.GlossChannel.AverageColor = new Color(input, input, input, 1f);

        // Liquid and Solid layers use flat source maps. The original is updated too, so a later
        // reset returns to this value, and the gloss source texture is refilled with the new
        // color.
        if (layer.Settings.Type == ScanLayer.LayerType.Liquid || layer.Settings.Type == ScanLayer.LayerType.Solid)
        {
            layer.Settings.GlossChannel.AverageColorOriginal = layer.Settings.GlossChannel.AverageColor;
            TextureHelper.FlattenRenderTexture(layer.SourceGloss, layer.Settings.GlossChannel.AverageColor);
        }

        if (runLoop)
        {
            // Re-packing comes before TweakControl so the mixer sees the new gloss on this step.
            LayerPrePacker.Instance.AdjustLayerTextures(layerOrganizer.SelectedLayer);
            TweakControl(true);
        }
    }

    public void SetMoistGloss(float input)
    {
        // Re-packs the layer on each change while runLoop is on, like SetAverageGloss.
        layerOrganizer.SelectedLayer.Settings.Liquid.MoistGloss = input;

        if (runLoop)
        {
            LayerPrePacker.Instance.AdjustLayerTextures(layerOrganizer.SelectedLayer);
            TweakControl(true);
        }
    }

    public void SetTilingX(bool value)
    {
        var layer = layerOrganizer.SelectedLayer;
        layer.Settings.UV.TilingX = value;
        // The UI swap between the repetition and scale groups runs even while runLoop is off, so
        // loading a layer also shows the right group.
        UpdateUIBasedOnTilingXY();

        if (runLoop)
        {
            //RE-IMPORTING AND RE-GENERATING MAPS
            TweakControl(true);
            maskDirty = true;
            // Turning off the last tiling axis can need higher-resolution maps. If X goes off with
            // Y already off, and the last load used 1024 while the working resolution is 2048, the
            // layer is marked for reimport on mouse release. Otherwise it is re-packed now.
            bool mapsNeedMoreResolution = !value && !layer.Settings.UV.TilingY;
            if(mapsNeedMoreResolution && layer.LastAttemptedLoadResolution < Mixer.Instance.WorkingResolution)
            {
                ReloadMapsLayer = layer;
            }
            else
            {
                LayerPrePacker.Instance.AdjustLayerTextures(layer);
            }
        }
    }

    public void SetTilingY(bool value)
    {
        var layer = layerOrganizer.SelectedLayer;
        layer.Settings.UV.TilingY = value;
        UpdateUIBasedOnTilingXY();

        if (runLoop)
        {
            //RE-IMPORTING AND RE-GENERATING MAPS
            TweakControl(true);
            maskDirty = true;
            // Mirrors SetTilingX with the axes swapped.
            bool mapsNeedMoreResolution = !value && !layer.Settings.UV.TilingX;
            if (mapsNeedMoreResolution && layer.LastAttemptedLoadResolution < Mixer.Instance.WorkingResolution)
            {
                ReloadMapsLayer = layer;
            }
            else
            {
                LayerPrePacker.Instance.AdjustLayerTextures(layer);
            }
        }
    }

    void UpdateUIBasedOnTilingXY()
    {
        // Reads the tiling flags already written to the layer, so callers must set them first.
        var layer = layerOrganizer.SelectedLayer;


        // Rotation is whole numbers only while tiling, and only the first rotation slider is
        // switched.
        bool anyTilingAxis = layer.Settings.UV.TilingX || layer.Settings.UV.TilingY;
        bool noAxisTiles = !anyTilingAxis;

        //Rotate control to restict input to integers when tiling - you can rotate after tiling to avoid repetitions in noisy directions
        RotateUVSliderInput.First().slider.wholeNumbers = anyTilingAxis;

        //Repetitions control (tiling)
        RepetitionSliderInput.First().transform.parent.gameObject.SetActive(anyTilingAxis);

        //Scale controls (noTiling)
        ScaleSliderInput.First().transform.parent.gameObject.SetActive(noAxisTiles);


        // Refreshes the repetition sliders as soon as tiling turns on, using the same maximum of
        // ten times the ground plane width as MatchControlValuesToLayer.
        if (anyTilingAxis)
        {
            foreach (var repetitionSlider in RepetitionSliderInput)
            {
                repetitionSlider.slider.maxValue = groundplanes.Width * 10f;
                if (repetitionSlider.gameObject.activeInHierarchy)
                    SetSliderValue(repetitionSlider, layer.Settings.UV.Repetitions);
            }
        }

        // Updates the scale info text and reset buttons for the new tiling state.
        UpdateLayerInfo(layerOrganizer.SelectedLayer);
        
    }


    public void SetOffsetU(float input)
    {
        // The offset, rotation and scale setters re-pack the layer on each change and mark the
        // mask dirty, so the icon is refreshed once the drag ends.
        layerOrganizer.SelectedLayer.Settings.UV.OffsetU = input;
        if (runLoop)
        {
            LayerPrePacker.Instance.AdjustLayerTextures(layerOrganizer.SelectedLayer);
            TweakControl(true);
            maskDirty = true;
        }
    }

    public void SetOffsetV(float input)
    {
        layerOrganizer.SelectedLayer.Settings.UV.OffsetV = input;
        if (runLoop)
        {
            LayerPrePacker.Instance.AdjustLayerTextures(layerOrganizer.SelectedLayer);
            TweakControl(true);
            maskDirty = true;
        }
    }

    public void SetRotate(float input)
    {
        layerOrganizer.SelectedLayer.Settings.UV.RotateUV = input;
        if (runLoop)
        {
            LayerPrePacker.Instance.AdjustLayerTextures(layerOrganizer.SelectedLayer);
            TweakControl(true);
            maskDirty = true;
        }
    }

    public void SetScale(float input)
    {
        layerOrganizer.SelectedLayer.Settings.UV.Scale = input;
        // The stretch value is recomputed before UpdateLayerInfo reads it.
        layerOrganizer.SelectedLayer.UpdateStretchValue();
        if (runLoop)
        {
            LayerPrePacker.Instance.AdjustLayerTextures(layerOrganizer.SelectedLayer);
            TweakControl(true);
            maskDirty = true;
        }
        // Runs even while runLoop is off, so the scale info stays current during loading.
        UpdateLayerInfo(layerOrganizer.SelectedLayer);
    }

    /// <summary>
    /// The repetition count at the start of the current drag. SetRepetitions compares against it to
    /// decide whether maps must be reimported.
    /// </summary>
    float repetitionsOnMouseDown;

    public void SetRepetitions(float input)
    {
        // The first callback of a drag comes with the mouse held and tweaking still false.
        // TweakControl sets tweaking afterwards, so later steps of the drag keep this baseline.
        if (Input.GetMouseButton(0) && !tweaking)
        {
            repetitionsOnMouseDown = layerOrganizer.SelectedLayer.Settings.UV.Repetitions;
        }
        bool changedRepetitions = input != repetitionsOnMouseDown;

        // The count is stored as an integer by truncation, so 12.7 becomes 12.
        layerOrganizer.SelectedLayer.Settings.UV.Repetitions = (int)input;
        layerOrganizer.SelectedLayer.UpdateStretchValue();
        UpdateLayerInfo(layerOrganizer.SelectedLayer);
        if (runLoop)
        {

            // A drag that ends back on its starting count clears the pending reimport. Any other
            // count leaves the layer marked, and StoppedTweaking reimports it on release.
            if (changedRepetitions)
                ReloadMapsLayer = layerOrganizer.SelectedLayer;
            else
                ReloadMapsLayer = null;
            LayerPrePacker.Instance.AdjustLayerTextures(layerOrganizer.SelectedLayer);
            TweakControl(true);
        }
    }

    public void SetBorderFade(float input)
    {
        // Border fade and the remaining blend and liquid setters call TweakControl without moving
        // the pivot ball.
        layerOrganizer.SelectedLayer.Settings.Blend.BorderRadius = input;

        if (runLoop)
            TweakControl(true);
    }

    public void SetBorderFade2(float input)
    {
        layerOrganizer.SelectedLayer.Settings.Liquid.MoistBorder = input;

        if (runLoop)
            TweakControl(true);
    }

    public void SetAmount(float input)
    {
        layerOrganizer.SelectedLayer.Settings.Blend.Amount = input;

        if (runLoop)
            TweakControl(false);
    }

    public void SetAmount2(float input)
    {
        layerOrganizer.SelectedLayer.Settings.Liquid.MoistAmount = input;

        if (runLoop)
            TweakControl(false);
    }

    public void SetBorderDetails(float input)
    {
        layerOrganizer.SelectedLayer.Settings.Blend.BorderDetails = input;

        if (runLoop)
            TweakControl(false);
    }

    public void SetBlurUnderlying(float input)
    {
        layerOrganizer.SelectedLayer.Settings.Blend.BlurUnderlying = input;

        if (runLoop)
            TweakControl(false);
    }

    public void SetLiquidSurfaceDetail(float input)
    {
        layerOrganizer.SelectedLayer.Settings.Liquid.SurfaceDetail = input;
        if (runLoop)
            TweakControl(false);
    }
    public void SetNoiseAmplitude(float val)
    {
        // A zero seed with a positive amplitude gets a random seed first, so the first noise
        // generated is seeded.
        if (layerOrganizer.SelectedLayer.Settings.Noise.Seed == 0 && val > 0)
        {
            layerOrganizer.SelectedLayer.HeightNoiseRandomizeSeed();
            Debug.Log("New random seed " + layerOrganizer.SelectedLayer.Settings.Noise.Seed);
        }

        layerOrganizer.SelectedLayer.Settings.Noise.Amplitude = val;

        if (runLoop)
        {
            // The drag state is passed to the generator, and StoppedTweaking generates again on
            // release for noise layers.
            layerOrganizer.SelectedLayer.HeightNoiseGenerate(tweaking);
            TweakControl(false);
        }
    }
    public void SetNoiseFrequency(float val)
    {
        layerOrganizer.SelectedLayer.Settings.Noise.Frequency = val;
        // With zero amplitude the value is only stored. The noise is regenerated the next time the
        // amplitude is raised.
        if (layerOrganizer.SelectedLayer.Settings.Noise.Amplitude > 0)
        {
            if (runLoop)
                layerOrganizer.SelectedLayer.HeightNoiseGenerate(tweaking);
            if (runLoop)
                TweakControl(false);
        }
    }
    public void SetNoiseLowCut(float val)
    {
        layerOrganizer.SelectedLayer.Settings.Noise.LowCut = val;
        if (layerOrganizer.SelectedLayer.Settings.Noise.Amplitude > 0)
        {
            if (runLoop)
                layerOrganizer.SelectedLayer.HeightNoiseGenerate(tweaking);
            if (runLoop)
                TweakControl(false);
        }
    }
    public void SetNoiseHighCut(float val)
    {
        layerOrganizer.SelectedLayer.Settings.Noise.HighCut = val;
        if (layerOrganizer.SelectedLayer.Settings.Noise.Amplitude > 0)
        {
            if (runLoop)
                layerOrganizer.SelectedLayer.HeightNoiseGenerate(tweaking);
            if (runLoop)
                TweakControl(false);
        }
    }
    public void SetNoiseOctaves(float val)
    {
        // Octaves are rounded to the nearest integer, so 4.6 becomes 5.
        layerOrganizer.SelectedLayer.Settings.Noise.Octaves = Mathf.RoundToInt(val);
        if (layerOrganizer.SelectedLayer.Settings.Noise.Amplitude > 0)
        {
            if (runLoop)
                layerOrganizer.SelectedLayer.HeightNoiseGenerate(tweaking);
            if (runLoop)
                TweakControl(false);
        }
    }
    public void SetNoisePersistance(float val)
    {
        layerOrganizer.SelectedLayer.Settings.Noise.Persistance = val;
        if (layerOrganizer.SelectedLayer.Settings.Noise.Amplitude > 0)
        {
            if (runLoop)
                layerOrganizer.SelectedLayer.HeightNoiseGenerate(tweaking);
            if (runLoop)
                TweakControl(false);
        }
    }
    public void SetNoiseLacunarity(float val)
    {
        layerOrganizer.SelectedLayer.Settings.Noise.Lacunarity = val;
        if (layerOrganizer.SelectedLayer.Settings.Noise.Amplitude > 0)
        {
            if (runLoop)
                layerOrganizer.SelectedLayer.HeightNoiseGenerate(tweaking);
            if (runLoop)
                TweakControl(false);
        }
    }

    public void SetNoiseClampInfluence(float val)
    {
        layerOrganizer.SelectedLayer.Settings.Noise.ClampInfluence = val;
        if (layerOrganizer.SelectedLayer.Settings.Noise.Amplitude > 0)
        {
            if (runLoop)
                layerOrganizer.SelectedLayer.HeightNoiseGenerate(tweaking);
            if (runLoop)
                TweakControl(false);
        }
    }

    public void SetOpacityPush(float input)
    {
        // The opacity push control writes the blend BendEdges value, and moves the pivot ball like
        // the other setters that pass true.
        layerOrganizer.SelectedLayer.Settings.Blend.BendEdges = input;

        if (runLoop)
            TweakControl(true);
    }

    public void SetFrequencyBalance(float input)
    {
        layerOrganizer.SelectedLayer.Settings.Blend.FrequencyBalance = input;

        // The frequency setters pass adjustTweakedTextures, so the layer is re-packed on each step
        // and again when the drag ends.
        if (runLoop)
            TweakControl(false, true);
    }

    public void SetFrequencyLow(float input)
    {
        layerOrganizer.SelectedLayer.Settings.Blend.FrequencyLow = input;

        if (runLoop)
            TweakControl(false, true);
    }

    public void SetFrequencyHigh(float input)
    {
        layerOrganizer.SelectedLayer.Settings.Blend.FrequencyHigh = input;

        if (runLoop)
            TweakControl(false, true);
    }

    public void SetLayerStyle(int index)
    {
        var layer = layerOrganizer.SelectedLayer;
        // The dropdown index is cast directly to the layer style enum, so option order must follow
        // the enum.
        layer.Settings.Blend.LayerStyle = (ScanLayer.LayerStyle)index;

        if (runLoop)
            TweakControl(false);

        // The stack is redrawn even while runLoop is off.
        layerOrganizer.RedrawLayerStackUI();
    }

    void UpdateRadiusPreserveDetails()
    {
        bool maskLayerStyle = layerOrganizer.SelectedLayer.Settings.Blend.LayerStyle == ScanLayer.LayerStyle.Masked;

        foreach (var group in RadiusPreserveDetailMaskingGroup)
        {
            // In the Masked style these groups are dimmed to 0.3 alpha and made non-interactive.
            // Every other style restores full alpha and input.
            group.alpha = maskLayerStyle ? 0.3f : 1f;
            group.interactable = !maskLayerStyle;
        }
    }

    public void ResetFrequency()
    {
        // runLoop is saved and turned off, so the slider writes and setter calls below store
        // values without triggering a remix each. One re-pack and one full update follow if it was
        // on.
        bool lastRunLoop = runLoop;
        runLoop = false;
        foreach (var freqH in FrequencyHighSliderInput)
        {
            SetSliderValue(freqH, 1);
        }

        foreach (var freqL in FrequencyLowSliderInput)
        {
            SetSliderValue(freqL, 1);
        }

        foreach (var freqBalance in FrequencyBalanceSliderInput)
        {
            SetSliderValue(freqBalance, 6);
        }
        // The setters are also called directly, so the layer settings get 1, 1 and 6 even if the
        // slider callbacks do not reach them.
        SetFrequencyHigh(1);
        SetFrequencyLow(1);
        SetFrequencyBalance(6);
        runLoop = lastRunLoop;
        if(runLoop)
        {
            LayerPrePacker.Instance.AdjustLayerTextures(layerOrganizer.SelectedLayer);
            mixer.TotalUpdate();
        }
    }

    public void HeightNoiseRegenerate()
    {
        // With zero amplitude nothing is regenerated.
        if (layerOrganizer.SelectedLayer.Settings.Noise.Amplitude != 0)
        {
            layerOrganizer.SelectedLayer.HeightNoiseRegenerate();
            if (runLoop)
                mixer.TotalUpdate();
        }
    }

    public void ResetRepetitions()
    {
        // The baseline is matched to the ideal value after the reset, so the slider callbacks
        // that follow do not count as a changed repetition.
        layerOrganizer.SelectedLayer.UseIdealRepetitions();
        repetitionsOnMouseDown = layerOrganizer.SelectedLayer.Settings.UV.Repetitions;
        UpdateLayerInfo(layerOrganizer.SelectedLayer);
        // All repetition sliders get the ideal count. Only the active scale sliders are set back
        // to 1.
        foreach (var repetitionSlider in RepetitionSliderInput)
        {
            SetSliderValue(repetitionSlider, layerOrganizer.SelectedLayer.Settings.UV.Repetitions);
        }
        foreach (var scaleSlider in ScaleSliderInput)
        {
            if (scaleSlider.gameObject.activeInHierarchy)
                SetSliderValue(scaleSlider, 1);
        }
    }

    public void ResetDiffuse()
    {
        // The color reset helpers all run ResetColor as a coroutine for the selected layer's
        // channel.
        StartCoroutine(ResetColor(layerOrganizer.SelectedLayer, layerOrganizer.SelectedLayer.Settings.DiffuseChannel));
    }

    public void ResetSpecular()
    {
        StartCoroutine(ResetColor(layerOrganizer.SelectedLayer, layerOrganizer.SelectedLayer.Settings.SpecularChannel));
    }

    public void ResetGloss()
    {
        StartCoroutine(ResetColor(layerOrganizer.SelectedLayer, layerOrganizer.SelectedLayer.Settings.GlossChannel));
    }

    public void ResetMetalness()
    {
        StartCoroutine(ResetColor(layerOrganizer.SelectedLayer, layerOrganizer.SelectedLayer.Settings.MetalnessChannel));
    }

    public void ResetAlbedo()
    {
        StartCoroutine(ResetColor(layerOrganizer.SelectedLayer, layerOrganizer.SelectedLayer.Settings.AlbedoChannel));
    }

    /// <summary>
    /// Restores a channel's average color and refreshes the controls at once. The full mixer update
    /// is delayed until the end of the frame.
    /// </summary>
    IEnumerator ResetColor(ScanLayer layer, LayerMap map)
    {
        //if there's an open picker window, close it
        if (colorPicker.VisibleStuff.activeSelf)
            colorPicker.CloseMe();

        // The original average color is the value the reset returns to. The flat-map setters
        // update it so that later resets keep the chosen color.
        map.AverageColor = map.AverageColorOriginal;

        LayerPrePacker.Instance.AdjustLayerTextures(layer);

        layer.SetIcon();

        //Update enabled buttons
        layerOrganizer.SelectedLayerStackItems.ForEach(lsi => ToggleControls(lsi));

        yield return new WaitForEndOfFrame();
        mixer.TotalUpdate();
    }

    public void DeletingLayer(ScanLayer layer)
    {
        // Closes the picker only when it targets the layer being deleted.
        if (layer == colorTweakLayer)
        {
            colorPicker.CloseMe();
        }
    }
    #endregion

    #region Live color maps
    public void SelectAlbedoColor()
    {
        // The Select helpers open the picker on a channel of the selected layer. Gloss and
        // metalness open it in grayscale mode.
        PickMapColor(layerOrganizer.SelectedLayer, layerOrganizer.SelectedLayer.Settings.AlbedoChannel);
    }

    public void SelectDiffuseColor()
    {
        PickMapColor(layerOrganizer.SelectedLayer, layerOrganizer.SelectedLayer.Settings.DiffuseChannel);
    }

    public void SelectSpecularColor()
    {
        PickMapColor(layerOrganizer.SelectedLayer, layerOrganizer.SelectedLayer.Settings.SpecularChannel);
    }

    public void SelectGlossColor()
    {
        PickMapColor(layerOrganizer.SelectedLayer, layerOrganizer.SelectedLayer.Settings.GlossChannel, true);
    }

    public void SelectMetalnessColor()
    {
        PickMapColor(layerOrganizer.SelectedLayer, layerOrganizer.SelectedLayer.Settings.MetalnessChannel, true);
    }

    private void PickMapColor(ScanLayer tweakLayer, LayerMap tweakMap, bool grayscale = false)
    {
        //If we've opened a new target, use the new reset event
        if (colorTweakLayer != tweakLayer || colorTweakMap != tweakMap)
        {

            if (colorPicker.VisibleStuff.activeSelf)
            {
                // The previous target's preview is reverted before retargeting, so it does not
                // keep an unapplied color.
                colorPicker.Revert();
                colorPicker.InstantClose();
                colorTweakLayer = tweakLayer;
                colorTweakMap = tweakMap;
                colorPicker.Initialize(
                    ColorPickerPreview,
                    ColorPickerApplied,
                    tweakMap.AverageColor,
                    grayscale,
                ()=>ResetColorTweakLayer());
                return;
            }
        }
        //If re-targeting the same layer, just bring it to the front
        if (colorTweakLayer == tweakLayer && colorTweakMap == tweakMap && colorPicker.VisibleStuff.activeSelf)
        {
            //De-activate and activate place the object at the end of the heirarchy
            colorPicker.VisibleStuff.SetActive(false);
            colorPicker.VisibleStuff.SetActive(true);
        }
        //If this object wasn't active, set it up
        else
        {
            // Opens the picker fresh. The reset callback nulls colorTweakLayer, which turns the
            // preview and apply callbacks into no-ops.
            colorTweakLayer = tweakLayer;
            colorTweakMap = tweakMap;
            colorPicker.Initialize(
                ColorPickerPreview,
                ColorPickerApplied,
                tweakMap.AverageColor,
                grayscale,
                ()=>ResetColorTweakLayer());
        }
    }

    void ColorPickerPreview(Color previewColor)
    {
        if (colorTweakLayer == null)
            return;
        // Previews write straight into the map's average color, so the mixer can show the change
        // before it is applied.
        colorTweakMap.AverageColor = previewColor;
        // Liquid and Solid layers take their color from flat source textures, so those are rebuilt
        // for each preview.
        if (colorTweakLayer.Settings.Type == ScanLayer.LayerType.Liquid || colorTweakLayer.Settings.Type == ScanLayer.LayerType.Solid)
            UpdateFlatMap(colorTweakLayer, previewColor);

        // The picker's layer is passed explicitly, so a preview still tweaks that layer even after
        // the selection has changed.
        TweakControl(false, true, colorTweakLayer);
    }

    void ColorPickerApplied(Color newColor)
    {
        if (colorTweakLayer == null)
            return;
        colorTweakMap.AverageColor = newColor;
        colorTweakLayer.SetIcon();

        if (colorTweakLayer.Settings.Type == ScanLayer.LayerType.Liquid || colorTweakLayer.Settings.Type == ScanLayer.LayerType.Solid)
            UpdateFlatMap(colorTweakLayer, newColor);

        // The controls are only refreshed when the edited layer is still the selected one.
        if(layerOrganizer.SelectedLayer == colorTweakLayer)
            MatchControlValuesToLayer(colorTweakLayer);
        LayerPrePacker.Instance.AdjustLayerTextures(colorTweakLayer);
        // A clip target depends on this layer, so it is re-packed too.
        if (colorTweakLayer.ClipTargetLayer)
        {
            LayerPrePacker.Instance.AdjustLayerTextures(colorTweakLayer.ClipTargetLayer);
        }

        if (runLoop)
        {
            mixer.TotalUpdate();
        }
    }

    void ResetColorTweakLayer()
    {
        colorTweakLayer = null;
    }

    void UpdateFlatMap(ScanLayer colorTweakLayer, Color newColor)
    {

        // The map type of the picker's map picks the texture. Metalness leaves textures alone.
        // Color maps are filled with the linear color in ARGBHalf, and gloss with the color as is
        // in single-channel RHalf. Each case also updates the original color used by resets.
        switch (colorTweakMap.MapType)
        {
            case StandardMap.MapType.Metalness:
                break;
            case StandardMap.MapType.Diffuse:
                colorTweakLayer.SourceDiffuse = TextureHelper.FlatRenderTexture(newColor.linear, RenderTextureFormat.ARGBHalf);
                colorTweakLayer.Settings.DiffuseChannel.AverageColorOriginal = newColor;
                break;
            case StandardMap.MapType.Albedo:
                colorTweakLayer.SourceAlbedo = TextureHelper.FlatRenderTexture(newColor.linear, RenderTextureFormat.ARGBHalf);
                colorTweakLayer.Settings.AlbedoChannel.AverageColorOriginal = newColor;
                break;
            case StandardMap.MapType.Specular:
                colorTweakLayer.SourceSpecular = TextureHelper.FlatRenderTexture(newColor.linear, RenderTextureFormat.ARGBHalf);
                colorTweakLayer.Settings.SpecularChannel.AverageColorOriginal = newColor;
                break;
            case StandardMap.MapType.Gloss:
                colorTweakLayer.SourceGloss = TextureHelper.FlatRenderTexture(newColor, RenderTextureFormat.RHalf);
                colorTweakLayer.Settings.GlossChannel.AverageColorOriginal = newColor;
                break;
            default:
                Debug.LogError("Tweaking unimplemented color");
                break;
        }
    }
    #endregion

    public void LoadMaterialPreset(string path)
    {
        // An exception anywhere in loading or applying the preset is logged as a warning, and the
        // remaining steps are skipped. Steps already done stay applied.
        try
        {
            var layer = layerOrganizer.SelectedLayer;
            bool flatLayer = layer.Settings.Type == ScanLayer.LayerType.Solid || layer.Settings.Type == ScanLayer.LayerType.Liquid;
            MaterialValues matVals = MaterialValues.Load(path);
            // Flat Solid and Liquid layers also get new flat source maps, because their textures
            // come from these colors.
            layerOrganizer.SelectedLayer.Settings.SetAverageReflectance(matVals, flatLayer);
            if(flatLayer)
                layerOrganizer.AssignFlatMaps(layer);
            MatchControlValuesToLayer(layer);
            layer.SetIcon();
            LayerPrePacker.Instance.AdjustLayerTextures(layer);
            // Called directly to run the end-of-drag work at once: noise, re-pack, stop tweaking
            // and icon refresh.
            StoppedTweaking();
        }
        catch (Exception e)
        {
            Debug.LogWarning("Skipping MaterialValues Preset at " + path + " \n" + e.Message);
        }
    }

    public void ResetAllColors()
    {
        // Follows the same order as LoadMaterialPreset: change settings, refresh controls,
        // re-pack, then finish through StoppedTweaking.
        layerOrganizer.SelectedLayer.Settings.ResetAllAverageColors();
        MatchControlValuesToLayer(layerOrganizer.SelectedLayer);
        LayerPrePacker.Instance.AdjustLayerTextures(layerOrganizer.SelectedLayer);
        StoppedTweaking();
    }

    /// <summary>
    /// Interaction from Hexaplanar Context
    /// </summary>
    /// <param name="value"></param>
    public void SetHexaplanarRadius(float value)
    {
        // Skipped while the hexaplanar context is being assigned in ToggleControls, so the loaded
        // values are not written back. Each accepted change re-packs the layer.
        if (layerOrganizer && !LoadingValues)
        {
            var lsi = layerOrganizer.SelectedLayerStackItems[0];
            ScanLayer layer = layerOrganizer.SelectedLayer;
            layer.Settings.Hexaplanar.Radius = value;
            LayerPrePacker.Instance.AdjustLayerTextures(layer);
            if (runLoop)
                TweakControl(false);
        }
    }

    /// <summary>
    /// Interaction from Hexaplanar Context
    /// </summary>
    /// <param name="value"></param>
    public void SetHexaplanarHeightInfluence(float value)
    {
        if (layerOrganizer && !LoadingValues)
        {
            var lsi = layerOrganizer.SelectedLayerStackItems[0];
            ScanLayer layer = layerOrganizer.SelectedLayer;
            layer.Settings.Hexaplanar.HeightInfluence = value;
            LayerPrePacker.Instance.AdjustLayerTextures(layer);
            if (runLoop)
                TweakControl(false);
        }
    }

    /// <summary>
    /// Interaction from Hexaplanar Context
    /// </summary>
    /// <param name="value"></param>
    public void SetHexaplanarScale(float value)
    {
        if (layerOrganizer && !LoadingValues)
        {
            var lsi = layerOrganizer.SelectedLayerStackItems[0];
            ScanLayer layer = layerOrganizer.SelectedLayer;
            layer.Settings.Hexaplanar.Scale = value;
            LayerPrePacker.Instance.AdjustLayerTextures(layer);
            if (runLoop)
                TweakControl(false);
        }
    }

    public void SetHexaplaneRotation(float rot)
    {
        if (!LoadingValues)
        {
            var lsi = layerOrganizer.SelectedLayerStackItems[0];
            ScanLayer layer = layerOrganizer.SelectedLayer;
            // The plane comes from the first selected stack item. None leaves every plane
            // unchanged, but the layer is still re-packed below.
            switch (layerOrganizer.SelectedLayerStackItems[0].Plane)
            {
                case LayerPrePacker.ProjectionPlane.None:
                    break;
                case LayerPrePacker.ProjectionPlane.Top:
                    layer.Settings.Hexaplanar.TopPlane.Rotation = rot;
                    break;
                case LayerPrePacker.ProjectionPlane.Bottom:
                    layer.Settings.Hexaplanar.BottomPlane.Rotation = rot;
    				break;
                case LayerPrePacker.ProjectionPlane.Left:
                    layer.Settings.Hexaplanar.LeftPlane.Rotation = rot;
    				break;
                case LayerPrePacker.ProjectionPlane.Right:
                    layer.Settings.Hexaplanar.RightPlane.Rotation = rot;
    				break;
                case LayerPrePacker.ProjectionPlane.Front:
                    layer.Settings.Hexaplanar.FrontPlane.Rotation = rot;
    				break;
                case LayerPrePacker.ProjectionPlane.Back:
                    layer.Settings.Hexaplanar.BackPlane.Rotation = rot;
    				break;
                default:
    				break;
            }
            LayerPrePacker.Instance.AdjustLayerTextures(layer);
            if (runLoop)
                TweakControl(false);
        }
    }
    public void SetHexaplaneOffsetX(float offset)
    {
        if (!LoadingValues)
        {
            var lsi = layerOrganizer.SelectedLayerStackItems[0];
            // Same plane dispatch as SetHexaplaneRotation, for the horizontal offset.
            ScanLayer layer = layerOrganizer.SelectedLayer; switch (layerOrganizer.SelectedLayerStackItems[0].Plane)
            {
                case LayerPrePacker.ProjectionPlane.None:
                    break;
                case LayerPrePacker.ProjectionPlane.Top:
                    layer.Settings.Hexaplanar.TopPlane.OffsetX = offset;
                    break;
                case LayerPrePacker.ProjectionPlane.Bottom:
                    layer.Settings.Hexaplanar.BottomPlane.OffsetX = offset;
                    break;
                case LayerPrePacker.ProjectionPlane.Left:
                    layer.Settings.Hexaplanar.LeftPlane.OffsetX = offset;
                    break;
                case LayerPrePacker.ProjectionPlane.Right:
                    layer.Settings.Hexaplanar.RightPlane.OffsetX = offset;
                    break;
                case LayerPrePacker.ProjectionPlane.Front:
                    layer.Settings.Hexaplanar.FrontPlane.OffsetX = offset;
                    break;
                case LayerPrePacker.ProjectionPlane.Back:
                    layer.Settings.Hexaplanar.BackPlane.OffsetX = offset;
                    break;
                default:
                    break;
            }
            LayerPrePacker.Instance.AdjustLayerTextures(layer);
            if (runLoop)
                TweakControl(false);
        }
    }
    public void SetHexaplaneOffsetY(float offset)
    {
        if (!LoadingValues)
        {
            var lsi = layerOrganizer.SelectedLayerStackItems[0];
            ScanLayer layer = layerOrganizer.SelectedLayer;
            // Same plane dispatch for the vertical offset.
            switch (layerOrganizer.SelectedLayerStackItems[0].Plane)
            {
                case LayerPrePacker.ProjectionPlane.None:
                    break;
                case LayerPrePacker.ProjectionPlane.Top:
                    layer.Settings.Hexaplanar.TopPlane.OffsetY = offset;
                    break;
                case LayerPrePacker.ProjectionPlane.Bottom:
                    layer.Settings.Hexaplanar.BottomPlane.OffsetY = offset;
                    break;
                case LayerPrePacker.ProjectionPlane.Left:
                    layer.Settings.Hexaplanar.LeftPlane.OffsetY = offset;
                    break;
                case LayerPrePacker.ProjectionPlane.Right:
                    layer.Settings.Hexaplanar.RightPlane.OffsetY = offset;
                    break;
                case LayerPrePacker.ProjectionPlane.Front:
                    layer.Settings.Hexaplanar.FrontPlane.OffsetY = offset;
                    break;
                case LayerPrePacker.ProjectionPlane.Back:
                    layer.Settings.Hexaplanar.BackPlane.OffsetY = offset;
                    break;
                default:
                    break;
            }
            LayerPrePacker.Instance.AdjustLayerTextures(layer);
            if (runLoop)
                TweakControl(false);
        }
    }

    /// <summary>
    /// Interaction from Paint Context
    /// </summary>
    /// <param name="strength"></param>
    public void SetPaintDisplacementStrength(float strength)
    {
        if (layerOrganizer)
        {
            var layer = layerOrganizer.SelectedLayer;
            // The intensity is stored even while values are loading. Rebuilding the painted
            // normals and tweaking the mix only happen outside loading, and the normals only when
            // a displacement source exists.
            layer.Settings.DisplacementChannel.Intensity = strength;

            if (runLoop && !LoadingValues)
            {
                if (layer.SourceDisplacement)
                {
                    TextureHelper.UpdatePaintedNormals(layer);
                }
                TweakControl(false);
            }
        }
    }

    /// <summary>
    /// Interaction from Paint Context
    /// </summary>
    /// <param name="op"></param>
    public void SetPaintChannelOpacity(float op)
    {
        if (layerOrganizer && layerOrganizer.SelectedLayerStackItems.Count > 0)
        {
            // Each selected item writes the opacity to every channel its paint map flags.
            // AnyOptionSet lets an item with several flags update several channels, with a
            // TweakControl call per channel.
            layerOrganizer.SelectedLayerStackItems.ForEach(lsi =>
            {
                PaintingExtensions.SoloMap paintMap = lsi.PaintMap;
                if (paintMap.AnyOptionSet(PaintingExtensions.SoloMap.Albedo))
                {
                    lsi.PaintLayer.Settings.AlbedoChannel.Opacity = op;
                    if (runLoop && !LoadingValues)
                        TweakControl(false);
                }
                if (paintMap.AnyOptionSet(PaintingExtensions.SoloMap.Metalness))
                {
                    lsi.PaintLayer.Settings.MetalnessChannel.Opacity = op;
                    if (runLoop && !LoadingValues)
                        TweakControl(false);
                }
                if (paintMap.AnyOptionSet(PaintingExtensions.SoloMap.Diffuse))
                {
                    lsi.PaintLayer.Settings.DiffuseChannel.Opacity = op;
                    if (runLoop && !LoadingValues)
                        TweakControl(false);
                }
                if (paintMap.AnyOptionSet(PaintingExtensions.SoloMap.Specular))
                {
                    lsi.PaintLayer.Settings.SpecularChannel.Opacity = op;
                    if (runLoop && !LoadingValues)
                        TweakControl(false);
                }
                if (paintMap.AnyOptionSet(PaintingExtensions.SoloMap.Gloss))
                {
                    lsi.PaintLayer.Settings.GlossChannel.Opacity = op;
                    if (runLoop && !LoadingValues)
                        TweakControl(false);
                }
                if (paintMap.AnyOptionSet(PaintingExtensions.SoloMap.Displacement))
                {
                    lsi.PaintLayer.Settings.DisplacementChannel.Opacity = op;
                    if (runLoop && !LoadingValues)
                        TweakControl(false);
                }
            });
        }
    }

    /// <summary>
    /// Interaction from Paint Context
    /// </summary>
    /// <param name="modeInt"></param>
    public void SetPaintChannelBlendmode(int modeInt)
    {
        // Covers albedo, diffuse, metalness, specular and gloss. The blend mode is cast from the
        // dropdown index, so option order must follow LayerBlitter.LayerBlendMode.
        layerOrganizer.SelectedLayerStackItems.ForEach(lsi =>
        {
            LayerBlitter.LayerBlendMode blendMode = (LayerBlitter.LayerBlendMode)modeInt;
            PaintingExtensions.SoloMap paintMap = lsi.PaintMap;
            if (paintMap.AnyOptionSet(PaintingExtensions.SoloMap.Albedo))
            {
                lsi.PaintLayer.Settings.AlbedoChannel.BlendMode = blendMode;
            }
            if (paintMap.AnyOptionSet(PaintingExtensions.SoloMap.Diffuse))
            {
                lsi.PaintLayer.Settings.DiffuseChannel.BlendMode = blendMode;
            }
            if (paintMap.AnyOptionSet(PaintingExtensions.SoloMap.Metalness))
            {
                lsi.PaintLayer.Settings.MetalnessChannel.BlendMode = blendMode;
            }
            if (paintMap.AnyOptionSet(PaintingExtensions.SoloMap.Specular))
            {
                lsi.PaintLayer.Settings.SpecularChannel.BlendMode = blendMode;
            }
            if (paintMap.AnyOptionSet(PaintingExtensions.SoloMap.Gloss))
            {
                lsi.PaintLayer.Settings.GlossChannel.BlendMode = blendMode;
            }

            if (runLoop && !LoadingValues)
                TweakControl(false);
        });
    }

    public void SetPaintLayerResolution(int newSelection)
    {
        // The selection is written to the context, to every selected item's paint settings, and
        // then the selected layer's painted maps are resized to the pixel size for that index.
        PaintLayerSettings settingsContext = PaintLayerContextHolder.Context as PaintLayerSettings;
        settingsContext.ResolutionSelection = newSelection;
        foreach (var sel in layerOrganizer.SelectedLayerStackItems)
        {
            sel.PaintLayer.PaintSettings.ResolutionSelection = newSelection;
        }
        layerOrganizer.SelectedLayer.ResizePaintedMaps(ResolutionHelper.PixelsFromIndex(newSelection));
        if (runLoop && !LoadingValues)
            TweakControl(false);
    }

    public void TweakControl(bool showPivotBall, bool adjustTweakedTextures = false, ScanLayer specificLayer = null)
    {
        // A specific layer lets the color picker tweak a layer that is no longer selected.
        // Otherwise the selection is used.
        var layer = specificLayer;
        if (layer == null)
        {
            layer = layerOrganizer.SelectedLayer;
        }

        Debug.LogWarning("tweak ctrl");

        // Reads as (not loading, layer present and visible) or (the first selected item paints
        // specific maps, neither Off nor All). That second case runs even while loading or with a
        // hidden layer.
        if (!LoadingValues && layer && layer.Settings.Visible || (layerOrganizer.SelectedLayerStackItems.First().PaintMap != global::PaintingExtensions.SoloMap.Off && layerOrganizer.SelectedLayerStackItems.First().PaintMap != global::PaintingExtensions.SoloMap.All))
        {
            bool lastTweaking = tweaking;

            bool remixed = false;
            // A change that arrives with the left mouse button held starts a drag, and tweaking
            // stays set until Update sees the release. A change without the button held is a
            // one-shot and gets a full remix.
            if (!lastTweaking)
            {
                if (Input.GetKeyDown(KeyCode.Mouse0) || Input.GetKey(KeyCode.Mouse0))
                {
                    tweaking = true;
                }
                else
                {
                    remixed = true;
                }
            }

            // Stored for StoppedTweaking, so the layer is re-packed again when the drag ends.
            ajustTweakLayerWhileTweaking = adjustTweakedTextures;

            bool usingClipTarget = false;
            if (layer)
            {
                if(layer.ClipTargetLayer != null)
                    usingClipTarget = true;
            }
            else
            {
                // Without a layer there is nothing to re-pack.
                adjustTweakedTextures = false;
            }

            if (adjustTweakedTextures)
            {
                Debug.LogWarning("adjuss mine");
                LayerPrePacker.Instance.AdjustLayerTextures(layer);
            }

            if (usingClipTarget)
            {
                Debug.LogWarning("adjuss other");
                LayerPrePacker.Instance.AdjustLayerTextures(layer.ClipTargetLayer);
            }

            // Exactly one mixer call per tweak: a full update for one-shot changes, StartTweaking
            // on the first drag step, Tweaking on later steps.
            if (remixed)
            {
                mixer.TotalUpdate();
            }
            else if (!lastTweaking)
            {
                mixer.StartTweaking();
            }
            else
            {
                mixer.Tweaking();
            }

            //Pivot ball position
            if (showPivotBall && layer.Settings.UV != null)
            {
                // The ball follows the negated UV offset. OffsetU 0.25 and OffsetV -0.1 move it to
                // (-0.25, 0.1).
                pivotBall.MoveBall(-layer.Settings.UV.OffsetU, -layer.Settings.UV.OffsetV);
            }
        }

    }

    public void GoToAssetOnline()
    {
        // Opens the selected layer's content ID through the browser singleton. The button that
        // leads here is only shown when ToggleControls allowed it.
        Singleton<MegascansBrowser>.Instance.OpenAssetInBrowser(layerOrganizer.SelectedLayer.Settings.ContentID);
    }
}

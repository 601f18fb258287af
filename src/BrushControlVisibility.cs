/*
 * Tracks which painting maps are soloed, as flags in Solo, and turns that into data-bound show and
 * fade flags for the brush controls. SetSoloMap either replaces Solo or ORs flags into it, and
 * UnSetSoloMap clears flags from it. Both then call UpdateVisibility, which recomputes the map
 * toggles and one fade flag per solo-able map from the new Solo value. FadeAO, ShowCursorSymbols,
 * ShowCustomBrushControls and MetalnessWorkflow hold no logic here; they keep whatever value is
 * assigned to them.
 */
using Slash.Unity.DataBind.Core.Data;
using UnityEngine;

public class BrushControlVisibility : Context
{
    private readonly Property<bool> showMapTogglesProperty = new Property<bool>();
    public bool ShowMapToggles { get { return showMapTogglesProperty.Value; } set { showMapTogglesProperty.Value = value; } }

    private readonly Property<bool> showColorControlsProperty = new Property<bool>();
    public bool ShowColorControls { get { return showColorControlsProperty.Value; } set { showColorControlsProperty.Value = value; } }

    private readonly Property<bool> showDisplacementControlsProperty = new Property<bool>();
    public bool ShowDisplacementControls { get { return showDisplacementControlsProperty.Value; } set { showDisplacementControlsProperty.Value = value; } }

    private readonly Property<bool> fadeAlbedoProperty = new Property<bool>();
    public bool FadeAlbedo { get { return fadeAlbedoProperty.Value; } set { fadeAlbedoProperty.Value = value; } }
    private readonly Property<bool> fadeDiffuseProperty = new Property<bool>();
    public bool FadeDiffuse { get { return fadeDiffuseProperty.Value; } set { fadeDiffuseProperty.Value = value; } }
    private readonly Property<bool> fadeMetalnessProperty = new Property<bool>();
    public bool FadeMetalness { get { return fadeMetalnessProperty.Value; } set { fadeMetalnessProperty.Value = value; } }
    private readonly Property<bool> fadeSpecularProperty = new Property<bool>();
    public bool FadeSpecular { get { return fadeSpecularProperty.Value; } set { fadeSpecularProperty.Value = value; } }
    private readonly Property<bool> fadeGlossProperty = new Property<bool>();
    public bool FadeGloss { get { return fadeGlossProperty.Value; } set { fadeGlossProperty.Value = value; } }
    private readonly Property<bool> fadeAOProperty = new Property<bool>();
    public bool FadeAO { get { return fadeAOProperty.Value; } set { fadeAOProperty.Value = value; } }
    private readonly Property<bool> fadeDisplacementProperty = new Property<bool>();
    public bool FadeDisplacement { get { return fadeDisplacementProperty.Value; } set { fadeDisplacementProperty.Value = value; } }

    private readonly Property<bool> showCursorSymbolsProperty = new Property<bool>();
    public bool ShowCursorSymbols { get { return showCursorSymbolsProperty.Value; } set { showCursorSymbolsProperty.Value = value; } }

    private readonly Property<bool> showCustomBrushControlsProperty = new Property<bool>();
    public bool ShowCustomBrushControls { get { return showCustomBrushControlsProperty.Value; } set { showCustomBrushControlsProperty.Value = value; } }

    private readonly Property<bool> metalnessWorkflowProperty = new Property<bool>();
    public bool MetalnessWorkflow { get { return metalnessWorkflowProperty.Value; } set { metalnessWorkflowProperty.Value = value; } }

    /// <summary>
    /// A plain field, not a bound Property. Assigning it directly, rather than through the methods
    /// below, leaves every show and fade flag stale until the next call.
    /// </summary>
    [BitMask(typeof(PaintingExtensions.SoloMap))]
    public PaintingExtensions.SoloMap Solo;

    public void SetSoloMap(PaintingExtensions.SoloMap soloMap, bool multiselect)
    {
        // With multiselect the map joins the current set: Solo = Albedo, then SetSoloMap(Gloss,
        // true) gives Albedo|Gloss. The same call with false gives Gloss alone.
        if (multiselect)
        {
            Solo |= soloMap;
        }
        else
        {
            Solo = soloMap;
        }

        UpdateVisibility(Solo);
    }

    public void UnSetSoloMap(PaintingExtensions.SoloMap soloMap)
    {
        // Clears only the given bits; other soloed maps stay set.
        Solo &= ~soloMap;
        UpdateVisibility(Solo);
    }

    private void UpdateVisibility(PaintingExtensions.SoloMap solo)
    {
        // Toggles show only when Solo equals All exactly, not when just a subset of maps is
        // soloed.
        ShowMapToggles = Solo == PaintingExtensions.SoloMap.All;
        // Color and displacement controls are shown whatever the solo state.
        ShowColorControls = true;
        ShowDisplacementControls = true;

        // Each map fades unless AnyOptionSet finds its flag in Solo. With Solo = Albedo|Gloss,
        // only FadeAlbedo and FadeGloss end up false.
        FadeDisplacement = !Solo.AnyOptionSet(PaintingExtensions.SoloMap.Displacement);
        FadeDiffuse = !(Solo.AnyOptionSet(PaintingExtensions.SoloMap.Diffuse));
        FadeMetalness = !(Solo.AnyOptionSet(PaintingExtensions.SoloMap.Metalness));
        FadeAlbedo = !(Solo.AnyOptionSet(PaintingExtensions.SoloMap.Albedo));
        FadeGloss = !(Solo.AnyOptionSet(PaintingExtensions.SoloMap.Gloss));
        FadeSpecular = !(Solo.AnyOptionSet(PaintingExtensions.SoloMap.Specular));
    }

}

/*
 * Base record for one paint history entry: the layer it targets and one flag per map type saying
 * which maps the entry changes. The history manager reads these flags to choose which steps to
 * replay and which maps an edit clears or loads into. Subclasses add the stroke or edit data, and
 * Clone goes through the copy constructor so a copy's flags can be changed separately.
 */
using UnityEngine;

public class PaintHistoryBase
{
    public enum EditedMapType
    {
        None,
        Albedo,
        Diffuse,
        Specular,
        Metalness,
        Gloss,
        Displacement,
        AllSpecularWorkflow,
        AllMetalnessWorkflow,

    }

    public ScanLayer TargetLayer;

    public bool AffectAlbedo;
    public bool AffectSpecular;
    public bool AffectGloss;
    public bool AffectDisplacement;
    public bool AffectMetalness;
    public bool AffectDiffuse;

    /// <summary>
    /// Snapshots the painting manager's current output layer and map toggles at the moment the
    /// entry is created.
    /// </summary>
    public PaintHistoryBase()
    {
        BrushSettings settings = BrushManager.Instance.Settings;

        TargetLayer = Singleton<PaintingManager>.Instance.output;

        AffectAlbedo = Singleton<PaintingManager>.Instance.PaintAlbedo;
        AffectDiffuse = Singleton<PaintingManager>.Instance.PaintDiffuse;
        AffectSpecular = Singleton<PaintingManager>.Instance.PaintSpecular;
        AffectMetalness = Singleton<PaintingManager>.Instance.PaintMetalness;
        AffectGloss = Singleton<PaintingManager>.Instance.PaintGloss;
        AffectDisplacement = Singleton<PaintingManager>.Instance.PaintDisplacement;
    }

    //pass in info if we're on other painting layer and had no brushing controller open
    public PaintHistoryBase(ScanLayer targetLayer, bool albedo, bool diffuse, bool specular, bool metalness, bool gloss, bool displacement)
    {
        TargetLayer = targetLayer;

        AffectDiffuse = diffuse;
        AffectMetalness = metalness;
        AffectAlbedo = albedo;
        AffectSpecular = specular;
        AffectGloss = gloss;
        AffectDisplacement = displacement;
    }

    //for clearing history, easier to use
    public PaintHistoryBase(EditedMapType mapType)
    {
        TargetLayer = Singleton<PaintingManager>.Instance.output;

        // Workflow values set every map of that workflow; for example, AllSpecularWorkflow sets
        // diffuse, specular, gloss and displacement. Single values set one flag.
        switch (mapType)
        {
            case EditedMapType.AllMetalnessWorkflow:
                AffectAlbedo = true;
                AffectMetalness = true;
                AffectGloss = true;
                AffectDisplacement = true;
                break;

            case EditedMapType.AllSpecularWorkflow:
                AffectDiffuse = true;
                AffectSpecular = true;
                AffectGloss = true;
                AffectDisplacement = true;

                break;
            case EditedMapType.Gloss:
                AffectGloss = true;
                break;

            case EditedMapType.Diffuse:
                AffectDiffuse = true;
                break;

            case EditedMapType.Albedo:
                AffectAlbedo = true;
                break;

            case EditedMapType.Specular:
                AffectSpecular = true;
                break;

            case EditedMapType.Metalness:
                AffectMetalness = true;
                break;

            case EditedMapType.Displacement:
                AffectDisplacement = true;
                break;

            // None and any unlisted value leave every flag false, so the entry affects no map.
            default:
                Debug.LogError("Trying to create PaintHistoryBase with unimplemented map type");
                break;
        }
    }

    public PaintHistoryBase(PaintHistoryBase source)
    {
        TargetLayer = source.TargetLayer;
        AffectDiffuse = source.AffectDiffuse;
        AffectMetalness = source.AffectMetalness;
        AffectGloss = source.AffectGloss;
        AffectAlbedo = source.AffectAlbedo;
        AffectSpecular = source.AffectSpecular;
        AffectDisplacement = source.AffectDisplacement;
    }

    /// <summary>
    /// Copies the layer reference and the flags; the layer object itself is shared with the source
    /// entry.
    /// </summary>
    public virtual object Clone()
    {
        return new PaintHistoryBase(this);
    }
}

/*
 * Bindable context for a paint layer's resolution choice and merged thumbnail, with each value
 * stored in a data-bind Property so bound UI sees changes. Setting ResolutionSelection also sets
 * Resolution via ResolutionHelper.PixelsFromIndex. Setting Resolution can rebuild the plane
 * painter's target maps. ResolutionList and MergedThumb carry XmlIgnore, so only the two
 * resolution values go to XML, and whichever is set last decides Resolution.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using Slash.Unity.DataBind.Core.Data;

[XmlRootAttribute("PaintLayerSettings")]
public class PaintLayerSettings : Context
{
    private readonly Property<Sprite> mergedThumbProperty = new Property<Sprite>();
    private readonly Property<List<string>> resolutionListProperty = new Property<List<string>>();
    private readonly Property<int> resolutionSelectionProperty = new Property<int>();
    private readonly Property<int> resolutionProperty = new Property<int>();

    /// <summary>
    /// ResolutionSelection sets Resolution from the index first, then the template's Resolution
    /// overwrites it. The list reference is shared with the template, not copied.
    /// </summary>
    public PaintLayerSettings(PaintLayerSettings template)
    {
        this.MergedThumb = template.MergedThumb;
        this.ResolutionList = template.ResolutionList;
        this.ResolutionSelection = template.ResolutionSelection;
        this.Resolution = template.Resolution;
    }

    public PaintLayerSettings()
    {
        // Builds one label per supported resolution, such as "2048 px" for 2048.
        List<string> converted = new List<string>();
        foreach (int val in ResolutionHelper.SupportedWorkingResolutions)
        {
            converted.Add(string.Format("{0} px", val.ToString()));
        }

        this.ResolutionList = converted;
        // Through the setter this also sets Resolution to the pixel size of the mixer's current
        // index.
        this.ResolutionSelection = Mixer.Instance.CurrentWorkResIndex;
    }

    public int Resolution
    {
        get { return resolutionProperty.Value; }
        set
        {
            resolutionProperty.Value = value;

            // Recreate preinitiated target maps for the plane painter.
            if (Singleton<PaintingManager>.Instance.UsePlanePainter &&
                BaseLayer.CurrentBaseType == BaseLayer.BaseType.Plane && PlanePainter.Instance)
			{
				PlanePainter.Instance.RecreatePreInitiedTargetMaps();
			}
        }
    }

    public int ResolutionSelection
    {
        get { return resolutionSelectionProperty.Value; }
        set
        {
            resolutionSelectionProperty.Value = value;
            this.Resolution = ResolutionHelper.PixelsFromIndex(value);
        }
    }

    [XmlIgnore]
    public List<string> ResolutionList
    {
        get { return resolutionListProperty.Value; }
        set { resolutionListProperty.Value = value; }
    }

    [XmlIgnore]
    public Sprite MergedThumb
    {
        get { return mergedThumbProperty.Value; }
        set { mergedThumbProperty.Value = value; }
    }
}

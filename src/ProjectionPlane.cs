/*
 * Bindable context for a projection plane's X/Y offsets, rotation and name, each stored in a
 * data-bind Property. Setting Name also sets HeaderText to its upper-case form. Both strings carry
 * XmlIgnore, so XML holds only the offsets and rotation. A deserialized plane keeps the
 * parameterless constructor's name "Plane".
 */
using System;
using System.Xml.Serialization;
using UnityEngine;
using Slash.Unity.DataBind.Core.Data;
[XmlRootAttribute("ProjectionPlane")]
public class ProjectionPlane : Context
{
    private readonly Property<float> offsetXProperty = new Property<float>();
    private readonly Property<float> offsetYProperty = new Property<float>();
    private readonly Property<float> rotationProperty = new Property<float>();
    private readonly Property<string> nameProperty = new Property<string>();
    private readonly Property<string> headerTextProperty = new Property<string>();

    public ProjectionPlane()
    {
        this.Name = "Plane";
        this.OffsetX = 0;
        this.OffsetY = 0;
        this.Rotation = 0;
    }

    public ProjectionPlane(string name)
    {
        // The name must not be null, because the Name setter calls ToUpper on it.
        this.Name = name;
        this.OffsetX = 0;
        this.OffsetY = 0;
        this.Rotation = 0;
    }

    /// <summary>
    /// Name is copied last, and its setter rebuilds HeaderText rather than copying the template's.
    /// </summary>
    public ProjectionPlane(ProjectionPlane template)
    {
        this.OffsetX = template.OffsetX;
        this.OffsetY = template.OffsetY;
        this.Rotation = template.Rotation;
        this.Name = template.Name;
    }

    public float OffsetX
    {
        get { return offsetXProperty.Value; }
        set
        {
            offsetXProperty.Value = value;
        }
    }
    public float OffsetY
    {
        get { return offsetYProperty.Value; }
        set
        {
            offsetYProperty.Value = value;
        }
    }
    public float Rotation
    {
        get { return rotationProperty.Value; }
        set
        {
            rotationProperty.Value = value;
        }
    }
    [XmlIgnore]
    public string Name
    {
        get { return nameProperty.Value; }
        set
        {
            nameProperty.Value = value;
            // ToUpper uses the current culture, so the header can differ between locales.
            this.HeaderText = value.ToUpper();
        }
    }
    [XmlIgnore]
    public string HeaderText
    {
        get { return headerTextProperty.Value; }
        set
        {
            headerTextProperty.Value = value;
        }
    }
}

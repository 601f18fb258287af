/*
 * Holds the base-layer panel state as data-bindable properties: foldout flags, a mesh type chosen
 * from three display names, custom mesh path and scale, LOD path, list and selection, and a
 * bounds-size text. The foldout flags and the type-name list carry XmlIgnore, so XML serialization
 * skips them and keeps only the mesh settings. The constructor sets a value for every other
 * property, and CopyContext carries the serialized mesh settings over from another instance.
 */
using Slash.Unity.DataBind.Core.Data;
using System.Collections.Generic;
using System.Xml.Serialization;

public class BaseLayerUIContext : Context
{
    private readonly Property<bool> foldoutOpenProperty = new Property<bool>();
    [XmlIgnore]
    public bool FoldoutOpen { get { return foldoutOpenProperty.Value; } set { foldoutOpenProperty.Value = value; } }

    private readonly Property<bool> foldoutShowProperty = new Property<bool>();
    [XmlIgnore]
    public bool FoldoutShow
    {
        get { return foldoutShowProperty.Value; }
        set
        {
            foldoutShowProperty.Value = value;
            // Hiding the foldout also closes it, so FoldoutOpen ends up false whenever FoldoutShow
            // is set false; setting FoldoutShow true leaves FoldoutOpen unchanged.
            if (!value) FoldoutOpen = false;
        }
    }

    private readonly Property<string> customMeshPathProperty = new Property<string>();
    public string CustomMeshPath { get { return customMeshPathProperty.Value; } set { customMeshPathProperty.Value = value; } }

    private readonly Property<float> customMeshScaleProperty = new Property<float>();
    public float CustomMeshScale { get { return customMeshScaleProperty.Value; } set { customMeshScaleProperty.Value = value; } }


    private readonly Property<string> meshLODPathProperty = new Property<string>();
    public string MeshLODPath { get { return meshLODPathProperty.Value; } set { meshLODPathProperty.Value = value; } }

    private readonly Property<List<string>> meshLODsListProperty = new Property<List<string>>();
    public List<string> MeshLODsList
    {
        get { return meshLODsListProperty.Value; }
        set
        {
            // Null is ignored and the previous list is kept. Because the constructor stores an
            // empty list, this getter never returns null.
            if (value != null) meshLODsListProperty.Value = value;
        }
    }

    private readonly Property<List<string>> meshTypeListProperty = new Property<List<string>>();
    [XmlIgnore]
    public List<string> MeshTypeList
    {
        get { return meshTypeListProperty.Value; }
        set
        {
            if (value != null) meshTypeListProperty.Value = value;
        }
    }

    private readonly Property<int> meshTypeProperty = new Property<int>();
    public int MeshType { get { return meshTypeProperty.Value; } set { meshTypeProperty.Value = value; } }

    private readonly Property<int> selectedLODProperty = new Property<int>();
    public int SelectedLOD { get { return selectedLODProperty.Value; } set { selectedLODProperty.Value = value; } }

    private readonly Property<string> meshBoundsSizeTextProperty = new Property<string>();
    public string MeshBoundsSizeText { get { return meshBoundsSizeTextProperty.Value; } set { meshBoundsSizeTextProperty.Value = value; } }

    public BaseLayerUIContext()
    {
        customMeshPathProperty.Value = string.Empty;
        meshLODPathProperty.Value = string.Empty;
        meshLODsListProperty.Value = new List<string>();
        // The three display names for mesh types; MeshType starts at 0 below.
        meshTypeListProperty.Value = new List<string> { "Plane", "3D Asset", "Custom Mesh" };
        meshTypeProperty.Value = 0;
        selectedLODProperty.Value = 0;
        // Scale starts at 1 rather than the float default of 0.
        customMeshScaleProperty.Value = 1f;
        meshBoundsSizeTextProperty.Value = string.Empty;
    }

    /// <summary>
    /// The foldout flags and MeshTypeList are not copied, matching the XmlIgnore set. The argument
    /// must not be null; its MeshLODsList is never null, by the setter guard.
    /// </summary>
    public void CopyContext(BaseLayerUIContext context)
    {
        CustomMeshPath = context.CustomMeshPath;
        MeshLODPath = context.MeshLODPath;
        // A new list is built so the two contexts never share one list object. Adding to or
        // removing from one list does not show up in the other.
        MeshLODsList = new List<string>(context.MeshLODsList);
        MeshType = context.MeshType;
        SelectedLOD = context.SelectedLOD;
        CustomMeshScale = context.CustomMeshScale;
        MeshBoundsSizeText = context.MeshBoundsSizeText;
    }
}

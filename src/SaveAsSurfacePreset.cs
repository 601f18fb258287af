/*
 * XML-serializable record of a surface preset's identity, resolution, tags and which maps to
 * include. Every map flag defaults to true except Gloss and Roughness.
 */
using System.Xml.Serialization;
using UnityEngine;

[XmlRootAttribute("SaveAsSurfacePreset")]
public class SaveAsSurfacePreset
{
    public string Name;
    public string AssetID;
    public string Material;
    public int Resolution;
    public string[] Tags;
    public bool Diffuse = true;
    public bool Albedo = true;
    public bool Specular = true;
    public bool Gloss = false;
    public bool Roughness = false;
    public bool Cavity = true;
    public bool Normal = true;
    public bool Displacement = true;
    public bool AO = true;
    public bool Metalness = true;
}

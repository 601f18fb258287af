/*
 * Holds the parameters for a six-plane projection: one ProjectionPlane each for top, bottom,
 * front, back, left and right, plus scale, radius and height influence. Each value lives in a
 * data-binding Property so that bound views follow changes, and the class can be written as XML
 * under its root name.
 */
using UnityEngine;
using Slash.Unity.DataBind.Core.Data;
using System.Xml.Serialization;

[XmlRootAttribute("HexaplanarProjectionSettings")]
public class HexaplanarProjectionSettings : Context {
	
	readonly Property<ProjectionPlane> topPlaneProperty = new Property<ProjectionPlane>();
	readonly Property<ProjectionPlane> bottomPlaneProperty = new Property<ProjectionPlane>();
	/// <summary>
	/// Backs FrontPlane.
	/// </summary>
	readonly Property<ProjectionPlane> fronPlaneProperty = new Property<ProjectionPlane>();
	readonly Property<ProjectionPlane> backPlaneProperty = new Property<ProjectionPlane>();
	readonly Property<ProjectionPlane> leftPlaneProperty = new Property<ProjectionPlane>();
	readonly Property<ProjectionPlane> rightPlaneProperty = new Property<ProjectionPlane>();
	readonly Property<float> scaleProperty = new Property<float>();
	readonly Property<float> radiusProperty = new Property<float>();
	readonly Property<float> heightInfluenceProperty = new Property<float>();

	/// <summary>
	/// Copies each value from template. The planes are assigned as they are rather than rebuilt, so
	/// a class-typed plane would be shared with the template. A null template throws on the first
	/// access.
	/// </summary>
	public HexaplanarProjectionSettings(HexaplanarProjectionSettings template) {
		
		TopPlane = template.TopPlane;
		BottomPlane = template.BottomPlane;
		LeftPlane = template.LeftPlane;
		RightPlane = template.RightPlane;
		FrontPlane = template.FrontPlane;
		BackPlane = template.BackPlane;
		Scale = template.Scale;
		Radius = template.Radius;
		HeightInfluence = template.HeightInfluence;
	}
	/// <summary>
	/// This parameterless form, which XmlSerializer needs, gives named default planes, Radius 20,
	/// Scale 1 and HeightInfluence 0.5; values loaded from XML then overwrite them.
	/// </summary>
	public HexaplanarProjectionSettings() {
		
		TopPlane = new ProjectionPlane("Top Plane");
		BottomPlane = new ProjectionPlane("Bottom Plane");
		LeftPlane = new ProjectionPlane("Left Plane");
		RightPlane = new ProjectionPlane("Right Plane");
		FrontPlane = new ProjectionPlane("Front Plane");
		BackPlane = new ProjectionPlane("Back Plane");
		Radius = 20;
		Scale = 1;
		HeightInfluence = 0.5f;
	}

	public ProjectionPlane TopPlane
	{
		get
		{
			return topPlaneProperty.Value;
		}
		set
		{
			topPlaneProperty.Value = value;
		}
	}
	public ProjectionPlane BottomPlane
	{
		get
		{
			return bottomPlaneProperty.Value;
		}
		set
		{
			bottomPlaneProperty.Value = value;
		}
	}
	public ProjectionPlane FrontPlane
	{
		get
		{
			return fronPlaneProperty.Value;
		}
		set
		{
			fronPlaneProperty.Value = value;
		}
	}
	public ProjectionPlane BackPlane
	{
		get
		{
			return backPlaneProperty.Value;
		}
		set
		{
			backPlaneProperty.Value = value;
		}
	}
	public ProjectionPlane LeftPlane
	{
		get
		{
			return leftPlaneProperty.Value;
		}
		set
		{
			leftPlaneProperty.Value = value;
		}
	}
	public ProjectionPlane RightPlane
	{
		get
		{
			return rightPlaneProperty.Value;
		}
		set
		{
			rightPlaneProperty.Value = value;
		}
	}
	public float Scale
	{
		get
		{
			return scaleProperty.Value;
		}
		set
		{
			scaleProperty.Value = value;
		}
	}
	public float Radius
	{
		get
		{
			return radiusProperty.Value;
		}
		set
		{
			radiusProperty.Value = value;
		}
	}
	public float HeightInfluence
	{
		get
		{
			return heightInfluenceProperty.Value;
		}
		set
		{
			heightInfluenceProperty.Value = value;
		}
	}
}

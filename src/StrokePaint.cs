/*
 * Records the paint settings of one paint stroke, copying them from the current brush settings
 * when it is constructed. The copy constructor, which Clone uses, copies each field of this class
 * and passes the remaining fields to the StrokeBase copy constructor.
 */
using UnityEngine;

/// <summary>
/// Object corresponding to paint Undo/Redo operation.
/// </summary>
public class StrokePaint : StrokeBase
{
 public bool DisplaceFlat;
 public bool DisplaceUp;

 public Color AlbedoDiffuseColor;
 public Color SpecularMetalnessColor;
 public Color GlossColor;

 public float FlatDisplacementValue;
 public float PushDisplacementValue;

 public StrokePaint()
 {
  BrushSettings brushSettings = BrushManager.Instance.Settings;
  DisplaceFlat = brushSettings.DisplaceFlat;
  DisplaceUp = brushSettings.DisplaceUp;

  // These two color fields hold albedo and metalness under the metalness workflow, otherwise
  // diffuse and specular. Their meaning therefore depends on the workflow at capture time.
  if (Mixer.UsingMetalnessWorkflow)
  {
   AlbedoDiffuseColor = brushSettings.Colors.Albedo;
   SpecularMetalnessColor = brushSettings.Colors.Metalness;
  }
  else
  {
   AlbedoDiffuseColor = brushSettings.Colors.Diffuse;
   SpecularMetalnessColor = brushSettings.Colors.Specular;
  }

  GlossColor = brushSettings.Colors.Gloss;
  // Converts percentage settings to fractions, so a setting of 50 becomes 0.5.
  FlatDisplacementValue = brushSettings.Displacement / 100f;
  PushDisplacementValue = brushSettings.DisplacementStrength / 100f;
 }

 public StrokePaint(StrokePaint source) : base(source)
 {
  DisplaceFlat = source.DisplaceFlat;
  DisplaceUp = source.DisplaceUp;

  AlbedoDiffuseColor = source.AlbedoDiffuseColor;
  SpecularMetalnessColor = source.SpecularMetalnessColor;
  GlossColor = source.GlossColor;

  FlatDisplacementValue = source.FlatDisplacementValue;
  PushDisplacementValue = source.PushDisplacementValue;
 }

 public override object Clone()
 {
  return new StrokePaint(this);
 }
}

/// <summary>
/// Holds the three curve values of a custom brush shape, read from the current brush settings. It
/// compares two shapes by value, treating two nulls as equal and null versus non-null as different.
/// </summary>
public class ProceduralAlphaShape
{
 public float TopCurve;
 public float BaseCurve;
 public float Plateau;

 public static ProceduralAlphaShape ProceduralShapeFromBrushSettings()
 {
  BrushSettings bs = BrushManager.Instance.Settings;
  if (bs.ControlVisibility.ShowCustomBrushControls == false)
  {
   // Returns null while the custom brush controls are hidden.
   return null;
  }

  return new ProceduralAlphaShape
  {
   BaseCurve = bs.Shape.BaseCurve, 
   TopCurve = bs.Shape.TopCurve, 
   Plateau = bs.Shape.Plateau
  };
 }

 public static bool CompareValues(ProceduralAlphaShape p1, ProceduralAlphaShape p2)
 {
  if (p1 == null && p2 == null)
  {
   return true;
  }

  if (p1 == null && p2 != null)
  {
   return false;
  }

  if (p2 == null && p1 != null)
  {
   return false;
  }

  // Both are non-null here, and floats are compared exactly.
  return p1.TopCurve == p2.TopCurve && p1.BaseCurve == p2.BaseCurve && p1.Plateau == p2.Plateau;
 }
}

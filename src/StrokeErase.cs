/// <summary>
/// Object corresponding to eraser Undo/Redo operation.
/// </summary>
public class StrokeErase : StrokeBase
{
 public StrokeErase()
 {
 }

 /// <summary>
 /// Adds no fields, so copying relies entirely on the base copy constructor.
 /// </summary>
 public StrokeErase(StrokeErase source) : base(source)
 {
 }

 public override object Clone()
 {
  return new StrokeErase(this);
 }
}

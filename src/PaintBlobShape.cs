/// <summary>
/// The alpha shape a stroke was painted with: procedural (ProcShape) or loaded from a file (LoadedAlphaPath).
/// </summary>
public class PaintBlobShape
{
    public ProceduralAlphaShape ProcShape;
    public string LoadedAlphaPath;
    public float BrushSize;
}

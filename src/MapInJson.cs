/// <summary>
/// One texture entry of an asset's json: its content, its file name and the file found for it on disk.
/// </summary>
public class MapInJson
{
    public Content MapContent;
    /// <summary>
    /// Lower case, so it can be matched against lower-cased file names on disk.
    /// </summary>
    public string URI;
    public string FoundPath;
    /// <summary>
    /// Height of the full displacement range in meters.
    /// </summary>
    public float DisplacementScale;
}

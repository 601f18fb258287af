/// <summary>
/// How far the finding and loading of one layer file went.
/// </summary>
public enum Status { NotFound, Found, Loading, Loaded, LoadingFailed }

using System;
using UnityEngine;

[Serializable]
public class PaintLayerEdit : PaintHistoryBase
{
    /// <summary>
    /// A step either clears maps or loads a map from LoadedMapPath; the clear flag takes priority.
    /// </summary>
    public bool ClearMap;

    //no SetWith t2d option for now, only file names
    public string LoadedMapPath;

    //note - can only handle clearing one map type at a time
    public PaintLayerEdit(bool mapCleared, EditedMapType mapType)
        : base(mapType)
    {
        ClearMap = mapCleared;
    }

    /// <summary>
    /// The path should point at a cached copy, not the user's original file.
    /// </summary>
    public PaintLayerEdit(string loadedMapPath, EditedMapType mapType)
        : base(mapType)
    {
        LoadedMapPath = loadedMapPath;
    }
}

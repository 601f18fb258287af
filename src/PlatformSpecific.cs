using UnityEngine;

/// <summary>
/// Helper class for showing or hiding things depending on platform.
/// </summary>
public class PlatformSpecific : MonoBehaviour
{
    #region Native Properties
    /// <summary>
    /// Public so it can be set per object in the inspector.
    /// </summary>
    public bool HideOnOSX;
    #endregion

    #region Unity Lifecycle Methods
    void Start()
    {
    }
     
    #endregion

}

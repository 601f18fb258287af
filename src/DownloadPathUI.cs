/*
 * Component that only exposes a PrefsMegascansLibrary reference as a public field.
 */
using UnityEngine;

public class DownloadPathUI : MonoBehaviour
{
    public PrefsMegascansLibrary Prefs;
}

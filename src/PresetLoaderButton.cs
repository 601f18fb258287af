/*
 * One entry of a PresetMenu list: it shows the file name without extension, and a click passes the
 * path to the menu, then toggles the menu.
 */
using UnityEngine;
using UnityEngine.UI;
using System.IO;

public class PresetLoaderButton : MonoBehaviour
{
    string xmlPath;
    PresetMenu presetMenu;
    public Text Label;

    public void Initialize(string path, PresetMenu menu)
    {
        xmlPath = path;
        presetMenu = menu;
        Label.text = Path.GetFileNameWithoutExtension(path);
    }

    public void LoadPresetClick()
    {
        presetMenu.LoadPreset(xmlPath);
        presetMenu.ButtonPressed();
    }

}

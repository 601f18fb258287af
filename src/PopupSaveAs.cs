/*
 * With a non-empty name, sets it as the project name on LayerOrganizer, saves the asset and hides
 * the dialog; an empty name does nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Evvezo;

public class PopupSaveAs : MonoBehaviour
{

    public InputField nameField;
    LayerOrganizer layerOrganizer;
    void Awake()
    {
        layerOrganizer = FindObjectOfType<LayerOrganizer>();
    }

    public void ClickedOK()
    {

        if (!string.IsNullOrEmpty(nameField.text))
        {

            // Looked up again if Awake found none.
            if (!layerOrganizer)
                layerOrganizer = FindObjectOfType<LayerOrganizer>();

 
            layerOrganizer.SetProjectName(nameField.text);
			layerOrganizer.SaveAsset();
            gameObject.SetActive(false);

        }
    }
}

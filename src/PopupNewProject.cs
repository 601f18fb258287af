/*
 * Dialog for starting a new project from a name plus workflow and resolution dropdowns. With a
 * name entered, OK stores both dropdown indices in PlayerPrefs, which OnEnable restores next time.
 * It then asks LayerOrganizer to create the asset, hides LoadRecentCanvas and fades the dialog
 * out. CloseAction then recentres the window, resets the name and deactivates the object.
 */
using UnityEngine;
using UnityEngine.UI;
using Evvezo;
using UnityEngine.SceneManagement;


public class PopupNewProject : MonoBehaviour
{
    public InputField ProjectName;
    public Dropdown Resolution, Workflow;
    public GameObject LoadRecentCanvas;
    LayerOrganizer layerOrganizer;
    Mixer mixer;
    BaseLayer baseLayer;
    public RectTransform WindowRect;
    TextureExporter textureExporter;
    CanvasFader canvasFader;

    const string lastWorkflow = "LastNewWorkflow";
    const string lastResolution = "LastNewResolution";

    void Awake()
    {
        canvasFader = GetComponent<CanvasFader>();
        textureExporter = FindObjectOfType<TextureExporter>();

        layerOrganizer = FindObjectOfType<LayerOrganizer>();
        mixer = FindObjectOfType<Mixer>();
        baseLayer = FindObjectOfType<BaseLayer>();
    }

    public void PressedOK()
    {
        // An empty name shows an error and leaves the dialog open.
        if (string.IsNullOrEmpty(ProjectName.text))
        {
            PopupManager.Instance.ShowErrorPanel("No Project Name", "Please name your project", PopupManager.Instance.StudioLogo);
            return;
        }
		
		PlayerPrefs.SetInt(lastWorkflow, Workflow.value);
		PlayerPrefs.SetInt(lastResolution, Resolution.value);
        layerOrganizer.NewAsset(ProjectName.text, Workflow.value, Resolution.value);
        LoadRecentCanvas.SetActive(false);
        Close();

    }

    public void Close()
    {
        canvasFader.FadeOut(CloseAction);
 
    }

    void CloseAction()
    {
        WindowRect.anchoredPosition = Vector2.zero;
        ProjectName.text = "Untitled";
        this.gameObject.SetActive(false);

    }

    private void OnEnable()
    {
        // Without saved values the dropdowns start at indices 1 and 3.
        Workflow.value = PlayerPrefs.GetInt(lastWorkflow, 1);
        Resolution.value = PlayerPrefs.GetInt(lastResolution, 3);
    }
}

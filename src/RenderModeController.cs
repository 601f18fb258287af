/*
 * Applies a render-mode choice by giving the ground planes a shader and switching the sky
 * background, with shader and label arrays picked by whether the mixer uses the metalness
 * workflow. CreateDropdownOptions rebuilds the dropdown from the label array and then selects
 * entry 0. The same index reads the dropdown and the shader array, so each workflow's name and
 * shader arrays must line up by position. Awake fetches the ground planes and sky controller that
 * both methods use.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Main class handingling uthe switching of defferent shaders for viewing layers
/// </summary>
public class RenderModeController : MonoBehaviour
{
    #region Public Members
    public Camera Cam;

    public Shader[] ShadersSpecular;
    public Shader[] ShadersMetalness;

    public string[] NamesSpecular;
    public string[] NamesMetalness;

    public Dropdown renderDropdown;
    #endregion

    #region Private Members
    private GroundPlanes groundPlanes;
    private SkyboxController skyController;
    private List<Dropdown.OptionData> oData = new List<Dropdown.OptionData>();
    #endregion

    #region Unity Lifecycle Methods
    void Awake()
    {
        groundPlanes = Singleton<GroundPlanes>.Instance;
        skyController = FindObjectOfType<SkyboxController>();
    }
    #endregion

    #region Member Functions
    public void SelectShader(int sel)
    {
        // Only writes the dropdown when it disagrees with sel, so calls from code keep the shown
        // option in step.
        if (renderDropdown.value != sel)
        {
            renderDropdown.value = sel;
        }

        Shader[] currentShaderArray;
        if (Mixer.UsingMetalnessWorkflow)
        {
            currentShaderArray = ShadersMetalness;
        }
        else
        {
            currentShaderArray = ShadersSpecular;
        }

        groundPlanes.SetShader(currentShaderArray[sel]);

        // Entry 0 restores the regular background; every other mode uses a flat one.
        if (sel == 0)
        {
            skyController.UseRegularBg();
        }
        else
        {
            skyController.UseTeporaryFlatBg();
        }
    }

    public void CreateDropdownOptions()
    {
        renderDropdown.ClearOptions();

        string[] currentNameArray;
        if (Mixer.UsingMetalnessWorkflow)
        {
            currentNameArray = NamesMetalness;
        }
        else
        {
            currentNameArray = NamesSpecular;
        }

        for (int i = 0; i < currentNameArray.Length; i++)
        {
            Dropdown.OptionData o = new Dropdown.OptionData(currentNameArray[i]);
            oData.Add(o);
        }

        renderDropdown.AddOptions(oData);

        // The list is cleared after use so the next rebuild does not append duplicate options.
        oData.Clear();
        oData.TrimExcess();
        SelectShader(0);
    }
    #endregion
}

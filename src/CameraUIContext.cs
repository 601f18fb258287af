/*
 * Keeps viewport and rendering options as data-bindable properties that persist themselves in
 * PlayerPrefs. The constructor reads each saved value, or its default, and assigns it through the
 * setters. Constructing the object therefore writes the values back and applies the ones that
 * touch global state: the displacement and tessellation shader globals and the shadow quality
 * settings. Light rotation, light intensity, field of view, blur, anti-aliasing, backfaces and
 * background type are only stored and saved here.
 */
using System.Collections.Generic;
using Slash.Unity.DataBind.Core.Data;
using UnityEngine;

public class CameraUIContext : Context
{

    public CameraUIContext()
    {
        // Booleans are saved as 1 or 0. A missing key defaults to 1, so displacement starts on.
        this.Displace = PlayerPrefs.GetInt(prefsDisplacement, 1) == 1;
        this.Tessellation = PlayerPrefs.GetInt(prefsTesselation, 1);
        this.CameraFieldOfView = PlayerPrefs.GetFloat(prefsFOV, 40.0f);
        this.LightRotation = PlayerPrefs.GetFloat(prefsLightRotation, 0f);
        this.LightIntensity = PlayerPrefs.GetFloat(prefsLightIntensity, 1f);
        this.BackgroundBlur = PlayerPrefs.GetInt(prefsBackgroundMip, 0);
        // Any positive saved value counts as on, though the setter only ever writes 1 or 0.
        int aa = PlayerPrefs.GetInt(prefsAntiAlias, 1);
        this.AntiAlias = aa > 0;
        this.DrawBackfaces = PlayerPrefs.GetInt(prefsDrawBackfaces, 1) > 0;

        // Labels for the shadow levels, in the order the ShadowResolution index uses: Off is 0 and
        // Very High is 4.
        List<string> types = new List<string>();
        types.Add("Off");
        types.Add("Low");
        types.Add("Medium");
        types.Add("High");
        types.Add("Very High");
        this.ShadowResolutionList = types;

        // The default of 1 gives Low-resolution shadows with shadows enabled.
        this.ShadowResolution = PlayerPrefs.GetInt(prefsShadowResolution, 1);

        // Background choices indexed by BackgroundType, which defaults to 0 (Gradient).
        List<string> bgTypes = new List<string>();
        bgTypes.Add("Gradient");
        bgTypes.Add("Flat");
        bgTypes.Add("Skybox");
        this.BackgroundTypeList = bgTypes;

        this.BackgroundType = PlayerPrefs.GetInt(prefsBackgroundType, 0);
}

    public bool Displace
    {
        get
        {
            return displaceProperty.Value;
        }
        set
        {
            displaceProperty.Value = value;
            // The shader global gets the same 1 or 0 that is saved.
            int displaceVal = value ? 1 : 0;
            PlayerPrefs.SetInt(prefsDisplacement, displaceVal);
            Shader.SetGlobalFloat("_UseDisplacement", displaceVal);
        }
    }

    public int Tessellation
    {
        get
        {
            return tessellationProperty.Value;
        }
        // The saved value is one less than what the shader receives: a stored 1 sets
        // _MeshTesselation to 2, and a stored 0 sets it to 1.
        set
        {
            tessellationProperty.Value = value;
            PlayerPrefs.SetInt(prefsTesselation, value);
            Shader.SetGlobalInt("_MeshTesselation", value + 1);
            Debug.Log("GPU tesselation set to " + (value + 1));
        }
    }

    public int BackgroundType
    {
        get
        {
            return this.backgroundTypeProperty.Value;
        }
        set
        {
            backgroundTypeProperty.Value = value;
            PlayerPrefs.SetInt(prefsBackgroundType, value);
        }
    }

    public List<string> BackgroundTypeList
    {
        get
        {
            return this.backgroundTypeListProperty.Value;
        }
        set
        {
            // A null list is ignored, so the bound list keeps its previous value.
            if (value != null)
            {
                backgroundTypeListProperty.Value = value;
            }
        }
    }

    public int ShadowResolution
    {
        get
        {
            return shadowResolutionProperty.Value;
        }
        // Maps the index to QualitySettings: 0 disables shadows, and 1 to 4 set Low, Medium, High
        // or VeryHigh resolution and enable all shadows. Any other value leaves QualitySettings
        // unchanged but is still stored and saved, so it comes back on the next start.
        set
        {
            shadowResolutionProperty.Value = value;
            switch (value)
            {
                case 0:
                    // Only switches shadows off; the previous resolution stays in QualitySettings.
                    QualitySettings.shadows = ShadowQuality.Disable;
                    break;

                case 1:
                    QualitySettings.shadowResolution = UnityEngine.ShadowResolution.Low;
                    QualitySettings.shadows = ShadowQuality.All;
                    break;

                case 2:
                    QualitySettings.shadowResolution = UnityEngine.ShadowResolution.Medium;
                    QualitySettings.shadows = ShadowQuality.All;
                    break;

                case 3:
                    QualitySettings.shadowResolution = UnityEngine.ShadowResolution.High;
                    QualitySettings.shadows = ShadowQuality.All;
                    break;
                case 4:
                    QualitySettings.shadowResolution = UnityEngine.ShadowResolution.VeryHigh;
                    QualitySettings.shadows = ShadowQuality.All;
                    break;

                default:
                    break;
            }
            PlayerPrefs.SetInt(prefsShadowResolution, value);
        }
    }

    public List<string> ShadowResolutionList
    {
        get
        {
            return this.shadowResolutionListProperty.Value;
        }
        set
        {
            // Same null guard as BackgroundTypeList.
            if (value != null)
            {
                this.shadowResolutionListProperty.Value = value;
            }
        }
    }

    public bool DrawBackfaces
    {
        get
        {
            return this.drawBackfacesProperty.Value;
        }
        set
        {
            this.drawBackfacesProperty.Value = value;
            PlayerPrefs.SetInt(prefsDrawBackfaces, value ? 1 : 0);
        }
    }

    public bool AntiAlias
    {
        get
        {
            return this.antiAliasProperty.Value;
        }
        set
        {
            this.antiAliasProperty.Value = value;
            PlayerPrefs.SetInt(prefsAntiAlias, value ? 1 : 0);
        }
    }

    public float LightRotation
    {
        get
        {
            return this.lightRotationProperty.Value;
        }
        set
        {
            this.lightRotationProperty.Value = value;
            PlayerPrefs.SetFloat(prefsLightRotation, value);
        }
    }

    public float LightIntensity
    {
        get
        {
            return this.lightIntensityProperty.Value;
        }
        set
        {
            this.lightIntensityProperty.Value = value;
            PlayerPrefs.SetFloat(prefsLightIntensity, value);
        }
    }

    public float CameraFieldOfView
    {
        get
        {
            return this.cameraFieldOfViewProperty.Value;
        }
        set
        {
            this.cameraFieldOfViewProperty.Value = value;
            PlayerPrefs.SetFloat(prefsFOV, value);
        }
    }

    public int BackgroundBlur
    {
        get
        {
            return this.backgroundBlurProperty.Value;
        }
        set
        {
            this.backgroundBlurProperty.Value = value;
            PlayerPrefs.SetInt(prefsBackgroundMip, value);
        }
    }

    /// <summary>
    /// PlayerPrefs keys. BackgroundBlur is saved under the SkyboxMip key.
    /// </summary>
    private const string prefsFOV = "CameraFOV";
    private const string prefsBackgroundMip = "SkyboxMip";
    private const string prefsLightIntensity = "LightIntensity";
    private const string prefsLightRotation = "LightRotation";
    private const string prefsAntiAlias = "AntiAlias";
    /// <summary>
    /// Public, unlike the other keys, so other classes can read this setting straight from
    /// PlayerPrefs.
    /// </summary>
    public const string prefsDrawBackfaces = "DrawBackfaces";
    private const string prefsShadowResolution = "ShadowResolution";
    private const string prefsBackgroundType = "BackgroundType";
    private const string prefsTesselation = "Tesselation";
    private const string prefsDisplacement = "UseDisplacement";

    private readonly Property<float> cameraFieldOfViewProperty = new Property<float>();
    private readonly Property<int> backgroundBlurProperty = new Property<int>();
    private readonly Property<bool> antiAliasProperty = new Property<bool>();
    private readonly Property<bool> drawBackfacesProperty = new Property<bool>();
    private readonly Property<float> lightRotationProperty = new Property<float>();
    private readonly Property<float> lightIntensityProperty = new Property<float>();
    private readonly Property<List<string>> shadowResolutionListProperty = new Property<List<string>>();
    private readonly Property<int> shadowResolutionProperty = new Property<int>();
    private readonly Property<List<string>> backgroundTypeListProperty = new Property<List<string>>();
    private readonly Property<int> backgroundTypeProperty = new Property<int>();
    private readonly Property<int> tessellationProperty = new Property<int>();
    private readonly Property<bool> displaceProperty = new Property<bool>();
}

using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The viewport's environment: which of the Skyboxes lights the scene (stepped with the arrow keys and
/// kept in PlayerPrefs), what the camera shows behind the objects (gradient, flat colour or the sky
/// itself, blurred to a mip level), and the sun's intensity and angle from CameraSettings.
/// </summary>
public class SkyboxController : MonoBehaviour
{
    public enum Background { Gradient, Flat, Sky }

    public Cubemap[] Skyboxes;
    public Material SkyMaterial;        // shows the current sky; _Tex, _MipLevel, _Exposure, _Rotation
    public Material GradientMaterial;   // the gradient background
    public Color FlatColor = new Color(0.2f, 0.2f, 0.2f, 1f);
    public Light Sun;

    const string prefsSkybox = "SkyboxIndex";

    int currentSkybox;
    Background background = Background.Gradient;
    bool temporaryFlat;
    int mip;
    Quaternion sunStartRotation;

    void Awake()
    {
        sunStartRotation = Sun.transform.rotation;
        currentSkybox = Mathf.Clamp(PlayerPrefs.GetInt(prefsSkybox, 0), 0, Mathf.Max(0, Skyboxes.Length - 1));
    }

    void Start()
    {
        // CameraSettings.Start sets background and blur; intensity and angle are taken from it here.
        if (CameraSettings.Instance != null && CameraSettings.Instance.UIContext != null)
        {
            SetIntensity();
            SetLightingAngle();
        }
        Apply();
    }

    /// <summary>Down (true) goes to the next sky, up to the previous one, wrapping round.</summary>
    public void Step(bool down)
    {
        if (Skyboxes.Length == 0)
        {
            return;
        }
        EnableSkybox((currentSkybox + (down ? 1 : -1) + Skyboxes.Length) % Skyboxes.Length);
        PlayerPrefs.SetInt(prefsSkybox, currentSkybox);
    }

    public int EnabledSkybox()
    {
        return currentSkybox;
    }

    /// <summary>Lights the scene with sky index (clamped to the list); the stored choice is not changed.</summary>
    public void EnableSkybox(int index)
    {
        currentSkybox = Mathf.Clamp(index, 0, Mathf.Max(0, Skyboxes.Length - 1));
        Apply();
    }

    public void SelectBackground(Background bg)
    {
        background = bg;
        Apply();
    }

    /// <summary>The sky background's blur: 0 is sharp, each level halves its resolution.</summary>
    public void SetSkyMIP(int mip)
    {
        this.mip = Mathf.Max(0, mip);
        SkyMaterial.SetFloat("_MipLevel", this.mip);
    }

    /// <summary>Sun and sky brightness from CameraSettings.LightIntensity.</summary>
    public void SetIntensity()
    {
        float intensity = CameraSettings.Instance.LightIntensity;
        Sun.intensity = intensity;
        SkyMaterial.SetFloat("_Exposure", intensity);
    }

    /// <summary>
    /// Turns the sun about the world's up axis by CameraSettings.LightRotation from its starting
    /// direction, and the sky with it, so the light keeps coming from the sky's bright part.
    /// </summary>
    public void SetLightingAngle()
    {
        float angle = CameraSettings.Instance.LightRotation;
        Sun.transform.rotation = Quaternion.AngleAxis(angle, Vector3.up) * sunStartRotation;
        SkyMaterial.SetFloat("_Rotation", angle);
    }

    /// <summary>Back to the chosen background after UseTeporaryFlatBg.</summary>
    public void UseRegularBg()
    {
        temporaryFlat = false;
        Apply();
    }

    /// <summary>A flat background for the map render modes, until UseRegularBg; the choice is kept.</summary>
    public void UseTeporaryFlatBg()
    {
        temporaryFlat = true;
        Apply();
    }

    /// <summary>
    /// The current sky always gives the reflections; the background decides what the camera clears
    /// to: the sky material, the gradient material, or the flat colour.
    /// </summary>
    void Apply()
    {
        Cubemap sky = Skyboxes.Length > 0 ? Skyboxes[currentSkybox] : null;
        SkyMaterial.SetTexture("_Tex", sky);
        if (sky != null)
        {
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
            RenderSettings.customReflection = sky;
        }

        Camera cam = Camera.main;
        Background shown = temporaryFlat ? Background.Flat : background;
        switch (shown)
        {
            case Background.Sky:
                RenderSettings.skybox = SkyMaterial;
                break;
            case Background.Gradient:
                RenderSettings.skybox = GradientMaterial;
                break;
        }
        if (cam != null)
        {
            cam.clearFlags = shown == Background.Flat ? CameraClearFlags.SolidColor : CameraClearFlags.Skybox;
            cam.backgroundColor = FlatColor;
        }
    }
}

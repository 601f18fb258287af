/*
 * Applies viewport camera, light and background settings held in a data-binding context. Each
 * setter writes its value to the context and pushes it to the camera, skybox, ground planes or
 * mesh loader, but does nothing when there is no context. Awake restores the background dropdown
 * from PlayerPrefs, and Start reapplies several context values through their setters so the scene
 * matches the context. Most getters read the context directly and throw if it is absent.
 */
using UnityEngine;
using UnityEngine.UI;
using Slash.Unity.DataBind.Core.Presentation;

public class CameraSettings : MonoBehaviour
{ 
	public static CameraSettings Instance;
	Camera cam;

	const string prefsBackgroundTypeIndex = "CameraBackground";
	const float defaultFOV = 30;

	public Dropdown BackgroundDropdown;
	SkyboxController skyController;
	public GroundPlanes PlaneController;
	ContextHolder mainContextHolder;

    /// <summary>
    /// Null when no ContextHolder is attached; the cast expects the holder's context to be a
    /// CameraUIContext.
    /// </summary>
    public CameraUIContext UIContext {
        get {
            if (mainContextHolder) {
                return (CameraUIContext)mainContextHolder.Context;
            }
            return null;
        }
    }

	void Awake() {
		Instance = this;
		mainContextHolder = GetComponent<ContextHolder>();
		skyController = FindObjectOfType<SkyboxController>();
		cam = Camera.main;

		// This is the saved dropdown index, or 0 when nothing is stored.
		int bgType = PlayerPrefs.GetInt(prefsBackgroundTypeIndex, 0);
		BackgroundDropdown.value = bgType;
        BackgroundDropdown.GetComponent<DropdownTab>().DoToggle(bgType);
    }

	void Start() {
        // Tessellation, LightIntensity and LightRotation are not reapplied here.
        BackgroundType = UIContext.BackgroundType;
        BackgroundBlur = UIContext.BackgroundBlur;
        ShadowResolution = UIContext.ShadowResolution;
        DrawBackfaces = UIContext.DrawBackfaces;
        AntiAlias = UIContext.AntiAlias;
        CameraFieldOfView = UIContext.CameraFieldOfView;
	}

	#region Settings

	public int Tessellation {
		get { return UIContext.Tessellation; }
		set {
			if (UIContext != null) {
				UIContext.Tessellation = value;
			}
		}
	}

	public int ShadowResolution {
		get { return UIContext.ShadowResolution; }
		set {
			if (UIContext != null) {
                UIContext.ShadowResolution = value;
			}
		}
	}

	public bool DrawBackfaces {
		get {
			if (UIContext != null) {
				return UIContext.DrawBackfaces;
			} 
			// Without a context, falls back to PlayerPrefs and defaults to true when the key is
			// missing.
			if (PlayerPrefs.GetInt("DrawBackfaces", 1) == 1) {
				return true;
			}
			return false;    
		}
		set { 
            if (UIContext != null) {
                UIContext.DrawBackfaces = value;
                PlaneController.ToggleBackfaces(value);
                CustomMeshLoader.Instance.ToggleBackfaces(value);
            }
		}
	}

	public bool AntiAlias {
		get { return UIContext.AntiAlias; }
		set { 
            if (UIContext != null) {
                UIContext.AntiAlias = value;
                cam.allowMSAA = value;
            }
		}
	}

	public float BackgroundBlur {
		get { return UIContext.BackgroundBlur; }
		set {
			// Blur is rounded to a whole mip level before it is stored, e.g. 2.6 becomes 3.
			int mip =  Mathf.RoundToInt(value);

            if (UIContext != null) {
                UIContext.BackgroundBlur = mip;
                skyController.SetSkyMIP(mip);
			}
		}
	}

	public float CameraFieldOfView {
		get { return UIContext.CameraFieldOfView; }
		set { 
            if (UIContext != null) {
                UIContext.CameraFieldOfView = value;
                cam.fieldOfView = value;
            }
		}
	}

	#endregion

	#region Light Settings

	public float LightIntensity {
		get { return UIContext.LightIntensity; }
		set {
            if (UIContext != null) {
                UIContext.LightIntensity = value;
                skyController.SetIntensity();
			}
		}
	}

	public float LightRotation {
		get { return UIContext.LightRotation; }
		set {

			// Wraps the angle into -180..180. For example, 370 gives 10 and 200 gives -160. C# %
			// keeps the sign, so -200 gives -200 + 360 = 160.
			float newValue = value % 360;
			if (newValue > 180) {
				newValue -= 360;
			} else if (newValue < -180) {
				newValue += 360;
			}

            if (UIContext != null) {
                UIContext.LightRotation = newValue;
                skyController.SetLightingAngle();
			}
		}
	}

	#endregion

	#region Background Settings

	public int BackgroundType {
		get { return UIContext.BackgroundType; }
		set {
            if (UIContext != null) {
                UIContext.BackgroundType = value;

				// 0 is gradient, 1 is flat and 2 is sky. Any other value is still stored in the
				// context, but the skybox falls back to gradient.
				switch (value) {
				case 0:
					skyController.SelectBackground (SkyboxController.Background.Gradient);
					break;
				case 1:
					skyController.SelectBackground (SkyboxController.Background.Flat);
					break;
				case 2:
					skyController.SelectBackground (SkyboxController.Background.Sky);
					break;
				default:
                    Debug.LogWarning ("No such background type. Defaulting to gradient");
					skyController.SelectBackground (SkyboxController.Background.Gradient);
					break;
				}
			}
		}
	}

	#endregion
}

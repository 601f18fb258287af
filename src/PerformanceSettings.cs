/*
 * Holds performance options as data-bind properties for the settings UI and saves each user choice
 * to PlayerPrefs. The constructor registers itself as the static Instance, fills the option lists,
 * and restores saved values by assigning through the property setters. Loading therefore runs the
 * same side effects as a user change, including calls into Mixer.Instance. UseHighQualityBlur
 * combines the chosen blur mode with the current tweaking state into a yes or no.
 */
using Slash.Unity.DataBind.Core.Data;
using System.Collections.Generic;
using UnityEngine;

public class PerformanceSettings : Context {

	public static PerformanceSettings Instance;

	// Tweaking Downsample
	private const string prefsTweakingDownsample = "TweakingDownsample";


	// Blur Quality

	// option 1: over time. prioritize maximum quality when not tweaking, and optimize for framerate when tweaking.
	// option 2: on export:
	private const string prefsBlurQuality = "BlurQuality";
	/// <summary>
	/// Each Property backs one public property below. The setters write to Value and leave change
	/// propagation to the data-bind layer.
	/// </summary>
	private readonly Property<List<string>> tweakingDownsampleListProperty = new Property<List<string>>();
	private readonly Property<int> tweakingDownsampleProperty = new Property<int>();
	private readonly Property<List<string>> blurQualityListProperty = new Property<List<string>>();
	private readonly Property<int> blurQualitySettingProperty = new Property<int>();
	private readonly Property<bool> showManualBlurProperty = new Property<bool>();

	private readonly Property<BlurQuality> currentBlurQualityProperty = new Property<BlurQuality>();
	/// <summary>
	/// The enum order differs from the UI list. BlurQualitySetting maps index 0 to
	/// HighAfterTweaking, 1 to HighOnExport and 2 to Low.
	/// </summary>
	public enum BlurQuality {HighAfterTweaking, Low, HighOnExport};
	private readonly Property<string> blurExplanationProperty = new Property<string>();

	private readonly Property<string> downsampleExplanationProperty = new Property<string>();

	// Fast paint preview

	private readonly Property<string> fastPaintExplanationProperty = new Property<string>();


	private const string prefsFastPaintPreview = "FastPaintPreview";
	private readonly Property<bool> fastPaintPreviewProperty = new Property<bool>();

	public string FastPaintExplanation {
		get {
			return fastPaintExplanationProperty.Value;
		}
		set {
			fastPaintExplanationProperty.Value = value;
		}
	}

	public bool FastPaintPreview {
		get {
			return fastPaintPreviewProperty.Value;
		}
		set {
			fastPaintPreviewProperty.Value = value;
			PlayerPrefs.SetInt (prefsFastPaintPreview, value ? 1 : 0);
		}
	}


	public BlurQuality CurrentBlurQuality {
		get {
			return currentBlurQualityProperty.Value;
		}
		set {
			currentBlurQualityProperty.Value = value;
			Debug.Log ("Blur Quality: " + value);
		}
	}


	public string DownsampleExplanation {
		get {
			return downsampleExplanationProperty.Value;
		}
		set {
			downsampleExplanationProperty.Value = value;
		}
	}


    public string BlurExplanation
    {
        get
        {
            return blurExplanationProperty.Value;
        }
        set
        {
            blurExplanationProperty.Value = value;
        }
    }

	public bool ShowManualBlur {
		get {
			return showManualBlurProperty.Value;
		}
		set {
			showManualBlurProperty.Value = value;
		}
	}

	/// <summary>
	/// The index follows the list On, When Exporting, Off. A value outside 0 to 2 is still saved
	/// and clears ShowManualBlur, but leaves the explanation and CurrentBlurQuality unchanged.
	/// </summary>
	public int BlurQualitySetting {
		get {
			return blurQualitySettingProperty.Value;
		}
		set {
			blurQualitySettingProperty.Value = value;
			ShowManualBlur = (value == 1);
			PlayerPrefs.SetInt (prefsBlurQuality, value);
			if (value == 0) {
				BlurExplanation = "Smooth blurring of displacement and normals is applied where needed, after you have made changes to your work.";
				CurrentBlurQuality = BlurQuality.HighAfterTweaking;
				// Choosing 0 forces a full blurred update at once, including when the constructor
				// restores a saved 0.
				Mixer.Instance.TotalUpdateForceBlur ();
			}

			if (value == 1){
				BlurExplanation = "Smooth blurring of displacement and normals is applied where needed, when exporting textures or using the Save As Surface feature. You can preview the result in the Viewport by clicking the button below.";
				CurrentBlurQuality = BlurQuality.HighOnExport;
			}

			if (value == 2) {
				BlurExplanation = "Mip-steps will be used as a fast alternative to blurring, where applicable.";
				CurrentBlurQuality = BlurQuality.Low;
			}
		}
	}

	public List<string> BlurQualityList {
		get {
			return blurQualityListProperty.Value;
		}
		set {
			if (value != null) {
				blurQualityListProperty.Value = value;
			}
		}
	}

	/// <summary>
	/// Lowers the tweaking resolution by this many index steps below the working resolution. For
	/// example, a working index of 5 with a value of 2 gives PixelsFromIndex(3), while 0 (Off)
	/// keeps the working index.
	/// </summary>
	public int TweakingDownsample {
		get {
			return tweakingDownsampleProperty.Value;
		}
		set {
			tweakingDownsampleProperty.Value = value;
			PlayerPrefs.SetInt (prefsTweakingDownsample, value);
			Debug.Log ("Tweaking Downsample " + value);
			Mixer.Instance.TweakingResolution = ResolutionHelper.PixelsFromIndex(Mixer.Instance.CurrentWorkResIndex - value);
		}
	}

	public List<string> TweakingDownsampleList {
		get {
			return tweakingDownsampleListProperty.Value;
		}
		set {
			if (value != null) {
				tweakingDownsampleListProperty.Value = value;
			}
		}
	}

	public PerformanceSettings(){

		Instance = this;


		// Index 0 is Off and indices 1 to 5 are step counts, which matches how TweakingDownsample
		// subtracts the selected index.
		List<string> tweakRes = new List<string> ();
		tweakRes.Add ("Off");
		for (int i = 1; i < 6; i++) {
			tweakRes.Add (i.ToString ());
		}

		TweakingDownsampleList = tweakRes;
		// This setter dereferences Mixer.Instance, so that object must exist before
		// PerformanceSettings is constructed.
		TweakingDownsample = PlayerPrefs.GetInt (prefsTweakingDownsample, 0);

		List<string> blurQuality = new List<string> ();
		blurQuality.Add ("On");
		blurQuality.Add ("When Exporting");
		blurQuality.Add ("Off");

		BlurQualityList = blurQuality;
		BlurQualitySetting = PlayerPrefs.GetInt (prefsBlurQuality, 0);


		DownsampleExplanation = "Tweaking Downsample temporarily uses small texture sizes to improve framerate while tweaking. Once changes are made, like when releasing a slider, the current Working Resolution is applied again.";
		FastPaintExplanation = "Draw strokes directly in the viewport, without applying them to target maps while extending the stroke. Useful for painting smooth strokes when the framerate is low.";
		FastPaintPreview = PlayerPrefs.GetInt (prefsFastPaintPreview, 0) == 1;
	}



	/// <summary>
	/// HighAfterTweaking gives high quality only while LayerControls is not tweaking. HighOnExport
	/// returns the exporting argument, and Low or any other value returns false.
	/// </summary>
	public bool UseHighQualityBlur(bool exporting){

		bool tweaking = Singleton<LayerControls>.Instance.tweaking;

		switch (CurrentBlurQuality) {
		case BlurQuality.HighAfterTweaking:
			return !tweaking;
		case BlurQuality.Low:
			return false;
		case BlurQuality.HighOnExport:
			return exporting;
		default:
			return false;
		}

	}






}

/*
 * Shows a confirmation panel before an asset is acquired and downloaded. Initialize fills in the
 * texts, works out whether the chosen resolution will be capped, wires the OK button and starts
 * LoadImageURL to fetch the preview. LoadImageURL fits the downloaded texture inside the size of
 * the preview's parent image, which Initialize reads first, and passes it to ChangeImage to wrap
 * it in a sprite. lastSelectedType keeps the settings type so that ChooseDownloadSettingsTab can
 * later show the matching panel.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Evvezo;

public class AcquireAndDownloadManager : Singleton<AcquireAndDownloadManager>
{
	public GameObject AcquireDownloadCanvas;
	public Image previewImage;
	public Text currentQuotaText;
	public Text pointsText;
	public Text assetNameText;
	public Text headerText;
	public Button OkButton;
	public Text warningText;

	public GameObject[] DownloadSettingsPanels;

	public int lastSelectedType = 0;

	/// <summary>
	/// Starting preview bounds. Initialize overwrites both with the parent image's rect size before
	/// each load.
	/// </summary>
	int maxWidth = 960;
	int maxHeight = 540;

	protected AcquireAndDownloadManager()
	{
	}

	internal void Initialize(MegascansBrowser.DownloadSettingsType type, string previewURL, int points, string assetName, string physicalSize, int maxAllowedResolutionAsset, UnityEngine.Events.UnityAction acquireAndDownloadAsset, string unsupportedType)
	{
		Image parentImage = previewImage.transform.parent.GetComponent<Image>();
		maxWidth = (int) parentImage.rectTransform.rect.width;
		maxHeight = (int) parentImage.rectTransform.rect.height;
		// Each load builds a new sprite from a new texture, so the old ones are destroyed first. The
		// clear colour hides the empty image until the download finishes.
		if (previewImage.sprite) Destroy(previewImage.sprite.texture);
		Destroy(previewImage.sprite); //to Destroy the previous one
		previewImage.sprite = null;
		previewImage.color = Color.clear;
		AcquireDownloadCanvas.SetActive(true);
		StartCoroutine(LoadImageURL(previewURL));
		pointsText.text = "Points: " + points;
		currentQuotaText.text = "Wallet: " + Singleton<Evvezo.MegascansAPI.MegascansAPIManager>.Instance.currentQuota;
		assetNameText.text = assetName + ", " + physicalSize + " m";
		
		headerText.text = assetName;

		// The dropdown index maps to a power of two starting at 1024, as in the download settings:
		// index 0 gives 1024 and index 3 gives 8192.
		int selectedResolution = (int) Mathf.Pow(2, (Singleton<MegascansBrowser>.Instance.DownloadSettings(type).ResolutionDropdownSelection + 10));
		int accessResolution = Singleton<Evvezo.MegascansAPI.MegascansAPIManager>.Instance.AccessResolution;
		// The cap is the smallest of the asset's maximum, the chosen setting and the account's
		// access resolution. For example, asset 4096, selected 8192 and access 8192 give 4096.
		int resolutionLimit = Mathf.Min(new int[] { maxAllowedResolutionAsset, selectedResolution, accessResolution });

		// A limit of 0 or below counts as no cap, so it raises no warning. When there is both a
		// cap and an unsupported type, the text shows only the cap.
		bool warningMaxRes = resolutionLimit < selectedResolution && resolutionLimit > 0;
		warningText.gameObject.SetActive(warningMaxRes || !string.IsNullOrEmpty(unsupportedType));

		warningText.text = warningMaxRes ? "Max Available Resolution: " + resolutionLimit : "Unsupported Type: " + unsupportedType;

		// The same button is reused for every asset, so the old listeners are cleared first.
		// Without this, an earlier asset's download would run as well.
		OkButton.onClick.RemoveAllListeners();
		OkButton.onClick.AddListener(acquireAndDownloadAsset);
		OkButton.onClick.AddListener(FadeOut);

		lastSelectedType = (int) type;
	}

	public void ChooseDownloadSettingsTab()
	{
		for (int i = 0; i < DownloadSettingsPanels.Length; i++)
		{
			DownloadSettingsPanels[i].SetActive(i == lastSelectedType);
		}
	}

	void FadeOut()
	{
		AcquireDownloadCanvas.GetComponent<CanvasFader>().FadeOutAndDisable();
	}

	public IEnumerator LoadImageURL(string url)
	{
		UnityWebRequest www = UnityWebRequestTexture.GetTexture(url);
		yield return www.Send();

		if (www.isHttpError || www.isNetworkError)
		{
			Debug.LogError("Load image url error: " + www.error);
		}
		else
		{
			Texture textureToLoad = ((DownloadHandlerTexture)www.downloadHandler).texture;
			int resizeHeight = maxHeight;
			int resizeWidth = maxWidth;
			// Height over width picks the edge to fit. A 2048x1024 image going into 960x540 gives
			// a ratio of 0.5, so the target is 960 by 480. A square or tall image is fitted by
			// height instead, so a square one becomes 540 by 540.
			float aspectRatio = (float) textureToLoad.height / (float) textureToLoad.width;
			if(aspectRatio < 1.0f)
			{
				resizeWidth = maxWidth;
				resizeHeight = Mathf.RoundToInt(aspectRatio * maxWidth);
			}
			else
			{
				resizeWidth = Mathf.RoundToInt(maxHeight / aspectRatio);
				resizeHeight = maxHeight;
			}
			// Only an image larger than the bounds in either direction is resized. The size delta
			// reads the texture's width and height after that call.
			if (textureToLoad.width > maxWidth || textureToLoad.height > maxHeight)
				TextureHelper.ResizeTexture2D(textureToLoad as Texture2D, resizeWidth, resizeHeight, false);
			previewImage.rectTransform.sizeDelta = new Vector2(textureToLoad.width, textureToLoad.height);
			textureToLoad.wrapMode = TextureWrapMode.Clamp;
			ChangeImage(textureToLoad);
		}
		// The request is disposed on both the error path and the success path.
		www.Dispose();
	}
	
	private void ChangeImage(Texture2D texture)
	{
		// The sprite covers the whole texture with its pivot at the bottom-left corner. Setting
		// the colour to white shows the image again after Initialize made it clear.
		Sprite spriteTexture = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
		previewImage.sprite = spriteTexture;
		previewImage.color = Color.white;
	}

	private void ChangeImage(Texture texture)
	{
		ChangeImage(texture as Texture2D);
	}
}

/*
 * Sends one Unity Analytics custom event named Startup when the object starts, carrying the studio
 * version, a fixed Windows platform name and the operating system string.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Analytics;
using Evvezo;

public class AnalyticsManager : MonoBehaviour
{
	void Start()
	{
		string studioVersion = Singleton<MixerManager>.Instance.versionNumber.ToString();
		string platform = "Windows";
		string platformVersion = SystemInfo.operatingSystem;
		string eventString = "Startup";
		Analytics.CustomEvent(
			eventString, 
			new Dictionary<string, object>{
				{ "studioVersion", studioVersion },
				{ "platform", platform },
				{ "platformVersion", platformVersion }
			});
	}
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Evvezo.MegascansAPI
{
    /// <summary>
    /// Client of the online asset store: sign-in, account, category tree, search and download. Each
    /// request is a coroutine that the caller runs; it ends by calling one of its two callbacks (a null
    /// failure callback logs the error). The session token lives in MixerManager.token, which is saved
    /// with MixerManager's settings.
    /// </summary>
    public class MegascansAPIManager : Singleton<MegascansAPIManager>
    {
        public string ApiURL = "https://assets.example/api/v1";

        /// <summary>
        /// Largest map size the account may download; 0 until the user info has been read.
        /// </summary>
        public int AccessResolution { get; private set; }

        /// <summary>
        /// Points left in the account's wallet, as the last user info or download reported.
        /// </summary>
        public int currentQuota { get; private set; }

        /// <summary>
        /// null: the account never had a trial; true: its trial runs; false: its trial has ended.
        /// </summary>
        public bool? IsTrialActive { get; private set; }

        public bool LoginIsRequired { get; private set; }

        protected MegascansAPIManager()
        {
            LoginIsRequired = true;
        }

        public IEnumerator Login(string user, string password, Action<string> onSuccess, Action<string> onFailure)
        {
            WWW www = Request("/auth/login", new JObject { { "email", user }, { "password", password } });
            yield return www;
            if (Failed(www, onFailure))
            {
                yield break;
            }
            MixerManager.Instance.token = JObject.Parse(www.text)["token"].ToString();
            LoginIsRequired = false;
            // Another account may have signed in: its limits are read anew.
            AccessResolution = 0;
            IsTrialActive = null;
            if (onSuccess != null)
            {
                onSuccess(www.text);
            }
        }

        /// <summary>
        /// Asks the server whether the saved session still holds. onRequired runs when there is none,
        /// onNotRequired when there is.
        /// </summary>
        public IEnumerator CheckIfLoginRequired(Action<string> onRequired, Action<string> onNotRequired)
        {
            if (string.IsNullOrEmpty(MixerManager.Instance.token))
            {
                LoginIsRequired = true;
                Answer(onRequired, "Not signed in");
                yield break;
            }
            WWW www = Request("/auth/session");
            yield return www;
            LoginIsRequired = !string.IsNullOrEmpty(www.error);
            if (LoginIsRequired)
            {
                ForgetRejectedSession(www);
                Answer(onRequired, ErrorMessage(www));
            }
            else
            {
                Answer(onNotRequired, www.text);
            }
        }

        public IEnumerator GetUserInfo(Action<JToken> onData, Action<string> onFailure = null)
        {
            WWW www = Request("/user");
            yield return www;
            if (Failed(www, onFailure))
            {
                yield break;
            }
            JObject data = JObject.Parse(www.text);
            AccessResolution = data["accessResolution"].ToObject<int>();
            currentQuota = data["points"].ToObject<int>();
            IsTrialActive = TrialState(data["mixerTrial"]);
            if (onData != null)
            {
                onData(data);
            }
        }

        public IEnumerator ActivateTrial(Action<JToken> onSuccess, Action<string> onFailure)
        {
            WWW www = Request("/user/trial", new JObject());
            yield return www;
            if (Failed(www, onFailure))
            {
                yield break;
            }
            JObject trial = JObject.Parse(www.text);
            IsTrialActive = TrialState(trial);
            if (onSuccess != null)
            {
                onSuccess(trial);
            }
        }

        public IEnumerator GetCategoryTree(Action<SortedDictionary<string, JToken>> onData, Action<string> onFailure)
        {
            WWW www = Request("/categories");
            yield return www;
            if (!Failed(www, onFailure) && onData != null)
            {
                onData(JsonConvert.DeserializeObject<SortedDictionary<string, JToken>>(www.text));
            }
        }

        /// <summary>
        /// Gives the array of the account's acquired assets: assetID, resolution and exrAccess.
        /// </summary>
        public IEnumerator GetAcquiredAssets(Action<JToken> onData, Action<string> onFailure)
        {
            WWW www = Request("/user/acquired");
            yield return www;
            if (!Failed(www, onFailure) && onData != null)
            {
                onData(JToken.Parse(www.text));
            }
        }

        /// <summary>
        /// One page of search results: hits, nbHits, nbPages and facets. An empty type or query
        /// filters nothing; sort is latest, featured, hue or brightness.
        /// </summary>
        public IEnumerator GetMaterialIDs(int page, int count, string assetType, string query, string sort, Action<JToken> onData, Action<string> onFailure)
        {
            string url = string.Format(CultureInfo.InvariantCulture, "/assets?page={0}&limit={1}&type={2}&query={3}&sort={4}",
                page, count, Uri.EscapeDataString(assetType ?? string.Empty), Uri.EscapeDataString(query ?? string.Empty), Uri.EscapeDataString(sort ?? string.Empty));
            WWW www = Request(url);
            yield return www;
            if (!Failed(www, onFailure) && onData != null)
            {
                onData(JToken.Parse(www.text));
            }
        }

        /// <summary>
        /// Asks for the asset's zip with the given download settings (acquire: spend points on an asset
        /// not acquired yet), saves it in the temporary zips folder and hands it to the library's unzip.
        /// </summary>
        public IEnumerator DownloadAsset(AcquiredAssetData asset, string config, string components, bool acquire, string assetName, Action onDone, Action<string> onFailure)
        {
            string label = string.IsNullOrEmpty(assetName) ? asset.id : assetName;
            var body = new JObject();
            body["config"] = JToken.Parse(string.IsNullOrEmpty(config) ? "{}" : config);
            body["components"] = JToken.Parse(string.IsNullOrEmpty(components) ? "[]" : components);
            body["acquire"] = acquire;
            WWW www = Request("/assets/" + Uri.EscapeDataString(asset.id) + "/download", body);
            yield return www;
            if (Failed(www, onFailure, label))
            {
                yield break;
            }
            JObject ticket = JObject.Parse(www.text);
            if (ticket["points"] != null)
            {
                currentQuota = ticket["points"].ToObject<int>();
            }
            MixerManager.Instance.AssetBeingWritten = label;
            WWW zip = new WWW(ticket["url"].ToString(), null, Headers(false));
            yield return zip;
            if (Failed(zip, onFailure, label))
            {
                MixerManager.Instance.AssetBeingWritten = string.Empty;
                yield break;
            }
            string zipPath = Path.Combine(PathManager.TempMegascansZipsFolder, Path.GetFileName(ticket["fileName"].ToString()));
            try
            {
                Directory.CreateDirectory(PathManager.TempMegascansZipsFolder);
                File.WriteAllBytes(zipPath, zip.bytes);
            }
            catch (Exception e)
            {
                MixerManager.Instance.AssetBeingWritten = string.Empty;
                Fail(onFailure, label + ": " + e.Message);
                yield break;
            }
            MixerManager.Instance.AssetBeingWritten = string.Empty;
            MixerManager.Instance.UnzipAndAddToLibrary(zipPath);
            if (onDone != null)
            {
                onDone();
            }
        }

        WWW Request(string path, JObject body = null)
        {
            byte[] data = body == null ? null : Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            return new WWW(ApiURL + path, data, Headers(body != null));
        }

        static Dictionary<string, string> Headers(bool json)
        {
            var headers = new Dictionary<string, string>();
            string token = MixerManager.Instance.token;
            if (!string.IsNullOrEmpty(token))
            {
                headers["Authorization"] = "Bearer " + token;
            }
            if (json)
            {
                headers["Content-Type"] = "application/json";
            }
            return headers;
        }

        /// <summary>
        /// True when the request failed; the failure callback then gets the server's message.
        /// </summary>
        bool Failed(WWW www, Action<string> onFailure, string label = null)
        {
            if (string.IsNullOrEmpty(www.error))
            {
                return false;
            }
            ForgetRejectedSession(www);
            Fail(onFailure, (label == null ? string.Empty : label + ": ") + ErrorMessage(www));
            return true;
        }

        /// <summary>
        /// A 401 answer means the session token is no longer valid, so the user has to sign in again.
        /// </summary>
        void ForgetRejectedSession(WWW www)
        {
            if (www.error.Contains("401"))
            {
                MixerManager.Instance.token = string.Empty;
                LoginIsRequired = true;
            }
        }

        static string ErrorMessage(WWW www)
        {
            try
            {
                JToken message = JObject.Parse(www.text)["error"];
                if (message != null)
                {
                    return message.ToString();
                }
            }
            catch (JsonException)
            {
            }
            return www.error;
        }

        static void Answer(Action<string> callback, string text)
        {
            if (callback != null)
            {
                callback(text);
            }
        }

        static void Fail(Action<string> onFailure, string message)
        {
            if (onFailure != null)
            {
                onFailure(message);
            }
            else
            {
                Debug.LogError("Online store: " + message);
            }
        }

        static bool? TrialState(JToken trial)
        {
            if (trial == null || !trial.HasValues || trial["expiresAt"] == null)
            {
                return null;
            }
            // Json.NET reads ISO dates as dates already; ToObject also takes a date string.
            return DateTime.UtcNow < trial["expiresAt"].ToObject<DateTime>().ToUniversalTime();
        }
    }
}

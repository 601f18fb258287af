using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// The values of an asset's json that loading a layer needs: name, id, scan area and the texture entries.
/// Version 1 jsons nest the map files under components, uris, resolutions and formats; later versions
/// list them flat under "maps".
/// </summary>
public class LayerJsonValues
{
    public string Name;
    public string ID;
    /// <summary>
    /// Scanned surface size in meters (x by y).
    /// </summary>
    public Vector2 ScanArea = Vector2.one;
    public List<MapInJson> MapEntries = new List<MapInJson>();
    /// <summary>
    /// Displacement height in meters of the displacement file chosen on disk.
    /// </summary>
    public float SelectedDisplacementScale = LayerPrePacker.StandardHeight;

    public bool HasMapEntriesForContent(Content content)
    {
        return MapEntries.Exists(m => m.MapContent == content);
    }

    public static LayerJsonValues Parse(string jsonText)
    {
        JObject json = JObject.Parse(jsonText);
        LayerJsonValues values = new LayerJsonValues();
        values.Name = (string)json["name"];
        values.ID = (string)(json["id"] ?? json["_id"]);

        JArray meta = json["meta"] as JArray;
        if (meta != null)
        {
            foreach (JToken entry in meta)
            {
                if (string.Equals((string)entry["key"], "scanArea", StringComparison.OrdinalIgnoreCase))
                    values.ScanArea = ParseArea((string)entry["value"], values.ScanArea);
            }
        }

        int version = json["version"] != null ? json["version"].ToObject<int>() : 1;
        if (version == 1)
        {
            foreach (JToken component in Children(json["components"]))
                foreach (JToken uriItem in Children(component["uris"]))
                    foreach (JToken resolution in Children(uriItem["resolutions"]))
                        foreach (JToken format in Children(resolution["formats"]))
                            values.AddEntry((string)component["type"], (string)format["uri"], null);
        }
        else
        {
            foreach (JToken map in Children(json["maps"]))
                values.AddEntry((string)map["type"], (string)map["uri"], map["heightMultiplier"]);
        }
        return values;
    }

    static IEnumerable<JToken> Children(JToken token)
    {
        JArray array = token as JArray;
        return array != null ? (IEnumerable<JToken>)array : new JToken[0];
    }

    /// <summary>
    /// Entries whose type names no map content (translucency, bump and the like) are left out.
    /// heightMultiplier is given in centimeters.
    /// </summary>
    void AddEntry(string type, string uri, JToken heightMultiplierCM)
    {
        Content content;
        if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(uri) || !Enum.TryParse(type, true, out content)
            || content == Content.Json || content == Content.Preview || content == Content.Asset)
            return;

        float scale = LayerPrePacker.StandardHeight;
        if (heightMultiplierCM != null && heightMultiplierCM.Type != JTokenType.Null)
            scale = heightMultiplierCM.ToObject<float>() / 100f;

        MapEntries.Add(new MapInJson { MapContent = content, URI = uri.ToLowerInvariant(), DisplacementScale = scale });
    }

    /// <summary>
    /// Reads sizes like "2x2 m" or "1.5 x 3": one number means a square.
    /// </summary>
    static Vector2 ParseArea(string text, Vector2 fallback)
    {
        if (string.IsNullOrEmpty(text))
            return fallback;
        MatchCollection numbers = Regex.Matches(text, @"[0-9]+(\.[0-9]+)?");
        if (numbers.Count == 0)
            return fallback;
        float x = float.Parse(numbers[0].Value, CultureInfo.InvariantCulture);
        float y = numbers.Count > 1 ? float.Parse(numbers[1].Value, CultureInfo.InvariantCulture) : x;
        return x > 0f && y > 0f ? new Vector2(x, y) : fallback;
    }
}

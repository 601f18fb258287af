using System.IO;
using Newtonsoft.Json.Linq;

/// <summary>
/// Reads and upgrades the JSON files that describe library assets.
/// </summary>
public static class JSONHelper
{
	/// <summary>
	/// filterType is the asset's top category ("surface", "atlas", "3d", "brush"); type is its own "type"
	/// entry when it has one, else the same top category.
	/// </summary>
	public static void TypesFromJSON(JObject json, out string type, out string filterType)
	{
		JToken categories = json["categories"];
		filterType = categories != null && categories.HasValues ? categories[0].ToString().ToLowerInvariant() : string.Empty;
		JToken ownType = json["type"];
		type = ownType != null && ownType.Type == JTokenType.String ? ownType.ToString().ToLowerInvariant() : filterType;
	}

	/// <summary>
	/// Brings an asset JSON of an older library to the folder names of the current one: the plural top
	/// categories "surfaces" and "atlases" become "surface" and "atlas", as their folders do. The file is
	/// only written when something changed; a JSON that is not an object is left alone.
	/// </summary>
	public static void UpdateJSON(string path)
	{
		JObject json = JToken.Parse(File.ReadAllText(path)) as JObject;
		JToken categories = json == null ? null : json["categories"];
		if (categories == null || !categories.HasValues)
		{
			return;
		}
		string top = categories[0].ToString();
		string updated = top == "surfaces" ? "surface" : top == "atlases" ? "atlas" : top;
		if (updated != top)
		{
			categories[0] = updated;
			File.WriteAllText(path, json.ToString());
		}
	}
}

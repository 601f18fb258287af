/*
 * Keeps a lazily opened SQLite database of scanned assets. It has an assets table keyed by id and
 * an assets-tags table that links asset ids to tag strings. Every method reaches the database
 * through MegascansDB and builds its SQL by string formatting after doubling single quotes.
 * AddAssetToDB reads an asset's JSON file and either inserts a new row with its tags or, for a
 * known id, moves the old folder's files and repoints jsonPath. Lookup helpers read single columns
 * by id, and listing helpers gather distinct comma-separated values across all rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static class DatabaseHelper
{
	const string megascansDBName = "MegascansDB.db";

	const string selectCatFromAssets = "SELECT categories from assets";
	const string selectRegionFromAssets = "SELECT region from assets";
	const string selectBiomeFromAssets = "SELECT biome from assets";
	const string selectAllAssets = "SELECT* from assets";

	const char comma = ',';

	const string regionConst = "region";
	const string biomeConst = "biome";
	const string catConst = "categories";
	const string typeConst = "filterType";
	const string hashTagTypeConst = "hashTagType";
	const string jsonPath = "jsonPath";
    
    static SqliteDatabase megascansDB;
	/// <summary>
	/// The database is opened once and cached in the static field; CREATE TABLE IF NOT EXISTS
	/// leaves an existing file's data untouched on first access.
	/// </summary>
	public static SqliteDatabase MegascansDB
	{
		get
		{
			if (megascansDB == null)
			{
				megascansDB = new SqliteDatabase(PathManager.StudioDBPath);
				megascansDB.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS assets (id TEXT, name TEXT, jsonPath TEXT, hashTagType TEXT, color TEXT, filterType TEXT, categories TEXT, downloadTime TEXT, region TEXT, biome TEXT)");
				megascansDB.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS `assets-tags` (assetId TEXT, tagId TEXT)");
			}
			
			return megascansDB;
		}
	}

	/// <summary>
	/// Doubles each single quote so a value can sit inside a quoted SQL literal, e.g. it's becomes
	/// it''s; null passes through as null.
	/// </summary>
	static string EscapeSql (string value)
	{
		return value == null ? null : value.Replace("'", "''");
	}

	/// <summary>
	/// Returns the folder holding the first matching row's JSON file, or null when the id is
	/// unknown.
	/// </summary>
	public static string DirectoryFromID (string id)
	{
		SqliteDatabase sqlDB = MegascansDB;

		DataTable result = sqlDB.ExecuteQuery(string.Format("SELECT jsonPath from assets WHERE id = '{0}'", EscapeSql(id)));
		if (result.Rows.Count > 0)
		{
            return Path.GetDirectoryName(result.Rows[0][jsonPath].ToString());
		}
		return null;
	}
    
	/// <summary>
	/// Null or empty ids return an empty string without querying, and an unknown id also yields an
	/// empty string.
	/// </summary>
	public static string AssetTypeFromID (string id)
	{
        if(string.IsNullOrEmpty(id))
		{
			return string.Empty;
		}

        SqliteDatabase sqlDB = MegascansDB;

        DataTable result = sqlDB.ExecuteQuery(string.Format("SELECT filterType from assets WHERE id = '{0}'", EscapeSql(id)));
		if (result.Rows.Count > 0)
		{
            return result.Rows[0][typeConst].ToString();
		}
        return string.Empty;
	}

	public static string AssetHashTagTypeFromID(string id)
	{
		if (string.IsNullOrEmpty(id))
		{
			return string.Empty;
		}

        SqliteDatabase sqlDB = MegascansDB;

        DataTable result = sqlDB.ExecuteQuery(string.Format("SELECT hashTagType from assets WHERE id = '{0}'", EscapeSql(id)));
		if (result.Rows.Count > 0)
		{
			return result.Rows[0][hashTagTypeConst].ToString();
		}
		return string.Empty;
	}

	public static string AssetNameFromID(string id)
	{
		if (string.IsNullOrEmpty(id))
		{
			return string.Empty;
		}

		SqliteDatabase sqlDB = MegascansDB;

        DataTable result = sqlDB.ExecuteQuery(string.Format("SELECT name from assets WHERE id = '{0}'", EscapeSql(id)));
        if (result.Rows.Count > 0)
        {
            return result.Rows[0]["name"].ToString();
		}
        return string.Empty;
	}
    
	/// <summary>
	/// Returns the whole first row for the id, or null for an empty id or no match; columns absent
	/// from the row read back as null through DataRow's indexer.
	/// </summary>
	public	static DataRow GetAssetRowFromID (string id)
	{
		if (string.IsNullOrEmpty(id))
		{
			return null;
		}

		SqliteDatabase sqlDB = MegascansDB;

        DataTable result = sqlDB.ExecuteQuery(string.Format("SELECT * from assets WHERE id = '{0}'", EscapeSql(id)));
        if (result.Rows.Count > 0)
        {
            return result.Rows[0];
		}
        return null;
	}

	/// <summary>
	/// Unlike the other lookups there is no empty-id guard; an unmatched id logs a warning and
	/// falls back to Surface.
	/// </summary>
	public static ScanLayer.LayerType LayerTypeFromID (string id)
	{
		SqliteDatabase sqlDB = MegascansDB;

        DataTable result = sqlDB.ExecuteQuery(string.Format("SELECT filterType from assets WHERE id = '{0}'", EscapeSql(id)));
        if (result.Rows.Count > 0)
        {
            var filterType = result.Rows[0][typeConst].ToString();
            return SurfaceTypeFromFilterType(filterType);
        }
		Debug.LogWarning("Could not find LayerType from ID, defaulting to LayerType.Surface");
		return ScanLayer.LayerType.Surface;
	}

	/// <summary>
	/// Matches are exact and case-sensitive, and any other value, including null, maps to Surface.
	/// </summary>
	public static ScanLayer.LayerType SurfaceTypeFromFilterType (string filterType)
	{
		if (filterType == "surface")
		{
			return ScanLayer.LayerType.Surface;
		}
		if (filterType == "3d")
		{
			return ScanLayer.LayerType.Object;
		}
		if (filterType == "atlas")
		{
			return ScanLayer.LayerType.Atlas;
		}
		
		return ScanLayer.LayerType.Surface;
	}

	/// <summary>
	/// Deletes every row whose jsonPath file no longer exists on disk, together with its tag links
	/// through RemoveFromDatabase.
	/// </summary>
	public static void RemoveMissingAssets ()
	{
		SqliteDatabase sqlDB = MegascansDB;

		DataTable result = sqlDB.ExecuteQuery(selectAllAssets);
		foreach (DataRow row in result.Rows)
		{
			if (File.Exists(row[jsonPath].ToString()) == false)
			{
				// Remove from Database.
				RemoveFromDatabase(row["id"].ToString());
			}
		}
	}

	/// <summary>
	/// Returns the asset id after a fresh insert, and an empty string both when an existing id was
	/// updated and when the insert fails.
	/// </summary>
	internal static string AddAssetToDB(string jsonPath)
	{
		string[] jsonLines = File.ReadAllLines(jsonPath);
		string jsonData = string.Join(string.Empty, jsonLines);
		JObject jsonO = JObject.Parse(jsonData);

		Debug.Log("AddAssetToDB::Filepath : " + jsonPath);

		// Normalizes the first category so surface_scans assets are stored under the surface value
		// that SurfaceTypeFromFilterType recognizes.
		if (jsonO[catConst][0].ToString() == "surface_scans")
		{
			jsonO[catConst][0] = "surface";
		}

		// The id comes from _id when present, otherwise from id; an empty id only logs a warning
		// and processing continues.
		string id = ((jsonO["_id"] ?? jsonO["id"]).ToString());
		if (string.IsNullOrEmpty(id))
		{
			Debug.LogWarning("Empty ID");
		}
		string name = "'" + EscapeSql(jsonO["name"].ToString()) + "'";
		string jPath = "'" + EscapeSql(jsonPath) + "'";
        string averageColor = jsonO["averageColor"].ToString();
        // A leading # is dropped, so #8a7f6b is stored as 8a7f6b.
        averageColor = averageColor.TrimStart('#');
        averageColor = "'" + EscapeSql(averageColor) + "'";

        string type, filterType;
        JSONHelper.TypesFromJSON(jsonO, out type, out filterType);
        // Unsupported types abort with an exception before anything touches the database.
        if (MegascansBrowser.UnsupportedTypes.Contains(type))
        {
            throw new Exception("Unsupported Asset type: " + type);
        }

        // Sortable timestamp of the JSON file's creation, stored in the downloadTime column.
        string creationTime = File.GetCreationTime(jsonPath).ToString("yyyy-MM-ddTHH:mm:ss.fff"); 

		SqliteDatabase sqlDB = MegascansDB;

		// Read before the UPDATE below, because afterwards the row would already point at the new
		// folder.
		string dirPath = DirectoryFromID(id);

		string jsonPathId = Path.GetDirectoryName(jsonPath);

		// The existing folder's files are copied into the new folder without overwriting, then the
		// old folder is deleted, unless a file neither copied nor was there already.
		if (AssetExists(id))
		{	
			// Nothing is moved when the asset was re-added from its own folder.
			if (dirPath != jsonPathId)
			{
				bool allCopied = true;
				string[] files = Directory.GetFiles(dirPath, "*");
				foreach (string s in files)
				{
					string fileName = Path.GetFileName(s);
					string destFile = Path.Combine(jsonPathId, fileName);
					try
					{
						File.Copy(s, destFile, false);
					}
					catch (IOException iox)
					{
						Debug.LogException(iox);
						allCopied &= File.Exists(destFile);
					}
				}
				if (allCopied)
					Directory.Delete(dirPath, true);
			}

			Debug.Log("Updating Duplicate Asset with ID: " + id);

			string updateDBQuery = "UPDATE assets SET jsonPath = " + jPath + " WHERE id = '" + EscapeSql(id) + "'";
			sqlDB.ExecuteNonQuery(updateDBQuery);
            

            return string.Empty;

		}
        
		// From here id holds the quoted literal, so the return value at the end is read again from
		// the JSON rather than taken from this variable.
		id = "'" + EscapeSql(id) + "'";
        
		// Categories are joined with commas inside one literal, e.g. surface and wood become
		// 'surface,wood'; the Remove drops the trailing comma.
		string cats = "'";
		for (int i = 0; i < jsonO[catConst].Count(); i++)
		{
			cats += EscapeSql(jsonO[catConst][i].ToString()) + comma;
		}
		cats = cats.Remove(cats.Length - 1);
		cats += "'";

		// Only eight columns are written, so region and biome stay NULL for newly inserted rows.
		string insertQuery = "INSERT INTO assets(id , name , jsonPath , hashTagType , color, filterType , categories, downloadTime) VALUES(" +
			id + "," + name + "," + jPath + ",'" + EscapeSql(type) + "'," + averageColor + ",'" + EscapeSql(filterType) + "'," + cats + ",'" + creationTime + "')";

		try
		{
			sqlDB.ExecuteNonQuery(insertQuery);
		}
		catch (SqliteException se)
		{
			Debug.LogError("Exception at query: " + insertQuery);
			Debug.LogException(se);
			// On failure no tags are written and the caller gets an empty string.
			return string.Empty;
		}
		// Tags are inserted only once the asset is.
		for (int i = 0; i < jsonO["tags"].Count(); i++)
		{
			string tag = jsonO["tags"][i].ToString();
			tag = tag.Replace("'", "''");	//escape '
			string tagS = "'" + tag + "'";

			string tagsInsertQuery = "INSERT INTO `assets-tags` (assetId , tagId) VALUES(" + id + "," + tagS + ")";
			sqlDB.ExecuteNonQuery(tagsInsertQuery);
		}

		return (jsonO["_id"] ?? jsonO["id"]).ToString();
    }

    private static System.Random random = new System.Random();

	/// <summary>
	/// A Guid's 16 bytes encode to 24 Base64 characters ending in ==; / and + are replaced, and
	/// keeping 22 characters drops the padding.
	/// </summary>
	public static string RandomID ()
	{
		Guid myUUID = Guid.NewGuid();
		string id = Convert.ToBase64String(myUUID.ToByteArray());
		id = id.Replace("/", "_");
		id = id.Replace("+", "-");
        return id.Substring(0, 22);
    }

	/// <summary>
	/// Builds the distinct second category entries, lowercased, in first-seen order; with
	/// allowedCategories set, only rows whose first entry is in that list (case-sensitive)
	/// contribute. For example 3d,Rock,cliff adds rock when allowedCategories is null or contains
	/// 3d.
	/// </summary>
	public static List<string> MaterialsInDatabase (List<string> allowedCategories = null)
	{
        SqliteDatabase sqlDB = MegascansDB;

        DataTable result = sqlDB.ExecuteQuery(selectCatFromAssets);
        List<string> categories = new List<string>();

        foreach (DataRow row in result.Rows)
        {
            string[] splitCategories = row[catConst].ToString().Split(comma);


            if (splitCategories.Length > 1)
            {
                string category = splitCategories[1].ToLowerInvariant();
                // An entry like surface,,x has an empty second value and only logs a warning.
                if (string.IsNullOrEmpty(category))
                {
                    Debug.LogWarning("Trying to get the category of an asset with an empty categories[1] entry.");
                }
                else if (categories.Contains(category) == false && (allowedCategories == null || allowedCategories.Contains(splitCategories[0].ToString())))
                {
                    categories.Add(category);
                }
            }
        }
        return categories;
    }

	public static List<string> RegionsInDatabase ()
	{
		return StringsFromDatabase(selectRegionFromAssets, regionConst);
	}
	public static List<string> BiomesInDatabase ()
	{
		return StringsFromDatabase(selectBiomeFromAssets, biomeConst);
	}

	/// <summary>
	/// Splits each row's value on commas and collects the distinct pieces in first-seen order, e.g.
	/// rows a,b and b,c give a, b, c; pieces are not trimmed, so a space after a comma makes a
	/// separate value.
	/// </summary>
	public static List<string> StringsFromDatabase (string query, string select)
	{
		SqliteDatabase sqlDB = MegascansDB;

		DataTable result = sqlDB.ExecuteQuery(query);
		List<string> categories = new List<string>();

		foreach (DataRow row in result.Rows)
		{
            // An exception while reading one row is logged as a warning and only that row is
            // skipped.
            try
            {
                string field = row[select].ToString();

                if (!string.IsNullOrEmpty(field))
                {
                    string[] splitFields = field.Split(comma);

                    for (int i = 0; i < splitFields.Length; i++)
                    {
                        string cat = splitFields[i].ToString();
                        if (categories.Contains(cat) == false)
                        {
                            categories.Add(cat);
                        }
                    }
                }
                else
                {
                    Debug.Log("No " + select);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning(string.Format("Error getting {0} strings from db asset. {1}", select.ToUpper(), e.Message));
            }
        }
		return categories;
    }
    
	/// <summary>
	/// Deletes the asset row and every tag link for that id; an unknown id deletes nothing.
	/// </summary>
	public static void RemoveFromDatabase (string id)
	{
		Debug.Log("Removing asset " + id + " from the database.");
		SqliteDatabase sqlDB = MegascansDB;
		sqlDB.ExecuteNonQuery(string.Format("DELETE FROM assets WHERE id = '{0}'", EscapeSql(id)));
		sqlDB.ExecuteNonQuery(string.Format("DELETE FROM `assets-tags` WHERE assetId = '{0}'", EscapeSql(id)));
	}

	/// <summary>
	/// Fetches every row only to test whether at least one exists.
	/// </summary>
	public static bool IsDatabaseEmpty ()
	{
		SqliteDatabase sqlDB = MegascansDB;
		DataTable result = sqlDB.ExecuteQuery(string.Format("SELECT * FROM assets"));
		if (result.Rows.Count > 0)
		{
			return false;
		}
		return true;
	}
	public static void ClearDatabase ()
	{
		Debug.Log("Clearing the database");
		SqliteDatabase sqlDB = MegascansDB;
		// WHERE 1 matches all rows, so both tables are emptied but kept.
		sqlDB.ExecuteNonQuery("DELETE FROM assets WHERE 1");
		sqlDB.ExecuteNonQuery("DELETE FROM `assets-tags` WHERE 1");
	}

	/// <summary>
	/// An id counts as Megascans when it is non-empty and neither the mixer-created test nor the
	/// imported test matches.
	/// </summary>
	public static bool IsMegascansAsset (string id, string assetOrigin = "")
	{
		return (!string.IsNullOrEmpty(id) && !IsMixerAsset(id, assetOrigin) && !IsImportedAsset(id, assetOrigin));
	}
	/// <summary>
	/// Imported means either an id shorter than 8 characters ending in 8, such as 1238, or an
	/// assetOrigin of mixer-imported.
	/// </summary>
	public static bool IsImportedAsset (string id, string assetOrigin = "")
	{
		bool idIsImport = id.EndsWith("8") && id.Length < 8;
		return (!string.IsNullOrEmpty(id) && (idIsImport || assetOrigin == "mixer-imported"));
	}
	/// <summary>
	/// Created means either an id shorter than 8 characters ending in 7, such as 4567, or an
	/// assetOrigin of mixer-created.
	/// </summary>
	public static bool IsMixerAsset (string id, string assetOrigin = "")
	{
		bool idIsCreated = id.EndsWith("7") && id.Length < 8;
		return (!string.IsNullOrEmpty(id) && (idIsCreated || assetOrigin == "mixer-created"));
	}

	public static bool AssetExists (string id)
	{
		SqliteDatabase sqlDB = MegascansDB;

		DataTable result = sqlDB.ExecuteQuery(string.Format("SELECT * FROM assets WHERE id = '{0}'", EscapeSql(id)));
		if (result.Rows.Count > 0)
		{
			return true;
		}
		return false;
	}
	/// <summary>
	/// Looks up the exact stored path, doubling single quotes the same way EscapeSql does.
	/// </summary>
	public static bool AssetExistsJson (string jsonPath)
	{
		jsonPath = jsonPath.Replace("'", "''");
		SqliteDatabase sqlDB = MegascansDB;

		DataTable result = sqlDB.ExecuteQuery(string.Format("SELECT * FROM assets WHERE jsonPath = '{0}'", jsonPath));
		if (result.Rows.Count > 0)
		{
			return true;
		}
		return false;
	}

	public static int UserVersionDB ()
	{
		SqliteDatabase sqlDB = MegascansDB;

		DataTable result = sqlDB.ExecuteQuery("PRAGMA user_version");
        List<DataRow> rows = result.Rows;
		if (rows.Count > 0)
		{
            Debug.Log("User version : " + rows[0]["user_version"].ToString());
            return int.Parse(rows[0]["user_version"].ToString());
		}
		return 0;
	}

    public const int CurrentDbVersion = 8;
}

using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The local library browser: lists the library's assets from the database, newest first, filtered by type,
/// material category and search text (over name, categories and tags), one row each, and adds the one whose row is
/// dragged onto the layer stack to the mix. Every change only marks the list stale; it is read again once in the next frame.
/// </summary>
public class BridgeBrowser : MonoBehaviour
{
    const string allTypes = "All Types";
    const string typesQuery = "SELECT DISTINCT filterType FROM assets ORDER BY filterType";
    const string assetsQuery = "SELECT * FROM assets WHERE (@p0 = '' OR filterType = @p0) AND (@p1 = '' OR name LIKE @p1 " +
        "OR categories LIKE @p1 OR id IN (SELECT assetId FROM `assets-tags` WHERE tagId LIKE @p1)) ORDER BY downloadTime DESC";

    public InputField Searchbar;
    public Dropdown TypeDropdown;
    public DatabaseDropdown MaterialDropdown;

    /// <summary>
    /// The assets shown, as rows of the assets table.
    /// </summary>
    public List<DataRow> Items = new List<DataRow>();

    /// <summary>
    /// The row copied for each asset shown, beside it: its Text shows the asset's name.
    /// </summary>
    public DragObject ItemTemplate;

    List<DragObject> rows = new List<DragObject>();
    bool stale = true;

    void Awake()
    {
        Searchbar.onValueChanged.AddListener(text => stale = true);
        TypeDropdown.onValueChanged.AddListener(index => stale = true);
        MaterialDropdown.Drop.onValueChanged.AddListener(index => stale = true);
    }

    void Update()
    {
        if (stale)
        {
            stale = false;
            ReadOptions();
            Filter();
        }
    }

    /// <summary>
    /// An asset went into the database; an empty id means an existing one was only moved.
    /// </summary>
    public void ItemAdded(string id)
    {
        if (!string.IsNullOrEmpty(id))
        {
            stale = true;
        }
    }

    /// <summary>
    /// The library folder changed: the filters start over.
    /// </summary>
    public void SwappedLibrary()
    {
        Searchbar.text = string.Empty;
        TypeDropdown.value = 0;
        MaterialDropdown.Drop.value = 0;
        stale = true;
    }

    // Reads the types and categories again, keeping the chosen ones.
    void ReadOptions()
    {
        string type = TypeDropdown.value > 0 ? TypeDropdown.options[TypeDropdown.value].text : null;
        List<string> types = DatabaseHelper.MegascansDB.ExecuteQuery(typesQuery).Rows.Select(r => (string)r["filterType"]).Where(t => !string.IsNullOrEmpty(t)).ToList();
        TypeDropdown.ClearOptions();
        TypeDropdown.AddOptions(new[] { allTypes }.Concat(types).Select(t => new Dropdown.OptionData(t)).ToList());
        TypeDropdown.value = types.IndexOf(type) + 1;

        string material = MaterialDropdown.UnalteredSelection();
        MaterialDropdown.Reset();
        MaterialDropdown.AddOption(material);
        stale = false;
    }

    void Filter()
    {
        string type = TypeDropdown.value > 0 ? TypeDropdown.options[TypeDropdown.value].text : string.Empty;
        string search = string.IsNullOrEmpty(Searchbar.text) ? string.Empty : "%" + Searchbar.text + "%";
        string material = MaterialDropdown.UnalteredSelection();
        Items = DatabaseHelper.MegascansDB.ExecuteQuery(assetsQuery, type, search).Rows
            .Where(r => material == string.Empty || Material(r) == material).ToList();
        Debug.Log("Library shows " + Items.Count + " assets: " + string.Join(", ", Items.Select(r => r["name"] + " (" + r["id"] + ")")));

        foreach (DragObject row in rows)
        {
            Destroy(row.gameObject);
        }
        rows.Clear();
        foreach (DataRow item in Items)
        {
            string id = (string)item["id"];
            DragObject row = Instantiate(ItemTemplate, ItemTemplate.transform.parent);
            row.name = id;
            row.gameObject.SetActive(true);
            row.GetComponentInChildren<Text>().text = (string)item["name"];
            row.StartDrag.AddListener(LayerOrganizer.Instance.DragNewLayer);
            row.EndDrag.AddListener(() => DropAsset(id));
            rows.Add(row);
        }
    }

    // A row let go over the layer stack: its asset comes in above the slot the drop chose, as a layer of its type.
    void DropAsset(string id)
    {
        if (LayerOrganizer.Instance.DropNewLayer())
        {
            LayerOrganizer.Instance.AddLayerFromFolder(DatabaseHelper.DirectoryFromID(id), null, null, false, null, false, DatabaseHelper.LayerTypeFromID(id));
        }
    }

    // The second category, as DatabaseHelper.MaterialsInDatabase reads it.
    static string Material(DataRow row)
    {
        string[] categories = ((string)row["categories"] ?? string.Empty).Split(',');
        return categories.Length > 1 ? categories[1].ToLowerInvariant() : string.Empty;
    }
}

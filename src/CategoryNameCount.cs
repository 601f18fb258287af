/*
 * A subcategory row in the category tree. It shows a name and an item count, hides itself when the
 * count is zero, and when its toggle turns on it sets MegascansBrowser's Subcategory and switches
 * to the selected color.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class CategoryNameCount : MonoBehaviour, ICategoryTreeUpdatable
{
    public Text CategoryName;
    public Text Count;
    public Color normalUnselectedColor;
    public Color normalSelectedColor;
    private MultiImageToggle btn;
    private ColorBlock unselectedColors;
    private ColorBlock selectedColors;
    private Dictionary<MegascansBrowser.DownloadSettingsType, int> allCountsDict = new Dictionary<MegascansBrowser.DownloadSettingsType, int>();

    /// <summary>
    /// Stores the caller's dictionary itself, not a copy. ColorBlock is a struct, so both color
    /// sets are copies of the toggle's colors that differ only in the normal color.
    /// </summary>
    internal void Initialize(string categoryName, Dictionary<MegascansBrowser.DownloadSettingsType, int> subcategoryCounts)
    {
        CategoryName.text = categoryName;
        allCountsDict = subcategoryCounts;
        UpdateCounts();
        btn = GetComponent<MultiImageToggle>();
        unselectedColors = btn.colors;
        unselectedColors.normalColor = normalUnselectedColor;
        btn.group = transform.parent.GetComponent<ToggleGroup>();
        selectedColors = btn.colors;
        selectedColors.normalColor = normalSelectedColor;
    }

    public void Selected()
    {
        Singleton<MegascansBrowser>.Instance.Subcategory = CategoryName.text;
        btn.colors = selectedColors;
    }

    public void ToggleSelection()
    {
        if (btn.isOn)
        {
            Selected();
        }
        else
        {
            Deselect();
        }
    }

    public void Deselect()
    {
        btn.colors = unselectedColors;
    }

    /// <summary>
    /// An empty type sums every count. Otherwise the name is parsed to the enum, and an unparsable
    /// name leaves the enum's default value; a key missing from the dictionary throws. Example:
    /// counts of 3 and 0 show 3 with no type given, but hide the row when the second type is asked
    /// for.
    /// </summary>
    public void UpdateCounts(string type = "")
    {
        int count;
        if (string.IsNullOrEmpty(type))
        {
            count = allCountsDict.Values.Sum();
        }
        else
        {
            MegascansBrowser.DownloadSettingsType t;
            System.Enum.TryParse<MegascansBrowser.DownloadSettingsType>(type, out t);
            count = allCountsDict[t];
        }
        Count.text = count.ToString();
        gameObject.SetActive(count > 0);
    }
}

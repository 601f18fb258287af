/*
 * A top-level category button that owns a container of subcategory rows. Turning it on sets
 * MegascansBrowser's Category, clears Subcategory, shows the indicator and the container, and
 * resets each row to unselected colors; turning it off hides them. Counting and zero-count hiding
 * work as in CategoryNameCount.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class CategoryViewButton : MonoBehaviour, ICategoryTreeUpdatable
{
    public Color normalUnselectedColor;
    public Color normalSelectedColor;
    private ColorBlock unselectedColors;
    private ColorBlock selectedColors;
    public Transform SubCategories;
    public Text CategoryName;
    public Text Count;
    public Image SelectionIndicator;
    public List<CategoryNameCount> SubCategoriesList = new List<CategoryNameCount>();
    private MultiImageToggle btn;
    private Dictionary<MegascansBrowser.DownloadSettingsType, int> allCountsDict = new Dictionary<MegascansBrowser.DownloadSettingsType, int>();

    /// <summary>
    /// Reads the toggle and builds both color sets here, so they exist before Initialize or any
    /// toggle event uses them.
    /// </summary>
    private void Awake()
    {
        btn = GetComponent<MultiImageToggle>();
        unselectedColors = btn.colors;
        unselectedColors.normalColor = normalUnselectedColor;
        selectedColors = btn.colors;
        selectedColors.normalColor = normalSelectedColor;
    }

    public void Initialize(string name, Dictionary<MegascansBrowser.DownloadSettingsType, int> allCountsDict, bool startSelected = false)
    {
        CategoryName.text = name;
        this.allCountsDict = allCountsDict;
        // Moves the subcategory container out of this button to the slot right after it under the
        // same parent, making the two siblings in the list.
        SubCategories.SetParent(transform.parent);
        SubCategories.SetSiblingIndex(transform.GetSiblingIndex() + 1);
        UpdateCounts();
        btn.group = transform.parent.GetComponent<ToggleGroup>();
        // Only turns the toggle on; false leaves its current state alone.
        if (startSelected)
        {
            btn.isOn = true;
        }
    }

    public void ToggleSelection()
    {
        if (btn.isOn)
        {
            ShowSubCategories();
        }
        else
        {
            HideSubCategories();
        }
    }

    public void ShowSubCategories()
    {
        Singleton<MegascansBrowser>.Instance.Category = CategoryName.text;
        Singleton<MegascansBrowser>.Instance.Subcategory = string.Empty;
        SelectionIndicator.enabled = true;
        btn.colors = selectedColors;

        if (!SubCategories.gameObject.activeSelf)
        {
            SubCategories.gameObject.SetActive(true);
        }

        // Only restores colors; the rows' toggles keep their isOn state.
        foreach (CategoryNameCount categoryButton in SubCategoriesList)
        {
            categoryButton.Deselect();
        }
    }

    public void HideSubCategories()
    {
        btn.colors = unselectedColors;
        SelectionIndicator.enabled = false;
        if (SubCategories.gameObject.activeSelf)
        {
            SubCategories.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Same counting as CategoryNameCount.UpdateCounts. A zero total hides this button but not its
    /// subcategory container.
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

    internal void SetIsOn()
    {
        btn.isOn = true;
    }
}

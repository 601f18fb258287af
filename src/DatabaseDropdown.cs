using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The material category choice of the Dropdown beside it: option 0 means none chosen, then the library's
/// material categories, shown title-cased. UnalteredSelection gives the name as the library stores it.
/// </summary>
[RequireComponent(typeof(Dropdown))]
public class DatabaseDropdown : MonoBehaviour
{
    const string noneText = "Category";

    readonly List<string> names = new List<string>();

    public Dropdown Drop
    {
        get { return GetComponent<Dropdown>(); }
    }

    /// <summary>
    /// Reads the categories from the database again and selects none.
    /// </summary>
    public void Reset()
    {
        names.Clear();
        names.AddRange(DatabaseHelper.MaterialsInDatabase());
        Drop.ClearOptions();
        Drop.AddOptions(new[] { noneText }.Concat(names.Select(Shown)).Select(n => new Dropdown.OptionData(n)).ToList());
    }

    /// <summary>
    /// Selects the category, adding it first when the list does not have it.
    /// </summary>
    public void AddOption(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        if (!names.Contains(name))
        {
            names.Add(name);
            Drop.AddOptions(new List<Dropdown.OptionData> { new Dropdown.OptionData(Shown(name)) });
        }
        Drop.value = names.IndexOf(name) + 1;
    }

    public string UnalteredSelection()
    {
        int index = Drop.value - 1;
        return index >= 0 && index < names.Count ? names[index] : string.Empty;
    }

    static string Shown(string name)
    {
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name);
    }
}

/*
 * Static string helpers for UI text: rich-text color tags, spacing camel-case words, and
 * title-casing names.
 */
using System.Globalization;
using System.Text;
using UnityEngine;

public static class TextHelper
{
	public static string ColoredRichText(Color c, string text)
	{
		return string.Format("<color=#{0}ff>{1}</color>", ColorHelper.ColorToHex(c), text);
	}

	/// <summary>
	/// Inserts a space before each uppercase letter not already preceded by one, so "BaseColor"
	/// gives "Base Color" and "AO" gives "A O".
	/// </summary>
	public static string AddSpacesToSentence(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return string.Empty;
		}
		StringBuilder stringBuilder = new StringBuilder(text.Length * 2);
		stringBuilder.Append(text[0]);
		for (int i = 1; i < text.Length; i++)
		{
			if (char.IsUpper(text[i]) && text[i - 1] != ' ')
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append(text[i]);
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Dashes and inner underscores become spaces and trailing underscores are dropped, so
	/// "dark-wood_" gives "Dark Wood".
	/// </summary>
	public static string Prettify(string text)
	{
		return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.Replace("-", " ").TrimEnd('_').Replace("_", " ")
			.Trim());
	}
}

using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// The file and folder dialog: asks the host's native dialog and hands the chosen path to the caller. Nothing
/// is called when the user cancels.
/// </summary>
public class BrowseWrapper : Singleton<BrowseWrapper>
{
	public enum Type
	{
		Folder,
		FileOpen
	}

	public enum ExtensionFilterPreset
	{
		MegascansZips,
		License,
		Skyboxes,
		Images,
		Custom
	}

	/// <summary>
	/// customExtensions (without dots) are the filter of the Custom preset; null there means any file. With
	/// multiSelect every chosen path is handed over in turn, else only the first.
	/// </summary>
	public void Browse(Action<string> onPicked, Type type, string title, string startPath = "", ExtensionFilterPreset preset = ExtensionFilterPreset.Custom, string[] customExtensions = null, bool multiSelect = false)
	{
		NativeDialog.Ask(title, startPath, type == Type.Folder, type == Type.Folder ? null : Extensions(preset, customExtensions), paths =>
		{
			foreach (string path in multiSelect ? paths : paths.Take(1).ToArray())
			{
				onPicked(path);
			}
		});
	}

	static string[] Extensions(ExtensionFilterPreset preset, string[] customExtensions)
	{
		switch (preset)
		{
			case ExtensionFilterPreset.MegascansZips:
				return new[] { "zip" };
			case ExtensionFilterPreset.Skyboxes:
				return new[] { "hdr", "exr" };
			case ExtensionFilterPreset.Images:
				return StandardMap.AcceptedExtensions.Select(e => e.TrimStart('.')).ToArray();
			case ExtensionFilterPreset.Custom:
				return customExtensions;
			default:
				return null;
		}
	}
}

using Ionic.Zip;

/// <summary>
/// Extracts archives with DotNetZip.
/// </summary>
public static class ZipUtil
{
	/// <summary>
	/// Extracts every entry of the archive into the folder, keeping the archive's folders and replacing
	/// files that are already there.
	/// </summary>
	public static void Unzip(string zipPath, string destination)
	{
		using (ZipFile zip = ZipFile.Read(zipPath))
		{
			zip.ExtractAll(destination, ExtractExistingFileAction.OverwriteSilently);
		}
	}
}

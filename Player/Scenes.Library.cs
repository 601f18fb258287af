namespace Player
{
    public static partial class Scenes
    {
        /// <summary>The main scene's objects for the local library, import and export (entries as in Scenes.cs), after its core objects.</summary>
        static readonly string[] LibraryObjects =
        {
            // The export list's row template: its widgets are filled as children of their field names.
            "TextureExporter/!MapTemplate: ChannelSetup",
            "+ExportLocationInputField.onEndEdit: TextureExporter.SetExportLocation",
            "+ExportResDropdown: 256 px|512 px|1024 px|2048 px|4096 px|8192 px",
        };
    }
}

namespace Player
{
    public static partial class Scenes
    {
        /// <summary>The main scene's objects for the local library, import and export (entries as in Scenes.cs), after its core objects.</summary>
        static readonly string[] LibraryObjects =
        {
        };
    }
}

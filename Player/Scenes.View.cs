namespace Player
{
    public static partial class Scenes
    {
        /// <summary>The main scene's objects for the view, camera, base layer, hotkeys, preferences and menus (entries as in Scenes.cs), after its core objects.</summary>
        static readonly string[] ViewObjects =
        {
        };
    }
}

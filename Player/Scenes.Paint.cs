namespace Player
{
    public static partial class Scenes
    {
        /// <summary>The main scene's objects for painting (entries as in Scenes.cs), after its core objects.</summary>
        static readonly string[] PaintObjects =
        {
        };
    }
}

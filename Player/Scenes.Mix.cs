namespace Player
{
    public static partial class Scenes
    {
        /// <summary>The main scene's objects for mixes, layers, saving and opening (entries as in Scenes.cs), after its core objects.</summary>
        static readonly string[] MixObjects =
        {
        };
    }
}

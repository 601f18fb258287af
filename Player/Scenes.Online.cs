namespace Player
{
    public static partial class Scenes
    {
        /// <summary>The main scene's objects for the online store, sign-in, licence and update check (entries as in Scenes.cs), after its core objects.</summary>
        static readonly string[] OnlineObjects =
        {
        };
    }
}

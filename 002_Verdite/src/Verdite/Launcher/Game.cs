namespace Verdite.Launcher;

/// <summary>The game the launcher starts.</summary>
internal static class Game
{
    /// <summary>The file name of the recompiler's overlay config, in <see cref="Paths.ContentConfig"/>.</summary>
    public const string RecompilerConfig = "recompiler.json";
}

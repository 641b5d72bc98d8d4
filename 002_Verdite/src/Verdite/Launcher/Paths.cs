namespace Verdite.Launcher;

/// <summary>The launcher's folders.</summary>
internal static class Paths
{
    /// <summary>The content shipped beside the program: the recompiler's config.</summary>
    public static string ContentConfig => Path.Combine(AppContext.BaseDirectory, "content");
}

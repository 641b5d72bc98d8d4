namespace ZalriVel.Runtime.Shaders;

/// <summary>A shader of the repository, to offer before installing it.</summary>
public sealed record CatalogEntry(string Path, string Name, string Category, string Folder)
{
    /// <summary>Where it lives in the repository.</summary>
    public string Path { get; init; } = Path;

    /// <summary>Its name on screen.</summary>
    public string Name { get; init; } = Name;

    /// <summary>The category it belongs to.</summary>
    public string Category { get; init; } = Category;

    /// <summary>Its folder.</summary>
    public string Folder { get; init; } = Folder;
}

/// <summary>What a shader install came to.</summary>
public sealed record ShaderInstallResult(string Name, string Error);

namespace ZalriVel.Runtime.Shaders;

/// <summary>one installed preset: path relative to the library root plus a display name from its file and its folder</summary>
public sealed record InstalledPreset(string Relative, string Name, string Folder);

/// <summary>
/// scans the shader folder for .slangp presets.
/// </summary>
public sealed class ShaderLibrary
{
    public readonly string Root;
    /// <summary>bumped after every refresh</summary>
    public int Version { get; private set; }
    public IReadOnlyList<InstalledPreset> Presets => presets;
    private IReadOnlyList<InstalledPreset> presets = Array.Empty<InstalledPreset>();

    public ShaderLibrary(string root) { Root = Path.GetFullPath(root); }

    /// <summary>rescan the folder, sorted by name then by folder</summary>
    public void Refresh()
    {
        var list = new List<InstalledPreset>();
        if (Directory.Exists(Root))
            foreach (string file in Directory.EnumerateFiles(Root, "*.slangp", SearchOption.AllDirectories))
            {
                // separators become '/' so the hidden check and Folder see one form on every
                // platform.
                string rel = Path.GetRelativePath(Root, file).Replace('\\', '/');
                // any dot-prefixed segment hides the preset, so both ".cache/crt.slangp" and
                // "crt/.old.slangp" are skipped.
                if (rel.Split('/').Any(part => part.StartsWith('.'))) continue;   // skip hidden files and folders
                // a preset at the top of the root gets an empty Folder.
                string folder = Path.GetDirectoryName(rel)?.Replace('\\', '/') ?? "";
                list.Add(new InstalledPreset(rel, Path.GetFileNameWithoutExtension(file), folder));
            }
        list.Sort((a, b) =>
        {
            int c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : string.Compare(a.Folder, b.Folder, StringComparison.OrdinalIgnoreCase);
        });
        // swaps in a new list, so earlier Presets readers keep their old snapshot.
        presets = list;
        Version++;
    }

    public string FullPath(string relative) => Path.GetFullPath(Path.Combine(Root, relative));
    public bool Contains(string relative) => File.Exists(FullPath(relative));

    public void Remove(string relative)
    {
        try
        {
            string full = FullPath(relative);
            if (full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(full)) File.Delete(full);
        }
        catch (Exception ex) { Console.Error.WriteLine($"[Shaders] failed to remove {relative}: {ex.Message}"); }
        // rescans even when nothing was deleted or deletion failed, so Version always bumps.
        Refresh();
    }
}

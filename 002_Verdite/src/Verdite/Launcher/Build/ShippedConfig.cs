using System.Text.Json;

namespace Verdite.Launcher.Build;

/// <summary>
/// Reads the recompiler's overlay config and lists the disc files its overlays are loaded from.
/// </summary>
internal static class ShippedConfig
{
    /// <summary>
    /// Filled on first read and kept for the process lifetime, even when that read produced an
    /// empty list.
    /// </summary>
    private static IReadOnlyList<(string File, uint Size)>? _files;

    /// <summary>
    /// The disc files the recompiler's config leans on, as (file, floor), where the floor is the
    /// smallest size the file must have to hold every overlay read from it.
    /// </summary>
    public static IReadOnlyList<(string File, uint Size)> DiscFiles => _files ??= Read();

    private static IReadOnlyList<(string File, uint Size)> Read()
    {
        var files = new List<string>();
        // Case-insensitive, so names differing only in case share one floor; the list keeps the
        // first spelling seen.
        var floors = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var doc = JsonDocument.Parse(
                File.ReadAllText(Path.Combine(Paths.ContentConfig, Game.RecompilerConfig)),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            foreach (var ov in doc.RootElement.GetProperty("overlays").EnumerateArray())
            {
                if (!ov.TryGetProperty("file", out var fileProp)) continue;
                var file = fileProp.GetString();
                if (string.IsNullOrEmpty(file)) continue;

                var offset = (int)(ov.TryGetProperty("offset", out var o3) ? o3.GetUInt32() : 0);
                var skip = (uint)(ov.TryGetProperty("skip", out var o1) ? o1.GetUInt32() : 0);
                var size = (uint)(ov.TryGetProperty("size", out var o2) ? o2.GetUInt32() : 0);
                // The floor is where the overlay's bytes end: offset 2048, skip 16 and size 4096
                // give 6160.
                var floor = (uint)offset + skip + size;

                // Several overlays may share a file, so the floor keeps the largest end.
                if (floors.TryGetValue(file, out var known))
                    floors[file] = Math.Max(known, floor);
                else
                {
                    files.Add(file);
                    floors[file] = floor;
                }
            }
        }
        catch { }
        // Every listed file got a floor when added, so this lookup cannot miss.
        return files.Select(f => (f, floors[f])).ToList();
    }
}

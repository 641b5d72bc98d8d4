using ZalriVel.Runtime.Cdrom;
using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Host.Window;

namespace ZalriVel.Runtime;

public static partial class Runtime
{
    /// <summary>The saved disc image path (game settings); setting it saves them.</summary>
    public static string? CdPath
    {
        get => ConfigManager.Game.CdPath;
        set
        {
            ConfigManager.Game.CdPath = value;
            ConfigManager.SaveGame();
        }
    }

    /// <summary>
    /// The files the game needs on its disc, each with the smallest size it may have; set by the
    /// launcher before the start. Null for a host without a game disc, which skips the disc check.
    /// </summary>
    public static IReadOnlyList<(string File, uint Size)>? DiscFiles { get; set; }

    /// <summary>Checks a disc image: null when good, else the reason, translated.</summary>
    public static string? ValidateDisc(string path)
    {
        if (!File.Exists(path)) return Localization.T("disc.error.not_found");
        try
        {
            using var image = DiscImage.Open(path);
            DiscFs fs;
            try { fs = new DiscFs(image); }
            catch (InvalidDataException) { return Localization.T("disc.error.not_iso"); }
            foreach (var (file, floor) in DiscFiles ?? [])
            {
                if (!fs.Locate(file, out _, out var size)) return Localization.T("disc.error.file_missing", file);
                if (size < floor) return Localization.T("disc.error.file_small", file, size, floor);
            }
            return null;
        }
        catch (FileNotFoundException e) { return Localization.T("disc.error.bin_missing", e.FileName); }
        catch (Exception e)
        {
            Console.WriteLine($"[disc] cannot read {path}: {e.Message}");
            return Localization.T("disc.error.unreadable");
        }
    }

    /// <summary>Enters the UI's disc-pick state when the saved disc is blank, missing or fails the check.</summary>
    internal static void CheckDisc()
    {
        if (DiscFiles == null) return;
        var reason = string.IsNullOrWhiteSpace(CdPath) ? Localization.T("disc.error.not_set") : ValidateDisc(CdPath);
        if (reason != null) Ui!.PickDisc(reason);
    }
}

/*
 * Fills a caller-supplied ROM buffer from the first candidate file that loads, trying the
 * configured path first and then fixed fallback names. Loaded becomes true only after a copy
 * succeeds.
 */
namespace ZalriVel.Runtime.Bios;

/// <summary>Real BIOS ROM content, loaded from the configured path or from a file named SCPH1001.BIN /
/// scph1001.bin / bios.bin / BIOS.BIN in the working directory.</summary>
public static class BiosImage
{
    public static bool Loaded { get; private set; }

    private static readonly string[] Names = { "SCPH1001.BIN", "scph1001.bin", "bios.bin", "BIOS.BIN" };

    public static void TryLoad(byte[] biosRom)
    {
        string configured = ZalriVel.Runtime.Config.ConfigManager.Game.BiosPath;
        // A blank configured path is skipped. A successful load returns before any fallback name
        // is tried.
        if (!string.IsNullOrWhiteSpace(configured) && TryLoadFrom(configured, biosRom)) return;
        foreach (string n in Names) if (TryLoadFrom(n, biosRom)) return;
    }

    public static bool Available()
    {
        string configured = ZalriVel.Runtime.Config.ConfigManager.Game.BiosPath;
        // This only checks that a file exists, so it can report true where TryLoad fails on an
        // empty or unreadable file.
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return true;
        foreach (string n in Names) if (File.Exists(n)) return true;
        return false;
    }

    private static bool TryLoadFrom(string path, byte[] biosRom)
    {
        if (!File.Exists(path)) return false;
        try
        {
            var bytes = File.ReadAllBytes(path);
            // An empty file counts as a failure, so the next candidate is tried.
            if (bytes.Length == 0) return false;
            // The copy is clamped to the shorter length: a 100-byte file into a 400-byte buffer
            // overwrites only the first 100 bytes.
            int n = Math.Min(bytes.Length, biosRom.Length);
            Array.Copy(bytes, 0, biosRom, 0, n);
            Loaded = true;
            Console.WriteLine($"[bios] loaded ROM '{path}' ({n} bytes)");
            return true;
        }
        catch (Exception ex) { Console.Error.WriteLine($"[bios] failed to load '{path}': {ex.Message}"); return false; }
    }
}

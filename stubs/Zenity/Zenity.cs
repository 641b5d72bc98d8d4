// Stand-in helper for the two native file dialog packages (not served): both ask Debian's
// zenity for a real GTK file dialog.
using System.ComponentModel;
using System.Diagnostics;

namespace Stubs;

internal static class Zenity
{
    internal enum Outcome { Picked, Cancelled, Failed }

    /// <summary>Runs zenity's file selection; the picked path, or the reason it failed.</summary>
    internal static (Outcome Outcome, string Text) FileSelection(bool folder, bool save, string? start, IEnumerable<(string Name, string Patterns)> filters)
    {
        var info = new ProcessStartInfo("zenity") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add("--file-selection");
        if (folder) info.ArgumentList.Add("--directory");
        if (save)
        {
            info.ArgumentList.Add("--save");
            info.ArgumentList.Add("--confirm-overwrite");
        }
        if (!string.IsNullOrEmpty(start)) info.ArgumentList.Add("--filename=" + start);
        foreach (var (name, patterns) in filters) info.ArgumentList.Add($"--file-filter={name} | {patterns}");
        try
        {
            using var process = Process.Start(info)!;
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode switch
            {
                0 => (Outcome.Picked, stdout.Result.TrimEnd('\n', '\r')),
                1 => (Outcome.Cancelled, ""),
                _ => (Outcome.Failed, $"zenity exited with {process.ExitCode}: {stderr.Trim()}"),
            };
        }
        catch (Win32Exception e)
        {
            return (Outcome.Failed, "zenity could not be started: " + e.Message);
        }
    }

    /// <summary>"cue,chd" as zenity's "*.cue *.chd".</summary>
    internal static string Patterns(string extensions)
        => string.Join(' ', extensions.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(e => "*." + e));
}

// Stand-in for the NativeFileDialogNET package (not served): the called members only, each a
// real GTK dialog through Debian's zenity.
using Stubs;

namespace NativeFileDialogNET;

public enum DialogResult { Okay, Cancelled, Error }

public sealed class NativeFileDialog : IDisposable
{
    private readonly List<(string Name, string Patterns)> _filters = new();
    private bool _folder, _save;

    public NativeFileDialog SelectFile() { (_folder, _save) = (false, false); return this; }
    public NativeFileDialog SelectFolder() { (_folder, _save) = (true, false); return this; }
    public NativeFileDialog SaveFile() { (_folder, _save) = (false, true); return this; }

    /// <summary>Adds a filter; <paramref name="extensions"/> is a comma-separated list such as "cue,chd".</summary>
    public NativeFileDialog AddFilter(string name, string extensions)
    {
        _filters.Add((name, Zenity.Patterns(extensions)));
        return this;
    }

    public DialogResult Open(out string? path, string? defaultPath = null, string? defaultName = null)
    {
        var start = string.IsNullOrEmpty(defaultPath) ? null : Path.TrimEndingDirectorySeparator(defaultPath) + "/";
        if (defaultName != null) start = (start ?? "") + defaultName;
        var (outcome, text) = Zenity.FileSelection(_folder, _save, start, _filters);
        path = outcome == Zenity.Outcome.Picked ? text : null;
        return outcome switch
        {
            Zenity.Outcome.Picked => DialogResult.Okay,
            Zenity.Outcome.Cancelled => DialogResult.Cancelled,
            _ => DialogResult.Error,
        };
    }

    public void Dispose() { }
}

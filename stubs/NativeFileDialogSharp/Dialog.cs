// Stand-in for the NativeFileDialogSharp package (not served): the called members only, each a
// real GTK dialog through Debian's zenity.
using Stubs;

namespace NativeFileDialogSharp;

public sealed class DialogResult
{
    private DialogResult(Zenity.Outcome outcome, string text) => (Outcome, Text) = (outcome, text);

    private Zenity.Outcome Outcome { get; }
    private string Text { get; }

    public bool IsOk => Outcome == Zenity.Outcome.Picked;
    public bool IsError => Outcome == Zenity.Outcome.Failed;
    public string? Path => IsOk ? Text : null;
    public string? ErrorMessage => IsError ? Text : null;

    internal static DialogResult From((Zenity.Outcome Outcome, string Text) r) => new(r.Outcome, r.Text);
}

public static class Dialog
{
    /// <summary>Picks one file; <paramref name="filterList"/> is a comma-separated extension list.</summary>
    public static DialogResult FileOpen(string? filterList = null, string? defaultPath = null)
    {
        var filters = string.IsNullOrEmpty(filterList) ? [] : new[] { (filterList, Zenity.Patterns(filterList)) };
        return DialogResult.From(Zenity.FileSelection(false, false, Start(defaultPath), filters));
    }

    public static DialogResult FolderPicker(string? defaultPath = null)
        => DialogResult.From(Zenity.FileSelection(true, false, Start(defaultPath), []));

    // zenity opens a folder when its path ends in a separator.
    private static string? Start(string? folder)
        => string.IsNullOrEmpty(folder) ? null : System.IO.Path.TrimEndingDirectorySeparator(folder) + "/";
}

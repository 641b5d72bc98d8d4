using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalriVel.Runtime.Host;

/// <summary>Everything the Console window prints, also kept in a file under logs/ - so a problem can be looked at afterwards. Only the newest few files are kept.</summary>
public static class SessionLog
{
    public const string Folder = "logs";
    /// <summary>How many session logs stay on disk (the older ones go).</summary>
    private const int Keep = 15;

    /// <summary>The file this session writes, once <see cref="Start"/> has run.</summary>
    public static string? Path { get; private set; }

    public static void Start()
    {
        // Only the first call opens a log; later calls do nothing.
        if (Path != null) return;
        try
        {
            Directory.CreateDirectory(Folder);
            // Prunes before creating the new file so at most Keep files are on disk afterwards.
            Prune();
            // sortable by name, so the newest stand out
            Path = System.IO.Path.Combine(Folder, $"session_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");
            // FileShare.ReadWrite lets the log be opened while the game runs; AutoFlush keeps the
            // file complete up to the last line if the process dies.
            var file = new StreamWriter(new FileStream(Path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
            _original = Console.Out;
            // Synchronized, since output may come from several threads; stderr shares the same
            // writer so both streams stay in order in the file.
            var tee = TextWriter.Synchronized(HasConsoleWindow() ? new TeeWriter(file, _original) : new TeeWriter(file, null));
            Console.SetOut(tee);
            Console.SetError(tee);
            Console.WriteLine($"[Log] {AppVersion()} started {DateTime.Now:yyyy-MM-dd HH:mm:ss}, OS {Environment.OSVersion}");
        }
        catch (Exception e)
        {
            // No log is open, so a later Start tries again; before the console was redirected
            // the message goes to it as it is.
            Path = null;
            (_original ?? Console.Out).WriteLine("[Log] could not open the session log: " + e.Message);
        }
    }

    /// <summary>Opens the log folder in the system's file browser.</summary>
    public static void OpenFolder()
    {
        try { Directory.CreateDirectory(Folder); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.GetFullPath(Folder)) { UseShellExecute = true }); }
        catch (Exception e) { Console.WriteLine("[Log] could not open the log folder: " + e.Message); }
    }

    /// <summary>Deletes the older session logs, leaving room for the one about to be written.</summary>
    private static void Prune()
    {
        // The names hold the date and time with fixed-width fields, so name order is time order;
        // the newest Keep - 1 are kept.
        foreach (var old in new DirectoryInfo(Folder).GetFiles("session_*.log").OrderByDescending(f => f.Name).Skip(Keep - 1))
        {
            try { old.Delete(); }
            catch (IOException) { }
        }
    }

    [DllImport("kernel32.dll")] private static extern nint GetConsoleWindow();

    /// <summary>Whether a console window is attached; without one there is nothing to write to.</summary>
    private static bool HasConsoleWindow()
    {
        // Only Windows is asked; on other systems a console is assumed.
        try { return !OperatingSystem.IsWindows() || GetConsoleWindow() != 0; }
        catch (Exception) { return false; }
    }

    private static TextWriter? _original;

    private static string AppVersion()
    {
        var name = Assembly.GetEntryAssembly()?.GetName();
        return name == null ? "game" : $"{name.Name} {name.Version}";
    }

    /// <summary>Out to both the file and whatever console was there before.</summary>
    private sealed class TeeWriter : TextWriter
    {
        private readonly TextWriter file;
        private readonly TextWriter? console;
        public TeeWriter(TextWriter file, TextWriter? console) { this.file = file; this.console = console; }
        /// <summary>
        /// Reports UTF-8; the file writer itself writes UTF-8 without a byte order mark.
        /// </summary>
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value) { file.Write(value); console?.Write(value); }
        public override void Write(string? value) { file.Write(value); console?.Write(value); }
        public override void WriteLine(string? value) { file.WriteLine(value); console?.WriteLine(value); }
        public override void Flush() { file.Flush(); console?.Flush(); }
    }
}

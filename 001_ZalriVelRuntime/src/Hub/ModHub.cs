/*
 * Keeps a catalogue of installable entries read from a remote git registry, and tracks how each
 * one stands on disk. Refresh starts a background Load that fetches registry files, validates ids,
 * parses each file with HubEntry.Parse, publishes entries and problem lines, then queues Scan.
 * Install and Uninstall run on pool threads through Run, which records a HubJob per entry id.
 * Follow-up work goes through a concurrent queue that Update drains on the main thread. Scan reads
 * the marker files that WriteMarker leaves in each type's directory to classify every entry.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalriVel.Runtime.Assets;
using ZalriVel.Runtime.Modding;

namespace ZalriVel.Runtime.Hub;

/// <summary>
/// Id is matched against HubEntry.Type. Directory is called at each lookup, so it follows the
/// current roots. Installed runs on the main thread after a successful install or uninstall.
/// </summary>
public sealed record HubType(
    string Id,
    string LabelKey,
    Func<string> Directory,
    Action? Installed = null);

public sealed partial class HubEntry
{
    public string Id { get; private init; } = "";
    public string Type { get; private init; } = "mod";
    public string Name { get; private init; } = "";
    public string Description { get; private init; } = "";
    public string Repository { get; private init; } = "";
    public string Commit { get; private init; } = "";
    public string Path { get; private init; } = "";
    public string Icon { get; private init; } = "";
    public string Authors { get; private init; } = "";
    public string Warning { get; private init; } = "";
    public string[] Tags { get; private init; } = [];

    /// <summary>
    /// Parse leaves these unset; the internal setters let other code in the assembly fill them in
    /// after parsing.
    /// </summary>
    public int? Stars { get; internal set; }
    public byte[]? IconData { get; internal set; }
    public bool IconLoaded { get; internal set; }

    public string RepositoryUrl => Remote.WebUrl;
    public bool HasStars => Remote.HasStars;

    /// <summary>
    /// Parse always sets this; the null! initializer only satisfies the compiler.
    /// </summary>
    internal GitRemote Remote { get; private init; } = null!;

    /// <summary>Parses one registry file. Unknown keys are ignored.</summary>
    public static HubEntry? Parse(string id, string text, out string? error)
    {
        error = null;
        // Keys are case-insensitive, and a repeated key overwrites the earlier one. A line splits
        // at its first '=', so "name = A=B" gives key "name" and value "A=B". Lines with no '=',
        // or starting with '=', are skipped.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in text.Split('\n'))
        {
            // Trim also strips the '\r' left by CRLF line endings.
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            int split = line.IndexOf('=');
            if (split <= 0) continue;
            values[line[..split].Trim()] = line[(split + 1)..].Trim();
        }
        string Get(string key) => values.TryGetValue(key, out string? value) ? value : "";

        // Checks run in order: repository, commit, path. The first failure sets error and returns
        // null.
        if (!GitRemote.TryParse(Get("repository"), out var remote))
        {
            error = "repository must be a https:// git repository url";
            return null;
        }
        // Lowercasing first lets uppercase hex pass; anything but exactly 40 hex digits is
        // rejected.
        string commit = Get("commit").ToLowerInvariant();
        if (!CommitHash().IsMatch(commit))
        {
            error = "commit must be a full 40 character commit hash";
            return null;
        }
        // Backslashes become '/' and outer slashes are dropped; any "." or ".." segment, as in
        // "a/../b", is rejected.
        string path = Get("path").Replace('\\', '/').Trim('/');
        if (path.Split('/').Any(part => part == ".." || part == "."))
        {
            error = "path cannot contain . or .. segments";
            return null;
        }

        // An empty type defaults to "mod". An unknown type is kept as written, and DirectoryFor
        // later maps it to the mod directory.
        string type = Get("type").ToLowerInvariant();
        return new HubEntry
        {
            Id = id,
            Type = type.Length > 0 ? type : ModHub.ModType,
            Name = Get("name") is { Length: > 0 } name ? name : remote.Name,
            Description = Get("description"),
            Repository = Get("repository"),
            Remote = remote,
            Commit = commit,
            Path = path,
            Icon = Get("icon").Replace('\\', '/').Trim('/'),
            Authors = Get("authors"),
            Warning = Get("warning"),
            Tags = Get("tags").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
        };
    }

    public static bool ValidId(string id) => EntryId().IsMatch(id);

    [GeneratedRegex(@"^[0-9a-f]{40}$")]
    private static partial Regex CommitHash();

    /// <summary>
    /// Ids are 1 to 64 characters and start with a lowercase letter or digit, so "my-mod" passes
    /// while "My" and ".x" fail. The id is later used as the install folder name.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9._-]{0,63}$")]
    private static partial Regex EntryId();
}

public static class ModHub
{
    public const string ModType = "mod";
    public const string AssetPackType = "assetpack";
    public const string ShaderType = "shader";

    /// <summary>
    /// Order follows registration; re-registering an Id moves it to the end.
    /// </summary>
    private static readonly List<HubType> _types = [];

    public static string Repository { get; private set; } = "";
    public static string Branch { get; private set; } = "main";
    public static bool Configured => _hub is not null;
    public static string RepositoryUrl => _hub?.WebUrl ?? "";
    public static bool Loading => _refresh is { IsCompleted: false };
    public static string? Error { get; private set; }
    public static IReadOnlyList<HubEntry> Entries => _entries;
    public static IReadOnlyList<string> Problems => _problems;
    public static IReadOnlyList<HubType> Types => _types;

    /// <summary>
    /// Mods and asset packs use their loader roots when set. Otherwise they use "mods" or "packs"
    /// resolved against the current directory.
    /// </summary>
    static ModHub()
    {
        RegisterType(new HubType(ModType, "modhub.type.mod", static () =>
                string.IsNullOrEmpty(ModLoader.Root) ? Path.GetFullPath("mods") : ModLoader.Root,
                static () => ModLoader.Rescan()));
        RegisterType(new HubType(AssetPackType, "modhub.type.assetpack", static () =>
                string.IsNullOrEmpty(AssetReplacerManager.Instance.Root) ? Path.GetFullPath("packs") : AssetReplacerManager.Instance.Root,
                static () => AssetReplacerManager.Instance.RequestReload(0)));
        RegisterType(new HubType(ShaderType, "modhub.type.shader", () => Path.GetFullPath("shaders")));
    }

    /// <summary>Points the Hub at a repository.</summary>
    public static void Configure(string repository, string branch = "main")
    {
        // An empty repository leaves the hub unconfigured. Resetting _fetched lets the next
        // Refresh bypass the ten-minute throttle, although old entries stay until a load succeeds.
        Repository = repository.Trim().Trim('/');
        Branch = branch;
        _hub = Repository.Length > 0 ? GitRemote.FromShorthand(Repository) : null;
        _fetched = default;
    }

    /// <summary>Adds a way of installing entries.</summary>
    public static void RegisterType(HubType type)
    {
        _types.RemoveAll(t => t.Id == type.Id);
        _types.Add(type);
    }

    public static HubType? FindType(string id) => _types.FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// Unknown types fall back to the mod type, which the static constructor registers.
    /// </summary>
    public static string DirectoryFor(string type) => (FindType(type) ?? FindType(ModType))!.Directory();

    public static void Refresh(bool force = false)
    {
        // Does nothing when unconfigured or while a load is still running.
        if (_hub is null || Loading) return;
        // Without force, a fetch is skipped if entries exist and the last one started under ten
        // minutes ago. With no entries, a failed load does not throttle the next call.
        if (!force && _entries.Count > 0 && DateTime.UtcNow - _fetched < TimeSpan.FromMinutes(10)) return;
        _fetched = DateTime.UtcNow;
        _refresh = Task.Run(Load);
    }

    private static async Task Load()
    {
        try
        {
            Error = null;
            // Files are then sorted by ordinal key, so the entry order is stable across loads.
            Dictionary<string, string> files = await HubClient.FetchIndex(_hub!, Branch);
            var entries = new List<HubEntry>();
            var problems = new List<string>();
            foreach ((string id, string text) in files.OrderBy(static f => f.Key, StringComparer.Ordinal))
            {
                if (!HubEntry.ValidId(id))
                {
                    problems.Add($"{id}: invalid entry name");
                    continue;
                }
                HubEntry? entry = HubEntry.Parse(id, text, out string? error);
                if (entry is null) problems.Add($"{id}: {error}");
                else entries.Add(entry);
            }
            foreach (string line in problems) Console.Error.WriteLine($"[modhub] {line}");
            // Whole new lists are swapped in, so readers see either the old set or the new one.
            // Scan is queued so that it runs in Update.
            _problems = problems;
            _entries = entries;
            _pending.Enqueue(Scan);
            // Entries are published before icons and stars arrive, so they can be shown while
            // those load.
            await Task.WhenAll(
                HubClient.LoadIcons(entries),
                HubClient.LoadStars(entries));
        }
        catch (Exception e)
        {
            // On failure the previous entries and problems stay in place.
            Error = e.Message;
            Console.Error.WriteLine($"[modhub] cannot load {Repository}: {e.Message}");
        }
    }

    /// <summary>
    /// Entries not yet scanned report Missing.
    /// </summary>
    public static HubInstallState StateOf(HubEntry entry) =>
        _states.TryGetValue(entry.Id, out HubInstallState state) ? state : HubInstallState.Missing;

    public static HubJob? JobOf(HubEntry entry) =>
        _jobs.TryGetValue(entry.Id, out HubJob? job) ? job : null;

    public static void Install(HubEntry entry) => Run(entry, new HubJob(),
        job => HubClient.Install(entry, DirectoryFor(entry.Type), job));

    public static void Uninstall(HubEntry entry) => Run(entry, new HubJob { Removing = true }, _ =>
    {
        string folder = Path.Combine(DirectoryFor(entry.Type), entry.Id);
        // Only folders holding this entry's hub marker are deleted, so a folder in Conflict state
        // is never removed; a malformed marker throws.
        string marker = Path.Combine(folder, MarkerName);
        // The marker must exist and name this entry's id; a mismatch or a missing marker throws,
        // and the job records the message.
        if (!File.Exists(marker) || JsonSerializer.Deserialize<Marker>(File.ReadAllText(marker))?.Id != entry.Id)
            throw new IOException($"\"{folder}\" was not installed by the mod hub");
        Directory.Delete(folder, recursive: true);
        return Task.CompletedTask;
    });

    private static void Run(HubEntry entry, HubJob job, Func<HubJob, Task> work)
    {
        // A second request for an id is ignored while its job runs without error. A failed job is
        // replaced, so retrying works.
        if (_jobs.TryGetValue(entry.Id, out HubJob? running) && running.Error is null) return;
        _jobs[entry.Id] = job;
        _ = Task.Run(async () =>
        {
            try
            {
                await work(job);
                // On success, the job removal, the type callback and the rescan are queued for the
                // main thread. A failed job stays in _jobs with Error set until it is dismissed or
                // retried.
                _pending.Enqueue(() =>
                {
                    _jobs.TryRemove(entry.Id, out _);
                    FindType(entry.Type)?.Installed?.Invoke();
                    Scan();
                });
            }
            catch (Exception e)
            {
                job.Error = e.Message;
                Console.Error.WriteLine($"[modhub] {entry.Id}: {e.Message}");
            }
        });
    }

    public static void DismissError(HubEntry entry)
    {
        // Only failed jobs are removed; running ones are left alone.
        if (_jobs.TryGetValue(entry.Id, out HubJob? job) && job.Error is not null)
            _jobs.TryRemove(entry.Id, out _);
    }

    /// <summary>Applies what worker threads left for the main thread. Call once per frame.</summary>
    public static void Update()
    {
        // Keeps dequeuing until the queue is empty, so actions added during the drain also run. A
        // throwing action is logged and does not stop the rest.
        while (_pending.TryDequeue(out Action? action))
        {
            try { action(); }
            catch (Exception e) { Console.Error.WriteLine($"[modhub] {e.Message}"); }
        }
    }

    /// <summary>Works out what is installed by reading its markers. Never touches the network.</summary>
    public static void Scan()
    {
        var installed = new Dictionary<string, Marker>();
        // Distinct scans a directory shared by several types only once.
        foreach (string directory in _types.Select(t => t.Directory()).Distinct())
        {
            if (!Directory.Exists(directory)) continue;
            foreach (string folder in Directory.EnumerateDirectories(directory))
            {
                string marker = Path.Combine(folder, MarkerName);
                if (!File.Exists(marker)) continue;
                try
                {
                    Marker? found = JsonSerializer.Deserialize<Marker>(File.ReadAllText(marker));
                    // Markers are keyed by their recorded id, not the folder name. If two folders
                    // claim the same id, the last one enumerated wins.
                    if (found is not null) installed[found.Id] = found;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"[modhub] bad marker {marker}: {e.Message}");
                }
            }
        }

        Dictionary<string, HubInstallState> states = new();
        foreach (var entry in _entries)
        {
            // A marker with the same commit means InstalledCurrent, and a different commit means
            // UpdateAvailable. With no marker, a folder named after the id means Conflict;
            // otherwise the entry is Missing. A matching marker counts wherever it is found.
            states[entry.Id] = installed.TryGetValue(entry.Id, out Marker? marker)
                ? (marker.Commit == entry.Commit ? HubInstallState.InstalledCurrent : HubInstallState.UpdateAvailable)
                : Directory.Exists(Path.Combine(DirectoryFor(entry.Type), entry.Id))
                    ? HubInstallState.Conflict
                    : HubInstallState.Missing;
        }
        _states = states;
    }

    internal static void WriteMarker(string folder, HubEntry entry)
    {
        var marker = new Marker(entry.Id, entry.Type, entry.Commit, entry.Repository);
        // Writes the id, type, commit and repository as JSON; Scan and Uninstall read it back.
        File.WriteAllText(Path.Combine(folder, MarkerName), JsonSerializer.Serialize(marker));
    }

    internal const string MarkerName = ".modhub";

    private sealed record Marker(string Id, string Type, string Commit, string Repository);

    private static System.Threading.Tasks.Task? _refresh;
    /// <summary>
    /// Set when a Refresh starts, not when the load finishes.
    /// </summary>
    private static DateTime _fetched;
    private static GitRemote? _hub;
    private static Dictionary<string, HubInstallState> _states = new();
    private static IReadOnlyList<HubEntry> _entries = [];
    private static IReadOnlyList<string> _problems = [];

    /// <summary>
    /// Keyed by entry id, and written from both worker threads and the main thread.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HubJob> _jobs = new();
    /// <summary>
    /// Work left by worker threads for Update to run on the main thread.
    /// </summary>
    private static readonly ConcurrentQueue<Action> _pending = new();
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ZalriVel.Runtime.Hub;

internal static class HubClient
{
    /// <summary>
    /// One client shared by every download, star request and icon request.
    /// </summary>
    private static readonly HttpClient Http = Create();

    private static readonly TimeSpan StarsTtl = TimeSpan.FromHours(6);

    private static readonly string[] IconNames =
    [
        "mod-icon.png",
        "pack-icon.png",
        "icon.png",
        "icon.jpg",
        "icon.jpeg",
        "icon.ico"
    ];

    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// One lock guards both the blocked hosts and the star cache.
    /// </summary>
    private static readonly object _starsGate = new();

    private static readonly HashSet<GitHost> _starsBlocked = new();

    /// <summary>
    /// Loaded lazily from disk on first use. Null until then.
    /// </summary>
    private static JsonObject _stars;

    /// <summary>
    /// Relative to the current directory, so the cache follows wherever the process was started.
    /// </summary>
    public static string CacheRoot => Path.GetFullPath(".modhub");

    private static HttpClient Create()
    {
        HttpClient client = new() { Timeout = TimeSpan.FromSeconds(60) };
        // GitHub's API refuses requests that carry no User-Agent.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ZalriVel-ModHub/1.0");

        return client;
    }

    /// <summary>
    ///     Download a mod at the commit it was recorded at, staged so that a failed download cannot leave
    ///     half a mod behind and replace a working one.
    /// </summary>
    public static async Task Install(HubEntry entry, string directory, HubJob job)
    {
        Directory.CreateDirectory(directory);

        string target = Path.Combine(directory, entry.Id);
        // The staging directory sits beside the target, so the final Move is a rename within one
        // volume. Directory.Move cannot cross volumes.
        string staging = Path.Combine(directory, "." + entry.Id + ".installing");

        try
        {
            await Fetch(entry.Remote, entry.Commit, false, entry.Path, staging, job);

            if (Directory.Exists(target))
            {
                // A directory without the marker is never deleted, even to replace it.
                if (!File.Exists(Path.Combine(target, ".modhub")))
                    throw new IOException($"\"{target}\" already exists and was not installed by the mod hub");

                Delete(target);
            }

            Directory.Move(staging, target);
            ModHub.WriteMarker(target, entry);
            job.Progress = 1;
        }
        finally
        {
            // After a successful Move the staging path no longer exists, so this only clears up
            // after a failure.
            Delete(staging);
        }
    }

    /// <summary>
    ///     Copy a mod into a staging directory, from a zip archive anywhere that has one since no host is faster or more reliable
    ///     and without one by checking out the repository the way git would, which outsources authentication, large
    ///     objects and mirrors to a program that already does all of them.
    /// </summary>
    private static async Task Fetch(GitRemote remote, string reference, bool branch, string path, string staging, HubJob job)
    {
        // This clears whatever an earlier failed attempt left behind.
        Delete(staging);
        Directory.CreateDirectory(Path.GetDirectoryName(staging));

        string archive = remote.ArchiveUrl(reference, branch);

        if (archive != null)
        {
            using MemoryStream zip = await Download(archive, job);
            Directory.CreateDirectory(staging);
            Extract(zip, path, staging);
            return;
        }

        // Not all hosts have an archive, so the repository is checked out with git instead.
        string checkout = staging + ".git";

        try
        {
            await Checkout(remote, reference, branch, checkout);

            if (job != null)
                job.Progress = 0.9f;

            // An empty path means the mod is the whole repository.
            string mod = path.Length > 0 ? Path.Combine(checkout, path) : checkout;

            if (!Directory.Exists(mod))
                throw new IOException($"\"{path}\" was not found in the repository");

            Copy(mod, staging);
        }
        finally
        {
            Delete(checkout);
        }
    }

    private static async Task<MemoryStream> Download(string url, HubJob job)
    {
        using HttpResponseMessage response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // With no Content-Length the total is 0 and progress is not reported.
        long total = response.Content.Headers.ContentLength ?? 0;
        MemoryStream data = new();
        await using Stream stream = await response.Content.ReadAsStreamAsync();

        byte[] buffer = new byte[81920];
        int read;

        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            data.Write(buffer, 0, read);

            if (job != null && total > 0)
                job.Progress = MathF.Min(0.95f, (float)data.Length / total);
        }

        // The stream is rewound so ZipArchive reads from the start.
        data.Position = 0;

        return data;
    }

    /// <summary>Write a zip archive's contents into the staging directory.</summary>
    private static void Extract(Stream data, string path, string staging)
    {
        // The trailing separator keeps a sibling such as "stagingX" from passing the prefix test
        // below.
        string root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        int extracted = 0;

        using ZipArchive zip = new(data);

        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            // Host archives put everything under one top-level folder, which is stripped. Files at
            // the very top and directory entries are skipped.
            int slash = entry.FullName.IndexOf('/');

            if (slash < 0 || entry.FullName.EndsWith('/'))
                continue;

            string relative = entry.FullName[(slash + 1)..];

            if (path.Length > 0)
            {
                // This is ordinal and so case-sensitive, with path using forward slashes. For the
                // path "mods/foo", "mods/foo/a.txt" becomes "a.txt".
                if (!relative.StartsWith(path + "/", StringComparison.Ordinal))
                    continue;

                relative = relative[(path.Length + 1)..];
            }

            // The names come from the internet, and nothing keeps one from being written outside of the staging directory.
            string destination = Path.GetFullPath(Path.Combine(staging, relative));

            if (!destination.StartsWith(root, StringComparison.Ordinal))
                continue;

            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            entry.ExtractToFile(destination, true);
            extracted++;
        }

        // Zero also covers an archive whose every entry was skipped.
        if (extracted == 0)
            throw new IOException(path.Length > 0 ? $"\"{path}\" was not found in the repository" : "the repository is empty");
    }

    /// <summary>
    ///     Check out what a reference names, which for a commit must be fetched by hash since ordinary
    ///     fetches only carry branches and tags.
    /// </summary>
    private static async Task Checkout(GitRemote remote, string reference, bool branch, string target)
    {
        Delete(target);
        Directory.CreateDirectory(target);

        await Git(target, remote, "init", "-q");

        if (branch)
        {
            // The "--" keeps a URL or reference beginning with '-' from being read as an option.
            await Git(target, remote, "fetch", "-q", "--depth", "1", "--", remote.CloneUrl, reference);
        }
        else if (!await TryGit(target, "fetch", "-q", "--depth", "1", "--", remote.CloneUrl, reference))
        {
            await Git(target, remote, "fetch", "-q", "--", remote.CloneUrl, "+refs/heads/*:refs/remotes/hub/*");
        }

        // A branch is checked out as whatever the fetch left in FETCH_HEAD. Anything else is
        // checked out by name or hash.
        await Git(target, remote, "-c", "advice.detachedHead=false", "checkout", "-q", branch ? "FETCH_HEAD" : reference);
    }

    private static async Task Git(string directory, GitRemote remote, params string[] args)
    {
        (int exit, string error) = await RunGit(directory, args, remote);

        if (exit != 0)
            throw new IOException($"git failed for {remote.WebUrl}: {error.Trim()}");
    }

    private static async Task<bool> TryGit(string directory, params string[] args)
    {
        // No remote is passed, so a missing git is reported against "this server".
        return (await RunGit(directory, args, null)).Item1 == 0;
    }

    private static async Task<(int Exit, string Error)> RunGit(string directory, string[] args, GitRemote remote)
    {
        ProcessStartInfo start = new("git")
        {
            WorkingDirectory = directory,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Without this git could wait for credentials on a console nobody sees. With it git fails
        // instead.
        start.Environment["GIT_TERMINAL_PROMPT"] = "0";

        foreach (string argument in args)
            start.ArgumentList.Add(argument);

        try
        {
            using Process process = Process.Start(start);
            // Standard error is read alongside standard output, so neither pipe can fill and block
            // git.
            Task<string> error = process.StandardError.ReadToEndAsync();
            await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();

            return (process.ExitCode, await error);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            throw new IOException($"git is needed to install from {remote?.Server ?? "this server"}, install it and try again");
        }
    }

    private static void Copy(string source, string target)
    {
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(source, file);
            // Only the top-level ".git" is recognised. A ".git" deeper down is copied.
            string part = relative.Split(Path.DirectorySeparatorChar)[0];

            // The checkout is the mod's working copy, which is never what a mod should install, and its objects can be megabytes.
            if (part == ".git")
                continue;

            string destination = Path.Combine(target, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(file, destination, true);
        }

        // This makes sure the target exists even when the source holds no files.
        Directory.CreateDirectory(target);
    }

    /// <summary>Delete a tree, which on Windows refuses read-only files.</summary>
    private static void Delete(string directory)
    {
        if (!Directory.Exists(directory))
            return;

        // Git marks its object files read-only.
        foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);

        Directory.Delete(directory, true);
    }

    /// <summary>
    ///     Find out how many stars the mods have, from wherever they are kept, with the answer shared so that
    ///     two hubs pointing at the same project ask once.
    /// </summary>
    public static async Task LoadStars(IReadOnlyList<HubEntry> entries)
    {
        foreach (HubEntry entry in entries)
        {
            GitRemote remote = entry.Remote;
            string url = remote.StarsUrl;

            if (url == null)
                continue;

            // A fresh cached count is used even for a host that is currently blocked.
            if (Cached(remote.Key, out int cached))
            {
                entry.Stars = cached;
                continue;
            }

            // The lock is only held briefly and never across an await.
            lock (_starsGate)
            {
                if (_starsBlocked.Contains(remote.Host))
                    continue;
            }

            try
            {
                using HttpResponseMessage response = await Http.GetAsync(url);

                // Out of requests, and that is the host's words rather than a mistake, so nothing else
                // is sent to that host for the rest of this run.
                if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests)
                {
                    lock (_starsGate)
                        _starsBlocked.Add(remote.Host);

                    continue;
                }

                if (!response.IsSuccessStatusCode)
                    continue;

                // A body without the field is skipped rather than counted as zero.
                if (remote.ReadStars(JsonNode.Parse(await response.Content.ReadAsStringAsync())) is not { } stars)
                    continue;

                entry.Stars = stars;
                Remember(remote.Key, stars);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[modhub] stars for {remote.Key} failed: {ex.Message}");
            }
        }

        // This saves once after every entry, with failed lookups keeping their old cached values.
        SaveStars();
    }

    private static string StarsPath => Path.Combine(CacheRoot, "stars.json");

    private static JsonObject Stars()
    {
        if (_stars != null)
            return _stars;

        try
        {
            // A corrupt file, or one that is not an object, is treated as an empty cache.
            _stars = File.Exists(StarsPath) ? JsonNode.Parse(File.ReadAllText(StarsPath)) as JsonObject : null;
        }
        catch
        {
            _stars = null;
        }

        return _stars ??= [];
    }

    private static bool Cached(string key, out int stars)
    {
        stars = 0;

        lock (_starsGate)
        {
            if (Stars()[key] is not JsonObject entry)
                return false;

            // A missing "at" is tick 0, the year 1, so that entry is always stale.
            long at = entry["at"]?.GetValue<long>() ?? 0;
            stars = entry["stars"]?.GetValue<int>() ?? 0;

            // For example, a count stored 5 hours ago is used, and one stored 7 hours ago is
            // fetched again.
            return DateTime.UtcNow - new DateTime(at, DateTimeKind.Utc) < StarsTtl;
        }
    }

    private static void Remember(string key, int stars)
    {
        lock (_starsGate)
        {
            Stars()[key] = new JsonObject { ["stars"] = stars, ["at"] = DateTime.UtcNow.Ticks };
        }
    }

    private static void SaveStars()
    {
        try
        {
            lock (_starsGate)
            {
                Directory.CreateDirectory(CacheRoot);
                File.WriteAllText(StarsPath, Stars().ToJsonString());
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[modhub] cannot save star cache: {ex.Message}");
        }
    }

    /// <summary>
    ///     Download and convert the icons, each one off the repository its entry points at, cached on disk by
    ///     the commit it was taken at.
    /// </summary>
    public static async Task LoadIcons(IReadOnlyList<HubEntry> entries)
    {
        string icons = Path.Combine(CacheRoot, "icons");
        Directory.CreateDirectory(icons);

        using SemaphoreSlim gate = new(6);

        await Task.WhenAll(entries.Select(async entry =>
        {
            await gate.WaitAsync();

            try
            {
                // This needs a commit of at least 12 characters, and a shorter one throws into the
                // catch below. A new commit means a new file, so a stale icon is never read.
                string cache = Path.Combine(icons, $"{entry.Id}-{entry.Commit[..12]}.img");

                if (File.Exists(cache))
                {
                    byte[] cached = await File.ReadAllBytesAsync(cache);
                    // An empty file records that there was no icon, so it is not asked for again.
                    entry.IconData = cached.Length > 0 ? cached : null;
                    return;
                }

                entry.IconData = await FetchIcon(entry);

                await File.WriteAllBytesAsync(cache, entry.IconData ?? []);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[modhub] icon for {entry.Id} failes: {ex.Message}");
            }
            finally
            {
                // Set even on failure, so nothing waits on an icon that will never come.
                entry.IconLoaded = true;
                gate.Release();
            }
        }));
    }

    /// <summary>
    ///     Find a mod's icon, anywhere in its repository.
    ///     The installed instance looks in the same places, which is what lets it find one which was
    ///     installed before the entry ever had one and so ask questions of where it is from.
    /// </summary>
    private static async Task<byte[]> FetchIcon(HubEntry entry)
    {
        // An icon named by the entry is the only one tried. Otherwise the usual names are tried in
        // order, under the mod's path.
        IEnumerable<string> names = entry.Icon.Length > 0
            ? [entry.Icon]
            : IconNames.Select(n => entry.Path.Length > 0 ? entry.Path + "/" + n : n);

        foreach (string name in names)
        {
            string url = entry.Remote.RawUrl(entry.Commit, name);

            // A host with no raw URL gives no icon at all.
            if (url == null)
                return null;

            using HttpResponseMessage response = await Http.GetAsync(url);

            if (!response.IsSuccessStatusCode)
                continue;

            byte[] bytes = await response.Content.ReadAsByteArrayAsync();

            // The first name found wins. An .ico with no PNG inside gives null, and no later name
            // is tried.
            return name.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) ? PngFromIco(bytes) : bytes;
        }

        return null;
    }

    /// <summary>The largest image an .ico holds, as PNG, which is all this can turn back into pixels.</summary>
    private static byte[] PngFromIco(byte[] ico)
    {
        // An icon names its images rather than containing them: a header, and a directory entry describing each one and where it is.
        if (ico.Length < 6 || BitConverter.ToUInt16(ico, 0) != 0 || BitConverter.ToUInt16(ico, 2) != 1)
            return null;

        // The header is reserved 0, type 1 for an icon, then the image count.
        ushort count = BitConverter.ToUInt16(ico, 4);

        byte[] best = null;
        int bestSize = -1;

        // Each directory entry is 16 bytes after the 6-byte header. A truncated directory stops
        // the loop.
        for (int i = 0; i < count && 6 + i * 16 + 16 <= ico.Length; i++)
        {
            int entry = 6 + i * 16;
            // A width byte of 0 means 256.
            int size = ico[entry] != 0 ? ico[entry] : 256;

            int length = BitConverter.ToInt32(ico, entry + 8);
            int offset = BitConverter.ToInt32(ico, entry + 12);

            // PNG, since an .ico can also hold a raw bitmap that only Windows itself understands how to decode.
            if (offset < 0 || length <= PngSignature.Length || offset + length > ico.Length)
                continue;

            if (!ico.AsSpan(offset, PngSignature.Length).SequenceEqual(PngSignature))
                continue;

            // This is strictly greater, so among images of equal size the first is kept.
            if (size > bestSize)
            {
                best = ico.AsSpan(offset, length).ToArray();
                bestSize = size;
            }
        }

        return best;
    }
}

using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace ZalriVel.Runtime.Hub;

/// <summary>The host a mod is kept on. Each one serves downloads and star counts its own way.</summary>
internal enum GitHost
{
    GitHub,
    GitLab,
    Gitea,
    /// <summary>Anywhere else. The only host there is no API for.</summary>
    Other
}

/// <summary>A git repository, the only address the mod system uses.</summary>
/// <param name="Host">The host, which decides how to download without git and where the star count comes from.</param>
/// <param name="Server">The host name followed by the port when it is not the standard one.</param>
/// <param name="Project">The whole path, which a GitLab subgroup makes more than an owner and a name.</param>
/// <param name="CloneUrl">What to give git.</param>
internal sealed record GitRemote(GitHost Host, string Server, string Project, string CloneUrl)
{
    /// <summary>The page to send somebody to, which is also what belongs under the disclosure.</summary>
    public string WebUrl => $"https://{Server}/{Project}";

    /// <summary>The last part of the path, for naming a mod a URL supplied.</summary>
    public string Name => Project[(Project.LastIndexOf('/') + 1)..];

    /// <summary>What to remember a repository by, which the web address alone cannot do on a server where it is not case sensitive.</summary>
    public string Key => $"{Server}/{Project}".ToLowerInvariant();

    /// <summary>Whether the host can say how well a repository is thought of.</summary>
    public bool HasStars => Host is GitHost.GitHub or GitHost.GitLab;

    /// <summary>GitLab's API, where a project is named by its whole path encoded as one.</summary>
    private string GitLabApi => $"https://{Server}/api/v4/projects/{Uri.EscapeDataString(Project)}";

    /// <summary>
    ///     Read a repository out of what was pasted, which is the web address of the project and otherwise
    ///     only ever got wrong by guesswork. What is not the address of somewhere is left for
    ///     <see cref="FromShorthand">the repository shorthand</see>, which it always was.
    /// </summary>
    public static bool TryParse(string url, out GitRemote remote)
    {
        remote = null;

        // https only. A repository address pasted as plain text has nothing to lose by it.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps)
            return false;

        // The path as the Uri holds it, still escaped, with leading and trailing slashes gone.
        string project = uri.AbsolutePath.Trim('/');

        // "owner/name.git" becomes "owner/name". CloneUrl below keeps the suffix.
        if (project.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            project = project[..^4];

        // Further down a project's own pages rather than to the project, and a path which would let the URL be built with something in it that is not a name.
        if (project.Contains("/-/") || project.Split('/').Length < 2 || project.Split('/').Any(p => p.Length == 0 || p == "." || p == ".."))
            return false;

        // Only a port that is not the standard one is kept. An https address on 443 is just the
        // host, and one on 3000 is "host:3000".
        string server = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";

        // This matches on the host without the port, so self-hosted servers are recognised by
        // their first label.
        GitHost host = uri.Host.ToLowerInvariant() switch
        {
            "github.com" => GitHost.GitHub,
            "gitlab.com" => GitHost.GitLab,
            "codeberg.org" or "gitea.com" => GitHost.Gitea,
            var h when h.StartsWith("gitlab.") => GitHost.GitLab,
            var h when h.StartsWith("gitea.") || h.StartsWith("forgejo.") => GitHost.Gitea,
            _ => GitHost.Other
        };

        // The address as given, minus query and fragment, with any ".git" kept.
        remote = new GitRemote(host, server, project, uri.GetLeftPart(UriPartial.Path).TrimEnd('/'));

        return true;
    }

    /// <summary>A repository given as its path, which is only ever a GitHub one.</summary>
    public static GitRemote FromShorthand(string repository)
    {
        // A full https address given as shorthand is still honoured.
        if (TryParse(repository, out GitRemote remote))
            return remote;

        return new GitRemote(GitHost.GitHub, "github.com", repository.Trim('/'), $"https://github.com/{repository.Trim('/')}.git");
    }

    /// <summary>A zip archive of where a branch or a tag is, for installing without git and for the inspector to open.</summary>
    public string ArchiveUrl(string reference, bool branch)
    {
        // The reference is escaped as one segment, so a branch "feature/x" becomes "feature%2Fx".
        string escaped = Uri.EscapeDataString(reference);

        return Host switch
        {
            GitHost.GitHub => branch ? $"https://codeload.github.com/{Project}/zip/refs/heads/{escaped}" : $"https://codeload.github.com/{Project}/zip/{escaped}",
            GitHost.GitLab => $"{GitLabApi}/repository/archive.zip?sha={escaped}",
            GitHost.Gitea => $"https://{Server}/{Project}/archive/{escaped}.zip",
            _ => null
        };
    }

    /// <summary>The raw contents of a file at a commit, which every host serves to anybody without asking.</summary>
    public string RawUrl(string commit, string file)
    {
        // Each segment is escaped but the slashes are kept, so "icons/a b.png" becomes
        // "icons/a%20b.png". GitLab's files API instead wants the whole path as one segment,
        // "icons%2Fa%20b.png".
        string escaped = string.Join('/', file.Split('/').Select(Uri.EscapeDataString));

        return Host switch
        {
            GitHost.GitHub => $"https://raw.githubusercontent.com/{Project}/{commit}/{escaped}",
            GitHost.GitLab => $"{GitLabApi}/repository/files/{Uri.EscapeDataString(file)}/raw?ref={commit}",
            GitHost.Gitea => $"https://{Server}/{Project}/raw/commit/{commit}/{escaped}",
            _ => null
        };
    }

    /// <summary>
    /// Null wherever there is no API for stars, which callers take as a reason to skip.
    /// </summary>
    public string StarsUrl => Host switch
    {
        GitHost.GitHub => $"https://api.github.com/repos/{Project}",
        GitHost.GitLab => GitLabApi,
        _ => null
    };

    /// <summary>
    /// Null when the field is missing. A field that is not a number throws.
    /// </summary>
    public int? ReadStars(JsonNode info) => Host switch
    {
        GitHost.GitHub => info?["stargazers_count"]?.GetValue<int>(),
        GitHost.GitLab => info?["star_count"]?.GetValue<int>(),
        _ => null
    };
}

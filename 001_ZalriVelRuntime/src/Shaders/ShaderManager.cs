using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Hle;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

#pragma warning disable CS8602, CS8604

namespace ZalriVel.Runtime.Shaders
{
    /// <summary>Applies shader presets and keeps their settings.</summary>
    public static class ShaderManager
    {
        /// <summary>Where the presets are installed.</summary>
        public static ShaderLibrary Library { get; } = new ShaderLibrary("shaders");

        /// <summary>The repository the presets come from.</summary>
        public static ShaderRepository Repository { get; } = new ShaderRepository(Library);

        const string Prefix = "mods.shaders.";

        /// <summary>The default repository of the mod.</summary>
        public const string DefaultRepository = "https://github.com/libretro/slang-shaders";
        static bool _loaded;

        /// <summary>The repository of the mod.</summary>
        public static string RepositoryUrl => Settings.Get(Prefix + "repository", DefaultRepository);

        /// <summary>The branch of the repository; empty by default.</summary>
        public static string RepositoryBranch => Settings.Get(Prefix + "branch", "");

        /// <summary>The preset applied, by path.</summary>
        public static string Selected { get; private set; } = "";

        /// <summary>The native-input switch of the post effects, kept in the settings.</summary>
        public static bool NativeInput
        {
            get => PostFx.NativeInput;
            set { PostFx.NativeInput = value; Settings.Set(Prefix + "native", value); }
        }

        /// <summary>Applies the last preset used.</summary>
        public static void Load()
        {
            // Load runs only once; later calls do nothing, even after the settings change.
            if (_loaded) return;
            _loaded = true;
            Repository.Configure(RepositoryUrl, RepositoryBranch);
            // Native input is on until the user turns it off.
            PostFx.NativeInput = Settings.Get(Prefix + "native", true);
            Library.Refresh();
            Apply(Settings.Get(Prefix + "selected", ""));
        }

        /// <summary>Moves the mod to another repository.</summary>
        public static void ConfigureRepository(string url, string branch)
        {
            // The trimmed values are both stored and used.
            url = url.Trim(); branch = branch.Trim();
            Settings.Set(Prefix + "repository", url);
            Settings.Set(Prefix + "branch", branch);
            Repository.Configure(url, branch);
        }

        /// <summary>Applies a preset, by path; "" puts the picture back clean.</summary>
        public static void Apply(string relative)
        {
            // The choice is stored even when the file is missing, so Reload can apply it again
            // once the preset is back.
            Selected = relative;
            Settings.Set(Prefix + "selected", relative);
            if (string.IsNullOrEmpty(relative) || !File.Exists(Library.FullPath(relative))) { PostFx.Clear(); return; }

            // When loading fails, no saved parameters are applied and the preset stays selected.
            if (PostFx.Load(Library.FullPath(relative)))
                PostFx.SetParams(SavedParams(relative));
            else
                Console.Error.WriteLine("[Shaders] " + relative + ": " + PostFx.Error);
        }

        /// <summary>Rereads the folder, keeping the preset applied when it stays there.</summary>
        public static void Reload() { Library.Refresh(); Apply(Selected); }

        /// <summary>Gives a preset parameter a value, storing it unless it is the default.</summary>
        public static void SetParam(SlangParameter parameter, float value)
        {
            PostFx.SetParam(parameter.Name, value);
            var saved = SavedParams(Selected);
            // Only values that differ from the default are kept, so the stored map holds just the
            // overrides.
            if (value == parameter.Default) saved.Remove(parameter.Name);
            else saved[parameter.Name] = value;
            SaveParams(saved);
        }

        /// <summary>Puts the parameters of the preset back to the values it ships with.</summary>
        public static void ResetParams()
        {
            PostFx.ResetParams();
            Settings.Remove(ParamsKey(Selected));
        }

        /// <summary>Removes a preset - and the parameters it kept.</summary>
        public static void Remove(string relative)
        {
            Settings.Remove(ParamsKey(relative));
            Library.Remove(relative);
            // Removing the applied preset clears the picture and stores "" as the choice.
            if (relative == Selected) Apply("");
        }

        /// <summary>Opens the shaders folder with the system.</summary>
        public static void OpenFolder()
        {
            try
            {
                // The folder is created first so there is something to open before any install.
                Directory.CreateDirectory(Library.Root);
                Process.Start(new ProcessStartInfo(Library.Root) { UseShellExecute = true });
            }
            catch (Exception e) { Console.Error.WriteLine("[Shaders] fail to open the shaders folder: " + e.Message); }
        }
        /// <summary>
        /// The empty map compares parameter names ordinally, so case matters.
        /// </summary>
        static Dictionary<string, float> SavedParams(string relative) =>
            Settings.Get(ParamsKey(relative), new Dictionary<string, float>(StringComparer.Ordinal));
        static void SaveParams(Dictionary<string, float> values)
        {
            // An empty map drops the key instead of storing an empty entry.
            if (values.Count == 0) Settings.Remove(ParamsKey(Selected));
            else Settings.Set(ParamsKey(Selected), values);
        }
        /// <summary>
        /// One key per preset path, e.g. "crt/a.slangp" gives "mods.shaders.params.crt/a.slangp".
        /// </summary>
        static string ParamsKey(string relative) => Prefix + "params." + relative;
    }
}

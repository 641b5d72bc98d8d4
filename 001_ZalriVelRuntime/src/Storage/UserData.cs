using ZalriVel.Runtime.Config;

namespace ZalriVel.Runtime.Storage;

/// <summary>Where the player's saves are kept.</summary>
public static class UserData
{
    /// <summary>The default save folder, in the user's own data folder.</summary>
    public static string DefaultDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "ZalriVel", "saves");

    /// <summary>The save folder in use: the chosen one, else the default.</summary>
    public static string Dir => string.IsNullOrWhiteSpace(ConfigManager.Game.SavePath) ? DefaultDir : ConfigManager.Game.SavePath;
}

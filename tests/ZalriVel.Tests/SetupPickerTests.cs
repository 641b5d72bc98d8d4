/*
 * Drives the BIOS and save-folder pickers, the BIOS loader and the key-binding popups, many of
 * them through private members found by reflection. Retype writes straight into a picker's path
 * buffer and leaves the longer old text after the terminating zero, so each picker test shows that
 * only the text up to the zero is used. ConfigManager.Load after each confirm shows what actually
 * reached the settings file.
 */
using System.Reflection;
using System.Text;
using Silk.NET.Input;
using ZalriVel.Runtime.Bios;
using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Host.Window;

namespace ZalriVel.Tests;

/// <summary>The BIOS and save folder pickers, the BIOS load, and the key bindings.</summary>
public class SetupPickerTests
{
    /// <summary>
    /// Static flags too, so one helper reaches static and instance members alike.
    /// </summary>
    private static object? Call(object target, string method, params object[] args)
        => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(target, args);

    /// <summary>Types over the picker's field as ImGui does: the text, a zero, the old bytes after.</summary>
    private static void Retype(object picker, string text) =>
        Encoding.UTF8.GetBytes(text + "\0").CopyTo((byte[])picker.GetType().GetField("_pathBuf", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(picker)!, 0);

    [SkippableFact]
    public void BiosPickerRefusesAMissingFileThenSavesOneRetypedShorter()
    {
        TestHost.Start();
        TestHost.FreshSettings();
        var file = Path.Combine(TestHost.NewFolder(), "small.bin");
        File.WriteAllBytes(file, new byte[1000]);
        var picker = new BiosPickerPopup();

        ConfigManager.Game.BiosPath = file + ".missing";
        picker.Show();
        // A missing file keeps the picker open and is not saved: reloading finds no path.
        Call(picker, "TryConfirm");
        Assert.True(picker.IsOpen);
        ConfigManager.Load();
        Assert.Null(ConfigManager.Game.BiosPath);

        Retype(picker, file);
        Call(picker, "TryConfirm");
        // A file of another size than a BIOS is first warned about, then saved when confirmed again.
        Call(picker, "TryConfirm");
        ConfigManager.Load();
        Assert.Equal(file, ConfigManager.Game.BiosPath);
        Assert.False(picker.IsOpen);
    }

    [SkippableFact]
    public void SavePickerWriteTestsTheFolderThenSavesOneRetypedShorter()
    {
        TestHost.Start();
        TestHost.FreshSettings();
        var blocker = Path.Combine(TestHost.NewFolder(), "file");
        File.WriteAllText(blocker, "");
        var picker = new SavePickerPopup();

        // A folder under a plain file cannot be created, so the write test fails and nothing is
        // saved.
        ConfigManager.Game.SavePath = Path.Combine(blocker, "a-longer-name");
        picker.ShowForSetup();
        Call(picker, "TryConfirm");
        Assert.True(picker.IsOpen);
        ConfigManager.Load();
        Assert.Null(ConfigManager.Game.SavePath);

        var folder = Path.Combine(TestHost.NewFolder(), "saves");
        Retype(picker, folder);
        // The shorter retyped path is used, not the old buffer tail; the folder is created and
        // saved.
        Call(picker, "TryConfirm");
        Assert.False(picker.IsOpen);
        Assert.True(Directory.Exists(folder));
        ConfigManager.Load();
        Assert.Equal(folder, ConfigManager.Game.SavePath);
    }

    [Fact]
    public void BiosLoadFallsBackToTheNamesInTheWorkingFolder()
    {
        TestHost.FreshSettings();
        var before = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(TestHost.NewFolder());
        try
        {
            // The configured path is missing and no fallback name exists yet.
            ConfigManager.Game.BiosPath = "gone.bin";
            Assert.False(BiosImage.Available());
            File.WriteAllBytes("bios.bin", [1, 2, 3]);
            var rom = new byte[512 * 1024];
            Assert.True(BiosImage.Available());
            BiosImage.TryLoad(rom);
            Assert.True(BiosImage.Loaded);
            // The three bytes go to the start of rom and the rest is left as it was.
            Assert.Equal(new byte[] { 1, 2, 3, 0 }, rom[..4]);
        }
        finally { Directory.SetCurrentDirectory(before); }
    }

    [Fact]
    public void ControlsShowTheBoundKeyAndARebindSavesIt()
    {
        TestHost.FreshSettings();
        var controls = new ControlsPopup();
        Assert.Equal("X", Call(controls, "KeyOf", "Cross"));
        ConfigManager.Game.Keys.Circle = "";
        // An empty binding shows as "-".
        Assert.Equal("-", Call(controls, "KeyOf", "Circle"));

        var settings = new SettingsPopup();
        settings.Open();
        settings.Listen("Cross");
        // A key the window cannot name is no answer.
        settings.OnKey(Key.Unknown);
        settings.OnKey(Key.V);
        settings.Listen("Square");
        // Escape ends the Square listen without binding it, so Square keeps its default Z.
        settings.OnKey(Key.Escape);
        // Save writes both bindings; the reload proves Cross reached the file as V.
        settings.Save();
        ConfigManager.Load();
        Assert.Equal("V", Call(controls, "KeyOf", "Cross"));
        Assert.Equal("Z", Call(controls, "KeyOf", "Square"));
    }
}

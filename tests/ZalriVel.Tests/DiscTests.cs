/*
 * Tests the disc check, the disc picker and the start flow against small ISO 9660 images that
 * WriteDisc builds in MODE2/2352 cue/bin form. The constructor sets fresh settings and sets
 * Runtime.DiscFiles to GameFiles. Dispose clears DiscFiles and closes the picker, because both are
 * static state that other tests see. Each test checks DiscImage and DiscFs reading, the localized
 * error that ValidateDisc returns for each kind of bad input, or how the picker and CheckDisc
 * respond to a good or bad saved path.
 */
using System.Text;
using Verdite.Launcher.Build;
using Verdite2.Launcher;
using ZalriVel.Runtime.Cdrom;
using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Host;
using ZalriVel.Runtime.Host.Window;
using static ZalriVel.Runtime.Runtime;

namespace ZalriVel.Tests;

public sealed class DiscTests : IDisposable
{
    /// <summary>The files the disc check asks for, each at its floor.</summary>
    internal static readonly (string, int)[] GameFiles = [("OVL/FIELD.BIN", 8208), ("OVL/MENU.BIN", 4096)];

    public DiscTests()
    {
        TestHost.FreshSettings();
        // DiscFiles holds sizes as uint, so each floor is converted.
        DiscFiles = GameFiles.Select(f => (f.Item1, (uint)f.Item2)).ToArray();
    }

    public void Dispose()
    {
        DiscFiles = null;
        PopupManager.Get<DiscPickerPopup>()?.Close();
    }

    [Fact]
    public void DiscImageReadsAFileLocatedOnTheDisc()
    {
        // MENU.BIN is 3000 bytes filled with 'M', which the first data byte read below checks.
        using var image = DiscImage.Open(WriteDisc("KF", ("OVL/MENU.BIN", 3000)));
        // The name is matched regardless of case and with backslashes as separators.
        Assert.True(new DiscFs(image).Locate("ovl\\menu.bin", out var lba, out var size));
        Assert.Equal(3000u, size);
        Assert.Equal((byte)'M', image.ReadSectorData(lba, 2048)[0]);
        // Byte 15 of the raw sector is the mode byte that WriteDisc writes.
        Assert.Equal(2, image.ReadSectorRaw(lba)[15]);
    }

    /// <summary>
    /// The shipped list has the same names and floors as GameFiles, so the tests built on GameFiles
    /// use the real floors.
    /// </summary>
    [Fact]
    public void ShippedConfigKeepsTheLargestEndOfEachFile()
        => Assert.Equal([("OVL/FIELD.BIN", 8208u), ("OVL/MENU.BIN", 4096u)], ShippedConfig.DiscFiles);

    [Fact]
    public void ValidateDiscNeedsEachListedFileAtItsFloor()
    {
        // Null means the disc passes: each file is exactly at its floor.
        Assert.Null(ValidateDisc(WriteDisc("KF", GameFiles)));
        // FIELD.BIN is above its floor, but MENU.BIN is absent, so the missing file is named.
        Assert.Equal(Localization.T("disc.error.file_missing", "OVL/MENU.BIN"), ValidateDisc(WriteDisc("KF", ("OVL/FIELD.BIN", 9000))));
        // 8207 is one byte under the 8208 floor; the message gives both sizes.
        Assert.Equal(Localization.T("disc.error.file_small", "OVL/FIELD.BIN", 8207u, 8208u),
            ValidateDisc(WriteDisc("KF", ("OVL/FIELD.BIN", 8207), ("OVL/MENU.BIN", 4096))));
    }

    [Fact]
    public void ValidateDiscNamesWhyAFileIsNoDisc()
    {
        var cue = WriteDisc("KF", GameFiles);
        var folder = Path.GetDirectoryName(cue)!;
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a disc\n");
        Assert.Equal(Localization.T("disc.error.not_found"), ValidateDisc(Path.Combine(folder, "none.cue")));
        Assert.Equal(Localization.T("disc.error.unreadable"), ValidateDisc(Path.Combine(folder, "notes.txt")));
        File.Delete(Path.Combine(folder, "disc.bin"));
        Assert.Equal(Localization.T("disc.error.bin_missing", "disc.bin"), ValidateDisc(cue));
        var flat = WriteDisc("KF", GameFiles);
        // 16 × 2352 + 25 is byte 1 of sector 16's data (24 header bytes plus 1), the 'C' of
        // "CD001". Zeroing it makes the volume unrecognised.
        using (var bin = File.OpenWrite(Path.ChangeExtension(flat, ".bin"))) { bin.Position = 16 * 2352 + 25; bin.WriteByte(0); }
        Assert.Equal(Localization.T("disc.error.not_iso"), ValidateDisc(flat));
    }

    [Fact]
    public void DiscPickerShowsWhyADiscIsAskedAndSavesAGoodOne()
    {
        var ui = new HostUi();
        // The reason for asking is passed in and shown as the picker's Error.
        ui.PickDisc(Localization.T("disc.error.not_set"));
        Assert.True(ui.PickingDisc);
        var picker = PopupManager.Get<DiscPickerPopup>()!;
        Assert.Equal(Localization.T("disc.error.not_set"), picker.Error);
        var cue = WriteDisc("KF", GameFiles);
        // The path is padded with spaces, yet the saved CdPath below equals the bare path, so
        // Confirm trims it.
        picker.Typed = " " + cue + " ";
        picker.Confirm();
        Assert.False(ui.PickingDisc);
        // Reloading from disk shows that the path was saved, not only held in memory.
        ConfigManager.Load();
        Assert.Equal(cue, CdPath);
    }

    [SkippableFact]
    public void StartPicksADiscUntilTheSavedOneIsGood()
    {
        TestHost.Start();
        // Only MENU.BIN is present, so the check fails and the picker opens. It is closed before a
        // good disc is tried.
        CdPath = WriteDisc("KF", ("OVL/MENU.BIN", 4096));
        CheckDisc();
        Assert.True(Ui!.PickingDisc);
        PopupManager.Get<DiscPickerPopup>()!.Close();
        CdPath = WriteDisc("KF", GameFiles);
        CheckDisc();
        Assert.False(Ui.PickingDisc);
    }

    [SkippableFact]
    public void TheLanguageStepHidesThePickerUntilAnsweredAndKeepsTheAnswer()
    {
        TestHost.Start();
        TestHost.FreshSettings();
        // As long as the language popup is shown, the disc picker must stay closed.
        TestHost.When(() => TestHost.Showing<LanguagePopup>() != null, () => Assert.False(Ui!.PickingDisc));
        // Next, with English chosen, is centred below the choices.
        TestHost.ClickLowestItem(ImGuiNET.ImGui.GetIO().DisplaySize.X / 2);
        // Closing the window once the picker appears ends RunProgram, so the test can read the
        // saved settings.
        TestHost.When(() => Ui!.PickingDisc, () => HostWindow.Window.Close());
        TestHost.RunProgram();
        ConfigManager.Load();
        Assert.Equal("1", ConfigManager.View.Values["verdite.language.asked"]);
        // The asked flag is stored as "1", and choosing English stores no language key.
        Assert.False(ConfigManager.View.Has("verdite.language"));
    }

    /// <summary>
    /// Writes a MODE2/2352 .cue/.bin pair holding an ISO 9660 volume: the volume descriptor at
    /// sector 16, the root directory at 17, one directory a sector after it, then the files, each
    /// filled with its name's first letter.
    /// </summary>
    internal static string WriteDisc(string volumeId, params (string Path, int Size)[] files)
    {
        // Root files have an empty directory part, so they are left out of folders.
        var folders = files.Select(f => Path.GetDirectoryName(f.Path)!).Where(d => d.Length > 0).Distinct().ToList();
        var sectors = new List<byte[]>();
        // Sectors 0 to 15 are left blank; 16 is the volume descriptor, 17 the root directory and
        // 18 onward one per folder. File sectors are appended after these.
        for (var i = 0; i < 18 + folders.Count; i++) sectors.Add(new byte[2048]);
        var pvd = sectors[16];
        // Type 1 with "CD001" at offset 1 marks a primary volume descriptor; the volume id is
        // space-padded to 32 bytes at offset 40.
        pvd[0] = 1;
        Encoding.ASCII.GetBytes("CD001").CopyTo(pvd, 1);
        Encoding.ASCII.GetBytes(volumeId.PadRight(32)).CopyTo(pvd, 40);
        // The root directory record sits at offset 156 of the descriptor, with the one-byte name
        // 0, pointing at sector 17.
        Record(pvd, 156, "\0", 17, 2048, true);
        var ends = new int[1 + folders.Count];
        // ends[d] is the next free offset in directory d, where 0 is the root. Each folder's
        // record goes in the root and points at sector 18 + d.
        for (var d = 0; d < folders.Count; d++) ends[0] = Record(sectors[17], ends[0], folders[d], 18 + d, 2048, true);
        foreach (var (path, size) in files)
        {
            // A root file's empty directory is not in folders, so IndexOf returns -1 and d becomes
            // 0, the root.
            var d = folders.IndexOf(Path.GetDirectoryName(path)!) + 1;
            var name = Path.GetFileName(path);
            // The file starts at the next sector to be appended, and ";1" is the ISO 9660 version
            // suffix.
            ends[d] = Record(sectors[17 + d], ends[d], name + ";1", sectors.Count, size, false);
            // Whole sectors are added, rounding up: 3000 bytes take 2 sectors.
            for (var left = size; left > 0; left -= 2048) sectors.Add(Enumerable.Repeat((byte)name[0], 2048).ToArray());
        }
        var folder = TestHost.NewFolder();
        using (var bin = File.Create(Path.Combine(folder, "disc.bin")))
            foreach (var data in sectors)
            {
                var raw = new byte[2352];
                // Bytes 0 to 11 form the sync pattern, 00 followed by ten FF and then 00. Byte 15
                // is the mode, and the 2048 data bytes start at 24, after the 8-byte subheader.
                raw.AsSpan(1, 10).Fill(0xFF);
                raw[15] = 2;
                data.CopyTo(raw, 24);
                bin.Write(raw);
            }
        var cue = Path.Combine(folder, "disc.cue");
        File.WriteAllText(cue, "FILE \"disc.bin\" BINARY\n  TRACK 01 MODE2/2352\n    INDEX 01 00:00:00\n");
        return cue;
    }

    /// <summary>Writes a directory record at <paramref name="at"/>; returns where the next one goes.</summary>
    private static int Record(byte[] sector, int at, string name, int lba, int size, bool folder)
    {
        // 33 fixed bytes plus the name, rounded up to even: MENU.BIN;1 gives 33 + 10 = 43, so 44.
        var length = (33 + name.Length + 1) & ~1;
        sector[at] = (byte)length;
        // Offsets 2 and 10 are the little-endian extent location and data length; BitConverter
        // writes in the machine's byte order.
        BitConverter.TryWriteBytes(sector.AsSpan(at + 2), lba);
        BitConverter.TryWriteBytes(sector.AsSpan(at + 10), size);
        // Flag bit 1 (value 2) marks a directory.
        sector[at + 25] = (byte)(folder ? 2 : 0);
        sector[at + 32] = (byte)name.Length;
        Encoding.ASCII.GetBytes(name).CopyTo(sector, at + 33);
        return at + length;
    }
}

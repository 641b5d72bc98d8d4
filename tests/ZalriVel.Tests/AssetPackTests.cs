/*
 * Tests the asset-pack workflow against the single AssetReplacerManager instance. Each test starts
 * from fresh settings and an empty packs folder, builds or edits packs through PackAuthoring, then
 * checks what the manager resolves and which files remain on disk. Replacement images are PNGs
 * exported from a small SeenTexture. The manager's Generation counter is read as the sign that
 * packs changed, including changes made by other programs. The last test drives the editor window
 * through TestHost frames and reads the pack it holds from a private field.
 */
using System.Numerics;
using System.Reflection;
using ImGuiNET;
using StbImageSharp;
using ZalriVel.Runtime.Assets;
using ZalriVel.Runtime.Assets.Textures;
using ZalriVel.Runtime.Host.Window;

namespace ZalriVel.Tests;

public class AssetPackTests
{
    /// <summary>
    /// Every test shares this one instance, so FreshPacks has to run first or packs left by an
    /// earlier test are still listed.
    /// </summary>
    private static AssetReplacerManager Manager => AssetReplacerManager.Instance;

    /// <summary>Fresh settings and an empty packs folder.</summary>
    internal static void FreshPacks()
    {
        TestHost.FreshSettings();
        // Reload has to follow the folder change so the manager's pack list is read from the new,
        // empty folder.
        AssetReplacerManager.Folder = Path.Combine(TestHost.NewFolder(), "packs");
        Manager.Reload();
    }

    /// <summary>
    /// A 2×1 texture: Thumb holds 2 × 1 × 4 = 8 bytes, one red opaque pixel and one
    /// half-transparent red pixel, which the second test expects back unchanged from the exported
    /// PNG.
    /// </summary>
    private static SeenTexture Seen(ulong index, ulong clut) =>
        new() { IndexHash = index, ClutHash = clut, W = 2, H = 1, Bpp = 4, Thumb = [255, 0, 0, 255, 0, 0, 255, 128] };

    /// <summary>A PNG of the texture as the game drew it.</summary>
    private static string Png(SeenTexture seen)
    {
        var png = Path.Combine(TestHost.NewFolder(), "original.png");
        // Each call writes to a new folder, so two exports never overwrite each other.
        PackAuthoring.ExportOriginal(seen, png);
        return png;
    }

    [Fact]
    public void APackIsCreatedEditedZippedUnpackedAndDeleted()
    {
        FreshPacks();
        var pack = PackAuthoring.Create("My Pack");
        // Read after Create so the check below measures only the author edit and the icon change.
        var generation = Manager.Generation;
        pack.Manifest.Author = "Ana";
        PackAuthoring.SetIcon(pack, Png(Seen(1, 1)));
        Assert.True(Manager.Generation > generation);
        // The zip is written inside the packs folder, so the manager then lists it beside the
        // folder pack; Single() here runs while the folder pack is still the only one.
        PackAuthoring.ExportZip(Manager.Packs.Single(), Path.Combine(AssetReplacerManager.Folder, pack.Id + ".zip"));
        var zipped = Manager.Packs.Single(p => p.IsZip);
        // The zipped pack keeps its name, author and icon, but it is not editable.
        Assert.Equal(("My Pack", "Ana", false, true), (zipped.DisplayName, zipped.Manifest.Author, zipped.Editable, zipped.Icon != null));

        // The folder's name is still taken, so the unpacked one is numbered.
        var unpacked = PackAuthoring.Unpack(zipped, out var error);
        // An empty error means success. The zip file is gone afterwards, so unpacking moves the
        // pack out of the zip rather than copying it.
        Assert.Equal(("", "my-pack-2", false), (error, unpacked!.Id, File.Exists(zipped.Path)));
        PackAuthoring.Delete(unpacked);
        // With the unpacked copy deleted, only the original folder pack remains, so Single() finds
        // it.
        PackAuthoring.Delete(Manager.Packs.Single());
        Assert.Empty(Manager.Packs);
    }

    [Fact]
    public void ATextureReplacementResolvesFromEnabledPacksOnly()
    {
        FreshPacks();
        var seen = Seen(0xA, 0xB);
        var png = Png(seen);
        // The exported PNG decodes to exactly the Thumb bytes, so the replacement image matches
        // what the game drew.
        Assert.Equal(seen.Thumb, ImageResult.FromMemory(File.ReadAllBytes(png), ColorComponents.RedGreenBlueAlpha).Data);

        var pack = PackAuthoring.Create("Textures");
        // With the flag false the entry covers every CLUT: the lookup below uses 0xC, a CLUT never
        // set, and still finds this pack.
        PackAuthoring.SetTexture(pack, 0xA, 0xB, false, png);
        var asset = Manager.ResolveTexture(0xA, 0xC);
        Assert.Equal(pack.Id, asset!.PackId);
        Assert.NotNull(asset.Open());
        // A disabled pack resolves nothing, even for the exact index and CLUT it replaces.
        Manager.SetPackEnabled(pack.Id, false);
        Assert.Null(Manager.ResolveTexture(0xA, 0xB));
        Manager.SetPackEnabled(pack.Id, true);

        // One color version only: the others are not replaced once the file for all is removed.
        PackAuthoring.SetTexture(Manager.Packs.Single(), 0xA, 0xB, true, png);
        // Removing the file set for every CLUT leaves only the entry for CLUT 0xB, so 0xB still
        // resolves, 0xC no longer does, and one texture is listed.
        PackAuthoring.RemoveFile(Manager.Packs.Single(), asset.FileName);
        Assert.NotNull(Manager.ResolveTexture(0xA, 0xB));
        Assert.Null(Manager.ResolveTexture(0xA, 0xC));
        Assert.Single(PackContents.Read(Manager.Packs.Single()).Textures);
    }

    [Fact]
    public void APackChangedByAnotherProgramIsReadAgain()
    {
        FreshPacks();
        Assert.Empty(Manager.Packs);
        // A pack made elsewhere and moved in, as a file manager does.
        var made = TestHost.NewFolder();
        Directory.CreateDirectory(Path.Combine(made, "textures"));
        // The manifest gives only the index "a" and no CLUT, which is why the lookup below
        // succeeds with the arbitrary CLUT 5.
        File.WriteAllText(Path.Combine(made, PackManifest.FileName), """{"textures":[{"index":"a","file":"textures/a.png"}]}""");
        File.Copy(Png(Seen(0xA, 0)), Path.Combine(made, "textures", "a.png"));
        // Reload is never called here, so the manager has to notice the moved-in folder on its
        // own; SpinUntil polls for up to 10 seconds.
        Directory.Move(made, Path.Combine(AssetReplacerManager.Folder, "moved"));
        Assert.True(SpinWait.SpinUntil(() => Manager.ResolveTexture(0xA, 5) != null, 10000));

        // An image saved over in place moves the generation on, so the editor drops its copy.
        var generation = Manager.Generation;
        // Overwriting in place keeps the pack count at one, so the change must be read as an edit
        // to the existing pack and not as a new pack.
        File.Copy(Png(Seen(0xB, 0)), Path.Combine(AssetReplacerManager.Folder, "moved", "textures", "a.png"), true);
        Assert.True(SpinWait.SpinUntil(() => Manager.Packs.Count == 1 && Manager.Generation > generation, 10000));
    }

    [Fact]
    public void ReplacingATextureOrRemovingASoundDeletesTheFileOfEachEntryDropped()
    {
        FreshPacks();
        var pack = PackAuthoring.Create("Orphans");
        // Entries as another tool may write them: the texture under another name, the sample twice.
        Directory.CreateDirectory(PackAuthoring.FullPath(pack, "sounds"));
        Directory.CreateDirectory(PackAuthoring.FullPath(pack, "textures"));
        // Empty placeholder files are enough, since the test only checks which files are deleted.
        foreach (var file in new[] { "textures/old.png", "sounds/a.wav", "sounds/b.wav" }) File.WriteAllText(PackAuthoring.FullPath(pack, file), "");
        pack.Manifest.Textures.Add(new() { Index = "a", File = "textures/old.png" });
        // Both entries name the hash 0xFF, written in two forms. The expected listing below has
        // neither WAV, so removing the single sound read back drops both entries' files.
        pack.Manifest.Sounds.AddRange([new() { Hash = "ff", File = "sounds/a.wav" }, new() { Hash = "00000000000000FF", File = "sounds/b.wav" }]);
        PackAuthoring.Save(pack);

        PackAuthoring.SetTexture(Manager.Packs.Single(), 0xA, 0, false, Png(Seen(0xA, 0)));
        PackAuthoring.RemoveSound(Manager.Packs.Single(), PackContents.Read(Manager.Packs.Single()).Sounds[0]);
        // The replacing texture is stored under its index as 16 hex digits, and old.png is gone.
        // Order() makes the comparison independent of the order in which files are listed.
        Assert.Equal([PackManifest.FileName, "textures/000000000000000a.png"],
            Directory.GetFiles(pack.Path, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(pack.Path, f)).Order());
    }

    [SkippableFact]
    public void TheEditorOpensEmptyThenHoldsANewPack()
    {
        TestHost.Start();
        FreshPacks();
        var editor = PanelManager.Get<AssetPackEditor>()!;
        // _packId is the pack the editor holds; null right after opening means it opens empty.
        var held = typeof(AssetPackEditor).GetField("_packId", BindingFlags.NonPublic | BindingFlags.Instance)!;
        editor.IsOpen = true;
        TestHost.Frames(2);
        Assert.Null(held.GetValue(editor));
        var popup = PopupManager.Get<NewPackPopup>()!;
        popup.Open();
        // Create is called directly instead of clicking; the following frames let the popup close
        // and the editor take up the new pack.
        popup.Create("Drawn");
        TestHost.Frames(3);
        Assert.False(popup.IsOpen);
        Assert.Equal(Manager.Packs.Single().Id, held.GetValue(editor));

        // Hovering Clear list on the Textures tab shows its tooltip.
        var hovered = false;
        // The condition is always true, so the editor is pinned at (60, 60) and the fixed hover
        // point below lands on the Clear list button. Moving the window or changing the layout
        // breaks these coordinates.
        TestHost.When(() => true, () => ImGui.SetWindowPos(editor.Title(), new Vector2(60, 60)));
        TestHost.Hover(new Vector2(626, 171), over => hovered = over);
        TestHost.Played();
        Assert.True(hovered);
        // Closed here because the editor's open state is shared with any test that runs
        // afterwards.
        editor.IsOpen = false;
    }
}

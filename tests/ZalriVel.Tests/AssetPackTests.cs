using StbImageSharp;
using ZalriVel.Runtime.Assets;
using ZalriVel.Runtime.Assets.Textures;
using ZalriVel.Runtime.Host.Window;

namespace ZalriVel.Tests;

public class AssetPackTests
{
    private static AssetReplacerManager Manager => AssetReplacerManager.Instance;

    /// <summary>Fresh settings and an empty packs folder.</summary>
    internal static void FreshPacks()
    {
        TestHost.FreshSettings();
        AssetReplacerManager.Folder = Path.Combine(TestHost.NewFolder(), "packs");
        Manager.Reload();
    }

    private static SeenTexture Seen(ulong index, ulong clut)
    {
        var owner = new object();
        TextureRegistry.Collect(owner, true);
        TextureRegistry.Note(index, clut, 2, 1, 4, [255, 0, 0, 255, 0, 0, 255, 128]);
        TextureRegistry.Collect(owner, false);
        return TextureRegistry.Snapshot().Single(t => t.IndexHash == index && t.ClutHash == clut);
    }

    [Fact]
    public void APackIsCreatedEditedZippedUnpackedAndDeleted()
    {
        FreshPacks();
        var pack = PackAuthoring.Create("My Pack");
        Assert.True(File.Exists(Path.Combine(pack.Path, PackManifest.FileName)));
        var generation = Manager.Generation;
        pack.Manifest.Author = "Ana";
        PackAuthoring.Save(pack);
        Assert.True(Manager.Generation > generation);
        var icon = Path.Combine(TestHost.NewFolder(), "icon.png");
        PackAuthoring.ExportOriginal(Seen(1, 1), icon);
        PackAuthoring.SetIcon(Manager.Packs.Single(), icon);

        pack = Manager.Packs.Single();
        Assert.Equal(("My Pack", "Ana", true), (pack.DisplayName, pack.Manifest.Author, pack.Icon != null));
        PackAuthoring.ExportZip(pack, Path.Combine(AssetReplacerManager.Folder, pack.Id + ".zip"));
        var zipped = Manager.Packs.Single(p => p.IsZip);
        Assert.Equal(("My Pack", false, true), (zipped.DisplayName, zipped.Editable, zipped.Icon != null));

        // The folder's name is still taken, so the unpacked one is numbered.
        var unpacked = PackAuthoring.Unpack(zipped, out var error);
        Assert.Equal("", error);
        Assert.Equal(("my-pack-2", "Ana", false), (unpacked!.Id, unpacked.Manifest.Author, File.Exists(zipped.Path)));
        PackAuthoring.Delete(unpacked);
        PackAuthoring.Delete(Manager.Packs.Single());
        Assert.Empty(Manager.Packs);
    }

    [Fact]
    public void ATextureReplacementResolvesFromEnabledPacksOnly()
    {
        FreshPacks();
        var seen = Seen(0xA, 0xB);
        var png = Path.Combine(TestHost.NewFolder(), "original.png");
        PackAuthoring.ExportOriginal(seen, png);
        Assert.Equal(seen.Thumb, ImageResult.FromMemory(File.ReadAllBytes(png), ColorComponents.RedGreenBlueAlpha).Data);

        var pack = PackAuthoring.Create("Textures");
        PackAuthoring.SetTexture(pack, 0xA, 0xB, false, png);
        var asset = Manager.ResolveTexture(0xA, 0xC);
        Assert.Equal(pack.Id, asset!.PackId);
        Assert.NotNull(asset.Open());
        Manager.SetPackEnabled(pack.Id, false);
        Assert.Null(Manager.ResolveTexture(0xA, 0xB));
        Manager.SetPackEnabled(pack.Id, true);

        // One color version only: the others are not replaced once the file for all is removed.
        PackAuthoring.SetTexture(Manager.Packs.Single(), 0xA, 0xB, true, png);
        PackAuthoring.RemoveFile(Manager.Packs.Single(), asset.FileName);
        Assert.NotNull(Manager.ResolveTexture(0xA, 0xB));
        Assert.Null(Manager.ResolveTexture(0xA, 0xC));
        Assert.Single(PackContents.Read(Manager.Packs.Single()).Textures);
    }

    [Fact]
    public void TheRegistryNotesOnlyWhileCollectingAndHandsBackClearedTextures()
    {
        TextureRegistry.Clear();
        TextureRegistry.TakeOrphanTextures();
        TextureRegistry.Note(5, 5, 1, 1, 16, [1, 2, 3, 4]);
        Assert.Empty(TextureRegistry.Snapshot());
        var seen = Seen(5, 5);
        seen.GlTex = 42;
        TextureRegistry.Clear();
        Assert.Empty(TextureRegistry.Snapshot());
        Assert.Equal([42u], TextureRegistry.TakeOrphanTextures());
    }

    [SkippableFact]
    public void TheEditorOpensEmptyThenDrawsANewPack()
    {
        TestHost.Start();
        FreshPacks();
        var editor = PanelManager.Get<AssetPackEditor>()!;
        editor.IsOpen = true;
        TestHost.Frames(2);
        var popup = PopupManager.Get<NewPackPopup>()!;
        popup.Open();
        popup.Create("Drawn");
        Seen(7, 7);
        TestHost.Frames(3);
        Assert.False(popup.IsOpen);
        Assert.True(TextureRegistry.Enabled);
        Assert.Equal("Drawn", Manager.Packs.Single().DisplayName);
        editor.IsOpen = false;
        Assert.False(TextureRegistry.Enabled);
    }
}

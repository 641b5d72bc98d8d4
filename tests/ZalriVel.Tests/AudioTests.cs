/*
 * Tests decoding of the game's audio, meaning SPU ADPCM samples and XA tracks read from a cue/bin
 * image, along with Ogg and WAV files and the sound and music entries of asset packs. Inputs are
 * hand-built byte arrays whose header and nibble values are chosen so that the decoded samples can
 * be worked out by hand and compared exactly. The XA test also calls the editor's private Play and
 * XaOriginal methods through reflection to check that a preview starts once a track is decoded.
 * The pack tests reuse AssetPackTests.FreshPacks to get an empty packs folder.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using ZalriVel.Runtime.Assets;
using ZalriVel.Runtime.Assets.Decoders;
using ZalriVel.Runtime.Assets.Sfx;
using ZalriVel.Runtime.Assets.Xa;
using ZalriVel.Runtime.Host.Window;

namespace ZalriVel.Tests;

public class AudioTests
{
    private static AssetReplacerManager Manager => AssetReplacerManager.Instance;

    /// <summary>
    /// CallerFilePath supplies this source file's path at compile time, so tone.ogg is looked up in
    /// the Data folder beside it in the source tree.
    /// </summary>
    private static string Ogg([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "Data", "tone.ogg");

    private static string Wav(params short[] pcm)
    {
        var path = Path.Combine(TestHost.NewFolder(), "sound.wav");
        // A mono clip at 8000 Hz holding exactly the given samples, so a later decode can be
        // compared value for value.
        WavWriter.Write(path, new AudioClip { Pcm = pcm, Channels = 1, Rate = 8000 });
        return path;
    }

    [Fact]
    public void SpuAdpcmDecodesUpToTheEndBlock()
    {
        // Three 16-byte blocks; each decodes to 28 samples, so the expected 56 samples show that
        // decoding stops after the second block.
        var adpcm = new byte[48];
        // Filter 1 (60/64 of the last sample), shift 12: the nibbles 1 and 2, then zeros.
        adpcm[0] = 0x1C;
        // The low nibble is decoded first, so 0x21 yields 1 and then 2.
        adpcm[2] = 0x21;
        // Filter 0, shift 0, end flag: the nibble -8 at full scale. The third block is past the end.
        adpcm[17] = 1;
        // The second block starts at byte 16. Byte 17 is its flag byte, and 0x08's low nibble is
        // -8; with shift 0 this is short.MinValue, followed by a 0 because filter 0 carries
        // nothing over.
        adpcm[18] = 0x08;
        // Byte 34 lies in the third block. It is nonzero so that decoding it would show, and the
        // length of 56 proves it is skipped.
        adpcm[34] = 0x77;
        var pcm = SpuAdpcm.Decode(adpcm);
        Assert.Equal(56, pcm.Length);
        Assert.Equal(new short[] { 1, 3, 3 }, pcm[..3]);
        Assert.Equal(new short[] { short.MinValue, 0 }, pcm[28..30]);
    }

    [Fact]
    public void XaTracksDecodeFromTheDiscImage()
    {
        TestHost.FreshSettings();
        var folder = TestHost.NewFolder();
        var bin = new byte[3 * 2352];
        // File 1: channel 0 mono at 37800 Hz with its end of file, channel 0 past that end, then
        // channel 1 stereo at 18900 Hz.
        (byte Channel, byte Submode, byte Coding)[] sectors = [(0, 0xA4, 0), (0, 0x24, 0), (1, 0x24, 5)];
        // The second sector differs from the first only by the 0x80 submode bit, which marks the
        // first as its file's end. The third sets coding 5 for stereo at 18900 Hz.
        for (int s = 0; s < sectors.Length; s++)
        {
            var raw = bin.AsSpan(s * 2352, 2352);
            // Byte 15 is the mode byte (2). Bytes 16 to 19 are the subheader: file, channel,
            // submode and coding.
            raw[15] = 2;
            (raw[16], raw[17], raw[18], raw[19]) = (1, sectors[s].Channel, sectors[s].Submode, sectors[s].Coding);
            // Eighteen 128-byte sound groups follow the 24-byte header. Each data byte 0x21 gives
            // 1 to the even unit (low nibble) and 2 to the odd unit. Each group decodes to 8 × 28
            // = 224 samples, so one sector gives 18 × 224.
            for (int g = 0; g < 18; g++)
            {
                var group = raw.Slice(24 + g * 128, 128);
                // Shift 12, filter 0: each nibble is its sample. Even units hold 1, odd units 2.
                group[4..12].Fill(0x0C);
                group[16..].Fill(0x21);
            }
        }
        File.WriteAllBytes(Path.Combine(folder, "disc.bin"), bin);
        File.WriteAllText(Path.Combine(folder, "disc.cue"), "FILE \"disc.bin\" BINARY\n  TRACK 01 MODE2/2352\n    INDEX 01 00:00:00\n");
        // XaExport reads the disc through this path, so it has to be set before decoding.
        ZalriVel.Runtime.Runtime.CdPath = Path.Combine(folder, "disc.cue");

        // The length equals one sector's samples, so the channel-0 sector after the end-of-file
        // sector is left out. Mono plays unit 0's 28 ones, then unit 1's twos, hence 1 at index 27
        // and 2 at index 28.
        var mono = XaExport.Decode(0, 1, 0, 900)!;
        Assert.Equal((1, 37800, 18 * 224), (mono.Channels, mono.Rate, mono.Pcm.Length));
        Assert.Equal(new short[] { 1, 1, 2 }, new[] { mono.Pcm[0], mono.Pcm[27], mono.Pcm[28] });
        var stereo = XaExport.Decode(0, 1, 1, 900)!;
        // In stereo, even units go to the left channel and odd units to the right, so the samples
        // interleave as 1, 2, 1, 2.
        Assert.Equal((2, 18900, 18 * 224), (stereo.Channels, stereo.Rate, stereo.Pcm.Length));
        Assert.Equal(new short[] { 1, 2, 1, 2 }, stereo.Pcm[..4]);
        // No sector carries file 2, so nothing decodes.
        Assert.Null(XaExport.Decode(0, 2, 0, 900));

        // The editor's Play on a track not yet decoded plays it once decoded, after an earlier
        // preview has ended by itself.
        var editor = new AssetPackEditor();
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        // A one-sample clip at 8000 Hz ends almost at once, and the 5 ms sleep gives it time to
        // end before the track is requested.
        typeof(AssetPackEditor).GetMethod("Play", Private)!.Invoke(editor, ["s1", new short[1], 1, 8000]);
        Thread.Sleep(5);
        // Null means the track is not decoded yet. The loop then waits up to 250 × 20 ms for the
        // key x1:1:0 to start playing.
        Assert.Null(typeof(AssetPackEditor).GetMethod("XaOriginal", Private)!.Invoke(editor, [1, 1, 0]));
        var playing = typeof(AssetPackEditor).GetField("_playing", Private)!;
        for (var wait = 0; wait < 250 && (string?)playing.GetValue(editor) != "x1:1:0"; wait++) Thread.Sleep(20);
        Assert.Equal("x1:1:0", playing.GetValue(editor));
    }

    [Fact]
    public void AHeardSampleSavesAsAWavThatDecodesToTheSameSamples()
    {
        var adpcm = new byte[32];
        (adpcm[0], adpcm[2], adpcm[17], adpcm[18]) = (0x1C, 0x21, 3, 0x35);
        // Enabled only around Note, so the registry records just this sample; the returned hash is
        // the key that Get uses.
        SampleRegistry.Enabled = true;
        var hash = SampleRegistry.Note(adpcm, 11025);
        SampleRegistry.Enabled = false;
        var seen = SampleRegistry.Get(hash)!;
        Assert.True(seen.Loops);

        var wav = Path.Combine(TestHost.NewFolder(), "original.wav");
        PackAuthoring.ExportOriginal(seen, wav);
        var clip = AudioClip.TryLoad(wav)!;
        Assert.Equal((1, 11025), (clip.Channels, clip.Rate));
        // The exported WAV keeps mono at 11025 Hz and decodes to the same samples as a direct
        // ADPCM decode.
        Assert.Equal(SpuAdpcm.Decode(adpcm), clip.Pcm);
    }

    [Fact]
    public void OggVorbisDecodesThroughTheFactory()
    {
        var clip = AudioClip.Decode("tone.ogg", File.ReadAllBytes(Ogg()));
        // 2205 frames is 0.1 s at 22050 Hz.
        Assert.Equal((2, 22050, 2205), (clip.Channels, clip.Rate, clip.Frames));
        // The tone peaks at 12000, its right channel the left one upside down.
        Assert.InRange(clip.Pcm.Max(s => (int)s), 9000, 15000);
        // The samples are interleaved, so indexes 200 and 201 are the left and right channels of
        // one frame. Opposite signs sum to near zero, with the margin allowing for lossy coding.
        Assert.InRange(clip.Pcm[200] + clip.Pcm[201], -1500, 1500);
        // A .txt name with text bytes finds no decoder and throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => PcmDecoderFactory.Open("notes.txt", "hello"u8.ToArray()));
    }

    [Fact]
    public void ASoundReplacementKeepsItsOptionsAndResolves()
    {
        AssetPackTests.FreshPacks();
        PackAuthoring.SetSound(PackAuthoring.Create("Sounds"), 0xFF, Wav(1, 2, 3));
        var pack = Manager.Packs.Single();
        // SoundOptions returns the entry's options to edit in place; they reach the manifest only
        // through Save.
        var options = PackAuthoring.SoundOptions(pack, 0xFF);
        (options.Gain, options.PitchFollow) = (1.5f, false);
        PackAuthoring.Save(pack);
        var sfx = Manager.ResolveSfx(0xFF)!;
        Assert.Equal((pack.Id, 1.5f, false), (sfx.PackId, sfx.Gain, sfx.PitchFollow));
        Assert.Equal(new short[] { 1, 2, 3 }, AudioClip.Decode(sfx.FileName, sfx.Open()!).Pcm);

        // An Ogg file in its place keeps the options and takes the WAV out.
        PackAuthoring.SetSound(Manager.Packs.Single(), 0xFF, Ogg());
        // The gain stays 1.5 after the swap, and the sounds folder holds one file, so the old WAV
        // was deleted.
        sfx = Manager.ResolveSfx(0xFF)!;
        Assert.Equal((".ogg", 1.5f), (Path.GetExtension(sfx.FileName), sfx.Gain));
        Assert.Single(Directory.GetFiles(Path.Combine(pack.Path, "sounds")));
        PackAuthoring.RemoveSound(Manager.Packs.Single(), PackContents.Read(Manager.Packs.Single()).Sounds.Single());
        Assert.Null(Manager.ResolveSfx(0xFF));
    }

    [Fact]
    public void AMusicReplacementSavesItsLoopAndResolves()
    {
        AssetPackTests.FreshPacks();
        var stream = new SeenStream { File = 1, Channel = 2, StartLba = 3000 };
        // The music file is named from the stream's file, channel and start LBA, as
        // music/f1_c2_3000.ogg.
        PackAuthoring.SetMusic(PackAuthoring.Create("Music"), stream, Ogg());
        var pack = Manager.Packs.Single();
        // Loop is set on the entry read back from the pack, then saved, and ResolveXa reports it.
        PackContents.Read(pack).Music.Single().Loop = true;
        PackAuthoring.Save(pack);
        var xa = Manager.ResolveXa(1, 2, 3000)!;
        Assert.Equal((pack.Id, true, "music/f1_c2_3000.ogg"), (xa.PackId, xa.Entry.Loop, xa.Entry.Audio));
        // A different start LBA does not match; the lookup needs all three values to be equal.
        Assert.Null(Manager.ResolveXa(1, 2, 3001));
        PackAuthoring.RemoveMusic(Manager.Packs.Single(), Manager.ResolveXa(1, 2, 3000)!.Entry);
        Assert.Null(Manager.ResolveXa(1, 2, 3000));
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using ZalriVel.Runtime.Cdrom;
using ZalriVel.Runtime.Sdk;

namespace ZalriVel.Runtime.Assets.Xa;

public enum DiscAudioKind { Cdda, Xa }

// One contiguous run of one audio stream on the disc (XA sectors carry the stream
// coordinates in their subheader; CD audio tracks come from the disc's track list).
public sealed class DiscAudioTrack
{
    public DiscAudioKind Kind;

    // XA streams only: file and channel numbers from the sector subheader.
    public byte   File, Channel;
    public int    Number;      // Track_N for CD audio; 1-based ordinal per source file and channel for XA
    public int    StartLba, LastLba, Sectors;
    public bool   Stereo = true;
    public int    Rate = 37800;
    public string Source   = "";   // XA: the disc file holding the run; CD audio: "CD audio"
    public bool Video; // over half the sectors lie near video sectors

    // Play count and recency, bumped by DiscAudio.Played.
    public int  Hits;
    public long LastPlayed; // deterministic recency, never a clock: replay stability

    // An XA sector holds 4032 samples: 2016 per channel in stereo.
    public double Seconds => Kind == DiscAudioKind.Cdda ? Sectors / DiscAudio.CddaSectorsPerSecond
        : Rate <= 0 ? 0 : Sectors * (Stereo ? 2016d : 4032d) / Rate;

    // Mean lba stride between the run's sectors.
    public double Interleave => Sectors > 1 ? (LastLba - StartLba) / (double)(Sectors - 1) : 1;

    public bool Contains(int lba) => lba >= StartLba && lba <= LastLba;

    // Seconds into the track at lba; the interleave stride turns lbas into the run's own
    // sectors so positions line up with the track's running time.
    public double SecondsAt(int lba)
    {
        if (lba <= StartLba) return 0d;
        // CD audio sectors are back to back at 75 per second, so 150 sectors past the start is 2
        // s.
        if (Kind == DiscAudioKind.Cdda) return (lba - StartLba) / DiscAudio.CddaSectorsPerSecond;
        return Rate <= 0
            ? 0d
            : (lba - StartLba) / Interleave * (Stereo ? 2016d : 4032d) / Rate;
    }
}

// The disc's audio side: CD audio tracks are read from the track list when a disc is
// mounted; XA runs are found by a background scan of the disc's sectors.
public static class DiscAudio
{
    public const double CddaSectorsPerSecond = 75d;

    const string CddaSource    = "CD audio";
    const string UnknownSource = "Unnamed area";

    const byte CodingMask  = 0x15;       // coding info: stereo | sample rate | bits per sample
    const byte AudioMask   = 0x24;       // submode: audio bit | form 2 bit
    const byte EndMask     = 0x81;       // submode: end of record | end of file

    const byte NoChannel       = 0xFF;

    static readonly object      _gate = new();
    static ZalriVel.Runtime.Cdrom.CdController? _disc;
    static bool   _scanning, _ready;
    static int        _generation;         // discards scans of a disc that has since changed
    static DiscAudioTrack[]                                 _cdda = Array.Empty<DiscAudioTrack>();
    static DiscAudioTrack[]                                 _xa   = Array.Empty<DiscAudioTrack>();
    static Dictionary<(byte File, byte Channel), DiscAudioTrack[]> _byChannel = new(); // by start lba
    static long         _clock; // deterministic recency stamps

    public static bool Scanning { get { lock (_gate) return _scanning; } }
    public static bool Ready    { get { lock (_gate) return _ready; } }

    public static bool HasXa
    {
        get { lock (_gate) return _ready && _xa.Length > 0; }
    }

    public static IReadOnlyList<DiscAudioTrack> Cdda
    {
        get { Ensure(); lock (_gate) return _cdda; }
    }

    public static IReadOnlyList<DiscAudioTrack> Xa
    {
        get { lock (_gate) return _ready ? _xa : Array.Empty<DiscAudioTrack>(); }
    }

    // Rescans only when the mounted disc changes; cheap no-op otherwise, so it is safe to
    // call from any sector event.
    public static void Ensure()
    {
        var disc = ZalriVel.Runtime.Runtime.Cd;
        int gen;
        lock (_gate)
        {
            // Disc identity is by reference, so remounting the same controller object never
            // rescans.
            if (ReferenceEquals(disc, _disc)) return;
            _disc      = disc;
            _cdda      = Array.Empty<DiscAudioTrack>();
            _xa        = Array.Empty<DiscAudioTrack>();
            _byChannel = new Dictionary<(byte, byte), DiscAudioTrack[]>();
            _ready     = false;
            _scanning  = disc != null;
            // Bumping the generation makes any scan still running for the previous disc abandon
            // itself and lets Publish discard its result.
            gen = ++_generation;
            if (disc == null) return;
            // The disc's own audio tracks are free and immediate.
            _cdda = ReadCdda(disc.Fs);
        }

        // The scan runs outside the lock and publishes its result under it when done.
        Task.Run(() => Scan(disc, gen));           // XA runs are found in the background
    }

    // The XA run on (file, channel) that holds lba, or null.
    public static DiscAudioTrack? Find(int lba, byte file, byte channel)
    {
        DiscAudioTrack[] list;
        lock (_gate)
        {
            // No XA run is found until the scan has published, even for sectors already read.
            if (!_ready || !_byChannel.TryGetValue((file, channel), out list!)) return null;
        }
        // The sector's containing track: last whose start is <= lba and which contains it.
        int lo = 0, hi = list.Length - 1;
        DiscAudioTrack? best = null;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            // The search relies on each channel's list being sorted by start lba, which Publish
            // sorts before grouping. The final Contains check rejects lbas in the gap after the
            // run.
            if (list[mid].StartLba <= lba) { best = list[mid]; lo = mid + 1; }
            else hi = mid - 1;
        }
        return best != null && best.Contains(lba) ? best : null;
    }

    public static DiscAudioTrack? FindCdda(int lba)
    {
        // Goes through Cdda, which calls Ensure, so a disc change is noticed here.
        foreach (var t in Cdda) if (t.Contains(lba)) return t;
        return null;
    }

    public static DiscAudioTrack? CddaTrack(int number)
    {
        foreach (var t in Cdda) if (t.Number == number) return t;
        return null;
    }

    // Counts a play of the track and stamps its recency.
    public static void Played(DiscAudioTrack track)
    {
        // Taken under the lock so the counter gives every play a distinct, ordered stamp.
        lock (_gate) { track.Hits++; track.LastPlayed = ++_clock; }
    }

    // ---- CD audio tracks ----

    static DiscAudioTrack[] ReadCdda(DiscFs fs)
    {
        var trks = fs.Tracks.OrderBy(t => t.StartLba).ToArray();
        var xa = new List<DiscAudioTrack>();
        for (int i = 0; i < trks.Length; i++)
        {
            if (trks[i].Kind != DiscTrackKind.Audio) continue;
            // A track ends where the next track starts, or at the lead-out for the last one.
            int end = i + 1 < trks.Length ? trks[i + 1].StartLba : fs.LeadoutLba;
            // Zero-length or misordered tracks are skipped.
            if (end <= trks[i].StartLba) continue;
            xa.Add(new DiscAudioTrack
            {
                Kind    = DiscAudioKind.Cdda,
                Number  = trks[i].Number,
                StartLba = trks[i].StartLba,
                LastLba  = end - 1,
                Sectors  = end - trks[i].StartLba,
                Stereo   = true,
                Rate     = 44100,
                Source   = CddaSource,
            });
        }
        return [.. xa];
    }

    // ---- streamed disc scan ----
    //
    // A run is one (file, channel) stream read in lba order; it closes when the coding
    // changes, the disc file changes, the gap grows too large or the sector marks its end.
    sealed class Open
    {
        public DiscAudioTrack Track = null!;
        public byte   Coding;
        public bool   Ended;
        public int    File;        // the disc file group this sector sequence belongs to
        public int    VideoSectors;
    }

    // Bytes of the raw sector read.
    const int SectorBytes  = 2336;

    // XA interleaving writes a stream's sectors a few lbas apart; runs bigger than this gap
    // belong to different on-disc regions and are not one track.
    const int MaxGap = 64;

    // An audio sector within this many lbas after a video sector counts toward video.
    const int VideoReach = 32;

    // Runs shorter than this are dropped as noise.
    const int MinSectors = 2;

    static void Scan(ZalriVel.Runtime.Cdrom.CdController disc, int generation)
    {
        // Closed runs with the count of their sectors that lay near video.
        var found = new List<(DiscAudioTrack Track, int VideoSectors)>();
        try
        {
            var files = disc.Fs.Enumerate().Where(e => !e.IsDir).OrderBy(e => e.Lba).ToArray();
            var open = new Dictionary<(byte File, byte Channel), Open>();
            int dataCount = disc.Fs.DataSectors;
            int lastVideo = int.MinValue;           // most recent video sector seen
            int fileAt = 0;                         // lba ordering lets this index only advance

            for (int lba = 0; lba < dataCount; lba++)
            {
                // Stops as soon as another disc is mounted. Publish checks the generation again
                // under the lock.
                if (Volatile.Read(ref _generation) != generation) return;   // abandoned scan
                byte[] s;
                // Disc reads are serialized with the rest of the runtime through the shared disc
                // lock.
                lock (LibCd.DiscLock) s = disc.ReadSectorData(lba, SectorBytes);
                // The subheader and the video header check need bytes 0 to 11.
                if (s.Length < 12) continue;
                byte sub = s[2];
                // A sector is audio only with both the audio and the form 2 bits set, and never on
                // channel 0xFF.
                if ((sub & AudioMask) != AudioMask || s[1] == NoChannel)
                {
                    // Video sectors open their data with the 0x0160 / 0x8001 frame header.
                    if (s[8] == 0x60 && s[9] == 0x01 && s[10] == 0x01 && s[11] == 0x80) lastVideo = lba;
                    continue;
                }

                // The lba-ordered disc file whose range holds this sector.
                while (fileAt + 1 < files.Length && files[fileAt + 1].Lba <= lba) fileAt++;

                var key = (s[0], s[1]);
                byte coding = (byte)(s[3] & CodingMask);
                // A new run starts when none is open for this file and channel, or when the open
                // one ended, changed coding, crossed into another disc file or left a gap over
                // MaxGap.
                if (!open.TryGetValue(key, out var cur) || cur.Ended || cur.Coding != coding
                    || cur.File != fileAt || lba - cur.Track.LastLba > MaxGap)
                {
                    // The run being replaced is closed into the found list.
                    if (cur != null) found.Add((cur.Track, cur.VideoSectors));
                    cur = new Open
                    {
                        Coding = coding,        // a coding change means a new run
                        File   = fileAt,
                        Track  = new DiscAudioTrack
                        {
                            Kind     = DiscAudioKind.Xa,
                            File     = s[0],   // subheader file and channel numbers
                            Channel  = s[1],
                            StartLba = lba,
                            Stereo   = (coding & 0x1) != 0,
                            Rate     = (coding & 0x4) != 0 ? 18900 : 37800,   // coding bit 2: half rate
                            Source   = SourceOf(files, fileAt, lba),   // the disc file holding the run
                        },
                    };
                    open[key] = cur;
                }
                cur.Track.LastLba = lba;
                cur.Track.Sectors++;
                // The MinValue guard keeps lba - lastVideo from overflowing before any video
                // sector is seen.
                if (lastVideo != int.MinValue && lba - lastVideo <= VideoReach) cur.VideoSectors++;
                // Marking the run ended makes the next sector on the same key open a new run.
                if ((sub & EndMask) != 0) cur.Ended = true;                          // end of record/file: nothing more
            }
            // Runs still open at the end of the data sectors are closed here.
            foreach (var o in open.Values) found.Add((o.Track, o.VideoSectors));
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"[assets] disc audio: scan failed, using heard streams only: {e.Message}");
            // A failed scan publishes no XA runs but still marks the disc ready.
            found.Clear();
        }

        Publish(found, generation);
    }

    // Which disc file a sector belongs to: the one whose lba range holds it, or
    // UnknownSource for sectors before the first file or past the file's end.
    static string SourceOf(ZalriVel.Runtime.Cdrom.DiscFs.DiscEntry[] files, int at, int lba)
    {
        if (files.Length == 0 || files[at].Lba > lba) return UnknownSource;
        // The file size is rounded up to 2048-byte sectors, so 5000 bytes spans 3 sectors.
        uint secs = (files[at].Size + 2047) / 2048;
        return lba < files[at].Lba + secs ? files[at].Path.TrimEnd('.') : UnknownSource;
    }

    // Numbers the runs per source file and channel; runs shorter than MinSectors are
    // dropped as noise, and a run counts as video when over half its sectors lay near video.
    static void Publish(List<(DiscAudioTrack Track, int VideoSectors)> found, int generation)
    {
        var xa = new List<DiscAudioTrack>(found.Count);
        foreach (var (t, video) in found)
        {
            if (t.Sectors < MinSectors) continue;
            // Video needs strictly over half. With 10 sectors, 6 near video counts and 5 does not.
            t.Video = video * 2 > t.Sectors;
            xa.Add(t);
        }
        xa.Sort((a, b) => a.StartLba.CompareTo(b.StartLba));
        var counters = new Dictionary<(string Source, byte File, byte Channel), int>();
        // Runs are numbered 1, 2, … in start-lba order, separately for each source, file and
        // channel.
        foreach (var t in xa) { var k = (t.Source, t.File, t.Channel); counters[k] = t.Number = counters.GetValueOrDefault(k) + 1; }
        var byChannel = xa.GroupBy(t => (t.File, t.Channel)).ToDictionary(g => g.Key, g => g.ToArray());

        lock (_gate)
        {
            // A scan superseded by a newer disc mount is discarded.
            if (_generation != generation) return;
            _xa        = [.. xa];
            _byChannel = byChannel;
            _ready     = true;
            _scanning  = false;
        }
        Console.WriteLine($"[assets] disc audio: {xa.Count} xa streams, {_cdda.Length} cd audio tracks");
        XaRegistry.Resnap();
    }
}

using ZalriVel.Runtime;

using System;
using System.IO;

namespace ZalriVel.Runtime.Assets.Xa;

// Routes raw CD audio playback into the same AssetReplacer pipeline that the other audio
// replacements use. The CD audio emulation hands sectors here; when a track replacement
// matches, the stream supplies the frames instead.
public static class CddaRouter
{
    private const int OutRate = 44100;

    static readonly object _gate    = new();
    static ReplacementStream? _stream;
    static DiscAudioTrack?    _track;                 // the audio track declared at the playhead
    static bool               _exhausted;
    static int                _lastLba = int.MinValue; // request continuity

    public static bool Active
    {
        get { lock (_gate) return _stream != null; }
    }

    // Called when disc playback stops.
    public static void Stop()
    {
        lock (_gate)
        {
            Drop();
            _track  = null;
            // Forces the next sector to count as a jump.
            _lastLba = int.MinValue;
        }
    }

    // Applies new settings mid-game; rebinds at the playhead so the new setting takes
    // without rewinding the disc.
    public static void Rebind()
    {
        lock (_gate) { Drop(); _track = null; }
    }

    // One sector of CD audio. Returns false to fall back to disc playback. A sector that is
    // not the next one (seek/skip) always rebinds, so a stale stream never survives a jump.
    public static bool Fill(int lba, int[] frames, int count)
    {
        lock (_gate)
        {
            // The first sector after a start, stop or seek never equals _lastLba + 1, so it always
            // counts as a jump. A sector outside the bound track rebinds too.
            if (lba != _lastLba + 1 || _track == null || !_track.Contains(lba))
                Begin(lba, jumped: lba != _lastLba + 1);
            _lastLba = lba;

            if (_stream == null) return false;
            if (_exhausted)
            {
                // Stream ended: hold silence for the rest of the track.
                Array.Clear(frames, 0, count);
                return true;
            }
            return Read(frames, count);
        }
    }

    // (Re)binds the stream to the audio track at lba. jumped = the playhead moved
    // (seek/skip), which must restart a non-looping stream.
    static void Begin(int lba, bool jumped)
    {
        var cdda = DiscAudio.FindCdda(lba);
        // The same track, an open stream and a contiguous sector keep the current stream. Crossing
        // into the next track still rebinds because cdda differs.
        if (ReferenceEquals(cdda, _track) && _stream != null && !jumped) return;

        Drop();
        _track = cdda;
        if (cdda == null) return;

        // The disc track's play is counted even when no replacement resolves or opens.
        DiscAudio.Played(cdda);

        var entry = AssetReplacerManager.Instance.ResolveCdda(cdda.Number);
        if (entry == null) return;

        var s = AssetReplacerManager.Instance.OpenStream(entry);
        if (s == null) return;

        try
        {
            double start = cdda.SecondsAt(lba);
            double dur   = s.DurationSeconds;
            if (dur > 0 && start >= dur)
            {
                // Past the audio's length: looping entries keep looping there; others leave
                // the disc audio playing.
                double ls = Math.Clamp(entry.Options.LoopStart, 0, dur);
                double per = dur - ls;
                if (!entry.Options.Loop || per <= 0) { s.Dispose(); return; }
                // Wraps into the loop region. For example, with dur 100, LoopStart 20 and start
                // 130, per is 80 and start becomes 20 + 110 % 80 = 50.
                start = ls + (start - ls) % per;
            }
            if (start > 0) s.SeekSeconds(start);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"[assets] cdda: cannot seek '{entry.AudioName}': {e.Message}");
            s.Dispose();
            return;
        }

        _stream = s;
        // Counted only once the stream opened and seeked without error.
        entry.TimesPlayed++;
    }

    // Reads the playback grid, holds at silence after the end.
    static bool Read(int[] frames, int count)
    {
        try
        {
            var got = _stream!.ReadPacked(frames, count, OutRate);
            if (got < count)
            {
                // A short read is padded with silence. Only an ended stream stops further reads;
                // otherwise the next sector reads again.
                Array.Clear(frames, got, count - got);
                if (_stream.Ended) _exhausted = true;
            }
            return true;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"[assets] cdda: '{_stream?.Name}' failed, falling back to the disc audio: {e.Message}");
            AssetReplacerManager.Instance.Stats.XaOpenFailures++;
            Drop();
            return false;
        }
    }

    static void Drop()
    {
        try { _stream?.Dispose(); }
        catch (Exception e) { Console.Error.WriteLine($"[assets] cdda: dispose failed: {e.Message}"); }
        _stream = null;
        _exhausted = false;
    }
}

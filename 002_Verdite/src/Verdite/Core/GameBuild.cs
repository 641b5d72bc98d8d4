using ZalriVel.Runtime.Cdrom;
using ZalriVel.Runtime.Host.Window;

namespace Verdite.Core;

/// <summary>
/// A plain stand-in (README) for the recompiler that builds the game from the disc, a host program
/// that is not here: on a background task it reads each listed file from the disc, one step per
/// file, and ends done, or with the error of the file that could not be read.
/// </summary>
internal sealed class GameBuild
{
    private const string Status = "verdite.build.status";
    private readonly object _lock = new();
    private OnboardingPopup.BuildState _state;

    /// <summary>Where the build is; the setup polls it every frame.</summary>
    public OnboardingPopup.BuildState State { get { lock (_lock) return _state; } }

    /// <summary>Starts reading <paramref name="files"/> from the disc image at <paramref name="disc"/>.</summary>
    public static GameBuild Start(string disc, IReadOnlyList<(string File, uint Size)> files)
    {
        var build = new GameBuild();
        build.Set(new(Status, 0, files.Count, null, false));
        Task.Run(() => build.Run(disc, files));
        return build;
    }

    private void Run(string disc, IReadOnlyList<(string File, uint Size)> files)
    {
        var file = disc;
        try
        {
            using var image = DiscImage.Open(disc);
            var fs = new DiscFs(image);
            for (var i = 0; i < files.Count; i++)
            {
                file = files[i].File;
                if (!fs.Locate(file, out var lba, out var size)) throw new FileNotFoundException("not on the disc");
                for (var s = 0; s * 2048L < size; s++) image.ReadSectorData(lba + s, (int)Math.Min(2048, size - s * 2048L));
                Set(new(Status, i + 1, files.Count, null, false));
            }
            Set(State with { Done = true });
        }
        catch (Exception e)
        {
            Set(State with { Error = Localization.T("verdite.build.unreadable", file, e.Message) });
        }
    }

    private void Set(OnboardingPopup.BuildState state) { lock (_lock) _state = state; }
}

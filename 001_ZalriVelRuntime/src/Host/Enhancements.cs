/*
 * Reads and writes the view configuration switches for frame rate, widescreen, anti-aliasing,
 * picture filtering, PGXP dejitter, render scale and camera zoom, and pushes each one to the GTE,
 * GPU, post-effect and interpolation layers. Each public setter follows the same path: it stores
 * the value, runs the matching apply or reload step, then saves the view together with the panel
 * layout. The properties re-read the configuration on every access, so nothing here is cached.
 * ApplyAtStartup runs once before emulation to seed those layers. Presets write many keys
 * together, and Matches tests whether the current switches equal a preset.
 */
using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Host.Window;
using ZalriVel.Runtime.Hle;
using ZalriVel.Runtime.Interp;
using ZalriVel.Runtime.Pgxp;

namespace ZalriVel.Runtime.Host;

/// <summary>Host side switches that visually change the dump frame.</summary>
public static class Enhancements
{
    const string KeyLegacySmooth = "enhance.fps120";
    const string KeyWide = "enhance.widescreen";
    const string KeyWideLight = "enhance.widescreen_light";
    const string KeyAntiAlias = "enhance.antialias";
    const string KeyDedither = "enhance.dedither";
    const string KeyDejitter = "enhance.dejitter";
    const string KeyCrisp = "enhance.crisp";
    const string KeyInteger = "enhance.integer";
    const string KeyFpsKeys = "enhance.fpskeys";
    const string KeyRenderScale = "RenderScale";
    const int DefaultRenderScale = 5;

    /// <summary>
    /// Zero means the game's native rate, and SetFrameRate turns any value outside this list into
    /// zero.
    /// </summary>
    public static readonly int[] FrameRates = [0, 60, 120, 144, 240];
    public static readonly int[] RenderScales = [1, 2, 3, 4, 5, 6, 8];
    public static int FrameRate => ConfigManager.View.GetInt("display.fps", 0);
    public static bool Smooth => FrameRate != 0;
    public static bool Widescreen => ConfigManager.View.GetBool(KeyWide, true);
    public static bool WideLight => ConfigManager.View.GetBool(KeyWideLight, false);
    public static bool AntiAlias => ConfigManager.View.GetBool(KeyAntiAlias, true);
    public static bool Dedither => ConfigManager.View.GetBool(KeyDedither, false);
    public static bool Dejitter => ConfigManager.View.GetBool(KeyDejitter, true);
    public static bool Crisp => ConfigManager.View.GetBool(KeyCrisp, false);
    public static bool Integer => ConfigManager.View.GetBool(KeyInteger, false);
    public static bool FpsKeys => ConfigManager.View.GetBool(KeyFpsKeys, true);
    public static int RenderScale => ConfigManager.View.RenderScale;
    /// <summary>
    /// Smoothing or widescreen force dejitter on whatever the Dejitter switch says, both when
    /// ApplyPgxp sets pgxp.enable and in the comparison made by Matches.
    /// </summary>
    public static bool DejitterForced => Smooth || Widescreen;

    /// <summary>
    /// Pins the GTE squeeze, output crop and PGXP switches before the first frame
    /// is processed, so the upstream depth puzzle never runs on a stale value.
    /// </summary>
    internal static void ApplyAtStartup()
    {
        ViewConfig view = ConfigManager.View;
        // Zoom is applied first, and a missing RenderScale key is seeded with the default of 5 so
        // later reads find a stored value.
        ApplyZoom();
        if (!view.Values.ContainsKey(KeyRenderScale))
            view.RenderScale = DefaultRenderScale;
        // If an old config has the legacy smoothing key set to false, the rate stays native even
        // when display.fps holds another value.
        if (view.Has(KeyLegacySmooth) && !view.GetBool(KeyLegacySmooth, true))
            view.SetInt("display.fps", 0);
        ApplyPgxp();
        ApplyWide();
        ApplyAntiAlias();
        ApplyPicture();
    }

    public static void SetFrameRate(int fps)
    {
        // For example, 90 is not in FrameRates, so it is stored as 0 and the game runs at its
        // native rate.
        if (Array.IndexOf(FrameRates, fps) is < 0) fps = 0;
        ConfigManager.View.SetInt("display.fps", fps);
        // The legacy key is kept in step so the startup check does not reset a nonzero rate to
        // native.
        ConfigManager.View.SetBool(KeyLegacySmooth, fps != 0);
        ReloadFrameRate();
        ConfigManager.SaveView(PanelManager.Panels);
    }

    public static void SetSmooth(bool on)
    {
        SetFrameRate(on ? 120 : 0);
    }

    public static void SetWidescreen(bool on)
    {
        SetAndSave(KeyWide, on, () => { ApplyWide(); ReloadFrameRate(); });
    }

    public static void SetWideLight(bool on)
    {
        SetAndSave(KeyWideLight, on, ApplyWide);
    }

    public static void SetAntiAlias(bool on)
    {
        SetAndSave(KeyAntiAlias, on, ApplyAntiAlias);
    }

    public static void SetDedither(bool on)
    {
        SetAndSave(KeyDedither, on, ApplyPicture);
    }

    public static void SetCrisp(bool on)
    {
        SetAndSave(KeyCrisp, on, ApplyPicture);
    }

    public static void SetInteger(bool on)
    {
        SetAndSave(KeyInteger, on, ApplyPicture);
    }

    public static void SetFpsKeys(bool on)
    {
        // There is no apply step because only OnNumberKey reads this switch, at the moment a key
        // is pressed.
        SetAndSave(KeyFpsKeys, on, () => { });
    }

    public static bool TextureFix => ConfigManager.View.GetBool("pgxp.texture_correction", true);

    public static void SetTextureFix(bool on)
    {
        // Texture correction is one of the inputs to pgxp.enable, so the full reload runs instead
        // of a plain SetAndSave.
        ConfigManager.View.SetBool("pgxp.texture_correction", on);
        ReloadFrameRate();
        ConfigManager.SaveView(PanelManager.Panels);
    }

    public static void SetDejitter(bool on)
    {
        ConfigManager.View.SetBool(KeyDejitter, on);
        ReloadFrameRate();
        ConfigManager.SaveView(PanelManager.Panels);
    }

    /// <summary>Saves the blow-up factor; it only applies on the next start.</summary>
    public static void SetRenderScale(int scale)
    {
        // An unchanged scale returns early, which skips both the save and the notice.
        if (scale == ConfigManager.View.RenderScale) return;
        ConfigManager.View.RenderScale = scale;
        ConfigManager.SaveView(PanelManager.Panels);
        // The notice compares against the scale the VRAM was built with, so choosing the running
        // scale again only saves.
        if (scale != GlVram.Scale) NoticePopup.Show(Localization.T("common.restart_required"));
    }

    public static void ApplyPreset(Preset p)
    {
        ViewConfig view = ConfigManager.View;
        // Every key is written before any apply step runs, so each apply step sees the whole
        // preset rather than a half-updated mix.
        view.SetInt("display.fps", p.Fps);
        view.SetBool(KeyLegacySmooth, p.Fps != 0);
        view.SetBool(KeyWide, p.Wide);
        view.SetBool(KeyAntiAlias, p.AntiAlias);
        view.SetBool(KeyDedither, p.Dedither);
        // The dejitter switches are PGXP's; the only preset that turns them off is the raw game.
        view.SetBool(KeyDejitter, p.Dejitter);
        view.SetBool("pgxp.texture_correction", p.Dejitter);
        view.SetBool(KeyCrisp, p.Crisp);
        view.SetBool(KeyInteger, p.Integer);
        // Applying any preset turns VSync on, both in the config and on the window.
        view.VSync = true;
        HostWindow.SetVSync(true);
        ReloadFrameRate();
        ApplyWide();
        ApplyAntiAlias();
        ApplyPicture();
        ConfigManager.SaveView(PanelManager.Panels);
        // Scale comes last because SetRenderScale saves again on its own and may show the restart
        // notice.
        SetRenderScale(p.Scale);
    }

    /// <summary>VSync is left out, so changing it alone keeps the preset matched.</summary>
    public static bool Matches(Preset p)
    {
        // Dejitter is compared by its effective value. With Widescreen on and the Dejitter switch
        // off, the left side is still true, so the Enhanced preset with Dejitter true can match.
        // TextureFix, WideLight and zoom are not compared.
        return FrameRate == p.Fps && Widescreen == p.Wide && AntiAlias == p.AntiAlias
            && Dedither == p.Dedither && (Dejitter || DejitterForced) == (p.Dejitter || p.Fps != 0 || p.Wide)
            && Crisp == p.Crisp && Integer == p.Integer && RenderScale == p.Scale;
    }

    /// <summary>
    /// The arguments follow the record order: key, fps, wide, anti-alias, dedither, dejitter,
    /// crisp, integer and scale. The first preset runs at native rate at scale 1 with crisp integer
    /// output and every enhancement off.
    /// </summary>
    public static readonly Preset[] Presets =
    [
        new("settings.display.preset.original", 0, false, false, false, false, true, true, 1),
        new("settings.display.preset.enhanced", 60, true, true, true, true, false, false, 4),
        new("settings.display.preset.nsane", 240, true, true, true, true, false, false, 6),
    ];

    public sealed record Preset(string Key, int Fps, bool Wide, bool AntiAlias,
                                bool Dedither, bool Dejitter, bool Crisp, bool Integer,
                                int Scale);

    const string KeyZoom = "camera.zoom";
    static readonly int[] Zooms = [100, 80, 125];

    /// <summary>Pushes the saved zoom to the camera.</summary>
    public static void ApplyZoom()
    {
        // The stored percentage becomes a factor, so 125 gives 1.25 and 80 gives 0.8.
        Gte.Zoom = ConfigManager.View.GetInt(KeyZoom, 100) / 100f;
    }

    internal static void CycleZoom()
    {
        // The zoom cycles 100, 80, 125 and back to 100. A stored value outside the list gives
        // index -1, so the next zoom is 100.
        int i = Array.IndexOf(Zooms, ConfigManager.View.GetInt(KeyZoom, 100));
        int next = Zooms[(i + 1) % Zooms.Length];
        ConfigManager.View.SetInt(KeyZoom, next);
        ApplyZoom();
        ConfigManager.SaveView(PanelManager.Panels);
        // The toast names the step: 100 shows as normal, values below 100 as far, and values above
        // 100 as near.
        ToastNotifications.ShowText(Localization.T(KeyZoom),
            Localization.T(next == 100 ? "camera.zoom.normal" : next < 100 ? "camera.zoom.far" : "camera.zoom.near"),
            null, 5f);
    }

    static readonly int[] KeyRates = [0, 60, 120, 240];

    internal static void OnNumberKey(int index)
    {
        // The unsigned cast also rejects negative indexes, and index 3 selects 240.
        if (!FpsKeys || (uint)index >= KeyRates.Length) return;
        SetFrameRate(KeyRates[index]);
        ToastNotifications.ShowText(Localization.T("settings.display.frame_rate"), FrameRateLabel(KeyRates[index]), null, 5f);
    }

    public static string FrameRateLabel(int fps)
    {
        if (fps == 0) return Localization.T("settings.display.frame_rate_native");
        // The Hz suffix appears only when the resolved rate differs from the requested one. For
        // instance, if 240 resolved to 120, the label would read "240 FPS (120 Hz)".
        int hz = Interp.Interp.Resolve(fps, Interp.Interp.RefreshRate, Interp.Interp.VSync);
        return hz == fps ? $"{fps} FPS" : $"{fps} FPS ({hz} Hz)";
    }

    static void SetAndSave(string key, bool on, Action apply)
    {
        ConfigManager.View.SetBool(key, on);
        apply();
        ConfigManager.SaveView(PanelManager.Panels);
    }

    static void ReloadFrameRate()
    {
        // pgxp.enable is written first, so the PGXP, GTE and interpolation reloads that follow run
        // after the switch is updated.
        ApplyPgxp();
        Pgxp.Pgxp.Load();
        PgxpGte.Invalidate();
        Interp.Interp.Load();
        HostWindow.RefreshVSync();
    }

    static void ApplyPgxp()
    {
        // PGXP stays on while the dejitter switch, any of its forcing cases or texture correction
        // is on.
        ConfigManager.View.SetBool("pgxp.enable", Dejitter || DejitterForced || TextureFix);
    }

    static void ApplyPicture()
    {
        GpuHle.Dedither = Dedither;
        GpuHle.PresentNearest = Crisp;
        GpuHle.IntegerScale = Integer;
    }

    /// <summary>Pins the display ratio of whichever view Widescreen picks.</summary>
    static void ApplyWide()
    {
        bool wide = Widescreen;
        Gte.WideSqueeze = wide;
        // The light variant uses a 9/10 squeeze with its own source ratio, while the normal one
        // uses 5/6 with 16:9.
        Gte.SetSqueeze(WideLight ? 9 : 5, WideLight ? 10 : 6);
        float source = WideLight ? 1.6460906f : Wide;
        float display = 1.4814816f;
        // Source and output aspect always get the same value, and the vertical crop is set whether
        // widescreen is on or off.
        GpuHle.SourceAspect = wide ? source : display;
        GpuHle.OutputAspect = wide ? source : display;
        GpuHle.OutputCropY = LetterboxCrop;
    }

    const float Wide = 16f / 9f;
    const float Narrow = 4f / 3f;

    const float LetterboxCrop = 0.05f;

    /// <summary>FXAA post-process shader.</summary>
    const string Fxaa = """
        #version 330 core
        in vec2 vUv;
        out vec4 oColor;
        uniform sampler2D uTex;
        uniform vec2 uTexSize;
        uniform vec2 uOutputSize;
        uniform float uTime;
        uniform int uFrame;
        const float ReduceMin = 1.0 / 128.0;
        const float ReduceMul = 1.0 / 8.0;
        const float SpanMax = 8.0;
        const vec3 LumaWeights = vec3(0.299, 0.587, 0.114);

        void main()
        {
            vec2 texel = 1.0 / uTexSize;
            vec3 middle = texture(uTex, vUv).rgb;
            float lumaNw = dot(texture(uTex, vUv + vec2(-1.0, -1.0) * texel).rgb, LumaWeights);
            float lumaNe = dot(texture(uTex, vUv + vec2( 1.0, -1.0) * texel).rgb, LumaWeights);
            float lumaSw = dot(texture(uTex, vUv + vec2(-1.0,  1.0) * texel).rgb, LumaWeights);
            float lumaSe = dot(texture(uTex, vUv + vec2( 1.0,  1.0) * texel).rgb, LumaWeights);
            float lumaM = dot(middle, LumaWeights);
            float lumaMin = min(lumaM, min(min(lumaNw, lumaNe), min(lumaSw, lumaSe)));
            float lumaMax = max(lumaM, max(max(lumaNw, lumaNe), max(lumaSw, lumaSe)));

            vec2 dir = vec2(-((lumaNw + lumaNe) - (lumaSw + lumaSe)), (lumaNw + lumaSw) - (lumaNe + lumaSe));
            float reduce = max((lumaNw + lumaNe + lumaSw + lumaSe) * 0.25 * ReduceMul, ReduceMin);
            float scale = 1.0 / (min(abs(dir.x), abs(dir.y)) + reduce);
            dir = clamp(dir * scale, vec2(-SpanMax), vec2(SpanMax)) * texel;

            vec3 near = 0.5 * (texture(uTex, vUv + dir * (1.0 / 3.0 - 0.5)).rgb +
                               texture(uTex, vUv + dir * (2.0 / 3.0 - 0.5)).rgb);
            vec3 far = near * 0.5 + 0.25 * (texture(uTex, vUv - dir * 0.5).rgb +
                                            texture(uTex, vUv + dir * 0.5).rgb);
            float lumaFar = dot(far, LumaWeights);
            oColor = vec4(lumaFar < lumaMin || lumaFar > lumaMax ? near : far, 1.0);
        }
        """;

    static void ApplyAntiAlias()
    {
        // When anti-aliasing is off the shader argument is null, and the name FXAA is passed
        // either way.
        PostFx.Set(AntiAlias ? Fxaa : null, "FXAA");
    }
}

using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using ImGuiNET;
using ZalriVel.Runtime.Host;
using ZalriVel.Runtime.Host.Window;
using static ZalriVel.Runtime.Host.Window.Localization;

namespace Verdite.Core;

/// <summary>
/// The first-run setup, and the same flow run again from the game. It starts with a welcome
/// page of starting points. Then come the display settings, one page of tiers per category,
/// the choice pages and a summary. The game builds behind it all the while.
/// </summary>
internal sealed partial class OnboardingPopup : Popup
{
    /// <summary>The number of tiers: Original, Balanced and Modern.</summary>
    public const int TierCount = 3;

    /// <summary>The setup's own strings, in each language it ships.</summary>
    public const string Strings = """
        {
          "strings": {
            "verdite.setup.title": { "en": "Setup", "pt-BR": "Configuração", "es-419": "Configuración" },
            "verdite.setup.welcome.title": { "en": "Welcome", "pt-BR": "Bem-vindo", "es-419": "Bienvenido" },
            "verdite.setup.welcome": {
              "en": "Before you play, choose how the game should look, sound and control. Everything here can be changed later in the settings.",
              "pt-BR": "Antes de jogar, escolha como o jogo deve parecer, soar e ser controlado. Tudo aqui pode ser alterado depois nas configurações.",
              "es-419": "Antes de jugar, elige cómo debe verse, sonar y controlarse el juego. Todo esto se puede cambiar después en la configuración."
            },
            "verdite.setup.welcome.start": {
              "en": "Choose a starting point. Every choice it makes is shown on the pages that follow, where you can change any of them.",
              "pt-BR": "Escolha um ponto de partida. Cada escolha dele aparece nas páginas seguintes, onde você pode mudar qualquer uma.",
              "es-419": "Elige un punto de partida. Cada opción que hace se muestra en las páginas siguientes, donde puedes cambiar cualquiera."
            },
            "verdite.setup.welcome.building": {
              "en": "The game is being built from your disc in the meantime. It starts once both are done.",
              "pt-BR": "Enquanto isso, o jogo está sendo construído a partir do seu disco. Ele inicia quando as duas coisas terminarem.",
              "es-419": "Mientras tanto, el juego se está construyendo desde tu disco. Empieza cuando ambas cosas terminen."
            },
            "verdite.setup.recommended.desc": {
              "en": "Every enhancement the port adds: smoother frame rate, sharper textures and lighting, twin-stick controls, and better sound.",
              "pt-BR": "Todas as melhorias que o port acrescenta: taxa de quadros mais suave, texturas e iluminação mais nítidas, controles de dois analógicos e um som melhor.",
              "es-419": "Todas las mejoras que añade el port: una tasa de cuadros más fluida, texturas e iluminación más nítidas, controles de dos sticks y un mejor sonido."
            },
            "verdite.setup.originalplus": { "en": "Balanced", "pt-BR": "Equilibrado", "es-419": "Equilibrado" },
            "verdite.setup.originalplus.desc": {
              "en": "The PlayStation's look and feel, with its rendering artifacts (texture warping, vertex jitter) corrected, analog controls and enhanced sound.",
              "pt-BR": "A aparência e a sensação do PlayStation, com os artefatos de renderização (distorção de texturas, tremor de vértices) corrigidos, controles analógicos e som aprimorado.",
              "es-419": "El aspecto y la sensación de la PlayStation, con sus artefactos de renderizado (distorsión de texturas, temblor de vértices) corregidos, controles analógicos y sonido mejorado."
            },
            "verdite.setup.original": { "en": "Original", "pt-BR": "Original", "es-419": "Original" },
            "verdite.setup.original.desc": {
              "en": "The game as the PlayStation ran it: its picture, D-pad controls and sound.",
              "pt-BR": "O jogo como o PlayStation o rodava: a imagem, os controles do direcional e o som.",
              "es-419": "El juego tal como lo ejecutaba la PlayStation: su imagen, los controles de cruceta y el sonido."
            },
            "verdite.setup.customise": { "en": "Custom", "pt-BR": "Personalizado", "es-419": "Personalizado" },
            "verdite.setup.customise.desc": {
              "en": "Start from your current settings.",
              "pt-BR": "Comece pelas suas configurações atuais.",
              "es-419": "Empieza desde tu configuración actual."
            },
            "verdite.setup.again.title": { "en": "Run Setup Again", "pt-BR": "Refazer configuração", "es-419": "Repetir configuración" },
            "verdite.setup.again": {
              "en": "Choose again how the game should look, sound and control. Your current settings are where each page starts.",
              "pt-BR": "Escolha de novo como o jogo deve parecer, soar e ser controlado. Suas configurações atuais são o ponto de partida de cada página.",
              "es-419": "Elige de nuevo cómo debe verse, sonar y controlarse el juego. Tu configuración actual es el punto de partida de cada página."
            },
            "verdite.setup.prompt.select": { "en": "Select", "pt-BR": "Selecionar", "es-419": "Seleccionar" },
            "verdite.setup.prompt.back": { "en": "Back", "pt-BR": "Voltar", "es-419": "Atrás" },
            "verdite.setup.buildfailed": {
              "en": "The build failed. Finish setup to keep your choices; the reason follows.",
              "pt-BR": "A construção falhou. Conclua a configuração para manter suas escolhas; o motivo vem em seguida.",
              "es-419": "La construcción falló. Finaliza la configuración para conservar tus opciones; el motivo viene a continuación."
            },
            "verdite.setup.tiers.intro": {
              "en": "Choose an option for each row, or set them all at once: Original is the game as the PlayStation ran it. Balanced keeps that look and feel and fixes what the hardware got wrong. Modern adds the port's enhancements.",
              "pt-BR": "Escolha uma opção em cada linha ou defina todas de uma vez: Original é o jogo como o PlayStation o rodava. Equilibrado mantém essa aparência e sensação e corrige o que o hardware fazia errado. Moderno acrescenta as melhorias do port.",
              "es-419": "Elige una opción en cada fila o ajústalas todas a la vez: Original es el juego tal como lo ejecutaba la PlayStation. Equilibrado conserva ese aspecto y sensación y corrige lo que el hardware hacía mal. Moderno agrega las mejoras del port."
            },
            "verdite.setup.gpucost": {
              "en": "Higher GPU cost.",
              "pt-BR": "Maior custo de GPU.",
              "es-419": "Mayor costo de GPU."
            },
            "verdite.setup.tier.original": { "en": "Original", "pt-BR": "Original", "es-419": "Original" },
            "verdite.setup.tier.originalplus": { "en": "Balanced", "pt-BR": "Equilibrado", "es-419": "Equilibrado" },
            "verdite.setup.tier.modern": { "en": "Modern", "pt-BR": "Moderno", "es-419": "Moderno" },
            "verdite.setup.setall": { "en": "Set everything to:", "pt-BR": "Definir tudo como:", "es-419": "Ajustar todo a:" },
            "verdite.setup.display": { "en": "Display", "pt-BR": "Tela", "es-419": "Pantalla" },
            "verdite.setup.display.intro": {
              "en": "How the picture is shown. These are asked on their own, apart from the styles that follow.",
              "pt-BR": "Como a imagem é exibida. Estas opções são perguntadas à parte dos estilos a seguir.",
              "es-419": "Cómo se muestra la imagen. Estas opciones se preguntan aparte de los estilos que siguen."
            },
            "verdite.setup.monitor": {
              "en": "Your display: {0} × {1} at {2} Hz",
              "pt-BR": "Sua tela: {0} × {1} a {2} Hz",
              "es-419": "Tu pantalla: {0} × {1} a {2} Hz"
            },
            "verdite.setup.keepvalue": {
              "en": "Keep current ({0})",
              "pt-BR": "Manter atual ({0})",
              "es-419": "Mantener actual ({0})"
            },
            "verdite.setup.keep": { "en": "Keep as is", "pt-BR": "Manter como está", "es-419": "Dejar como está" },
            "verdite.setup.custom": {
              "en": "Custom: set by hand. Choose a style to replace it, or keep it as it is.",
              "pt-BR": "Personalizado: definido à mão. Escolha um estilo para substituí-lo, ou mantenha como está.",
              "es-419": "Personalizado: definido a mano. Elige un estilo para reemplazarlo, o déjalo como está."
            },
            "verdite.setup.mixed": { "en": "Custom", "pt-BR": "Personalizado", "es-419": "Personalizado" },
            "verdite.setup.summary": { "en": "Ready", "pt-BR": "Pronto", "es-419": "Listo" },
            "verdite.setup.summary.intro": {
              "en": "These choices will be applied:",
              "pt-BR": "Estas escolhas serão aplicadas:",
              "es-419": "Se aplicarán estas opciones:"
            },
            "verdite.setup.waiting.title": { "en": "Almost there", "pt-BR": "Quase lá", "es-419": "Casi listo" },
            "verdite.setup.waiting": {
              "en": "Your settings are saved. The game starts as soon as it is built.",
              "pt-BR": "Suas configurações foram salvas. O jogo inicia assim que for construído.",
              "es-419": "Tu configuración se guardó. El juego empieza en cuanto esté construido."
            },
            "verdite.setup.built": { "en": "The game is built.", "pt-BR": "O jogo foi construído.", "es-419": "El juego está construido." },
            "verdite.setup.report.title": { "en": "Done", "pt-BR": "Concluído", "es-419": "Listo" },
            "verdite.setup.report": {
              "en": "Everything else has changed already. These take effect the next time the game starts:",
              "pt-BR": "Todo o resto já mudou. Estas entram em vigor na próxima vez que o jogo iniciar:",
              "es-419": "Todo lo demás ya cambió. Estas se aplican la próxima vez que inicie el juego:"
            },
            "verdite.setup.step": {
              "en": "Step {0} of {1}",
              "pt-BR": "Etapa {0} de {1}",
              "es-419": "Paso {0} de {1}"
            },
            "verdite.setup.skip": { "en": "Skip setup", "pt-BR": "Pular configuração", "es-419": "Omitir configuración" },
            "verdite.setup.cancel": { "en": "Cancel", "pt-BR": "Cancelar", "es-419": "Cancelar" },
            "verdite.setup.back": { "en": "Back", "pt-BR": "Voltar", "es-419": "Atrás" },
            "verdite.setup.next": { "en": "Next", "pt-BR": "Avançar", "es-419": "Siguiente" },
            "verdite.setup.finish": { "en": "Finish", "pt-BR": "Concluir", "es-419": "Finalizar" },
            "verdite.setup.close": { "en": "Close", "pt-BR": "Fechar", "es-419": "Cerrar" }
          }
        }
        """;

    /// <summary>
    /// One factor for every size. It is the viewport height over the 1080 lines the UI is
    /// laid out for, and it never goes below one.
    /// </summary>
    private static float UiScale =>
        MathF.Max(1f, ImGui.GetMainViewport().Size.Y / 1080f);

    protected override string TitleKey => "verdite.setup.title";
    protected override Vector2 Size => new Vector2(1100, 680) * UiScale;
    protected override bool Closable => false;

    private readonly OnboardingSpec _spec;
    private readonly string _tag;
    private readonly bool _inGame;

    public Func<BuildState>? Build { get; init; }
    public bool Finished { get; private set; }

    private Page _page;
    private bool _focus;
    private bool _padActive;
    private int _catAt;
    private int _pageAt;
    private Onboarding.Result? _result;
    /// <summary>Whether a picker is open, so navigation does not race it.</summary>
    private bool _comboOpen;
    /// <summary>
    /// Whether keys typed this frame went to one of the popup's own widgets: an open
    /// picker, or a slider being edited by hand. Escape and Page Down then belong to that
    /// widget, so leaving the page needs a second press.
    /// </summary>
    private bool _busy;
    /// <summary>The button with focus this frame and the one that had it last frame.</summary>
    private static uint _focusId;
    private static uint _lastFocusId;
    private ImGuiConfigFlags _flags;
    private ImGuiBackendFlags _backend;
    private bool _nav;

    /// <summary>The display settings, in layout order, -1 for not asked.</summary>
    private int[] _display = Array.Empty<int>();
    private int[][] _tiers = Array.Empty<int[]>();
    /// <summary>What the settings were when the flow opened, for rebuilding the presets.</summary>
    private int[] _startDisplay = Array.Empty<int>();
    private int[][] _startTiers = Array.Empty<int[]>();
    private SetupPageChoice[] _pages = Array.Empty<SetupPageChoice>();
    private SetupPageChoice[] _startPages = Array.Empty<SetupPageChoice>();
    /// <summary>Which of the pages have been answered, so a preset only fills in what is not.</summary>
    private bool[] _pageTouched = Array.Empty<bool>();
    private string[] _specLines = Array.Empty<string>();

    public OnboardingPopup(OnboardingSpec spec, string tag, bool inGame)
    {
        _spec = spec;
        _tag = tag;
        _inGame = inGame;
    }

    protected override void OnOpened()
    {
        Go(Page.Welcome);
        _result = null;
        Finished = false;
        _padActive = false;
        // Only a genuine first run suggests display values; otherwise the current ones are read back.
        var suggest = !_inGame && Onboarding.FirstRun(_spec);
        _display = _spec.Display.Select(f =>
            suggest ? Onboarding.Suggest(_spec, f) : Onboarding.Detect(_spec, f)).ToArray();
        _tiers = _spec.Categories.Select(c => Onboarding.Detect(_spec, c)).ToArray();
        _startDisplay = _display.ToArray();
        // These are deep copies. The arrays edited on the pages must never alias these start
        // values, since Custom and Keep both restore from them.
        _startTiers = _tiers.Select(t => (int[])t.Clone()).ToArray();
        _pages = _spec.Pages.Select(p => Onboarding.Detect(_spec, p)).ToArray();
        // Cloned per page for the same reason: SetupPageChoice is changed in place by the choice
        // pages.
        _startPages = _pages.Select(c => c.Clone()).ToArray();
        _pageTouched = new bool[_spec.Pages.Count];
        // The three card spec lines are worked out once per opening. They depend only on the
        // spec's presets, not on what the reader edits.
        _specLines = Enumerable.Range(0, TierCount).Select(t => SpecLine(Onboarding.Preset(_spec, t))).ToArray();
        Nav(true);
    }

    /// <summary>
    /// The display choices a preset makes, as one line for its card. The window mode is left
    /// out, and so is any note in brackets.
    /// </summary>
    private string SpecLine((int[] Display, int[][] Tiers, SetupPageChoice[] Pages) preset)
    {
        var bits = new List<string>();
        for (var f = 0; f < _spec.Display.Count && f < preset.Display.Length; f++)
        {
            var field = _spec.Display[f];
            var t = preset.Display[f];
            // Values outside the options, such as -1 for Keep, are left out of the line, as is the
            // window mode.
            if (field.Id != "window" && t >= 0 && t < field.Options.Count)
                bits.Add(Regex.Replace(OptionLabel(field.Options[t]), @"\s*\([^)]*\)$", ""));
        }
        return string.Join(" / ", bits);
    }

    protected override void OnClosed() => Nav(false);

    protected override void Update()
    {
        if (!IsOpen)
            return;
        ReadDevice();
        FeedPad();
        // The waiting page closes once the build is done or has failed.
        if (_page == Page.Waiting && (Build is null || Build().Done || Build().Error is not null))
            Close();
    }

    protected override void DrawContent()
    {
        // The window's own font is scaled to the viewport (see UiScale); everything below is measured.
        var s = UiScale;
        ImGui.SetWindowFontScale(s);

        // The focus ID is rotated each frame: LitButton compares against last frame's ID, because
        // this frame's is only known once the button has been drawn.
        _lastFocusId = _focusId;
        _focusId = 0;

        var style = ImGui.GetStyle();
        // The footer only takes the height it has: the prompts row's own height plus
        // the spacing around it, twice.
        var footer = ImGui.GetFrameHeightWithSpacing() + style.ItemSpacing.Y * 2;
        // The footer's height must be known before the child opens: the page region is sized to
        // leave exactly this much below it.
        if (Build is not null)
            // A status line and a sized progress bar, under the prompts.
            footer += ImGui.GetTextLineHeightWithSpacing() + ImGui.GetFrameHeightWithSpacing();

        // A scrollbar wide enough to grab at the scaled size.
        ImGui.PushStyleVar(ImGuiStyleVar.ScrollbarSize, 12 * s);
        // A negative height makes the child fill the window less that amount, which keeps the
        // footer on screen however long the page runs.
        var open = ImGui.BeginChild("##page", new Vector2(0, -footer));
        // The font scale is per window, so the child sets its own.
        ImGui.SetWindowFontScale(s);
        if (open)
        {
            switch (_page)
            {
                case Page.Welcome: Welcome(); break;
                case Page.Display: Display(); break;
                case Page.Tiers: Tiers(); break;
                case Page.Choice: Choice(); break;
                case Page.Summary: Summary(); break;
                case Page.Waiting: Waiting(); break;
                case Page.Report: Report(); break;
            }
        }
        ImGui.EndChild();
        // The scrollbar size is popped only after EndChild, since the child reads it while it
        // closes.
        ImGui.PopStyleVar();

        ImGui.Separator();
        if (Build is not null)
            Strip();
        Footer();
        Shortcuts();
    }

    /// <summary>
    /// Keyboard and gamepad shortcuts for the popup itself: Back and Forward. These must not
    /// depend on where focus happens to sit. An open picker is navigated by its own widget,
    /// so the keys are left to it.
    /// </summary>
    private void Shortcuts()
    {
        // The keyboard belongs to an open picker or an edited slider this frame.
        var busy = _busy;
        // This is read from the previous frame on purpose. In the frame an Escape closes a picker
        // or ends a slider edit, the picker no longer reports itself open. The copy taken above
        // still says busy, so that same press does not also step back a page.
        _busy = _comboOpen || ImGui.IsAnyItemActive();
        // Cleared here and set again by whichever picker is open while the next frame draws, so
        // the flag only ever describes the last frame.
        _comboOpen = false;
        // Keys pressed while another window has focus are not the setup's to act on.
        if (busy || !ImGui.IsWindowFocused(ImGuiFocusedFlags.RootAndChildWindows))
            return;
        // Escape or B steps back a page. The Welcome page takes neither, so the setup is
        // only skipped with its button.
        if (_page != Page.Welcome
            && (ImGui.IsKeyPressed(ImGuiKey.Escape, false) || ImGui.IsKeyPressed(ImGuiKey.GamepadFaceRight, false)))
            Back();
        else if (ImGui.IsKeyPressed(ImGuiKey.GamepadStart, false) || ImGui.IsKeyPressed(ImGuiKey.PageDown, false))
            // Start or Page Down completes a whole page, like the footer's button.
            Forward();
    }

    /// <summary>
    /// A step left or right for the focused item, as long as it is not being edited. A
    /// combo's own arrows go to its preview, so the row is stepped from here. The same
    /// method serves a page's picker and the tier rows.
    /// </summary>
    private static int Step()
    {
        if (!ImGui.IsItemFocused() || ImGui.IsItemActive())
            return 0;
        if (ImGui.IsKeyPressed(ImGuiKey.GamepadDpadLeft) || ImGui.IsKeyPressed(ImGuiKey.GamepadLStickLeft)
            || ImGui.IsKeyPressed(ImGuiKey.LeftArrow))
            return -1;
        if (ImGui.IsKeyPressed(ImGuiKey.GamepadDpadRight) || ImGui.IsKeyPressed(ImGuiKey.GamepadLStickRight)
            || ImGui.IsKeyPressed(ImGuiKey.RightArrow))
            return 1;
        return 0;
    }

    private void Welcome()
    {
        var s = UiScale;
        Heading(_inGame ? "verdite.setup.again.title" : "verdite.setup.welcome.title");
        Wrapped(_inGame
            ? _spec.WelcomeAgain ?? "verdite.setup.again"
            : _spec.Welcome ?? "verdite.setup.welcome");
        if (Build is not null)
        {
            ImGui.Spacing();
            Wrapped("verdite.setup.welcome.building");
        }
        ImGui.Spacing();
        Dim("verdite.setup.welcome.start");
        ImGui.Spacing();

        var gap = ImGui.GetStyle().ItemSpacing;
        var avail = ImGui.GetContentRegionAvail();
        // One block, in order: a starter in each tier (original, balanced, modern), then Custom.
        var starters = new[]
        {
            ("##card.original", 0, T("verdite.setup.original"), (string?)null, T("verdite.setup.original.desc")),
            ("##card.originalplus", 1, T("verdite.setup.originalplus"), null, T("verdite.setup.originalplus.desc")),
            ("##card.modern", 2, T("verdite.setup.tier.modern"), null, T("verdite.setup.recommended.desc")),
        };
        var wideText = T("verdite.setup.customise.desc");
        var customH = CardHeight(avail.X, wideText, null);
        // Three equal columns sharing two gaps. With 1000 wide and an 8 gap, each card is (1000 -
        // 16) / 3 = 328.
        var colW = (avail.X - gap.X * (starters.Length - 1)) / starters.Length;
        // The starters take the height left above the Custom card, but never less than the tallest
        // card's text needs, so no description gets clipped on a short window.
        var starterH = Math.Max(starters.Max(c => CardHeight(colW, c.Item5, _specLines[c.Item2])), avail.Y - customH - gap.Y);
        for (var i = 0; i < starters.Length; i++)
        {
            var (id, tier, title, badge, desc) = starters[i];
            if (i > 0)
                ImGui.SameLine();
            // Focus is placed on the Modern card when a page is entered, so Enter or A accepts the
            // full set of enhancements.
            if (id == "##card.modern" && _focus)
            {
                ImGui.SetKeyboardFocusHere();
                _focus = false;
            }
            if (Card(id, title, badge, desc, _specLines[tier], new Vector2(colW, starterH)))
                Pick(tier);
        }
        // Custom starts from settings you already have; the three fill the row above.
        if (Card("##card.custom", T("verdite.setup.customise"), null, wideText, null, new Vector2(avail.X, customH)))
        {
            // Custom goes back to the values from when the flow opened, undoing any starter picked
            // before Back was pressed.
            _display = _startDisplay.ToArray();
            _tiers = _startTiers.Select(t => (int[])t.Clone()).ToArray();
            _pages = _startPages.Select(c => c.Clone()).ToArray();
            // Answers are forgotten with each new starting point, so the choice pages can take the
            // presets again.
            _pageTouched = new bool[_spec.Pages.Count];
            Go(Page.Display);
        }
    }

    private static float CardPad => 12 * UiScale;
    private static float CardGap => 5 * UiScale;
    private static float CardChevron => 28 * UiScale;

    /// <summary>A card's height in any width: the same wrap <c>Card</c> draws with.</summary>
    private static float CardHeight(float width, string desc, string? spec)
    {
        // The wrap width has to match what Card uses, or the measured height and the drawn text
        // disagree and the card clips.
        var wrap = width - CardPad * 2 - CardChevron;
        var h = CardPad + ImGui.GetTextLineHeight() * CardTitleScale + CardGap
            + ImGui.CalcTextSize(desc, false, wrap).Y;
        if (spec is not null)
            h += CardGap + ImGui.CalcTextSize(spec, false, wrap).Y;
        return h + CardPad;
    }

    /// <summary>
    /// The heading's scale for a card's title: one size above the descriptions and below
    /// the heading, so the two together read as a small hierarchy.
    /// </summary>
    private const float CardTitleScale = 1.3f;

    /// <summary>The scale of a page's heading over the body text.</summary>
    private const float HeadingScale = 1.5f;

    /// <summary>
    /// A card looks like a picture menu entry. It is a filled panel, framed in the highlight
    /// colour when hovered or focused. The title is in a larger font and the description is
    /// wrapped to the width. Everything is derived from <paramref name="size"/>.
    /// Returns true on click.
    /// </summary>
    private static bool Card(string id, string title, string? badge, string desc, string? spec, Vector2 size)
    {
        var s = UiScale;
        var pad = CardPad;
        var gap = CardGap;
        var lineH = ImGui.GetTextLineHeight();
        var titleLineH = lineH * CardTitleScale;
        var wrap = size.X - pad * 2 - CardChevron;

        // The whole card is one item, so Enter, padding and the chevron cost nothing more.
        ImGui.BeginGroup();
        // The button comes first so the item rectangle is known; the panel, title and text are
        // then drawn over the space it reserves.
        var clicked = ImGui.InvisibleButton(id, size);
        // Focus counts as hover, so a card reached by keyboard or gamepad gets the same frame as
        // one under the mouse.
        var hovered = ImGui.IsItemHovered() || ImGui.IsItemFocused();
        var min = ImGui.GetItemRectMin();
        var max = ImGui.GetItemRectMax();

        var draw = ImGui.GetWindowDrawList();
        var font = ImGui.GetFont();
        var style = ImGui.GetStyle();
        uint Col(ImGuiCol c) => ImGui.ColorConvertFloat4ToU32(style.Colors[(int)c]);
        var rounding = style.FrameRounding;
        draw.AddRectFilled(min, max, Col(hovered ? ImGuiCol.FrameBgHovered : ImGuiCol.FrameBg), rounding);
        draw.AddRect(min, max, Col(hovered ? ImGuiCol.NavCursor : ImGuiCol.Border),
            rounding, 0, (hovered ? 2.5f : 1f) * s);

        var ink = Col(ImGuiCol.Text);
        var origin = min + new Vector2(pad, pad);
        var titleH = ImGui.GetFontSize() * CardTitleScale;
        draw.AddText(font, titleH, origin, ink, title);
        // The title is drawn twice, one scaled pixel apart, for a bolder stroke, since only one
        // font is loaded.
        draw.AddText(font, titleH, origin + new Vector2(s, 0), ink, title);
        // A badge, if any, is a pill after the title.
        if (badge is not null)
        {
            var width = ImGui.CalcTextSize(title).X * CardTitleScale;
            var height = lineH * 0.8f + 4 * s;
            var badgeW = ImGui.CalcTextSize(badge).X * 0.8f + 12 * s;
            var at = new Vector2(origin.X + width + 10 * s, origin.Y + (titleLineH - height) * 0.5f);
            draw.AddRectFilled(at, at + new Vector2(badgeW, height), Col(ImGuiCol.ButtonActive), rounding);
            draw.AddText(font, ImGui.GetFontSize() * 0.8f, at + new Vector2(6 * s, 2 * s), ink, badge);
        }

        ImGui.SetCursorScreenPos(new Vector2(origin.X, origin.Y + titleLineH + gap));
        ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + wrap);
        ImGui.TextWrapped(desc);
        // The spec line, dimmed, sits at the card's bottom.
        if (spec is not null)
        {
            var h = ImGui.CalcTextSize(spec, false, wrap).Y;
            // The spec line is placed from the card's bottom edge up by its own wrapped height, so
            // it lines up across cards whose descriptions differ in length.
            ImGui.SetCursorScreenPos(new Vector2(origin.X, max.Y - pad - h));
            ImGui.PushStyleColor(ImGuiCol.Text, style.Colors[(int)ImGuiCol.TextDisabled]);
            ImGui.TextWrapped(spec);
            ImGui.PopStyleColor();
        }
        ImGui.PopTextWrapPos();
        ImGui.EndGroup();

        // The chevron is a drawn triangle, not a ">" glyph.
        var cx = max.X - pad - 6 * s;
        var cy = max.Y - pad - lineH * 0.5f;
        draw.AddTriangleFilled(new Vector2(cx, cy - 7 * s), new Vector2(cx + 6 * s, cy), new Vector2(cx, cy + 7 * s), ink);
        return clicked;
    }

    /// <summary>Picking a starter seeds everything below it and lands on the first page.</summary>
    private void Pick(int tier)
    {
        (_display, _tiers, _pages) = Onboarding.Preset(_spec, tier);
        // Picking a starter replaces every answer, so no page counts as answered any longer.
        _pageTouched = new bool[_spec.Pages.Count];
        Go(Page.Display);
    }

    private void Display()
    {
        Heading("verdite.setup.display", StepText());
        Dim("verdite.setup.display.intro");
        // The display the choices below are for.
        if (Onboarding.Monitor() is { } screen)
            Dim(T("verdite.setup.monitor", screen.Width, screen.Height, Onboarding.Refresh()), false);
        ImGui.Spacing();

        var label = ImGui.GetContentRegionAvail().X * 0.35f;
        for (var f = 0; f < _spec.Display.Count; f++)
        {
            var field = _spec.Display[f];
            // A negative start value means the machine's configuration gave no answer for this
            // field, and only such a field offers "Keep current".
            var keep = _startDisplay[f] < 0; // the machine did not ask
            ImGui.AlignTextToFramePadding();
            ImGui.TextUnformatted(T(field.Label));
            if (field.Tip is { } tip && ImGui.IsItemHovered())
                ImGui.SetTooltip(T(tip));
            ImGui.SameLine(label);
            ImGui.SetNextItemWidth(-1);
            if (_focus)
            {
                ImGui.SetKeyboardFocusHere();
                _focus = false;
            }

            // A slider field steps through its options instead of opening a picker.
            if (field.Slider)
            {
                Slider(field, ref _display[f], keep);
                continue;
            }

            var text = _display[f] >= 0 ? OptionLabel(field.Options[_display[f]]) : KeepValue(field);
            var open = ImGui.BeginCombo("##" + field.Id, text);
            // The keyboard and the pad step the row only while it is closed; once it opens, the
            // arrows move through its list.
            if (!open)
            {
                var step = Step();
                if (step != 0)
                    _display[f] = Math.Clamp(_display[f] + step, keep ? -1 : 0, field.Options.Count - 1);
            }
            if (open)
            {
                // The flag is set while the list is open, so Escape and B close it rather than
                // leaving the page.
                _comboOpen = true;
                if (keep)
                {
                    var selected = _display[f] < 0;
                    if (ImGui.Selectable(KeepValue(field), selected))
                        _display[f] = -1;
                    if (selected)
                        ImGui.SetItemDefaultFocus();
                }
                for (var i = 0; i < field.Options.Count; i++)
                {
                    var selected = i == _display[f];
                    if (ImGui.Selectable(OptionLabel(field.Options[i]), selected))
                        _display[f] = i;
                    if (selected)
                        ImGui.SetItemDefaultFocus();
                }
                ImGui.EndCombo();
            }
        }
    }

    private void Tiers()
    {
        var cat = _spec.Categories[_catAt];
        var style = ImGui.GetStyle();
        Heading(cat.Label, StepText());
        Dim("verdite.setup.tiers.intro");
        ImGui.PushStyleVar(ImGuiStyleVar.ItemSpacing, new Vector2(style.ItemSpacing.X, style.ItemSpacing.Y * 0.5f));

        // The whole page in one mode, for the reader who already knows what they want. A group
        // that defines no such tier keeps its choice.
        if (PresetRow(cat) is { } tier)
            for (var i = 0; i < cat.Groups.Count; i++)
                if (tier < cat.Groups[i].Tiers.Count)
                    _tiers[_catAt][i] = tier;

        // Fixed columns: the label, then the switch and its description. This keeps the
        // text lined up from row to row.
        var label = ImGui.GetContentRegionAvail().X * 0.3f;
        for (var i = 0; i < cat.Groups.Count; i++)
        {
            var group = cat.Groups[i];
            var span = Spans(group);
            ImGui.Dummy(new Vector2(0, 4 * UiScale));
            var top = ImGui.GetCursorScreenPos().Y;
            ImGui.AlignTextToFramePadding();
            ImGui.TextUnformatted(T(group.Label));
            ImGui.SameLine(label);
            if (TierSelector($"{cat.Id}.{group.Id}", group, _tiers[_catAt][i],
                _startTiers[_catAt][i] < 0, out var focused) is { } picked)
                _tiers[_catAt][i] = picked < 0 ? _startTiers[_catAt][i] : picked;
            var t = _tiers[_catAt][i];

            ImGui.SetCursorPosX(label);
            // The width the GPU cost takes at its right, so the description wraps before
            // it and the row keeps one right margin down the page.
            var cost = CostWidth();
            ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + ImGui.GetContentRegionAvail().X - cost);
            if (t < 0)
                Dim("verdite.setup.custom");
            else
                ImGui.TextWrapped(T(group.Tiers[span[t]].Desc));
            ImGui.PopTextWrapPos();
            if (focused)
                GutterBar(top, ImGui.GetItemRectMax().Y);
        }
        ImGui.PopStyleVar();
    }

    /// <summary>
    /// A group's switch: a stepper over its distinct choices. "Keep" comes first when the
    /// file asked for nothing. A GPU cost note sits beside it when the current choice has
    /// one. <paramref name="id"/> names it. Returns the tier picked this frame, -1 for keep.
    /// </summary>
    private int? TierSelector(string id, SetupGroup group, int current, bool keep, out bool focused)
    {
        var style = ImGui.GetStyle();
        var span = Spans(group);
        var options = new List<int>();
        if (keep)
            options.Add(-1);
        // Only the first tier of each run is offered, so tiers that change nothing show up as one
        // choice. With spans [0, 0, 2] the choices are 0 and 2, with -1 before them when Keep is
        // allowed.
        options.AddRange(Enumerable.Range(0, group.Tiers.Count).Where(t => span[t] == t));
        // The current tier is mapped to its run's first tier before the lookup, so a stored 1 in
        // spans [0, 0, 2] lands on choice 0. A value that is not listed falls back to the first
        // entry.
        var at = Math.Max(0, options.IndexOf(current < 0 ? -1 : span[current]));

        var picked = Stepper(id, options.Select(o =>
            o < 0 ? T("verdite.setup.keep")
            : group.Tiers[o].Label is { } name ? T(name) : GroupName(group, o)).ToList(), at, out focused, CostWidth());
        var target = picked is { } o ? options[o] : (int?)null;

        // A choice that costs more GPU time says so beside the switch.
        if (current >= 0 && current < group.Tiers.Count && group.Tiers[span[current]].Cost)
        {
            ImGui.SameLine();
            ImGui.AlignTextToFramePadding();
            ImGui.PushStyleColor(ImGuiCol.Text, style.Colors[(int)ImGuiCol.TextDisabled]);
            ImGui.TextUnformatted(T("verdite.setup.gpucost"));
            ImGui.PopStyleColor();
        }
        return target;
    }

    /// <summary>
    /// A picker flanked by two arrows that step it. <paramref name="reserveRight"/> leaves
    /// room after it for what the caller lines up beside it. Returns the index picked this
    /// frame, if any.
    /// </summary>
    private int? Stepper(string id, IReadOnlyList<string> names, int at, out bool focused, float reserveRight)
    {
        var style = ImGui.GetStyle();
        var arrow = ImGui.GetFrameHeight();
        var space = style.ItemSpacing.X;
        // A floor of 60 scaled pixels keeps the picker usable when the label column and the
        // reserved space leave little room.
        var width = Math.Max(60 * UiScale, ImGui.GetContentRegionAvail().X - (arrow + space) * 2 - reserveRight);

        var step = 0;
        if (StepArrow(left: true, enabled: at > 0, size: arrow))
            step = -1;
        ImGui.SameLine();
        ImGui.SetNextItemWidth(width);
        var open = ImGui.BeginCombo("##" + id, names[at]);
        focused = ImGui.IsItemFocused();
        if (!open && Step() is { } keyStep and not 0)
            step = keyStep;
        int? picked = null;
        if (open)
        {
            _comboOpen = true;
            for (var o = 0; o < names.Count; o++)
            {
                var isCurrent = o == at;
                // Choosing the entry that is already current is not reported as a pick, so callers
                // only act on a real change.
                if (ImGui.Selectable(names[o], isCurrent) && !isCurrent)
                    picked = o;
                if (isCurrent)
                    ImGui.SetItemDefaultFocus();
            }
            ImGui.EndCombo();
        }
        ImGui.SameLine();
        if (StepArrow(left: false, enabled: at < names.Count - 1, size: arrow))
            step = 1;
        // A choice from the list wins over an arrow in the same frame. A step that would pass
        // either end is clamped and then dropped, so nothing fires at the ends.
        if (picked is null && step != 0 && Math.Clamp(at + step, 0, names.Count - 1) is var next && next != at)
            picked = next;
        return picked;
    }

    /// <summary>The width of the GPU cost note and the gap before it.</summary>
    private static float CostWidth() =>
        ImGui.CalcTextSize(T("verdite.setup.gpucost")).X + ImGui.GetStyle().ItemSpacing.X;

    /// <summary>A frame with a chevron: stepping through a picker, not a button.</summary>
    private static bool StepArrow(bool left, bool enabled, float size)
    {
        var style = ImGui.GetStyle();
        uint Col(ImGuiCol c) => ImGui.ColorConvertFloat4ToU32(style.Colors[(int)c]);
        var draw = ImGui.GetWindowDrawList();
        ImGui.Dummy(new Vector2(size, size));
        var min = ImGui.GetItemRectMin();
        var max = ImGui.GetItemRectMax();
        // Hover is only taken while the arrow is enabled, so a greyed arrow at either end neither
        // lights nor clicks.
        var hovered = enabled && ImGui.IsMouseHoveringRect(min, max);
        draw.AddRectFilled(min, max, Col(hovered ? ImGuiCol.FrameBgHovered : ImGuiCol.FrameBg), style.FrameRounding);
        draw.AddRect(min, max, Col(ImGuiCol.Border), style.FrameRounding, 0, UiScale);
        var c = (min + max) * 0.5f;
        var d = size * 0.2f;
        var dir = left ? -1f : 1f;
        draw.AddTriangleFilled(c + new Vector2(dir * d * 0.5f, 0),
            c + new Vector2(-dir * d * 0.5f, -d), c + new Vector2(-dir * d * 0.5f, d),
            Col(enabled ? ImGuiCol.Text : ImGuiCol.TextDisabled));
        // The arrow acts on the mouse alone. Keyboard and pad reach the same step through Step on
        // the picker between the arrows.
        return hovered && ImGui.IsMouseClicked(ImGuiMouseButton.Left);
    }

    /// <summary>
    /// The row that sets every group of a page to one tier. A tier's button is lit when
    /// every group already matches it.
    /// </summary>
    private int? PresetRow(SetupCategory cat)
    {
        // A tier's button is lit only when every group on the page matches it. A category with no
        // groups never lights one, and falls to the "Custom" note.
        var those = Enumerable.Range(0, TierCount).Select(t =>
            cat.Groups.Count > 0 && Enumerable.Range(0, cat.Groups.Count).All(g => Matches(cat.Groups[g], _tiers[_catAt][g], t))).ToArray();
        var custom = !those.Any(x => x);

        int? page = null;
        ImGui.AlignTextToFramePadding();
        ImGui.TextUnformatted(T("verdite.setup.setall"));
        for (var t = 0; t < TierCount; t++)
        {
            ImGui.SameLine();
            if (t == 0 && _focus)
            {
                ImGui.SetKeyboardFocusHere();
                _focus = false;
            }
            var label = T(TierKeys[t]);
            if (LitButton(label, $"{cat.Id}.preset{t}", those[t], new Vector2(ButtonWidth(label), 0)))
                page = t;
        }
        if (custom)
            Dim("verdite.setup.mixed");
        return page;
    }

    /// <summary>A button's width for its words, held to a floor: short labels stay level.</summary>
    private static float ButtonWidth(string label) =>
        MathF.Max(120 * UiScale, ImGui.CalcTextSize("> " + label).X + ImGui.GetStyle().FramePadding.X * 2);

    /// <summary>
    /// Whether a group's current value is what the given preset would set for it.
    /// Tiers are compared by the run of settings they share, not by number.
    /// </summary>
    private static bool Matches(SetupGroup group, int current, int t)
    {
        // A negative or out-of-range value matches no preset, and neither does a preset tier the
        // group does not define.
        if (current < 0 || current >= group.Tiers.Count || t >= group.Tiers.Count)
            return false;
        var span = Spans(group);
        // Compared by run, so a group whose Original and Balanced are identical lights both
        // buttons.
        return span[current] == span[t];
    }

    /// <summary>A bar in the gutter just left of the panel, from <paramref name="top"/> to <paramref name="bottom"/>.</summary>
    private static void GutterBar(float top, float bottom)
    {
        var left = ImGui.GetWindowPos().X + ImGui.GetCursorStartPos().X - 8 * UiScale;
        var color = ImGui.ColorConvertFloat4ToU32(ImGui.GetStyle().Colors[(int)ImGuiCol.Text]);
        ImGui.GetWindowDrawList().AddRectFilled(new Vector2(left, top),
            new Vector2(left + 3 * UiScale, bottom), color);
    }

    private void Choice()
    {
        var page = _spec.Pages[_pageAt];
        var choice = _pages[_pageAt];
        Heading(page.Title, StepText());
        foreach (var line in page.Body)
        {
            Wrapped(line);
            ImGui.Spacing();
        }
        var style = ImGui.GetStyle();
        // Fixed columns again: the label, then the switch with its description under it.
        var label = ImGui.GetContentRegionAvail().X * 0.3f;

        if (page.Options.Count > 0)
        {
            var listed = new List<int>();
            // Keep is offered only when the file gave no value to start from; otherwise the page
            // always holds a real option.
            if (_startPages[_pageAt].Option < 0)
                // The file asked for nothing, so keeping it is what the file said.
                listed.Add(-1);
            listed.AddRange(Enumerable.Range(0, page.Options.Count));
            var names = listed.Select(o => o < 0 ? T("verdite.setup.keep") : OptionLabel(page.Options[o])).ToList();
            // A stored option not in the list lands on the first entry. Without a Keep entry, that
            // is the first real option.
            var at = Math.Max(0, listed.IndexOf(choice.Option));

            var top = ImGui.GetCursorScreenPos().Y;
            ImGui.AlignTextToFramePadding();
            ImGui.TextUnformatted(T(page.Label));
            ImGui.SameLine(label);
            if (_focus)
            {
                ImGui.SetKeyboardFocusHere();
                _focus = false;
            }
            if (Stepper($"{page.Id}.options", names, at, out var focused, 0) is { } picked)
            {
                var o = listed[picked];
                choice.Option = o;
                _pageTouched[_pageAt] = true;
                // An option that names its own value pre-sets the slider under it to it.
                if (o >= 0 && page.Options[o].Value is { } pinned)
                    choice.Value = pinned;
            }

            var now = choice.Option;
            ImGui.SetCursorPosX(label);
            ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + ImGui.GetContentRegionAvail().X);
            if (now >= 0 && now < page.Options.Count && page.Options[now].Desc is { } desc)
                ImGui.TextWrapped(T(desc));
            ImGui.PopTextWrapPos();
            if (focused)
                GutterBar(top, ImGui.GetItemRectMax().Y);
        }

        // The slider, on its own row under the switch.
        if (page.Slider is { } slider)
        {
            ImGui.Dummy(new Vector2(0, 4 * UiScale));
            var top = ImGui.GetCursorScreenPos().Y;
            ImGui.AlignTextToFramePadding();
            ImGui.TextUnformatted(T(slider.Label));
            ImGui.SameLine(label);
            var v = (float)ValueOf(slider, choice);
            // A small tolerance lets the floor label show for a float that lands a hair above the
            // minimum after clamping.
            var floor = slider.MinLabel is { } marked && v <= slider.Min + 1e-6;
            // The marked text becomes the slider's format string, so its percent signs are doubled
            // to print as written.
            var format = floor ? T(slider.MinLabel!).Replace("%", "%%") : slider.Format;
            ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
            if (_focus)
            {
                ImGui.SetKeyboardFocusHere();
                _focus = false;
            }
            if (ImGui.SliderFloat($"##{page.Id}.slider", ref v, (float)slider.Min, (float)slider.Max, format,
                ImGuiSliderFlags.AlwaysClamp | ImGuiSliderFlags.NoInput))
            {
                // A drag snaps to the step. With a step of 0.25, a drag to 0.6 gives round(2.4) ×
                // 0.25 = 0.5, which is then clamped into range.
                var snapped = slider.Step > 0 ? Math.Round(v / slider.Step) * slider.Step : v;
                choice.Value = Math.Clamp(snapped, slider.Min, slider.Max);
                _pageTouched[_pageAt] = true;
            }
            var focused = ImGui.IsItemFocused();
            // Left/right over a focused slider steps its value by one notch.
            if (Step() is { } notch and not 0)
            {
                // With no step the slider moves in twentieths of its range, so 0 to 100 moves by 5
                // per notch. Its value is snapped to the notch first, then moved one notch.
                var size = slider.Step > 0 ? slider.Step : (slider.Max - slider.Min) / 20;
                choice.Value = Math.Clamp(Math.Round(v / size) * size + notch * size, slider.Min, slider.Max);
                _pageTouched[_pageAt] = true;
            }
            if (slider.Tip is { } tip)
            {
                ImGui.SetCursorPosX(label);
                ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + ImGui.GetContentRegionAvail().X);
                ImGui.PushStyleColor(ImGuiCol.Text, style.Colors[(int)ImGuiCol.TextDisabled]);
                ImGui.TextWrapped(T(tip));
                ImGui.PopStyleColor();
                ImGui.PopTextWrapPos();
            }
            if (focused)
                GutterBar(top, ImGui.GetItemRectMax().Y);
        }
    }

    /// <summary>
    /// What a page's slider starts at. That is the chosen value if there is one, else the
    /// level currently set, else the slider's floor.
    /// </summary>
    private double ValueOf(SetupSlider slider, SetupPageChoice choice)
    {
        if (choice.Value is { } chosen)
            return chosen;
        // With no chosen value the slider shows the level currently set and falls back to its
        // floor. The summary uses the same order, so both pages agree.
        return Onboarding.Level(_spec, slider.Key) is { } level ? level : slider.Min;
    }

    /// <summary>
    /// What the slider says for its value, as text for the summary. At the floor it says
    /// the words the page gives it instead.
    /// </summary>
    private string SliderText(SetupSlider slider, double v)
    {
        if (slider.MinLabel is { } marked && v <= slider.Min + 1e-6)
            return T(marked);
        return Printf(slider.Format, v);
    }

    /// <summary>Only the printf forms a slider format uses: %f and %d, precision included.</summary>
    private static string Printf(string format, double v)
    {
        // Only the first %f or %d, with an optional precision, is filled in; a format with neither
        // is returned as it is. Either way an escaped %% prints as one %.
        var spec = Regex.Match(format, @"%(?:\.(\d+))?([fd])");
        if (!spec.Success)
            return format.Replace("%%", "%");
        // %d rounds half to even, as Math.Round does by default, so 2.5 prints 2. A %f without
        // precision prints six decimals. The invariant culture keeps the decimal point the same in
        // every language.
        var text = spec.Groups[2].Value == "d"
            ? Math.Round(v).ToString(CultureInfo.InvariantCulture)
            : v.ToString("F" + (spec.Groups[1].Success ? spec.Groups[1].Value : "6"), CultureInfo.InvariantCulture);
        return format[..spec.Index].Replace("%%", "%") + text + format[(spec.Index + spec.Length)..].Replace("%%", "%");
    }

    private void Summary()
    {
        Heading("verdite.setup.summary", StepText());
        Dim("verdite.setup.summary.intro");
        ImGui.Spacing();
        ImGui.SeparatorText(T("verdite.setup.display"));
        for (var f = 0; f < _spec.Display.Count; f++)
            Line(_spec.Display[f].Label, _display[f] >= 0 ? OptionLabel(_spec.Display[f].Options[_display[f]]) : KeepValue(_spec.Display[f]));
        for (var c = 0; c < _spec.Categories.Count; c++)
        {
            var cat = _spec.Categories[c];
            ImGui.SeparatorText(T(cat.Label));
            for (var g = 0; g < cat.Groups.Count; g++)
                Line(cat.Groups[g].Label, GroupName(cat.Groups[g], _tiers[c][g]));
        }
        for (var p = 0; p < _spec.Pages.Count; p++)
        {
            var page = _spec.Pages[p];
            var choice = _pages[p];
            ImGui.SeparatorText(T(page.Title));
            // An option index outside the page's list reads as Keep, as does the -1 from an
            // unanswered page.
            Line(page.Label, choice.Option >= 0 && choice.Option < page.Options.Count
                ? OptionLabel(page.Options[choice.Option]) : T("verdite.setup.keep"));
            if (page.Slider is { } slider)
                Line(slider.Label, SliderText(slider, ValueOf(slider, choice)));
        }
    }

    private void Waiting()
    {
        Heading("verdite.setup.waiting.title");
        Wrapped("verdite.setup.waiting");
    }

    private void Report()
    {
        Heading("verdite.setup.report.title");
        Wrapped("verdite.setup.report");
        ImGui.Spacing();
        foreach (var name in LaterNames())
            ImGui.BulletText(name);
    }

    /// <summary>
    /// The build's progress, on its own line between the content and the prompts. It shows
    /// on every page, since the build runs while the reader decides.
    /// </summary>
    private void Strip()
    {
        // Strip is only called while Build is set, so the delegate is present here.
        var build = Build!();
        if (build.Error is not null)
        {
            // A failed build shows only its message; the bar and status would be meaningless after
            // it.
            ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1, 0.38f, 0.38f, 1));
            ImGui.TextWrapped(T("verdite.setup.buildfailed"));
            ImGui.PopStyleColor();
            return;
        }
        if (build.Done)
            ImGui.TextUnformatted(T("verdite.setup.built"));
        else
            // The bar says how far through it is; the line beneath says what it is doing.
            ImGui.TextUnformatted(T(build.Status) + new string('.', 1 + (int)(ImGui.GetTime() * 2) % 3));
        // If the step count is not known yet, the bar stays empty rather than dividing by zero.
        // Step 3 of 12 fills a quarter, and the clamp holds anything past the end at full.
        ImGui.ProgressBar(build.Done ? 1 : build.Steps <= 0 ? 0
            : Math.Clamp((float)build.Step / build.Steps, 0, 1),
            new Vector2(-1, ImGui.GetFrameHeight() * 0.5f), "");
    }

    private void Footer()
    {
        var style = ImGui.GetStyle();
        var s = UiScale;
        float Width(string key) => MathF.Max(
            120 * s, ImGui.CalcTextSize(T(key)).X + style.FramePadding.X * 2);

        var avail = ImGui.GetContentRegionAvail().X;
        // The waiting page has no buttons; it closes by itself from Update once the build ends.
        var (left, right) = _page switch
        {
            Page.Welcome => (_inGame ? "verdite.setup.cancel" : "verdite.setup.skip", (string?)null),
            Page.Display => ("verdite.setup.back", "verdite.setup.next"),
            Page.Tiers => ("verdite.setup.back", "verdite.setup.next"),
            Page.Choice => ("verdite.setup.back", "verdite.setup.next"),
            Page.Summary => ("verdite.setup.back", "verdite.setup.finish"),
            Page.Report => (null, "verdite.setup.close"),
            _ => (null, null),
        };
        if (left is null && right is null)
            return;

        var leftW = left is null ? 0 : Width(left);
        var rightW = right is null ? 0 : Width(right);
        var gap = left is not null && right is not null ? style.ItemSpacing.X : 0;
        var group = leftW + gap + rightW;

        ImGui.AlignTextToFramePadding();
        ImGui.PushStyleColor(ImGuiCol.Text, style.Colors[(int)ImGuiCol.TextDisabled]);
        ImGui.TextUnformatted(Prompt(right));
        ImGui.PopStyleColor();
        // The buttons sit flush right as a group: their widths plus one gap, if both are shown,
        // are taken off the available width.
        ImGui.SameLine(avail - group);

        if (left is not null)
        {
            if (ImGui.Button(T(left), new Vector2(leftW, 0)))
                Back();
            if (right is not null)
                ImGui.SameLine();
        }
        if (right is null)
            return;
        // Focus moves to the forward button only where it is the page's main action: Finish on the
        // summary and Close on the report.
        if (_focus && (_page == Page.Report || _page == Page.Summary))
        {
            ImGui.SetKeyboardFocusHere();
            _focus = false;
        }
        if (LitButton(T(right), "footer.forward", true, new Vector2(rightW, 0),
            out var focused, mark: false))
            Forward();
    }

    /// <summary>
    /// The controls under the panel, as the other sections write them:
    /// "A: Select" where A is the labelled gamepad face, Enter on a keyboard.
    /// </summary>
    private string Prompt(string? right)
    {
        // The prompts follow the device last used, so a player never sees keys they are not
        // pressing.
        var prompt = _padActive ? $"A: {T("verdite.setup.prompt.select")}" : $"Enter: {T("verdite.setup.prompt.select")}";
        if (_page != Page.Welcome)
            prompt += _padActive ? $"    B: {T("verdite.setup.prompt.back")}" : $"    Esc: {T("verdite.setup.prompt.back")}";
        if (right is not null)
            prompt += _padActive ? $"    Start: {T(right)}" : $"    PgDn: {T(right)}";
        return prompt;
    }

    private void Back()
    {
        switch (_page)
        {
            case Page.Welcome:
                // In game, Cancel simply closes with nothing applied. On a first start, Skip is
                // recorded so setup is not offered again, and then the build is waited on like a
                // finish.
                if (_inGame)
                    Close();
                else
                {
                    Onboarding.Skip(_spec, _tag);
                    Finished = true;
                    Done();
                }
                break;
            case Page.Display: ToWelcome(); break;
            case Page.Tiers:
                // Back on a later category goes to the one before it; the first category returns
                // to the display page.
                if (_catAt > 0) { _catAt--; Go(Page.Tiers); }
                else Go(Page.Display);
                break;
            case Page.Choice:
                if (_pageAt > 0) { _pageAt--; Go(Page.Choice); }
                else LastTiers();
                break;
            case Page.Summary:
                // From the summary, Back goes to the last choice page, or to the last category if
                // there are no choice pages.
                if (_spec.Pages.Count > 0) { _pageAt = _spec.Pages.Count - 1; Go(Page.Choice); }
                else LastTiers();
                break;
            case Page.Report: Close(); break;
            // Once applying has started there is no going back; only the build's end closes this
            // page.
            case Page.Waiting: break; // applying has begun; the game is almost here
        }
    }

    private void ToWelcome()
    {
        Go(Page.Welcome);
    }

    private void LastTiers()
    {
        // With no categories, the step before the choice pages is the display page.
        if (_spec.Categories.Count == 0)
        {
            Go(Page.Display);
            return;
        }
        _catAt = _spec.Categories.Count - 1;
        Go(Page.Tiers);
    }

    /// <summary>After the tiers: the first choice page, or the summary if there is none.</summary>
    private void AfterTiers()
    {
        if (_spec.Pages.Count > 0)
            Enter(0);
        else
            Go(Page.Summary);
    }

    /// <summary>
    /// A page that follows a category, and has not been answered yet, may start from a
    /// preset. It takes the preset of that category's tier when all the category's groups
    /// are on one tier.
    /// </summary>
    private void Enter(int at)
    {
        _pageAt = at;
        var page = _spec.Pages[at];
        // Only a page that names the category it follows, and has not been answered yet, is
        // seeded. Once the reader has set its switch or slider, coming back leaves it as they set
        // it.
        var owner = page.Follows is null || _pageTouched[at] ? -1
            : _spec.Categories.FindIndex(k => k.Id == page.Follows);
        // A category counts as on one tier only when every group holds the same value. For example
        // [2, 2, 2] seeds from the page's third preset, while [1, 2, 2], or a Keep value, leaves
        // the page as it is. A tier past the page's presets also leaves it alone.
        if (owner >= 0 && _tiers[owner].Distinct().Count() == 1
            && _tiers[owner][0] is var tier && tier >= 0 && tier < page.Presets.Count)
            _pages[at] = page.Presets[tier].Clone();
        Go(Page.Choice);
    }

    private void Go(Page page)
    {
        _page = page;
        _focus = true;
    }

    private void Forward()
    {
        switch (_page)
        {
            // The welcome page moves on only through its cards, since each card decides what the
            // pages start from.
            case Page.Welcome: break;
            case Page.Display:
                // With no categories, the display page leads straight to the choice pages or the
                // summary.
                if (_spec.Categories.Count > 0)
                {
                    _catAt = 0;
                    Go(Page.Tiers);
                }
                else AfterTiers();
                break;
            case Page.Tiers:
                if (_catAt + 1 < _spec.Categories.Count)
                {
                    _catAt++;
                    Go(Page.Tiers);
                }
                else AfterTiers();
                break;
            case Page.Choice:
                if (_pageAt + 1 < _spec.Pages.Count)
                    Enter(_pageAt + 1);
                else
                    Go(Page.Summary);
                break;
            case Page.Summary: Finish(); break;
            case Page.Report: Close(); break;
            case Page.Waiting: break;
        }
    }

    private void Finish()
    {
        // In game, settings that only take effect at the next launch are reported before closing.
        _result = Onboarding.Apply(_spec, Onboarding.Sets(_spec, _display, _tiers, _pages), _tag);
        Finished = true;
        // The report is only shown in game. On a first start the game has not started yet, so
        // next-launch settings need no warning.
        if (_inGame && _result.NextLaunch.Count > 0)
        {
            Go(Page.Report);
            return;
        }
        Done();
    }

    private void Done()
    {
        // A build still running keeps the popup open on the waiting page.
        if (Build?.Invoke() is ({ Done: false, Error: null } and var at))
        {
            Go(Page.Waiting);
            return;
        }
        Close();
    }

    /// <summary>A slider over a field's options, one notch per step.</summary>
    private void Slider(SetupField field, ref int index, bool keep)
    {
        var top = field.Options.Count - 1;
        var low = keep ? -1 : 0;
        // Clamped first so that a stored value outside the options cannot index past them.
        index = Math.Clamp(index, low, top);

        var current = index >= 0 ? OptionLabel(field.Options[index]) : KeepValue(field);
        // Arrow keys step it one notch, as on the other rows.
        var n = index;
        // A percent sign in a label would be read as a format code by ImGui, so each is doubled to
        // print as written.
        if (ImGui.SliderInt($"##{field.Id}", ref n, low, top, current.Replace("%", "%%"),
            ImGuiSliderFlags.AlwaysClamp | ImGuiSliderFlags.NoInput))
            index = n;
        // The arrow step is applied after the slider, on the same frame. Step reports nothing
        // while the slider is being dragged, so the two never add together.
        index = Math.Clamp(index + Step(), low, top);
    }

    /// <summary>
    /// For each tier, the first tier of the run it shares its settings with. Tiers that set
    /// the same values thus count as one choice.
    /// </summary>
    private static int[] Spans(SetupGroup group)
    {
        // Each tier points at the first tier of the run of equal neighbours it belongs to. Tiers
        // that set A, A and B give [0, 0, 2]. Only neighbours are compared, so A, B, A gives [0,
        // 1, 2].
        var starts = new int[group.Tiers.Count];
        for (var t = 0; t < starts.Length; t++)
            starts[t] = t > 0 && SameSet(group.Tiers[t - 1], group.Tiers[t]) ? starts[t - 1] : t;
        return starts;
    }

    private static bool SameSet(SetupTier a, SetupTier b) =>
        a.Set.Count == b.Set.Count
        && a.Set.All(kv => b.Set.TryGetValue(kv.Key, out var other) && Onboarding.SameText(kv.Value, other));

    /// <summary>
    /// A button lit in the selection colour, with a ">" before its wording. When
    /// <paramref name="lit"/> is off and the controller stood on it last frame, it keeps
    /// the hover colour.
    /// </summary>
    private static bool LitButton(string label, string id, bool lit, Vector2 size)
    {
        return LitButton(label, id, lit, size, out _, true);
    }

    /// <summary>
    /// The same, reporting whether the button has focus. <paramref name="mark"/> keeps the
    /// ">" before a lit button's wording.
    /// </summary>
    private static bool LitButton(string label, string id, bool lit, Vector2 size, out bool focused, bool mark = true)
    {
        var style = ImGui.GetStyle();
        if (lit)
        {
            ImGui.PushStyleColor(ImGuiCol.Button, style.Colors[(int)ImGuiCol.ButtonActive]);
            ImGui.PushStyleColor(ImGuiCol.ButtonHovered, style.Colors[(int)ImGuiCol.ButtonActive]);
        }

        // A size of zero or less takes the available width, less that much.
        var width = size.X > 0 ? size.X : MathF.Max(4, ImGui.GetContentRegionAvail().X + size.X);
        var height = size.Y > 0 ? size.Y : ImGui.GetFrameHeight();

        // A button the controller stood on last frame keeps the hover colour.
        var held = !lit && ImGui.GetID("##" + id) == _lastFocusId;
        if (held)
            ImGui.PushStyleColor(ImGuiCol.Button, style.Colors[(int)ImGuiCol.ButtonHovered]);

        var pressed = ImGui.Button($"##{id}", new Vector2(width, height));
        focused = ImGui.IsItemFocused();
        if (focused)
            _focusId = ImGui.GetItemID();
        if (held)
            ImGui.PopStyleColor();
        if (lit)
            ImGui.PopStyleColor(2);
        // The label is drawn by hand, centred, twice a pixel apart for a bolder stroke.
        var text = lit && mark ? "> " + label : label;
        var min = ImGui.GetItemRectMin();
        var max = ImGui.GetItemRectMax();
        var at = min + (max - min - ImGui.CalcTextSize(text)) * 0.5f;
        var draw = ImGui.GetWindowDrawList();
        var ink = ImGui.ColorConvertFloat4ToU32(style.Colors[(int)ImGuiCol.Text]);
        draw.AddText(at, ink, text);
        draw.AddText(at + new Vector2(UiScale, 0), ink, text);
        return pressed;
    }

    private string KeepValue(SetupField field) =>
        T("verdite.setup.keepvalue", Onboarding.Current(_spec, field) ?? "?");

    /// <summary>
    /// A tier shares its name with every tier in its run. If Original and Balanced set the same
    /// values, either one reads "Original / Balanced". Out-of-range and negative values read as
    /// Keep.
    /// </summary>
    private static string GroupName(SetupGroup group, int t) =>
        t < 0 || t >= group.Tiers.Count ? T("verdite.setup.keep")
        : string.Join(" / ", Enumerable.Range(0, group.Tiers.Count)
            .Where(x => Spans(group)[x] == Spans(group)[t]).Select(x => T(TierKeys[x])));

    private static string OptionLabel(SetupOption o) => OptionLabel(o.Label, o.Set);
    /// <summary>A choice page's option, labelled the same way.</summary>
    private static string OptionLabel(SetupPageOption o) => OptionLabel(o.Label, o.Set);

    /// <summary>
    /// An option's label. A label without a dot is shown as it is, and one with a dot is a
    /// key to translate. An option that sets the display's refresh rate gets that rate
    /// filled in.
    /// </summary>
    private static string OptionLabel(string label, Dictionary<string, string> set)
    {
        // A label with no dot is shown as written, so literal values such as resolutions need no
        // translation entry.
        if (!label.Contains('.'))
            return label;
        // An option that sets a value of "$refresh" gets the display's current refresh rate filled
        // into its label.
        return set.Values.Any(v => v == "$refresh")
            ? T(label, Onboarding.Refresh())
            : T(label);
    }

    private IEnumerable<string> LaterNames()
    {
        if (_result is null)
            yield break;
        var seen = new HashSet<string>();
        foreach (var key in _result.NextLaunch)
        {
            // The label of the setting that sets the key, where the spec has one; else the key itself.
            var name = _spec.Display.FirstOrDefault(f => f.Options.Any(o => o.Set.ContainsKey(key)))?.Label
                ?? _spec.Categories.SelectMany(c => c.Groups)
                    .FirstOrDefault(g => g.Tiers.Any(t => t.Set.ContainsKey(key)))?.Label
                ?? key;
            var text = T(name);
            // Settings that share a translated name are listed once, even when they set several
            // keys.
            if (seen.Add(text))
                yield return text;
        }
    }

    /// <summary>A page heading in <paramref name="key"/>'s wording, with an optional note at its right.</summary>
    private static void Heading(string key, string? right = null)
    {
        var draw = ImGui.GetWindowDrawList();
        var style = ImGui.GetStyle();
        var at = ImGui.GetCursorScreenPos();
        var ink = ImGui.ColorConvertFloat4ToU32(style.Colors[(int)ImGuiCol.Text]);
        var text = T(key);
        var height = ImGui.GetFontSize() * HeadingScale;
        // Drawn twice, a pixel apart, for a bolder stroke.
        draw.AddText(ImGui.GetFont(), height, at, ink, text);
        draw.AddText(ImGui.GetFont(), height, at + new Vector2(UiScale, 0), ink, text);
        if (right is not null)
        {
            var dim = ImGui.ColorConvertFloat4ToU32(style.Colors[(int)ImGuiCol.TextDisabled]);
            var widthR = ImGui.GetTextLineHeight();
            var rightW = ImGui.CalcTextSize(right).X;
            // The note is placed flush right by its measured width, drawn at the body size beside
            // the larger heading.
            var atR = at.X + ImGui.GetContentRegionAvail().X - rightW;
            var top = at.Y + widthR * 0.25f;
            draw.AddText(ImGui.GetFont(), ImGui.GetFontSize(), new Vector2(atR, top), dim, right);
        }
        // The heading fills only its own line, so the rule under it spans the panel.
        ImGui.Dummy(new Vector2(0, ImGui.GetTextLineHeight() * HeadingScale));
        ImGui.Separator();
        ImGui.Spacing();
    }

    /// <summary>The heading's step counter, or nothing off the guided pages.</summary>
    private string? StepText()
    {
        // The count leans on the order of Page: Tiers minus Welcome is two, for the Display page
        // and the first step. With three categories and two choice pages the total is 2 + 3 + 2 =
        // 7. Display is step 1, the tier pages are 2 to 4, the choice pages 5 and 6, and the
        // summary is 7 of 7. Reordering the enum shifts every number here.
        var total = Page.Tiers - Page.Welcome + _spec.Categories.Count + _spec.Pages.Count;
        var at = _page switch
        {
            Page.Display => Page.Display - Page.Welcome,
            Page.Tiers => Page.Tiers - Page.Welcome + _catAt,
            Page.Choice => Page.Tiers - Page.Welcome + _spec.Categories.Count + _pageAt,
            Page.Summary => total,
            _ => 0,
        };
        // Zero means a page outside the guided run (Welcome, Waiting, Report), and those headings
        // carry no counter.
        return at == 0 ? null : T("verdite.setup.step", at, total);
    }

    private static void Wrapped(string key) => ImGui.TextWrapped(T(key));

    /// <summary>
    /// Dim text. With <paramref name="key"/> set the text is translated first; without it,
    /// it is shown as given.
    /// </summary>
    private static void Dim(string text, bool key = true)
    {
        ImGui.PushStyleColor(ImGuiCol.Text, ImGui.GetStyle().Colors[(int)ImGuiCol.TextDisabled]);
        ImGui.TextWrapped(key ? T(text) : text);
        ImGui.PopStyleColor();
    }

    /// <summary>An aligned "label   value" line for the summary page.</summary>
    private static void Line(string labelKey, string value)
    {
        ImGui.TextUnformatted(T(labelKey));
        ImGui.SameLine(ImGui.GetContentRegionAvail().X * 0.45f);
        ImGui.TextUnformatted(value);
    }

    /// <summary>
    /// Gamepad buttons into ImGui's own gamepad keys while navigation is on, so the popup
    /// can be driven with a controller. Pressing one switches the prompts to the gamepad's.
    /// </summary>
    private void FeedPad()
    {
        if (!_nav)
            return;
        var io = ImGui.GetIO();
        for (var i = 0; i < PadKeys.Length; i++)
        {
            var (button, key) = PadKeys[i];
            var down = HostWindow.IsPadButtonDown(button);
            // Only changes are sent. ImGui gets one down and one up per press, and a held button
            // neither repeats the press nor floods the queue.
            if (down == _held[i])
                continue;
            _held[i] = down;
            io.AddKeyEvent(key, down);
            // Only a press switches to the pad's prompts; letting go of a button does not.
            if (down)
                _padActive = true;
        }
    }

    /// <summary>Moving or clicking the mouse, or pressing a key, switches the prompts back from the gamepad's.</summary>
    private void ReadDevice()
    {
        var mouse = ImGui.GetIO().MouseDelta.LengthSquared() > 0
            || ImGui.IsMouseClicked(ImGuiMouseButton.Left)
            || ImGui.IsMouseClicked(ImGuiMouseButton.Right)
            || ImGui.IsMouseClicked(ImGuiMouseButton.Middle);
        // The scan runs from Tab to the keypad keys, which stops short of the gamepad keys. The
        // gamepad events fed in above therefore never switch the prompts back to the keyboard.
        var keys = Enumerable.Range((int)ImGuiKey.Tab, ImGuiKey.KeypadEqual - ImGuiKey.Tab + 1)
            .Any(k => ImGui.IsKeyPressed((ImGuiKey)k, false));
        if (mouse || keys)
            _padActive = false;
    }

    private readonly bool[] _held = new bool[PadKeys.Length];

    /// <summary>ZalriVel's button numbers against the ImGui keys they feed.</summary>
    private static readonly (int Button, ImGuiKey Key)[] PadKeys =
    [
        (0, ImGuiKey.GamepadFaceDown),       // A
        (1, ImGuiKey.GamepadFaceRight),      // B
        (3, ImGuiKey.GamepadFaceUp),         // Y
        (6, ImGuiKey.GamepadStart),          // Start
        (9, ImGuiKey.GamepadL1),             // LB
        (10, ImGuiKey.GamepadR1),            // RB
        (11, ImGuiKey.GamepadDpadUp),
        (12, ImGuiKey.GamepadDpadDown),
        (13, ImGuiKey.GamepadDpadLeft),
        (14, ImGuiKey.GamepadDpadRight),
        (102, ImGuiKey.GamepadLStickLeft),
        (103, ImGuiKey.GamepadLStickRight),
        (104, ImGuiKey.GamepadLStickUp),
        (105, ImGuiKey.GamepadLStickDown),
    ];

    /// <summary>Each tier's wording, cheapest first, as the card and the selector both show it.</summary>
    private static readonly string[] TierKeys =
        ["verdite.setup.tier.original", "verdite.setup.tier.originalplus", "verdite.setup.tier.modern"];

    private enum Page
    {
        /// <summary>
        /// StepText subtracts these members from one another, so Welcome, Display and Tiers must
        /// keep this order and stay next to each other.
        /// </summary>
        Welcome, Display, Tiers, Choice, Summary, Waiting, Report,
    }

    /// <summary>
    /// The build running behind the flow: its status text, its progress in steps, and the
    /// error that replaces both.
    /// </summary>
    public readonly record struct BuildState(string Status, int Step, int Steps, string? Error, bool Done);
}

using ZalriVel.Runtime;
using ZalriVel.Runtime.Host.Window;
using ZalriVel.Runtime.Config;

namespace Verdite2.Launcher;

/// <summary>
/// Asks which language to play before the first launch, while no valid disc is set and the
/// player has not been asked yet.
/// </summary>
internal static class LanguageStep
{
    internal const string LanguageKey = "verdite.language";
    internal const string JapaneseDiscKey = "verdite.language.jpdisc";
    internal const string Japanese = "ja";
    internal const string Retranslation = "retranslation";
    private const string AskedKey = "verdite.language.asked";

    /// <summary>How long to wait for the disc picker to open.</summary>
    private static readonly TimeSpan PickerWait = TimeSpan.FromSeconds(10);

    /// <summary>Frames after a popup closes, to let the window drain its own close logic.</summary>
    private const int FramesToClose = 2;

    /// <summary>
    /// The language chooser's and Japanese disc picker's own translation keys. Every string
    /// names its language, so none falls back to English.
    /// </summary>
    private const string Strings = """
        {
          "strings": {
            "verdite2.language.title": { "en": "Language", "pt-BR": "Idioma", "es-419": "Idioma" },
            "verdite2.language.english": { "en": "English", "pt-BR": "Inglês", "es-419": "Inglés" },
            "verdite2.language.retranslation": { "en": "English, retranslated", "pt-BR": "Inglês, retraduzido", "es-419": "Inglés, retraducido" },
            "verdite2.language.both": { "en": "Japanese", "pt-BR": "Japonês", "es-419": "Japonés" },
            "verdite2.language.note": {
              "en": "English is the US release's text. Retranslated is a new English translation made from the Japanese release, for signs, dialogue, descriptions, menus and names. Japanese takes the text, menus and movies from your own Japanese disc, laid over the US disc. You can change the language any time in the settings.",
              "pt-BR": "Inglês é o texto da versão americana. Retraduzido é uma nova tradução em inglês feita a partir da versão japonesa, para placas, diálogos, descrições, menus e nomes. Japonês usa o texto, os menus e os vídeos do seu próprio disco japonês, aplicados sobre o disco americano. Você pode mudar o idioma a qualquer momento nas configurações.",
              "es-419": "Inglés es el texto de la versión estadounidense. Retraducido es una nueva traducción al inglés hecha a partir de la versión japonesa, para carteles, diálogos, descripciones, menús y nombres. Japonés toma el texto, los menús y los videos de tu propio disco japonés, aplicados sobre el disco estadounidense. Puedes cambiar el idioma en cualquier momento en la configuración."
            },
            "verdite2.language.next": { "en": "Next", "pt-BR": "Avançar", "es-419": "Siguiente" },
            "verdite2.language.back": { "en": "Back", "pt-BR": "Voltar", "es-419": "Atrás" },
            "verdite2.jpdisc.title": { "en": "Choose your Japanese disc", "pt-BR": "Escolha seu disco japonês", "es-419": "Elige tu disco japonés" },
            "verdite2.jpdisc.description": {
              "en": "Choose the disc image (.cue or .chd) of the Japanese King's Field II (SLPS-00069 or SLPS-91003). You will choose the US disc next.",
              "pt-BR": "Escolha a imagem do disco (.cue ou .chd) do King's Field II japonês (SLPS-00069 ou SLPS-91003). Em seguida, você escolherá o disco americano.",
              "es-419": "Elige la imagen del disco (.cue o .chd) del King's Field II japonés (SLPS-00069 o SLPS-91003). A continuación elegirás el disco estadounidense."
            },
            "verdite2.jpdisc.wrong": {
              "en": "This is not the Japanese King's Field II (SLPS-00069 or SLPS-91003).",
              "pt-BR": "Este não é o King's Field II japonês (SLPS-00069 ou SLPS-91003).",
              "es-419": "Este no es el King's Field II japonés (SLPS-00069 o SLPS-91003)."
            },
            "verdite2.jpdisc.unreadable": {
              "en": "This file could not be read as a cue/bin pair or a CHD.",
              "pt-BR": "Este arquivo não pôde ser lido como um par cue/bin ou um CHD.",
              "es-419": "Este archivo no se pudo leer como un par cue/bin o um CHD."
            }
          }
        }
        """;

    /// <summary>
    /// Shows the language chooser when the disc is missing and the player has not been asked
    /// yet, or when setup is forced, and lets the normal boot complete afterwards.
    /// </summary>
    public static void Run()
    {
        var missingDisc = !HasValidDisc();
        var forced = Environment.GetEnvironmentVariable("VERDITE2_SETUP") == "1";
        // The step runs only when forced, or when no valid disc is set and the player has not been
        // asked. Forcing needs the variable to be exactly "1".
        if (!forced && (!missingDisc || ConfigManager.View.Has(AskedKey))) return;

        // Merged before the chooser opens, so its keys resolve on its first frame.
        Localization.Merge(Strings);

        // The runtime opens its disc picker only when no valid disc is set, so a forced run with a
        // valid disc has nothing to hide.
        var picker = missingDisc ? HidePicker() : null;

        var popup = new LanguagePopup();
        PopupManager.Register(popup);
        popup.Open();
        while (popup.IsOpen) Runtime.Pump();

        // Give the hidden picker back once the chooser has closed.
        if (picker is not null)
        {
            // Lets the chooser finish closing before the picker reopens.
            LetPopupsClose();
            picker.Open();
        }
    }

    /// <summary>Is a disc path set, present on disk and valid?</summary>
    private static bool HasValidDisc()
    {
        var cd = Runtime.CdPath;
        // The blank check runs first so File.Exists never sees an empty path. A null result from
        // ValidateDisc counts as valid.
        return !string.IsNullOrWhiteSpace(cd) && File.Exists(cd) && Runtime.ValidateDisc(cd) is null;
    }

    /// <summary>
    /// The picker opens a frame or two after the runtime registers it, so the launcher waits
    /// for it, takes it down, and gives it back only after the launcher's own chooser has
    /// closed.
    /// </summary>
    /// <returns><c>null</c> when no picker opened in time.</returns>
    private static DiscPickerPopup? HidePicker()
    {
        var wait = System.Diagnostics.Stopwatch.StartNew();
        // Loops while the picker is unregistered or not yet open. It gives up after PickerWait, so
        // Run then reopens nothing.
        while (PopupManager.Get<DiscPickerPopup>() is not { IsOpen: true })
        {
            if (wait.Elapsed > PickerWait) return null;
            Runtime.Pump();
        }

        // Open and registered, because the loop only ends that way.
        var picker = PopupManager.Get<DiscPickerPopup>()!;
        picker.Close();
        // The picker must finish closing before the chooser opens, or both would be up at once.
        LetPopupsClose();
        return picker;
    }

    private static void LetPopupsClose()
    {
        // Pumps FramesToClose frames (2), so closing popups run their close logic before the next
        // step.
        for (var i = 0; i < FramesToClose; i++) Runtime.Pump();
    }
}

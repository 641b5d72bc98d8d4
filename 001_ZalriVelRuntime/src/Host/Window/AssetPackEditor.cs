/*
 * Draws an ImGui window for editing one asset pack. It lists the textures, sound samples and
 * streamed tracks that the running game reports to TextureRegistry, SampleRegistry and XaRegistry,
 * shows which pack replaces each one, and passes replace, export and remove actions to
 * PackAuthoring. Draw runs every frame: it picks the pack by _packId, falling back to the first
 * pack, and sends drawing to one of four tabs. Each tab keeps its own selection in fields so the
 * selection lasts between frames. Pack contents and decoded images are cached and dropped when
 * AssetReplacerManager.Generation changes. Status text and preview state are also written from
 * Task.Run work, which is why those fields are volatile.
 */
using System.Numerics;
using ImGuiNET;
using ZalriVel.Runtime.Assets;
using ZalriVel.Runtime.Assets.Sfx;
using ZalriVel.Runtime.Assets.Textures;
using ZalriVel.Runtime.Assets.Xa;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>Browse what the game is using and swap it for your own files.</summary>
internal sealed class AssetPackEditor : IPanel
{
    /// <summary>
    /// Shorthand for the shared manager. Every pack list, resolve call and generation check in this
    /// panel goes through it.
    /// </summary>
    private static AssetReplacerManager Manager => AssetReplacerManager.Instance;

    /// <summary>
    /// Backing store for IsOpen, kept separate so the setter can also switch collection on or off.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Id of the pack on screen. Draw overwrites it every frame with the pack it actually shows, so
    /// an unknown id falls back to the first pack and becomes null when there are no packs.
    /// </summary>
    private string _packId;
    /// <summary>
    /// One-shot request set by Edit. The next Draw uses it to focus the window and then clears it.
    /// </summary>
    private bool _focus;
    private PackContents _contents;
    /// <summary>
    /// Pack id that _contents was read for. Contents compares it to notice a pack switch.
    /// </summary>
    private string _contentsId;
    /// <summary>
    /// Manager generation that _contents was read at, with -1 meaning not read yet. On the first
    /// call the null check on _contents forces the read anyway.
    /// </summary>
    private int _contentsGeneration = -1;
    /// <summary>
    /// Decoded image cache. Its keys carry a prefix ("icon:", "asset:", "file:") plus the pack id
    /// and file name, so one cache serves icons, other packs' assets and this pack's files.
    /// </summary>
    private readonly ImageCache _images = new ImageCache();
    /// <summary>
    /// Manager generation the image cache was last cleared at. Draw clears the cache when the
    /// generation moves.
    /// </summary>
    private int _imagesGeneration = -1;
    /// <summary>
    /// Written by Say, which also runs inside Task.Run work (XA decode and WAV export), so it is
    /// volatile.
    /// </summary>
    private volatile string _status = "";
    private volatile bool _statusError;
    /// <summary>
    /// Set by Say and consumed by DrawStatus. It marks a new message whose display deadline has not
    /// been set yet.
    /// </summary>
    private volatile bool _statusFresh;
    /// <summary>
    /// ImGui time in seconds after which the message hides. Only DrawStatus writes it, on the
    /// drawing pass, so a message posted from a background task still gets six full seconds from
    /// the frame that first shows it.
    /// </summary>
    private double _statusUntil;

    /// <summary>
    /// Opens the editor on a given pack from elsewhere and does nothing when PanelManager returns
    /// no instance. _packId is set before IsOpen, so the first Draw already shows that pack, and
    /// setting IsOpen also turns collection on.
    /// </summary>
    public static void Edit(string packId)
    {
        var panel = PanelManager.Get<AssetPackEditor>();
        if (panel == null) return;
        panel._packId = packId;
        panel._focus = true;
        panel.IsOpen = true;
    }

    public string Name => "Asset Pack Editor";
    public string TitleKey => "panel.asset_pack_editor";

    /// <summary>
    /// The setter calls Collecting, so opening or closing the panel from outside starts or stops
    /// the registries without waiting for a Draw.
    /// </summary>
    public bool IsOpen { get => _open; set { _open = value; Collecting(value); } }

    /// <summary>
    /// Ties collection in the three registries to the panel's state. TextureRegistry gets this
    /// panel as an argument together with the flag, while the sample and XA registries take a plain
    /// Enabled switch.
    /// </summary>
    private void Collecting(bool on)
    {
        TextureRegistry.Collect(this, on);
        SampleRegistry.Enabled = on;
        XaRegistry.Enabled = on;
    }

    public void Draw()
    {
        // Only sets the size the first time the window is ever used. After that ImGui keeps the
        // size the user chose, scaled here by Theme.Scale.
        ImGui.SetNextWindowSize(new Vector2(980, 640) * Theme.Scale, ImGuiCond.FirstUseEver);
        if (_focus) { ImGui.SetNextWindowFocus(); _focus = false; }

        // Local copy because Begin takes the close flag by ref and sets it to false when the user
        // clicks the window's close button.
        var open = _open;
        // Begin returns false when the window is collapsed or hidden. The registries are then
        // switched off even if the panel stays open, and End must still be called, as ImGui
        // requires after every Begin.
        if (!ImGui.Begin(this.Title(), ref open))
        {
            IsOpen = open;
            Collecting(false);
            ImGui.End();
            return;
        }
        // Runs every visible frame, so expanding a collapsed window turns collection back on.
        Collecting(open);

        // Called once per frame before any cached image is drawn.
        ImageCache.ReleaseOrphans();
        // Cache keys are built from pack id and file name, not file content. After the manager's
        // generation changes, a kept entry could show old pixels for a file that was rewritten, so
        // the whole cache is cleared.
        if (_imagesGeneration != Manager.Generation)
        {
            _imagesGeneration = Manager.Generation;
            _images.Clear();
        }
        var packs = Manager.Packs;
        // Falls back to the first pack when the stored id is null or no longer exists, for example
        // after the shown pack was deleted.
        var pack = packs.FirstOrDefault(p => p.Id == _packId) ?? packs.FirstOrDefault();
        // Written back so later frames and the tabs agree on the pack actually shown.
        _packId = pack?.Id;

        if (pack == null)
        {
            CardUi.Empty("There are no asset packs to edit.", "Create one from Mods > Asset Packs.");
            if (ImGui.Button("New pack...")) PopupManager.Open<NewPackPopup>();
        }
        else DrawEditor(pack, packs);

        // Applied after drawing, so a click on the close button closes the panel from the next
        // frame on.
        IsOpen = open;
        ImGui.End();
    }

    // ----------------------- frame --------------------------------------

    private void DrawEditor(AssetPack pack, IReadOnlyList<AssetPack> packs)
    {
        // Draws the header (icon, pack picker, counts, folder button), the state banners and the
        // status line, then the four tabs.
        var scale = Theme.Scale;
        DrawPackIcon(pack, 44f * scale);
        ImGui.SameLine();
        ImGui.BeginGroup();
        ImGui.SetNextItemWidth(260f * scale);
        // Picking another pack only changes _packId. This frame keeps drawing the pack passed in,
        // and Draw picks up the new one on the next frame.
        if (ImGui.BeginCombo("##pack", pack.DisplayName))
        {
            foreach (var p in packs)
                if (ImGui.Selectable(p.DisplayName, p.Id == pack.Id)) _packId = p.Id;
            ImGui.EndCombo();
        }
        // Served from the cache unless the pack or the generation changed, so calling it once per
        // frame here and again inside each tab costs nothing extra.
        var contents = Contents(pack);
        ImGui.TextDisabled($"{Count(contents.Textures.Count, "texture")}  -  {Count(contents.Sounds.Count, "sound")}  -  {Count(contents.Music.Count, "track")}");
        ImGui.EndGroup();
        // The folder button is drawn only for editable packs and is right-aligned, one icon width
        // plus the window padding in from the right edge.
        if (pack.Editable)
        {
            ImGui.SameLine(ImGui.GetWindowWidth() - CardUi.IconSize - ImGui.GetStyle().WindowPadding.X);
            if (CardUi.IconButton("##folder", FontSet.Or("\uF07C", "..."), Localization.T("common.open_folder")))
                PackAuthoring.OpenExternal(pack.Path);
        }
        // A disabled pack can still be edited, but the banner explains why the changes have no
        // effect until it is turned on.
        if (!pack.Enabled)
        {
            ImGuiUtils.Banner("This pack is off, changes won't show in game.", ImGuiUtils.Amber);
            if (ImGui.SmallButton("Turn on")) Manager.SetPackEnabled(pack.Id, true);
        }
        // Zipped packs get a banner and an Unpack button. Unpack returns null on failure and
        // reports the reason through its out parameter.
        if (pack.IsZip)
        {
            ImGuiUtils.Banner("Zipped packs are read only.", ImGuiUtils.Amber);
            if (ImGui.SmallButton("Unpack to edit"))
            {
                if (PackAuthoring.Unpack(pack, out var error) == null) Say("Couldn't unpack: " + error, true);
                else Say("Unpacked.");
            }
        }
        DrawStatus();
        ImGui.Spacing();
        // EndTabBar may only be called when BeginTabBar returned true, so a false return leaves
        // the method early.
        if (!ImGui.BeginTabBar("##tabs")) return;
        if (ImGui.BeginTabItem("Textures")) { DrawTexturesTab(pack); ImGui.EndTabItem(); }
        if (ImGui.BeginTabItem("Sounds")) { DrawSoundsTab(pack); ImGui.EndTabItem(); }
        if (ImGui.BeginTabItem("Music & voice")) { DrawMusicTab(pack); ImGui.EndTabItem(); }
        if (ImGui.BeginTabItem("Info")) { DrawInfoTab(pack); ImGui.EndTabItem(); }
        ImGui.EndTabBar();
    }

    /// <summary>
    /// Builds a count label with a simple plural: Count(1, "track") gives "1 track" and Count(0,
    /// "sound") gives "0 sounds".
    /// </summary>
    private static string Count(int n, string noun) => n == 1 ? "1 " + noun : $"{n} {noun}s";

    /// <summary>
    /// Turns a fresh message into a six-second deadline, then draws it in red or green until that
    /// deadline passes.
    /// </summary>
    private void DrawStatus()
    {
        if (_statusFresh) { _statusFresh = false; _statusUntil = ImGui.GetTime() + 6; }
        // An empty message or one past its deadline draws nothing.
        if (_status.Length == 0 || ImGui.GetTime() > _statusUntil) return;
        ImGuiUtils.TextWrappedColored(_statusError ? ImGuiUtils.Red : ImGuiUtils.Green, _status);
    }

    /// <summary>
    /// Writes the error flag and the text before raising _statusFresh. Because the fields are
    /// volatile, a drawing thread that sees the fresh flag also sees the new text and color.
    /// </summary>
    private void Say(string message, bool error = false)
    {
        _statusError = error;
        _status = message;
        _statusFresh = true;
        // Errors are also written to standard error with an "[assets]" prefix. Success messages
        // only appear on screen.
        if (error) Console.Error.WriteLine("[assets] " + message);
    }

    /// <summary>
    /// Runs an action and turns any exception into a red status line such as "Saving failed: ...".
    /// The exception is not rethrown, so a failed action leaves the frame running.
    /// </summary>
    private void Try(string what, Action action)
    {
        try { action(); }
        catch (Exception ex) { Say(what + " failed: " + ex.Message, true); }
    }

    /// <summary>
    /// Re-reads the pack's file listing when nothing is cached, when another pack is asked for, or
    /// when the manager's generation changed, for example after a replace or remove.
    /// </summary>
    private PackContents Contents(AssetPack pack)
    {
        if (_contents == null || _contentsId != pack.Id || _contentsGeneration != Manager.Generation)
        {
            _contents = PackContents.Read(pack);
            _contentsId = pack.Id;
            _contentsGeneration = Manager.Generation;
        }
        return _contents;
    }

    /// <summary>
    /// Shows the pack's icon image when one is set and decodes. A texture handle of 0 means
    /// decoding produced nothing, and then a letter icon built from the id and display name is
    /// drawn instead.
    /// </summary>
    private void DrawPackIcon(AssetPack pack, float size)
    {
        if (pack.Icon != null)
        {
            var (tex, w, h) = _images.Get("icon:" + pack.Id, () => pack.Icon);
            if (tex != 0) { ImGuiUtils.ImageBox(tex, w, h, new Vector2(size, size)); return; }
        }
        ImGuiUtils.LetterIcon(pack.Id, pack.DisplayName, size);
    }

    /// <summary>
    /// Display name of a pack by id. When no pack has that id, the raw id is returned so tags still
    /// show something.
    /// </summary>
    private static string PackName(string id) =>
        Manager.Packs.FirstOrDefault(p => p.Id == id)?.DisplayName ?? id;

    // ----------------------- info ---------------------------------------

    private string _editFor, _editName = "", _editAuthor = "", _editVersion = "", _editDescription = "";

    /// <summary>
    /// Edits the pack's manifest text fields, changes its icon, exports it as a zip or deletes it.
    /// </summary>
    private void DrawInfoTab(AssetPack pack)
    {
        // The edit buffers reload only when the shown pack changes, so text the user is typing is
        // not reset from the manifest every frame.
        if (_editFor != pack.Id)
        {
            _editFor = pack.Id;
            _editName = pack.Manifest.Name ?? "";
            _editAuthor = pack.Manifest.Author ?? "";
            _editVersion = pack.Manifest.Version ?? "";
            _editDescription = pack.Manifest.Description ?? "";
        }
        // Greys out the icon and text fields for packs that are not editable, such as zipped ones.
        using (ImGuiUtils.Disabled(!pack.Editable))
        {
            var scale = Theme.Scale;
            ImGui.BeginGroup();
            DrawPackIcon(pack, 96f * scale);
            if (ImGui.Button("Change icon", new Vector2(96f * scale, 0)))
            {
                // The picker calls back with the chosen path. The icon change runs inside Try, so
                // a bad image becomes a status message.
                ToolUi.PickFile("Images", "png,jpg,jpeg,bmp,tga", icon =>
                    Try("Changing the icon", () => PackAuthoring.SetIcon(pack, icon)));
            }
            ImGui.EndGroup();
            ImGui.SameLine();
            ImGui.BeginGroup();
            var width = ImGui.GetContentRegionAvail().X;
            ImGui.SetNextItemWidth(width);
            // Saving waits until the field loses focus after an edit, so one save happens per
            // finished edit rather than one per keystroke. The numbers are the buffers' maximum
            // lengths.
            ImGui.InputTextWithHint("##name", "Name", ref _editName, 128);
            if (ImGui.IsItemDeactivatedAfterEdit()) SaveInfo(pack);
            ImGui.SetNextItemWidth(width * 0.6f);
            ImGui.InputTextWithHint("##author", "Author", ref _editAuthor, 128);
            if (ImGui.IsItemDeactivatedAfterEdit()) SaveInfo(pack);
            ImGui.SameLine();
            ImGui.SetNextItemWidth(-1);
            ImGui.InputTextWithHint("##version", "Version", ref _editVersion, 32);
            if (ImGui.IsItemDeactivatedAfterEdit()) SaveInfo(pack);
            ImGui.InputTextMultiline("##description", ref _editDescription, 1024, new Vector2(-1, 70 * scale));
            if (ImGui.IsItemDeactivatedAfterEdit()) SaveInfo(pack);
            // The multiline box has no hint parameter, so when it is empty and not focused a grey
            // "Description" is drawn by hand, offset by the frame padding from the box's top-left
            // corner.
            if (_editDescription.Length == 0 && !ImGui.IsItemActive())
            {
                var pos = ImGui.GetItemRectMin() + ImGui.GetStyle().FramePadding;
                ImGui.GetWindowDrawList().AddText(pos, ImGui.GetColorU32(ImGuiCol.TextDisabled), "Description");
            }
            ImGui.EndGroup();
        }

        ImGui.Spacing();
        ImGui.Separator();
        ImGui.Spacing();
        // Suggests "<pack id>.zip" as the file name. The export runs inside Try, and the success
        // message names only the file, not its folder.
        if (ImGui.Button("Export as .zip"))
        {
            ToolUi.SaveFile("Zip archive", "zip", pack.Id + ".zip", zip =>
                Try("Exporting", () =>
                {
                    PackAuthoring.ExportZip(pack, zip);
                    Say("Saved " + Path.GetFileName(zip));
                }));
        }
        ImGui.SameLine();
        // Deletion goes through a confirm popup and happens only when the user confirms there.
        if (ImGuiUtils.Danger("Delete pack"))
        {
            ConfirmPopup.Ask($"Delete \"{pack.DisplayName}\"?",
                "Its files are removed. This can't be undone.", "Delete",
                () => PackAuthoring.Delete(pack));
        }
        ImGui.Spacing();
        ImGui.TextDisabled(pack.Path);
    }

    /// <summary>
    /// Copies all four buffers into the manifest, then saves once. Blank or whitespace-only text
    /// becomes null and other text is trimmed, so "  My Pack " is stored as "My Pack" while the
    /// buffer keeps its spaces.
    /// </summary>
    private void SaveInfo(AssetPack pack)
    {
        pack.Manifest.Name = string.IsNullOrWhiteSpace(_editName) ? null : _editName.Trim();
        pack.Manifest.Author = string.IsNullOrWhiteSpace(_editAuthor) ? null : _editAuthor.Trim();
        pack.Manifest.Version = string.IsNullOrWhiteSpace(_editVersion) ? null : _editVersion.Trim();
        pack.Manifest.Description = string.IsNullOrWhiteSpace(_editDescription) ? null : _editDescription.Trim();
        Try("Saving", () => PackAuthoring.Save(pack));
    }

    // ----------------------- textures -----------------------------------

    private string _texSearch = "";
    /// <summary>
    /// Tile edge in unscaled pixels. The slider below keeps it between 40 and 160.
    /// </summary>
    private float _texSize = 72f;
    /// <summary>
    /// 0 shows textures seen in game, 1 shows the pack's own texture files.
    /// </summary>
    private int _texView;
    /// <summary>
    /// When set, the seen grid skips artworks that any pack already replaces.
    /// </summary>
    private bool _texHideDone;
    /// <summary>
    /// Marks whether _texIndex and _texClut hold a selection. No hash value is used as an "unset"
    /// marker.
    /// </summary>
    private bool _texPicked;
    private ulong _texIndex;
    /// <summary>
    /// Color version (CLUT hash) of the selected seen texture. The variant swatches change it, and
    /// SelectedSeen uses it to pick among versions.
    /// </summary>
    private ulong _texClut;
    /// <summary>
    /// File name selected in the "In this pack" view, matched against the contents by name.
    /// </summary>
    private string _texFile;
    /// <summary>
    /// When true, a replacement targets only the selected color version instead of all of them.
    /// </summary>
    private bool _texPalette;
    /// <summary>
    /// Group filter: null means all groups, an empty string means textures with no group, and any
    /// other value is a group name compared without case.
    /// </summary>
    private string _texGroup;
    /// <summary>
    /// Group names found in the last rebuild, kept sorted and unique regardless of case.
    /// </summary>
    private readonly SortedSet<string> _texGroups = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
    private List<SeenTexture> _texArtworks = new List<SeenTexture>();
    private Dictionary<ulong, List<SeenTexture>> _texVariants = new Dictionary<ulong, List<SeenTexture>>();
    /// <summary>
    /// TextureRegistry.Version at the last rebuild of the artwork lists, with -1 meaning never
    /// built.
    /// </summary>
    private int _texSeenVersion = -1;

    private void DrawTexturesTab(AssetPack pack)
    {
        var scale = Theme.Scale;
        var contents = Contents(pack);
        // The segment label shows the pack's texture count, taken from the cached contents.
        ImGuiUtils.Segmented("texview", ref _texView, new[] { "Seen in game", $"In this pack ({contents.Textures.Count})" });
        ImGui.SameLine();
        ImGuiUtils.Search("##texsearch", ref _texSearch, "Search by hash", 170f, 32);
        // Hide, clear and group filters only apply to the seen list, so they are drawn only in
        // that view.
        if (_texView == 0)
        {
            ImGui.SameLine();
            ImGui.Checkbox("Hide replaced", ref _texHideDone);
            ImGui.SameLine();
            if (ImGui.Button("Clear list")) TextureRegistry.Clear();
            ImGuiUtils.Tooltip("Start the list over.");
            // This runs before DrawSeenGrid in the same frame, so it shows the group set from the
            // last rebuild. When that set is empty it also resets the filter to "All".
            DrawGroupFilter();
        }
        ImGui.SameLine();
        ImGuiUtils.Width(110f);
        ImGui.SliderFloat("##texsize", ref _texSize, 40f, 160f, "Size %.0f");

        var detailsWidth = 300f * scale;
        // A negative width leaves room on the right for the 300-pixel details pane plus one item
        // spacing.
        ImGui.BeginChild("##texgrid", new Vector2(-detailsWidth - ImGui.GetStyle().ItemSpacing.X, 0), ImGuiChildFlags.Borders);
        if (_texView == 0) DrawSeenGrid(pack);
        else DrawPackTextureGrid(pack, contents);
        ImGui.EndChild();
        ImGui.SameLine();
        ImGui.BeginChild("##texdetails", Vector2.Zero, ImGuiChildFlags.Borders);
        if (_texView == 0) DrawSeenDetails(pack, contents);
        else DrawPackTextureDetails(pack, contents);
        ImGui.EndChild();
    }

    /// <summary>The same image drawn in several color versions gets one cell, with its color
    /// versions under it.</summary>
    private List<SeenTexture> SeenArtworks(out Dictionary<ulong, List<SeenTexture>> variants)
    {
        // Rebuilds only when the registry's version moved. Otherwise the cached lists are
        // returned. Example: entries A/clut1 first seen at 5, A/clut2 at 2 and B at 7 give
        // variants A:[clut2, clut1] and B:[B], and artworks [B, A/clut2], newest artwork first.
        int version = TextureRegistry.Version;
        if (version == _texSeenVersion)
        {
            variants = _texVariants;
            return _texArtworks;
        }
        _texSeenVersion = version;
        variants = new Dictionary<ulong, List<SeenTexture>>();
        _texGroups.Clear();
        foreach (var seen in TextureRegistry.Snapshot())
        {
            // Page textures and dynamic ones are left out of the grid entirely.
            if (seen.IsPage || seen.Dynamic) continue;
            // The group set is rebuilt here as a side effect, so it only changes when the registry
            // version does.
            if (seen.Group != null) _texGroups.Add(seen.Group);
            if (!variants.TryGetValue(seen.IndexHash, out var set)) variants[seen.IndexHash] = set = new List<SeenTexture>();
            set.Add(seen);
        }
        var artworks = new List<SeenTexture>(variants.Count);
        foreach (var set in variants.Values)
        {
            // Each group is sorted oldest first, so its first entry, the earliest version seen,
            // stands for the whole artwork.
            set.Sort((a, b) => a.FirstSeen.CompareTo(b.FirstSeen));
            artworks.Add(set[0]);
        }
        artworks.Sort((a, b) => b.FirstSeen.CompareTo(a.FirstSeen));
        _texArtworks = artworks;
        _texVariants = variants;
        return artworks;
    }

    private void DrawGroupFilter()
    {
        if (_texGroups.Count == 0)
        {
            _texGroup = null;
            return;
        }
        ImGui.SameLine();
        ImGuiUtils.Filter("##texgroup", ref _texGroup, _texGroups, "All", "Uncategorized", 130f);
    }

    /// <summary>
    /// Applies the group filter: null lets everything through, an empty string keeps only ungrouped
    /// textures, and any other value needs a group name equal to it regardless of case.
    /// </summary>
    private bool InGroup(SeenTexture t)
    {
        if (_texGroup == null) return true;
        if (_texGroup.Length == 0) return t.Group == null;
        return string.Equals(t.Group, _texGroup, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Searches the 16-digit lowercase hex form of both hashes without case, so "AB" matches an
    /// index of 00000000000000ab. An empty search matches everything.
    /// </summary>
    private bool Matches(ulong index, ulong clut) =>
        _texSearch.Length == 0 ||
        index.ToString("x16").Contains(_texSearch, StringComparison.OrdinalIgnoreCase) ||
        clut.ToString("x16").Contains(_texSearch, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lists one tile per artwork. An artwork counts as replaced when any of its color versions
    /// resolves to a replacement in any pack.
    /// </summary>
    private void DrawSeenGrid(AssetPack pack)
    {
        var artworks = SeenArtworks(out var variants);
        var shown = new List<(SeenTexture Seen, TextureAsset Owner)>(artworks.Count);
        foreach (var seen in artworks)
        {
            // The variants list always holds this key because the artworks came from the same
            // rebuild.
            var owner = OwnerOf(variants[seen.IndexHash]);
            if (_texHideDone && owner != null) continue;
            if (InGroup(seen) && Matches(seen.IndexHash, seen.ClutHash)) shown.Add((seen, owner));
        }
        if (shown.Count == 0)
        {
            ImGuiUtils.Hint(artworks.Count == 0 ? "Play the game and textures will show up here." : "No matches.");
            return;
        }
        DrawGrid(shown.Count, i =>
        {
            var (seen, owner) = shown[i];
            // Selection compares the index hash only, so the tile stays highlighted whichever
            // color version was picked in the details pane.
            bool selected = _texPicked && _texIndex == seen.IndexHash;
            // Green when this pack supplies the replacement, amber when another pack does, no
            // border when nothing replaces it.
            Vector4? border = owner != null ? (owner.PackId == pack.Id ? ImGuiUtils.Green : ImGuiUtils.Amber) : null;
            // A click selects the artwork together with the color version that stands for it.
            if (Tile($"seen{i}", ImageCache.Seen(seen), seen.W, seen.H, selected, border))
            {
                _texPicked = true;
                _texIndex = seen.IndexHash;
                _texClut = seen.ClutHash;
            }
            if (ImGui.IsItemHovered())
            {
                ImGui.BeginTooltip();
                ImGuiUtils.ImageBox(ImageCache.Seen(seen), seen.W, seen.H, new Vector2(192, 192) * Theme.Scale);
                ImGui.TextUnformatted($"{seen.W} x {seen.H}  -  {seen.Bpp}-bit");
                if (seen.Group != null) ImGui.TextDisabled(seen.Group);
                // border always has a value here, because it is set whenever owner is not null.
                if (owner != null) ImGui.TextColored(border.Value, "Replaced by " + PackName(owner.PackId));
                ImGui.EndTooltip();
            }
        });
    }

    /// <summary>
    /// Returns the first replacement found, trying versions in the order given (oldest first from
    /// SeenArtworks), or null when no version resolves.
    /// </summary>
    private static TextureAsset OwnerOf(List<SeenTexture> variants)
    {
        foreach (var seen in variants)
        {
            var asset = Manager.ResolveTexture(seen.IndexHash, seen.ClutHash);
            if (asset != null) return asset;
        }
        return null;
    }

    /// <summary>
    /// Lays out count square cells in rows and draws only the visible rows. Example: 500 pixels
    /// free, 72-pixel cells and 8-pixel spacing give (500+8)/(72+8) = 6.35, so 6 columns, and 20
    /// items then need (20+5)/6 = 4 rows.
    /// </summary>
    private unsafe void DrawGrid(int count, Action<int> item)
    {
        float cell = _texSize * Theme.Scale;
        float spacing = ImGui.GetStyle().ItemSpacing.X;
        // Max keeps at least one column when the pane is narrower than a single cell.
        int columns = Math.Max(1, (int)((ImGui.GetContentRegionAvail().X + spacing) / (cell + spacing)));
        int rows = (count + columns - 1) / columns;
        // A native list clipper is created on each call and destroyed at the end, after End.
        var clipper = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
        // Row height is the cell plus vertical item spacing, which must match how the rows are
        // actually laid out for the clipping to be right.
        clipper.Begin(rows, cell + ImGui.GetStyle().ItemSpacing.Y);
        while (clipper.Step())
        {
            for (int row = clipper.DisplayStart; row < clipper.DisplayEnd; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    int i = row * columns + col;
                    // The last row may be partly filled, so the loop stops once the index passes
                    // the item count.
                    if (i >= count) break;
                    if (col > 0) ImGui.SameLine();
                    item(i);
                }
            }
        }
        clipper.End();
        clipper.Destroy();
    }

    /// <summary>
    /// Draws one grid cell by hand. An invisible button of cell size reserves the space and reports
    /// clicks, then a checker background, the image, an optional status border with a dot, and a
    /// selection or hover outline are drawn over it.
    /// </summary>
    private bool Tile(string id, uint tex, int w, int h, bool selected, Vector4? border)
    {
        float cell = _texSize * Theme.Scale;
        var pos = ImGui.GetCursorScreenPos();
        var size = new Vector2(cell, cell);
        bool clicked = ImGui.InvisibleButton(id, size);
        bool hovered = ImGui.IsItemHovered();
        var draw = ImGui.GetWindowDrawList();
        ImGuiUtils.Checker(draw, pos, pos + size);
        // The image keeps its aspect ratio and is centered. Example: a 64 x 32 texture in a
        // 72-pixel cell uses min(1.125, 2.25) = 1.125, giving 72 x 36 with 18 pixels of space
        // above and below.
        if (tex != 0 && w > 0 && h > 0)
        {
            float fit = MathF.Min(cell / w, cell / h);
            var image = new Vector2(w * fit, h * fit);
            var min = pos + (size - image) * 0.5f;
            draw.AddImage((nint)tex, min, min + image);
        }
        if (border is Vector4 color)
        {
            draw.AddRect(pos, pos + size, ImGui.ColorConvertFloat4ToU32(color), 0f, ImDrawFlags.None, 2f * Theme.Scale);
            draw.AddCircleFilled(pos + new Vector2(cell - 7f, 7f), 4f * Theme.Scale, ImGui.ColorConvertFloat4ToU32(color));
        }
        // The outline sits one pixel outside the cell: 3-pixel accent color when selected, 1-pixel
        // half-transparent white when only hovered.
        if (selected || hovered)
        {
            draw.AddRect(pos - Vector2.One, pos + size + Vector2.One,
                ImGui.ColorConvertFloat4ToU32(selected ? Theme.Accent : new Vector4(1, 1, 1, 0.5f)),
                0f, ImDrawFlags.None, (selected ? 3f : 1f) * Theme.Scale);
        }
        return clicked;
    }

    /// <summary>
    /// Scans the full snapshot on every call instead of the cached lists, so dynamic textures with
    /// the selected index are included here. Versions are sorted oldest first, and the method
    /// returns the one matching _texClut or else the oldest.
    /// </summary>
    private SeenTexture SelectedSeen(out List<SeenTexture> variants)
    {
        variants = new List<SeenTexture>();
        if (!_texPicked) return null;
        foreach (var seen in TextureRegistry.Snapshot())
            if (seen.IndexHash == _texIndex && !seen.IsPage) variants.Add(seen);
        variants.Sort((a, b) => a.FirstSeen.CompareTo(b.FirstSeen));
        return variants.FirstOrDefault(t => t.ClutHash == _texClut) ?? variants.FirstOrDefault();
    }

    /// <summary>
    /// Prefers this pack's RGBA file for exactly this color version, then one with CLUT 0 that
    /// covers every version. Indexed-mode files are never returned here.
    /// </summary>
    private PackContents.Texture PackFileFor(PackContents contents, ulong index, ulong clut) =>
        contents.Textures.FirstOrDefault(t => t.Index == index && t.Clut == clut && t.Mode == TextureMode.Rgba) ??
        contents.Textures.FirstOrDefault(t => t.Index == index && t.Clut == 0 && t.Mode == TextureMode.Rgba);

    /// <summary>
    /// Uses the asset's own Open as the loader, keyed by its pack and file so assets from other
    /// packs don't collide.
    /// </summary>
    private (uint, int, int) AssetImage(TextureAsset asset) =>
        _images.Get("asset:" + asset.PackId + ":" + asset.FileName, asset.Open);

    /// <summary>
    /// Reads a file of this pack through the cache. The key includes the pack id, so two packs with
    /// the same file name stay separate.
    /// </summary>
    private (uint, int, int) PackImage(AssetPack pack, string file) =>
        _images.Get("file:" + pack.Id + ":" + file, () => pack.ReadAsset(file));

    /// <summary>
    /// Shows the original next to the replacement and offers the edit, replace, export and remove
    /// actions for the selected seen texture.
    /// </summary>
    private void DrawSeenDetails(AssetPack pack, PackContents contents)
    {
        var t = SelectedSeen(out var variants);
        if (t == null)
        {
            ImGuiUtils.Hint("Select a texture.\n\nGreen: replaced by this pack.\nOrange: replaced by another pack.");
            return;
        }
        var scale = Theme.Scale;
        // Two equal boxes share the pane width minus one spacing.
        var half = (ImGui.GetContentRegionAvail().X - ImGui.GetStyle().ItemSpacing.X) * 0.5f;
        var active = Manager.ResolveTexture(t.IndexHash, t.ClutHash);
        var mine = PackFileFor(contents, t.IndexHash, t.ClutHash);

        ImGui.BeginGroup();
        ImGui.TextDisabled("Original");
        ImGuiUtils.ImageBox(ImageCache.Seen(t), t.W, t.H, new Vector2(half, half));
        ImGui.EndGroup();
        ImGui.SameLine();
        ImGui.BeginGroup();
        ImGui.TextDisabled("Your version");
        // This pack's own file wins over the active replacement, which may come from another pack.
        // With neither, a placeholder box is shown.
        if (mine != null)
        {
            var (tex, w, h) = PackImage(pack, mine.File);
            ImGuiUtils.ImageBox(tex, w, h, new Vector2(half, half));
        }
        else if (active != null)
        {
            var (tex, w, h) = AssetImage(active);
            ImGuiUtils.ImageBox(tex, w, h, new Vector2(half, half));
        }
        else ImGuiUtils.ImageBox(0, 0, 0, new Vector2(half, half), "none yet");
        ImGui.EndGroup();

        ImGui.TextUnformatted($"{t.W} x {t.H} pixels  -  {t.Bpp}-bit color");
        if (t.Group != null) ImGuiUtils.Tag(t.Group, ImGuiUtils.Gray, false);
        // The amber tag appears only when this pack has no file for the texture but some pack
        // resolves a replacement.
        if (mine == null && active != null) ImGuiUtils.Tag("Replaced by " + PackName(active.PackId), ImGuiUtils.Amber, true);

        // Color-version swatches appear only when there is more than one version. With a single
        // version the palette option is forced off so it cannot change a later replace.
        if (variants.Count > 1)
        {
            ImGui.Spacing();
            ImGui.TextDisabled($"Drawn in {variants.Count} color versions:");
            float swatch = 28f * scale;
            for (int i = 0; i < variants.Count; i++)
            {
                // Swatches stay on one line while there is room for another one, then wrap.
                if (i > 0 && ImGui.GetContentRegionAvail().X > swatch) ImGui.SameLine();
                var variant = variants[i];
                var pos = ImGui.GetCursorScreenPos();
                // Clicking a swatch only changes _texClut. SelectedSeen returns that version on
                // the next frame.
                if (ImGui.InvisibleButton($"variant{i}", new Vector2(swatch, swatch))) _texClut = variant.ClutHash;
                var draw = ImGui.GetWindowDrawList();
                ImGuiUtils.Checker(draw, pos, pos + new Vector2(swatch, swatch));
                uint tex = ImageCache.Seen(variant);
                if (tex != 0) draw.AddImage((nint)tex, pos, pos + new Vector2(swatch, swatch));
                if (variant.ClutHash == t.ClutHash)
                    draw.AddRect(pos, pos + new Vector2(swatch, swatch), ImGui.ColorConvertFloat4ToU32(Theme.Accent), 0f, ImDrawFlags.None, 2f * scale);
            }
            ImGui.Checkbox("Only replace this color version", ref _texPalette);
            ImGuiUtils.Help("Off: replaces every color version at once.");
        }
        else _texPalette = false;

        ImGui.Spacing();
        bool editable = pack.Editable;
        // Opens this pack's file when there is one and it fits the chosen scope. Otherwise the
        // original is written into the pack first and that copy is opened. Example: with a shared
        // CLUT-0 file and "only this color version" on, a new per-version original is written
        // instead of editing the shared file.
        if (ImGuiUtils.Wide(FontSet.Or("\uF304", "") + "  Edit image", editable))
        {
            Try("Opening the image", () =>
            {
                PackAuthoring.OpenExternal(mine != null && (!_texPalette || mine.Clut != 0)
                    ? PackAuthoring.FullPath(pack, mine.File)
                    : PackAuthoring.WriteOriginal(pack, t, _texPalette));
                Say("Opened. Save in your editor and the game updates.");
            });
        }
        ImGuiUtils.Tooltip(editable ? "Opens it in your image editor. It can be bigger than the original, keep the same shape." : "Unpack the pack first.");
        if (ImGuiUtils.Wide("Choose image...", editable))
        {
            // The checkbox value is copied now, so the scope chosen at click time is the one used
            // when the picker calls back.
            bool palette = _texPalette;
            ToolUi.PickFile("Images", "png,jpg,jpeg,bmp,tga", file =>
                Try("Replacing", () =>
                {
                    PackAuthoring.SetTexture(pack, t.IndexHash, t.ClutHash, palette, file);
                    Say("Replaced.");
                }));
        }
        ImGuiUtils.Tooltip("PNG, JPG, BMP or TGA.");
        // Always enabled, because it writes the original to a path outside the pack.
        if (ImGuiUtils.Wide("Save original as...", true))
        {
            // The default file name is the 16-digit hex index hash.
            ToolUi.SaveFile("PNG image", "png", $"{t.IndexHash:x16}.png", target =>
                Try("Saving", () =>
                {
                    PackAuthoring.ExportOriginal(t, target);
                    Say("Saved to " + target);
                }));
        }
        // Remove appears only when this pack has a file for the texture.
        if (mine != null && ImGuiUtils.Danger("Remove", editable, true))
        {
            Try("Removing", () =>
            {
                PackAuthoring.RemoveFile(pack, mine.File);
                Say("Removed.");
            });
        }
        ImGui.Spacing();
        ImGui.TextDisabled($"{t.IndexHash:x16}");
        // Clicking the hex hash copies the same text to the clipboard.
        if (ImGui.IsItemClicked()) ImGui.SetClipboardText($"{t.IndexHash:x16}");
        ImGuiUtils.Tooltip("Click to copy.");
    }

    /// <summary>
    /// Shows every texture file of the pack that matches the search, selected by file name.
    /// </summary>
    private void DrawPackTextureGrid(AssetPack pack, PackContents contents)
    {
        var files = contents.Textures.Where(t => Matches(t.Index, t.Clut)).ToList();
        if (files.Count == 0)
        {
            ImGuiUtils.Hint(contents.Textures.Count == 0 ? "No textures in this pack yet." : "No matches.");
            return;
        }
        DrawGrid(files.Count, i =>
        {
            var texture = files[i];
            var (tex, w, h) = PackImage(pack, texture.File);
            if (Tile($"file{i}", tex, w, h, _texFile == texture.File, null)) _texFile = texture.File;
            ImGuiUtils.Tooltip($"{texture.File}\n{w} x {h}");
        });
    }

    /// <summary>
    /// Details for a pack texture file, picked by _texFile and shown next to the original it
    /// replaces when that original has been seen.
    /// </summary>
    private void DrawPackTextureDetails(AssetPack pack, PackContents contents)
    {
        var file = contents.Textures.FirstOrDefault(t => t.File == _texFile);
        if (file == null)
        {
            ImGuiUtils.Hint("Select a texture.");
            return;
        }
        var half = (ImGui.GetContentRegionAvail().X - ImGui.GetStyle().ItemSpacing.X) * 0.5f;
        // A CLUT-specific file needs a seen texture with the same CLUT. A CLUT-0 file takes the
        // first version in snapshot order with the same index.
        var seen = TextureRegistry.Snapshot().FirstOrDefault(t =>
            t.IndexHash == file.Index && !t.IsPage && (file.Clut == 0 || t.ClutHash == file.Clut));

        ImGui.BeginGroup();
        ImGui.TextDisabled("Original");
        if (seen != null) ImGuiUtils.ImageBox(ImageCache.Seen(seen), seen.W, seen.H, new Vector2(half, half));
        else ImGuiUtils.ImageBox(0, 0, 0, new Vector2(half, half), "not seen yet");
        ImGui.EndGroup();
        ImGui.SameLine();
        ImGui.BeginGroup();
        ImGui.TextDisabled("Your version");
        var (tex, w, h) = PackImage(pack, file.File);
        ImGuiUtils.ImageBox(tex, w, h, new Vector2(half, half));
        ImGui.EndGroup();

        ImGui.TextWrapped(file.File);
        ImGui.TextDisabled($"{w} x {h}" + (seen != null ? $"  -  original {seen.W} x {seen.H}" : ""));
        if (file.Clut != 0) ImGuiUtils.Tag("One color version only", ImGuiUtils.Gray, true);
        // Files in indexed mode get their own tag.
        if (file.Mode == TextureMode.Indexed) ImGuiUtils.Tag("Palette index image", ImGuiUtils.Gray, true);

        ImGui.Spacing();
        bool editable = pack.Editable;
        if (ImGuiUtils.Wide("Open in image editor", editable))
            PackAuthoring.OpenExternal(PackAuthoring.FullPath(pack, file.File));
        if (ImGuiUtils.Wide("Replace with another image...", editable))
        {
            ToolUi.PickFile("Images", "png,jpg,jpeg,bmp,tga", source =>
                Try("Replacing", () =>
                {
                    // The replacement keeps the file's scope: it is per version exactly when the
                    // file has a non-zero CLUT.
                    PackAuthoring.SetTexture(pack, file.Index, file.Clut, file.Clut != 0, source);
                    Say("Replaced.");
                }));
        }
        if (ImGuiUtils.Danger("Remove", editable, true))
        {
            Try("Removing", () =>
            {
                PackAuthoring.RemoveFile(pack, file.File);
                // Clears the selection after removal, because the file name no longer exists in
                // the contents.
                _texFile = null;
                Say("Removed.");
            });
        }
    }

    // ----------------------- audio preview ------------------------------

    private volatile string _playing;

    /// <summary>
    /// Starts a preview and records which button started it, so that button alone shows the stop
    /// icon.
    /// </summary>
    private void Play(string id, short[] pcm, int channels, int rate)
    {
        Audio.Preview(pcm, channels, rate);
        _playing = id;
    }

    /// <summary>
    /// Stops the preview and clears the record of which button started it.
    /// </summary>
    private void Stop()
    {
        Audio.StopPreview();
        _playing = null;
    }

    /// <summary>
    /// Draws a play or stop button and returns true on any click. It shows stop only while this
    /// id's preview is still playing, so a finished clip flips back to play. When the source gives
    /// null or empty samples, nothing starts.
    /// </summary>
    private bool PlayButton(string id, Func<(short[], int, int)?> source, string tip)
    {
        bool playing = _playing == id && Audio.PreviewPlaying;
        var label = playing ? FontSet.Or("\uF04C", "Stop") : FontSet.Or("\uF04B", "Play");
        ImGui.PushID(id);
        bool clicked = ImGui.SmallButton(label);
        ImGui.PopID();
        ImGuiUtils.Tooltip(playing ? "Stop" : tip);
        if (!clicked) return false;
        if (playing)
        {
            Stop();
            return true;
        }
        // The source is called only on a click, so audio is decoded lazily rather than every
        // frame.
        if (source() is var (pcm, channels, rate) && pcm.Length != 0) Play(id, pcm, channels, rate);
        return true;
    }

    /// <summary>
    /// The original is the sample decoded from SPU ADPCM, one channel, at its natural rate.
    /// </summary>
    private static (short[], int, int)? Original(SeenSample s) =>
        (SpuAdpcm.Decode(s.Adpcm), 1, s.NaturalRate);

    /// <summary>
    /// Reads and decodes a file from the pack. A missing file quietly gives null, while a decode
    /// error becomes a red status line and also gives null.
    /// </summary>
    private (short[], int, int)? FromPack(AssetPack pack, string file)
    {
        var bytes = pack.ReadAsset(file);
        if (bytes == null) return null;
        try
        {
            var clip = AudioClip.Decode(file, bytes);
            return (clip.Pcm, clip.Channels, clip.Rate);
        }
        catch (Exception ex)
        {
            Say("Couldn't play " + file + ": " + ex.Message, true);
            return null;
        }
    }

    // ----------------------- sounds -------------------------------------

    private int _sndView;
    /// <summary>
    /// When set, the heard list skips sounds that any pack or this pack replaces.
    /// </summary>
    private bool _sndHideDone;
    /// <summary>
    /// Hash of the selected sound, with 0 meaning nothing is selected.
    /// </summary>
    private ulong _sndHash;
    private string _sndSearch = "";

    /// <summary>
    /// Lists sound samples (heard in game, or present in this pack) in a table with length, play
    /// count, status and a play button, and shows the details of the selected one below.
    /// </summary>
    private void DrawSoundsTab(AssetPack pack)
    {
        var scale = Theme.Scale;
        var contents = Contents(pack);
        // DistinctBy keeps only the first pack entry per hash, so ToDictionary cannot fail on
        // duplicate hashes.
        var mineByHash = contents.Sounds.DistinctBy(s => s.Hash).ToDictionary(s => s.Hash);
        ImGuiUtils.Segmented("sndview", ref _sndView, new[] { "Heard in game", $"In this pack ({contents.Sounds.Count})" });
        ImGui.SameLine();
        ImGui.SetNextItemWidth(170f * scale);
        ImGui.InputTextWithHint("##sndsearch", "Search by id", ref _sndSearch, 32);
        if (_sndView == 0)
        {
            ImGui.SameLine();
            ImGui.Checkbox("Hide replaced##snd", ref _sndHideDone);
            ImGui.SameLine();
            if (ImGui.Button("Clear list##snd")) SampleRegistry.Clear();
        }

        var detailsHeight = 170f * scale;
        ImGui.BeginChild("##sndlist", new Vector2(0, -detailsHeight), ImGuiChildFlags.Borders);
        var rows = new List<(ulong Hash, SeenSample Seen, PackContents.Sound Mine)>();
        if (_sndView == 0)
        {
            // Newest first. A sound counts as replaced when any pack resolves it or this pack has
            // a file for it.
            foreach (var seen in SampleRegistry.Snapshot().OrderByDescending(s => s.FirstSeen))
            {
                bool replaced = Manager.ResolveSfx(seen.Hash) != null || mineByHash.ContainsKey(seen.Hash);
                if (_sndHideDone && replaced) continue;
                rows.Add((seen.Hash, seen, mineByHash.GetValueOrDefault(seen.Hash)));
            }
        }
        else
        {
            // In the pack view a sound may never have been heard, so its seen entry may be null
            // and its length and play count show "-".
            foreach (var sound in contents.Sounds) rows.Add((sound.Hash, SampleRegistry.Get(sound.Hash), sound));
        }
        // The hash search runs after the rows are built, on the 16-digit hex form, without case.
        rows.RemoveAll(r => _sndSearch.Length > 0 && !r.Hash.ToString("x16").Contains(_sndSearch, StringComparison.OrdinalIgnoreCase));

        if (rows.Count == 0)
        {
            ImGuiUtils.Hint(_sndView == 0 ? "Play the game and sounds will show up here." : "No sounds in this pack yet.");
        }
        else if (ImGui.BeginTable("##sounds", 5, ImGuiTableFlags.RowBg | ImGuiTableFlags.SizingStretchProp | ImGuiTableFlags.ScrollY))
        {
            // Freezes the header row so it stays visible while the table scrolls.
            ImGui.TableSetupScrollFreeze(0, 1);
            ImGui.TableSetupColumn("Sound");
            ImGui.TableSetupColumn("Length", ImGuiTableColumnFlags.WidthFixed, 70f * scale);
            ImGui.TableSetupColumn("Played", ImGuiTableColumnFlags.WidthFixed, 60f * scale);
            ImGui.TableSetupColumn("Status", ImGuiTableColumnFlags.WidthFixed, 150f * scale);
            ImGui.TableSetupColumn("", ImGuiTableColumnFlags.WidthFixed, 28f * scale);
            ImGui.TableHeadersRow();
            foreach (var (hash, seen, mine) in rows)
            {
                ImGui.TableNextRow();
                ImGui.TableNextColumn();
                // SpanAllColumns makes the whole row clickable, and AllowOverlap keeps the play
                // button in the last column clickable on top of it.
                if (ImGui.Selectable($"Sound {hash:x16}", _sndHash == hash, ImGuiSelectableFlags.SpanAllColumns | ImGuiSelectableFlags.AllowOverlap))
                    _sndHash = hash;
                ImGui.TableNextColumn();
                ImGui.TextDisabled(seen != null ? $"{seen.Seconds:0.00} s" : "-");
                ImGui.TableNextColumn();
                ImGui.TextDisabled(seen != null ? $"{seen.Hits}x" : "-");
                ImGui.TableNextColumn();
                var active = Manager.ResolveSfx(hash);
                if (mine != null) ImGuiUtils.Tag("this pack", ImGuiUtils.Green, true);
                else if (active != null) ImGuiUtils.Tag(PackName(active.PackId), ImGuiUtils.Amber, true);
                ImGui.TableNextColumn();
                // List buttons use an "o" prefix and the details buttons use "do" and "dm", so the
                // same sound in both places has separate ids and only the clicked button shows
                // stop.
                if (seen != null) PlayButton($"o{hash:x16}", () => Original(seen), "Play the original");
            }
            ImGui.EndTable();
        }
        ImGui.EndChild();
        ImGui.BeginChild("##snddetails", Vector2.Zero, ImGuiChildFlags.Borders);
        DrawSoundDetails(pack, contents);
        ImGui.EndChild();
    }

    /// <summary>
    /// Details for the selected sound: play buttons for the original and this pack's version,
    /// replace, export and remove buttons, and gain and pitch options when the pack has its own
    /// file.
    /// </summary>
    private void DrawSoundDetails(AssetPack pack, PackContents contents)
    {
        if (_sndHash == 0)
        {
            ImGuiUtils.Hint("Select a sound.");
            return;
        }
        var seen = SampleRegistry.Get(_sndHash);
        var mine = contents.Sounds.FirstOrDefault(s => s.Hash == _sndHash);
        bool editable = pack.Editable;

        ImGui.TextUnformatted($"Sound {_sndHash:x16}");
        if (seen != null)
        {
            ImGui.SameLine();
            ImGui.TextDisabled($"{seen.Seconds:0.00} s  -  about {seen.NaturalRate} Hz" + (seen.Loops ? "  -  loops" : ""));
        }
        if (seen != null) PlayButton($"do{_sndHash:x16}", () => Original(seen), "Play the original");
        if (seen != null) ImGui.SameLine();
        ImGui.TextDisabled("Original");
        if (mine != null)
        {
            ImGui.SameLine();
            PlayButton($"dm{_sndHash:x16}", () => FromPack(pack, mine.File), "Play your version");
            ImGui.SameLine();
            ImGui.TextDisabled("Yours");
        }

        // Three equal-width buttons share the row, minus two spacings.
        var width = (ImGui.GetContentRegionAvail().X - ImGui.GetStyle().ItemSpacing.X * 2) / 3;
        using (ImGuiUtils.Disabled(!editable))
        {
            if (ImGui.Button("Choose sound file...", new Vector2(width, 0)))
            {
                // The hash is copied so the picker callback replaces the sound selected at click
                // time, even if the selection changes meanwhile.
                var hash = _sndHash;
                ToolUi.PickFile("Audio", "wav,ogg", file =>
                    Try("Replacing", () =>
                    {
                        PackAuthoring.SetSound(pack, hash, file);
                        Say("Replaced.");
                    }));
            }
            ImGuiUtils.Tooltip("WAV or OGG. Stretched to the original length.");
        }
        ImGui.SameLine();
        // Exporting needs the heard original, so the button is greyed out when none was recorded.
        using (ImGuiUtils.Disabled(seen == null))
        {
            if (ImGui.Button("Save original as...", new Vector2(width, 0)) && seen != null)
            {
                ToolUi.SaveFile("WAV audio", "wav", $"{_sndHash:x16}.wav", target =>
                    Try("Saving", () =>
                    {
                        PackAuthoring.ExportOriginal(seen, target);
                        Say("Saved to " + target);
                    }));
            }
        }
        ImGui.SameLine();
        using (ImGuiUtils.Disabled(mine == null || !editable))
        {
            if (ImGuiUtils.Danger("Remove", true, false, new Vector2(width, 0)) && mine != null)
            {
                Try("Removing", () =>
                {
                    PackAuthoring.RemoveSound(pack, mine);
                    Say("Removed.");
                });
            }
        }
        // Volume and pitch options exist only for a sound file that this pack contains.
        if (mine == null) return;

        using (ImGuiUtils.Disabled(!editable))
        {
            var options = mine.Options;
            // A missing gain means 1, shown as 100 percent.
            float volume = (options?.Gain ?? 1f) * 100f;
            ImGui.SetNextItemWidth(200f * Theme.Scale);
            ImGui.SliderFloat("Volume", ref volume, 0f, 200f, "%.0f%%");
            if (ImGui.IsItemDeactivatedAfterEdit())
            {
                Try("Saving", () =>
                {
                    var entry = PackAuthoring.SoundOptions(pack, _sndHash);
                    // Values within half a percent of 100 are stored as null, meaning default.
                    // Example: 150 stores 1.5 and 100.3 stores null.
                    entry.Gain = MathF.Abs(volume - 100f) < 0.5f ? null : volume / 100f;
                    PackAuthoring.Save(pack);
                });
            }
            ImGui.SameLine();
            // A missing pitch setting means on. Only off is written, as false, and turning it back
            // on stores null.
            bool follow = options?.PitchFollow ?? true;
            if (ImGui.Checkbox("Follow the game's pitch", ref follow))
            {
                Try("Saving", () =>
                {
                    var entry = PackAuthoring.SoundOptions(pack, _sndHash);
                    entry.PitchFollow = follow ? null : false;
                    PackAuthoring.Save(pack);
                });
            }
            ImGuiUtils.Help("Off: always plays at its own speed. this is better for voices and menu sounds.");
        }
    }

    // ----------------------- music & voice ------------------------------

    private int _musView;
    /// <summary>
    /// Selected track key in "file:channel:lba" form. Empty means nothing is selected.
    /// </summary>
    private string _musKey = "";
    /// <summary>
    /// Decoded originals by key. A null value records a failed decode, so it is not retried. Both
    /// collections are guarded by locking _xaClips, because the decode task writes them.
    /// </summary>
    private readonly Dictionary<string, AudioClip> _xaClips = new Dictionary<string, AudioClip>();
    /// <summary>
    /// Keys whose decode is running, so one click starts only one task per key.
    /// </summary>
    private readonly HashSet<string> _xaDecoding = new HashSet<string>();

    /// <summary>
    /// Must produce the same text as the numeric overload below, because keys from seen streams and
    /// from pack entries are compared directly.
    /// </summary>
    private static string Key(SeenStream s) => $"{s.File}:{s.Channel}:{s.StartLba}";

    private static string Key(int file, int channel, int lba) => $"{file}:{channel}:{lba}";

    /// <summary>
    /// Lists streamed tracks (heard in game, or listed in this pack) with status and play buttons,
    /// and shows details for the selected track below.
    /// </summary>
    private void DrawMusicTab(AssetPack pack)
    {
        var scale = Theme.Scale;
        var contents = Contents(pack);
        ImGuiUtils.Segmented("musview", ref _musView, new[] { "Heard in game", $"In this pack ({contents.Music.Count})" });
        ImGui.SameLine();
        if (_musView == 0 && ImGui.Button("Clear list##mus")) XaRegistry.Clear();

        var detailsHeight = 170f * scale;
        ImGui.BeginChild("##muslist", new Vector2(0, -detailsHeight), ImGuiChildFlags.Borders);
        var rows = new List<(int File, int Channel, int Lba, SeenStream Seen, XaEntryDto Mine)>();
        if (_musView == 0)
        {
            // Most recently heard first. Each row is paired with this pack's entry for the same
            // file, channel and start sector, if any.
            foreach (var seen in XaRegistry.Snapshot().OrderByDescending(s => s.LastSeen))
                rows.Add((seen.File, seen.Channel, seen.StartLba, seen, MineFor(contents, seen.File, seen.Channel, seen.StartLba)));
        }
        else
        {
            // Pack entries with missing numbers get 0 for them.
            foreach (var entry in contents.Music)
                rows.Add((entry.FileNumber.GetValueOrDefault(), entry.Channel.GetValueOrDefault(), entry.StartLba.GetValueOrDefault(), null, entry));
        }

        if (rows.Count == 0)
        {
            ImGuiUtils.Hint(_musView == 0 ? "Play the game and streamed tracks will show up here." : "No tracks in this pack yet.");
        }
        else if (ImGui.BeginTable("##music", 5, ImGuiTableFlags.RowBg | ImGuiTableFlags.SizingStretchProp | ImGuiTableFlags.ScrollY))
        {
            ImGui.TableSetupScrollFreeze(0, 1);
            ImGui.TableSetupColumn("Track");
            ImGui.TableSetupColumn("Heard", ImGuiTableColumnFlags.WidthFixed, 70f * scale);
            ImGui.TableSetupColumn("Played", ImGuiTableColumnFlags.WidthFixed, 60f * scale);
            ImGui.TableSetupColumn("Status", ImGuiTableColumnFlags.WidthFixed, 150f * scale);
            ImGui.TableSetupColumn("", ImGuiTableColumnFlags.WidthFixed, 28f * scale);
            ImGui.TableHeadersRow();
            foreach (var (file, channel, lba, seen, mine) in rows)
            {
                var key = Key(file, channel, lba);
                ImGui.TableNextRow();
                ImGui.TableNextColumn();
                if (ImGui.Selectable($"Track {file}, channel {channel}  (sector {lba})", _musKey == key, ImGuiSelectableFlags.SpanAllColumns | ImGuiSelectableFlags.AllowOverlap))
                    _musKey = key;
                ImGui.TableNextColumn();
                ImGui.TextDisabled(seen != null ? $"{seen.Seconds:0} s" : "-");
                ImGui.TableNextColumn();
                ImGui.TextDisabled(seen != null ? $"{seen.Hits}x" : "-");
                ImGui.TableNextColumn();
                // File and channel are narrowed to bytes for the resolve call.
                var active = Manager.ResolveXa((byte)file, (byte)channel, lba);
                if (mine != null) ImGuiUtils.Tag("this pack", ImGuiUtils.Green, true);
                else if (active != null) ImGuiUtils.Tag(PackName(active.PackId), ImGuiUtils.Amber, true);
                ImGui.TableNextColumn();
                // Uses the same "x" + key id as the details button and the decode task, so every
                // button for the track shows the same play state.
                PlayButton("x" + key, () => XaOriginal(file, channel, lba), "play the original");
            }
            ImGui.EndTable();
        }
        ImGui.EndChild();
        ImGui.BeginChild("##musdetails", Vector2.Zero, ImGuiChildFlags.Borders);
        // The selection is looked up among this view's rows. When it is missing, the default tuple
        // has null Seen and Mine and the hint is shown.
        var selected = rows.FirstOrDefault(r => Key(r.File, r.Channel, r.Lba) == _musKey);
        // && binds tighter than ||, so the hint shows for an empty key or for a row with neither a
        // seen stream nor a pack entry.
        if (_musKey.Length == 0 || selected.Seen == null && selected.Mine == null) ImGuiUtils.Hint("Select a track.");
        else DrawMusicDetails(pack, selected.File, selected.Channel, selected.Lba, selected.Mine);
        ImGui.EndChild();
    }

    /// <summary>
    /// This pack's entry for exactly this file, channel and start sector, or null.
    /// </summary>
    private static XaEntryDto MineFor(PackContents contents, int file, int channel, int lba) =>
        contents.Music.FirstOrDefault(e => e.FileNumber == file && e.Channel == channel && e.StartLba == lba);

    /// <summary>
    /// Returns the cached clip when decoding has finished, or null when that decode failed. The
    /// first call starts a background decode and returns null, so nothing plays at that moment.
    /// Calls during the decode also return null without starting another task.
    /// </summary>
    private (short[], int, int)? XaOriginal(int file, int channel, int lba)
    {
        var key = Key(file, channel, lba);
        bool start;
        lock (_xaClips)
        {
            if (_xaClips.TryGetValue(key, out var clip))
                return clip != null ? (clip.Pcm, clip.Channels, clip.Rate) : null;
            // HashSet.Add returns false when the key is already decoding.
            start = _xaDecoding.Add(key);
        }
        if (start)
        {
            Say("Reading the track from the disc...");
            Task.Run(() =>
            {
                // The decode runs off the UI thread. Its result is stored even when it is null.
                var clip = XaExport.Decode(lba, (byte)file, (byte)channel, 900);
                lock (_xaClips)
                {
                    _xaClips[key] = clip;
                    _xaDecoding.Remove(key);
                }
                // Starts playback itself when decoding ends, so the click that began the decode
                // still plays. It only does so when no other preview is playing.
                if (clip != null && !Audio.PreviewPlaying)
                {
                    Audio.Preview(clip.Pcm, clip.Channels, clip.Rate);
                    // Written from the task thread, which is why _playing is volatile.
                    _playing = "x" + key;
                }
            });
        }
        return null;
    }

    /// <summary>
    /// Details for one track: play buttons, replace, export and remove buttons, and volume, loop
    /// and extend options when this pack has an entry for the track.
    /// </summary>
    private void DrawMusicDetails(AssetPack pack, int file, int channel, int lba, XaEntryDto mine)
    {
        bool editable = pack.Editable;
        ImGui.TextUnformatted($"Track {file}, channel {channel}");
        ImGui.SameLine();
        ImGui.TextDisabled($"starts at sector {lba}");
        PlayButton("x" + Key(file, channel, lba), () => XaOriginal(file, channel, lba), "Play the original");
        ImGui.SameLine();
        ImGui.TextDisabled("Original");
        // The "Yours" button needs an entry that names an audio file.
        var audio = mine?.Audio;
        if (audio != null)
        {
            ImGui.SameLine();
            PlayButton("dy" + Key(file, channel, lba), () => FromPack(pack, audio), "Play your version");
            ImGui.SameLine();
            ImGui.TextDisabled("Yours");
        }

        var width = (ImGui.GetContentRegionAvail().X - ImGui.GetStyle().ItemSpacing.X * 2) / 3;
        using (ImGuiUtils.Disabled(!editable))
        {
            if (ImGui.Button("Choose audio file...", new Vector2(width, 0)))
            {
                ToolUi.PickFile("Audio", "wav,ogg", source =>
                    Try("Replacing", () =>
                    {
                        // SetMusic takes a SeenStream, so one is built from the numbers. The
                        // selection may come from the pack view, where no seen stream exists.
                        var stream = new SeenStream { File = (byte)file, Channel = (byte)channel, StartLba = lba };
                        PackAuthoring.SetMusic(pack, stream, source);
                        Say("Replaced.");
                    }));
            }
            ImGuiUtils.Tooltip("WAV or OGG.");
        }
        ImGui.SameLine();
        // Not greyed out for read-only packs, because it writes outside the pack. Each export
        // decodes the track again instead of using the preview cache.
        if (ImGui.Button("Save original as...", new Vector2(width, 0)))
        {
            ToolUi.SaveFile("WAV audio", "wav", $"track_f{file}_c{channel}_{lba}.wav", target =>
            {
                Say("Reading the track from the disc...");
                // Runs on a background task, so it reports through Say directly. Try would not
                // catch errors thrown on that thread.
                Task.Run(() =>
                {
                    var clip = XaExport.Decode(lba, (byte)file, (byte)channel, 900);
                    if (clip == null)
                    {
                        Say("Couldn't read that track from the disc.", true);
                        return;
                    }
                    try
                    {
                        WavWriter.Write(target, clip);
                        Say("Saved to " + target);
                    }
                    catch (Exception ex)
                    {
                        Say("Saving failed: " + ex.Message, true);
                    }
                });
            });
        }
        ImGui.SameLine();
        using (ImGuiUtils.Disabled(mine == null || !editable))
        {
            if (ImGuiUtils.Danger("Remove", true, false, new Vector2(width, 0)) && mine != null)
            {
                Try("Removing", () =>
                {
                    PackAuthoring.RemoveMusic(pack, mine);
                    Say("Removed.");
                });
            }
        }
        // The remaining options edit the entry itself, so they appear only when this pack has one.
        if (mine == null) return;

        using (ImGuiUtils.Disabled(!editable))
        {
            // A missing gain means 1, shown as 100 percent.
            float volume = mine.Gain.GetValueOrDefault(1f) * 100f;
            ImGui.SetNextItemWidth(200f * Theme.Scale);
            ImGui.SliderFloat("Volume##mus", ref volume, 0f, 200f, "%.0f%%");
            if (ImGui.IsItemDeactivatedAfterEdit())
            {
                Try("Saving", () =>
                {
                    // Same rule as for sounds: within half a percent of 100 stores null, otherwise
                    // the fraction, such as 0.5 for 50.
                    mine.Gain = MathF.Abs(volume - 100f) < 0.5f ? null : volume / 100f;
                    PackAuthoring.Save(pack);
                });
            }
            ImGui.SameLine();
            bool loop = mine.Loop.GetValueOrDefault();
            if (ImGui.Checkbox("Loop", ref loop))
            {
                Try("Saving", () =>
                {
                    // On is stored as true and off as null, leaving the field out when it is at
                    // its default.
                    mine.Loop = loop ? true : null;
                    PackAuthoring.Save(pack);
                });
            }
            ImGuiUtils.Help("Restarts when your file ends.");
            ImGui.SameLine();
            bool longer = mine.Extend.GetValueOrDefault();
            if (ImGui.Checkbox("Play past the original", ref longer))
            {
                Try("Saving", () =>
                {
                    // On is stored as true and off as null, like Loop.
                    mine.Extend = longer ? true : null;
                    PackAuthoring.Save(pack);
                });
            }
            ImGuiUtils.Help("Keeps playing after the original track ends.");
        }
    }
}

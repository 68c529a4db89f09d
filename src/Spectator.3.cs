/*
 * Drives a Godot spectator view of a simulated world and the player screens layered over it.
 * _Ready loads the art and reads the user command-line arguments to pick one mode: face gallery, a
 * deferred verification, player-only, or an observer connection. _Process then polls that
 * connection one fetch at a time and hands each completed frame to Receive, which rewrites it for
 * interiors, keeps selection, chronicle history and the interpolation baseline in step, and moves
 * the camera. _Input and _UnhandledInput send keys to the player chain first and turn the
 * remaining keys, clicks, drags and the wheel into panel toggles, selection, zoom and camera
 * moves. _Draw paints the world or a title, then one open panel, then the player overlays and the
 * choice detail box on top.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;

namespace Zenvorix.Spectator;

public partial class Spectator : Node2D
{
    /// <summary>
    /// Page of the action menu. OpenChoiceDetails maps a focused row to item playerPage * 4 +
    /// choiceFocus, so each page holds four items.
    /// </summary>
    private int playerPage;

    /// <summary>
    /// Latest frame accepted by Receive, already rewritten by PresentInterior when the followed
    /// person is indoors. It stays null until the first fetch succeeds.
    /// </summary>
    public ObserverFrame Frame { get; private set; }
    public int Snapshots { get; private set; }
    /// <summary>
    /// Failed fetches, including frames rejected as older than the current one. Recoveries counts
    /// successes that arrive while disconnected after at least one failure.
    /// </summary>
    public int Failures { get; private set; }
    public int Recoveries { get; private set; }
    /// <summary>
    /// Id of the selected inhabitant. Receive clears it, and Following with it, when that person
    /// leaves the frame or is alive but not present.
    /// </summary>
    public long? Selected { get; private set; }
    public bool Following { get; private set; }
    /// <summary>
    /// Panel flags. Toggle and ClosePanels keep at most one of them open from the spectator keys,
    /// and _Draw draws only the first open one in its fixed order.
    /// </summary>
    public bool MapOpen { get; private set; }
    public bool ChronicleOpen { get; private set; }
    public bool ResidentsOpen { get; private set; }
    public bool HelpOpen { get; private set; }
    public bool LifeOpen { get; private set; }
    /// <summary>
    /// DrawnPeople is reset at the start of each normal _Draw. DrawnFrames counts only those
    /// frames, not the verification or gallery draws.
    /// </summary>
    public int DrawnPeople { get; private set; }
    public int DrawnFrames { get; private set; }
    /// <summary>
    /// Counts switches to a different WorldId after the first frame. The first frame ever received
    /// does not count.
    /// </summary>
    public int WorldChanges { get; private set; }

    /// <summary>
    /// Seconds since Receive last stored receivedAt. VisualPosition divides it by blendSeconds to
    /// glide people between frames.
    /// </summary>
    public double SnapshotAge => Time.GetTicksMsec() / 1000d - receivedAt;

    /// <summary>
    /// A connection counts as live only when the last frame is under 5 seconds old and the world
    /// minute advanced within 8 seconds. progressedAt moves only when the minute changes, so a
    /// server that keeps answering with the same minute stops counting as live after 8 seconds.
    /// </summary>
    public bool IsLive => connected
        && SnapshotAge < 5d
        && Time.GetTicksMsec() / 1000d - progressedAt < 8d;

    /// <summary>
    /// Fills choiceDetailText with a title, a blank line and a detail, and opens the box at its
    /// first page. With feedbackOnly, or when the focus is outside the visible labels, the title
    /// stays the server-reply heading and the detail comes from CurrentFeedbackDetail. Otherwise
    /// the focused label becomes the title and the detail is picked by context: the action menu
    /// item, the two fixed account warnings, or the last player message.
    /// </summary>
    private void OpenChoiceDetails(bool feedbackOnly = false)
    {
        var title = "Respuesta del servidor";
        var detail = CurrentFeedbackDetail();
        if (!feedbackOnly
            && choiceFocus >= 0
            && choiceFocus < visibleChoiceLabels.Length)
        {
            title = visibleChoiceLabels[choiceFocus];
            if (actionsOpen && playerGroup != null)
            {
                var items = RpgMenuOptions();
                // The focused row indexes into the full option list across pages. For example,
                // page 2 with focus 1 reads item 9.
                var index = playerPage * 4 + choiceFocus;
                // The option under the focus must still carry the same id as the visible key. If
                // the list shifted since it was drawn, a stale-selection notice is shown instead
                // of another option's explanation. Each item needs a string "id" property, or
                // JsonElement throws.
                if (index >= items.Length || choiceFocus >= visibleChoiceKeys.Length
                    || items[index].GetProperty("id").GetString()
                        != visibleChoiceKeys[choiceFocus])
                    detail = "Esta opción ha cambiado. Vuelve a seleccionarla antes de actuar.";
                else if (items[index].TryGetProperty("detail", out var explanation)
                    && explanation.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(explanation.GetString()))
                    detail = explanation.GetString()!;
                else
                    detail = "El servidor vuelve a comprobar los requisitos al solicitar la acción."
                        + "\n\nÚltima respuesta: " + playerMessage;
            }
            else if (AccountOpen && Playing && choiceFocus == 3)
                detail = "Abandonar es irreversible. El personaje sigue como NPC sin poder recuperarlo. La cuenta espera "
                    + WordNumber("abandonWaitDays")
                    + " días reales para crear otro. No se permite abandonar en combate."
                    + "\n\nÚltima respuesta: " + playerMessage;
            else if (AccountOpen && Playing && choiceFocus == 1)
                detail = $"Fuera de combate, tu cuerpo duerme {WordNumber("sleepHours")} horas del mundo, expuesto, y después sigue tu configuración. "
                    + "Desconectarte en combate termina esta vida con " + WordNumber("deathWaitDays") + " días reales de espera."
                    + "\n\nÚltima respuesta: " + playerMessage;
            else
                detail = playerMessage;
        }
        // Resetting the page makes a new text always start at its first page. DrawChoiceDetails
        // also clamps the page in case the text later shrinks.
        choiceDetailText = title + "\n\n" + detail;
        choiceDetailPage = 0;
        choiceDetailsOpen = true;
    }

    /// <summary>
    /// Without play, the detail is only the last server message. While playing, the menu or player
    /// status goes first and the message is appended under a heading, unless both texts are
    /// identical, in which case it appears once.
    /// </summary>
    private string CurrentFeedbackDetail()
    {
        if (!Playing)
            return playerMessage;
        var statusText = AccountOpen || actionsOpen ? MenuStatusText() : PlayerStatusText();
        return statusText == playerMessage
            ? playerMessage
            : statusText + "\n\nÚltima respuesta:\n" + playerMessage;
    }

    /// <summary>
    /// Greedy word wrap at 466 pixels for size-11 glyphs, done paragraph by paragraph on '\n'.
    /// Every paragraph ends with its own line, so an empty paragraph yields an empty line. For
    /// example, the "title\n\ndetail" shape from OpenChoiceDetails gives the title, a blank line
    /// and then the wrapped detail. Runs of spaces collapse to single spaces.
    /// </summary>
    private List<string> ChoiceDetailLines(string text)
    {
        var lines = new List<string>();
        const float width = 466f;
        const int glyphs = 11;
        foreach (var paragraph in text.Split('\n'))
        {
            var current = "";
            foreach (var word in paragraph.Split(' ',
                System.StringSplitOptions.RemoveEmptyEntries))
            {
                var wordWidth = TextWidth(word, glyphs);
                var candidate = current.Length == 0
                    ? word
                    : current + " " + word;
                // A word too wide for any line first flushes the line in progress, then is cut
                // into width-sized pieces by SplitTextToWidth. The next word starts a fresh line.
                if (wordWidth > width)
                {
                    if (current.Length > 0)
                    {
                        lines.Add(current);
                        current = "";
                    }
                    foreach (var part in SplitTextToWidth(word, width, glyphs))
                        lines.Add(part);
                }
                else if (current.Length > 0 && TextWidth(candidate, glyphs) > width)
                {
                    // Adding the word would overflow, so the built line is emitted and the word
                    // opens the next one. The length check keeps a fitting first word from pushing
                    // an empty line.
                    lines.Add(current);
                    current = word;
                }
                else
                    current = candidate;
            }
            // Adds the paragraph's last line, which is empty for an empty paragraph.
            lines.Add(current);
        }
        return lines;
    }

    /// <summary>
    /// Draws the open detail box with 11 lines per page, 14 pixels apart from y 99, so the last row
    /// sits at y 239 above the footer at 277. Q and R, named in the footer, step choiceDetailPage
    /// elsewhere; here it is only clamped.
    /// </summary>
    private void DrawChoiceDetails()
    {
        if (!choiceDetailsOpen)
            return;
        Panel(new Rect2(64, 58, 512, 224));
        Text(new Vector2(80, 78), "DETALLE", Gold, 14);
        var lines = ChoiceDetailLines(choiceDetailText);
        var linesPerPage = 11;
        // Integer ceiling division with a floor of one page. For example, 23 lines give (23 + 10)
        // / 11 = 3 pages, and 0 lines still give 1.
        var pages = System.Math.Max(1,
            (lines.Count + linesPerPage - 1) / linesPerPage);
        // Keeps a page index stepped past the end, or left over from a longer text, inside 0 to
        // pages - 1.
        choiceDetailPage = System.Math.Clamp(choiceDetailPage, 0, pages - 1);
        foreach (var item in lines.Skip(choiceDetailPage * linesPerPage)
            .Take(linesPerPage).Select((line, index) => (line, index)))
            Text(new Vector2(80, 99 + item.index * 14), item.line, Paper, 11);
        Text(new Vector2(80, 277), $"{choiceDetailPage + 1}/{pages} · Q/R: leer · F / Esc / Enter: volver",
            Muted, 9);
    }

    /// <summary>
    /// Reads a JSON report that another process may still hold open, retrying like the command file.
    /// </summary>
    private static async Task<T> LoadReport<T>(string path, int attempts = 40) =>
        JsonSerializer.Deserialize<T>(await SessionCommandFile.ReadAsync(path, attempts));

    /// <summary>
    /// Loads a report page, then checks both detail variants. The overview must contain the report
    /// title, the server-reply heading and the state text, and every wrapped line of both must fit
    /// the 466-pixel width that ChoiceDetailLines uses.
    /// </summary>
    private async Task VerifyChoiceClarity(
        List<string> checks,
        string report)
    {
        // The report must hold "title" and "stateText" properties, or GetProperty throws before
        // any check is recorded.
        var page = await LoadReport<System.Text.Json.JsonElement>(report, 40);
        var title = page.GetProperty("title").GetString();
        var stateText = page.GetProperty("stateText").GetString();
        // Builds the feedback-only text first and copies it, because the full variant opened next
        // overwrites choiceDetailText. Both calls leave the detail box open at page 0.
        OpenChoiceDetails(true);
        var overviewText = choiceDetailText;
        var overview = ChoiceDetailLines(overviewText);
        OpenChoiceDetails();
        var englishDetail = ChoiceDetailLines(choiceDetailText);
        // Every line of both wrapped texts is measured again at size 11 against 466 pixels. A
        // single overflowing piece fails the check.
        var passed = title is not null
            && overviewText.Contains(title)
            && overviewText.Contains("Respuesta del servidor")
            && overviewText.Contains(stateText!)
            && overview.All(line => TextWidth(line, 11) <= 466)
            && englishDetail.All(line => TextWidth(line, 11) <= 466);
        // Records one key=value line: MISSING when the report has no title, otherwise ok or
        // FAILED.
        checks.Add($"opcion_seleccionable={(title is null ? "MISSING" : passed ? "ok" : "FAILED")}");
    }

    /// <summary>
    /// Sets up rendering, loads all art, then picks exactly one start-up mode from the user
    /// command-line arguments. Each mode that returns early skips everything after it, and the
    /// order of checks is the precedence. Verification starts go through CallDeferred, so they run
    /// later in the frame, after _Ready has returned.
    /// </summary>
    public override void _Ready()
    {
        TextureFilter = TextureFilterEnum.Nearest;
        Engine.MaxFps = 60;
        font = new SystemFont
        {
            FontNames = new[] { "Consolas", "DejaVu Sans Mono" },
            AllowSystemFallback = true
        };
        // The props atlas has 4 columns. Cells 8 through 13 are then rebuilt by CleanCharacterCell
        // to drop slivers bleeding in from neighbouring cells.
        LoadAtlas("res://assets/village-atlas.png", props, 4);
        for (var cell = 8; cell <= 13; cell++)
            props[cell] = CleanCharacterCell(props[cell]);
        LoadAtlas("res://assets/ground-v2.png", terrain, 2);
        LoadValdeluzArt();
        LoadExteriorArt();
        LoadInfantAssets();
        LoadAgeArtwork();
        LoadPoseArtwork();
        LoadWalkingArtwork();
        LoadNaturalArtwork();
        LoadActivityIcons();
        LoadWorldProps();
        LoadBuildingArt();
        const string galleryHeader = "--faces-gallery=";
        // Takes the text after the "--faces-gallery=" prefix as the output path. For example,
        // "--faces-gallery=out" gives "out". A null result means no gallery.
        faceGalleryOutput = OS.GetCmdlineUserArgs()
            .FirstOrDefault(value => value.StartsWith(galleryHeader, System.StringComparison.Ordinal))
            ?[galleryHeader.Length..];
        // Gallery mode returns before the search field is created. That is why _Process, _Input,
        // _UnhandledInput and _Draw all test faceGalleryOutput before touching anything else.
        if (faceGalleryOutput != null)
        {
            CallDeferred("StartFaceGallery");
            return;
        }
        // Hidden search box for the residents panel. Editing it sends the list back to its first
        // row, because residentOffset would otherwise point past the filtered results.
        search = new LineEdit
        {
            Position = new Vector2(20, 69),
            Size = new Vector2(226, 22),
            PlaceholderText = "Buscar habitante…",
            Visible = false
        };
        search.AddThemeFontSizeOverride("font_size", 12);
        search.TextChanged += _ => residentOffset = 0;
        AddChild(search);
        SetupPlayer();
        var arguments = OS.GetCmdlineUserArgs();
        if (arguments.Any(value => value.StartsWith("--verify-family=")))
        {
            // Each verification mode below releases any player connection and sets it to null
            // before its deferred start.
            playerConnection?.Dispose();
            playerConnection = null;
            CallDeferred(MethodName.StartFamilyVerification);
            return;
        }
        if (arguments.Any(value => value.StartsWith("--verify-natural-visual=")))
        {
            playerConnection?.Dispose();
            playerConnection = null;
            CallDeferred(MethodName.StartNaturalVisualVerification);
            return;
        }
        if (arguments.Any(value => value.StartsWith("--verify-agency=")))
        {
            playerConnection?.Dispose();
            playerConnection = null;
            CallDeferred(MethodName.StartAgencyVerification);
            return;
        }
        if (arguments.Any(value => value.StartsWith("--verify-interior=")))
        {
            playerConnection?.Dispose();
            playerConnection = null;
            CallDeferred(MethodName.StartInteriorVerification);
            return;
        }
        if (arguments.Any(value => value.StartsWith("--verify-nursery=")))
        {
            playerConnection?.Dispose();
            playerConnection = null;
            CallDeferred(MethodName.StartNurseryVerification);
            return;
        }
        // Player-only with a session check opens the account view and goes straight to that
        // verification, with no observer connection.
        playerOnly = arguments.Contains("--player-only");
        if (playerOnly
            && arguments.Any(value => value.StartsWith("--verify-session=", System.StringComparison.Ordinal)))
        {
            AccountOpen = true;
            CallDeferred(MethodName.StartSessionVerification);
            return;
        }
        var startupReport = arguments.Any(value =>
            value.StartsWith("--verify-startup-report=", System.StringComparison.Ordinal));
        // Plain player-only mode also builds no observer connection, so connection stays null and
        // _Process never polls. It may still run the start-up report check.
        if (playerOnly)
        {
            AccountOpen = true;
            ConnectionState = "Consulta tu cuenta para entrar al mundo.";
            if (startupReport)
                CallDeferred(MethodName.StartStartupVerification);
            return;
        }
        try
        {
            // The address defaults to the loopback port 5088. The token file comes from a
            // different variable for https addresses, and falls back to an empty path when that
            // variable is unset.
            var address = System.Environment.GetEnvironmentVariable("ZENVORIX_OBSERVER_URL")
                ?? "http://127.0.0.1:5088";
            var tokenFile = System.Environment.GetEnvironmentVariable(
                address.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)
                    ? "ZENVORIX_OBSERVER_TOKEN_FILE"
                    : "ZENVORIX_ADMIN_TOKEN_FILE") ?? "";
            connection = new ObserverConnection(address, tokenFile);
        }
        catch (System.Exception error) when (error is System.IO.InvalidDataException
            or System.IO.IOException
            or System.Security.Cryptography.CryptographicException)
        {
            ConnectionState = "Dirección o CA autorizada inválida. Revisa el lanzador.";
        }
        // The start-up report takes precedence over the other report checks. Those two are not
        // exclusive, so both can be deferred in one run.
        if (startupReport)
        {
            CallDeferred(MethodName.StartStartupVerification);
            return;
        }
        if (arguments.Any(value => value.StartsWith("--verify-report=")))
            CallDeferred(MethodName.StartVerification);
        if (arguments.Any(value => value.StartsWith("--verify-player-report=")))
            CallDeferred(MethodName.StartPlayerVerification);
    }

    /// <summary>
    /// Slices an atlas into square cells of side atlas width / columns, row-major, filling every
    /// slot of destination. For example, a 256-pixel-wide atlas with 4 columns gives 64-pixel
    /// cells, and index 5 sits at (64, 64). A null load throws.
    /// </summary>
    private static void LoadAtlas(string path, Texture2D[] destination, int columns)
    {
        var atlas = GD.Load<Texture2D>(path)
            ?? throw new System.IO.InvalidDataException("Falta un recurso visual");
        var cell = (float)atlas.GetWidth() / columns;
        for (var index = 0; index < destination.Length; index++)
            destination[index] = new AtlasTexture
            {
                Atlas = atlas,
                Region = new Rect2(index % columns * cell, index / columns * cell, cell, cell),
                FilterClip = true
            };
    }

    /// <summary>
    /// Clears each 4-connected patch of visible pixels that touches the cell border and has fewer
    /// than 16 pixels, such as a sliver of a neighbouring atlas cell. Larger patches and all other
    /// pixels come back byte for byte.
    /// </summary>
    private static Texture2D CleanCharacterCell(Texture2D cell)
    {
        using var image = cell.GetImage();
        // RGBA8 makes every pixel 4 bytes with alpha at offset 3, which the indexing below relies
        // on.
        image.Convert(Image.Format.Rgba8);
        int width = image.GetWidth(), height = image.GetHeight();
        var rgba = image.GetData();
        var seen = new bool[width * height];
        // Only visible, unvisited border pixels start a patch. The flood fill then follows the
        // patch inward, so interior pixels joined to a border patch belong to it.
        for (var start = 0; start < seen.Length; start++)
        {
            int x = start % width, y = start / width;
            if (seen[start] || rgba[start * 4 + 3] == 0 || x > 0 && y > 0 && x < width - 1 && y < height - 1) continue;
            var patch = new List<int> { start };
            seen[start] = true;
            // Breadth-first fill that grows the list while it walks it. The seen flags ensure each
            // pixel joins only one patch.
            for (var i = 0; i < patch.Count; i++)
            {
                x = patch[i] % width; y = patch[i] / width;
                // Out-of-bounds neighbours become -1, so a fill at the left edge never wraps onto
                // the previous row.
                foreach (var next in new[] { x > 0 ? patch[i] - 1 : -1, x + 1 < width ? patch[i] + 1 : -1, y > 0 ? patch[i] - width : -1, y + 1 < height ? patch[i] + width : -1 })
                    if (next >= 0 && !seen[next] && rgba[next * 4 + 3] > 0) { seen[next] = true; patch.Add(next); }
            }
            // Zeroing all four bytes makes the pixel fully transparent. Patches of 16 pixels or
            // more keep their bytes.
            if (patch.Count < 16) foreach (var index in patch) System.Array.Clear(rgba, index * 4, 4);
        }
        // A new texture built from the edited bytes, with no mipmaps.
        using var cleaned = Image.CreateFromData(width, height, false, Image.Format.Rgba8, rgba);
        return ImageTexture.CreateFromImage(cleaned);
    }

    /// <summary>
    /// Runs the per-frame spectator step: measurements and animation time, then one observer fetch
    /// in flight at a time, then keyboard panning and follow smoothing, and a redraw request every
    /// frame.
    /// </summary>
    public override void _Process(double delta)
    {
        if (faceGalleryOutput != null)
        {
            QueueRedraw();
            return;
        }
        clientMeasurements.Record(delta, Snapshots, Frame?.Summary.Minute ?? -1L);
        animation += (float)delta;
        // When ProcessPlayer returns true, the player view owns this frame: no polling and no
        // spectator camera movement happen.
        if (ProcessPlayer(delta))
        {
            search.Visible = false;
            QueueRedraw();
            return;
        }
        var now = Time.GetTicksMsec() / 1000d;
        // Only a completed task is read, so the main thread never blocks. GetAwaiter().GetResult()
        // rethrows the fetch's own exception into the catch below.
        if (pending?.IsCompleted ?? false)
        {
            try
            {
                var incoming = pending.GetAwaiter().GetResult();
                // In the same world, a frame with an earlier minute is stale. Throwing routes it
                // through the failure path, so it counts as a failure and is never shown.
                if (Frame != null
                    && Frame.Summary.WorldId == incoming.Summary.WorldId
                    && incoming.Summary.Minute < Frame.Summary.Minute)
                    throw new ObserverException("Vista atrasada. Esperando una confirmación reciente.");
                if (Failures > 0 && !connected)
                    Recoveries++;
                Receive(incoming, now);
                connected = true;
                ConnectionState = "En directo";
                // A success schedules the next poll one second later, and a failure two seconds
                // later.
                nextPoll = now + 1d;
            }
            catch (System.Exception error) when (error is ObserverException
                or System.Net.Http.HttpRequestException
                or System.OperationCanceledException
                or System.IO.IOException
                or System.UnauthorizedAccessException)
            {
                Failures++;
                connected = false;
                ConnectionState = error is ObserverException
                    ? error.Message
                    : "Sin conexión. Reintentando…";
                nextPoll = now + 2d;
            }
            // Cleared on both paths, so the check below can start the next fetch when its time
            // comes.
            pending = null;
        }
        // Fetches observe the shutdown token, which _ExitTree cancels.
        if (connection != null && pending == null && now >= nextPoll)
            pending = connection.Fetch(shutdown.Token);
        // WASD or the arrow keys pan only when no panel is open and the search box has no focus,
        // so typed names never move the camera.
        if (!search.HasFocus() && !HelpOpen && !ResidentsOpen && !MapOpen && !ChronicleOpen && !LifeOpen)
        {
            var right = Input.IsPhysicalKeyPressed(Key.D) || Input.IsPhysicalKeyPressed(Key.Right) ? 1 : 0;
            var left = Input.IsPhysicalKeyPressed(Key.A) || Input.IsPhysicalKeyPressed(Key.Left) ? 1 : 0;
            var down = Input.IsPhysicalKeyPressed(Key.S) || Input.IsPhysicalKeyPressed(Key.Down) ? 1 : 0;
            var up = Input.IsPhysicalKeyPressed(Key.W) || Input.IsPhysicalKeyPressed(Key.Up) ? 1 : 0;
            var direction = new Vector2(right - left, down - up);
            if (direction.LengthSquared() > 0f)
            {
                Following = false;
                // Normalizing keeps diagonals from moving faster. Dividing by Zoom keeps screen
                // speed constant: 12 tiles per second at zoom 1 and 6 at zoom 2 both cover 384
                // pixels per second. Any pan ends following.
                Camera += direction.Normalized() * (float)delta * 12f / Zoom;
                ClampCamera();
            }
        }
        if (Following)
        {
            var person = SelectedPerson();
            if (person != null)
            {
                // Frame-rate-independent smoothing. At 60 fps, 1 - e^(-8/60) ≈ 0.125, so the
                // camera covers about an eighth of the remaining gap each frame.
                Camera = Camera.Lerp(FollowCameraTarget(VisualPosition(person)),
                    1f - System.MathF.Exp(-(float)delta * 8f));
                ClampCamera();
            }
        }
        search.Visible = ResidentsOpen;
        QueueRedraw();
    }

    /// <summary>
    /// Accepts one frame. The interior rewrite comes first so that everything below sees the
    /// presented frame. The steps then refresh interpolation baselines, reset state on a world
    /// change, record timing, append chronicle events and drop a selection that is no longer
    /// visible.
    /// </summary>
    private void Receive(ObserverFrame incoming, double now)
    {
        incoming = PresentInterior(incoming);
        ObserveVisibleLife(incoming, now);
        // With no frame yet, both comparisons come out false, so the first frame is handled as a
        // new world and a new region.
        var sameWorld = Frame?.Summary.WorldId == incoming.Summary.WorldId;
        var sameRegion = Frame?.Region.Id == incoming.Region.Id;
        if (!sameRegion)
            Camera = new Vector2(incoming.Region.Width / 2f, incoming.Region.Height / 2f);
        // Old positions are kept for interpolation only within the same world and region.
        // Otherwise people would glide across unrelated coordinates.
        previous.Clear();
        if (sameWorld && sameRegion && Frame != null)
            foreach (var person in Frame.People)
                previous[person.Id] = person.Position;
        if (!sameWorld)
        {
            if (Frame != null)
                WorldChanges++;
            Selected = null;
            Following = false;
            history.Clear();
            lastSequence = 0;
            // A new world starts at its first settlement, or at the region centre when there is
            // none.
            var town = incoming.Summary.Settlements.FirstOrDefault();
            Camera = town == null
                ? new Vector2(incoming.Region.Width / 2f, incoming.Region.Height / 2f)
                : new Vector2(town.X, town.Y);
        }
        if (!sameWorld || Frame?.Summary.Minute != incoming.Summary.Minute)
            progressedAt = now;
        // The gap since the previous frame, clamped to 0.1 to 3 seconds, becomes the glide time.
        // It must be read before receivedAt is overwritten. For example, frames 1 second apart
        // make people move over about 1 second.
        blendSeconds = System.Math.Clamp(now - receivedAt, 0.1, 3d);
        receivedAt = now;
        Frame = incoming;
        Snapshots++;
        // This runs after Frame is set, because FollowCameraTarget reads the new interior's size.
        if (!sameRegion && incoming.Interior != null)
            Camera = FollowCameraTarget(SelectedPerson()?.Position ?? Camera);
        // Only unseen, whitelisted events are appended, in sequence order.
        foreach (var worldEvent in incoming.Events
            .Where(item => item.Sequence > lastSequence && WorthShowing(item.Kind))
            .OrderBy(item => item.Sequence))
            history.Add(worldEvent);
        // lastSequence jumps to the frame's summary sequence, so later events numbered at or below
        // it are skipped.
        lastSequence = System.Math.Max(lastSequence, incoming.Summary.Sequence);
        // History keeps the newest 200 events. The chronicle offset is then clamped so its nine
        // visible rows stay filled.
        if (history.Count > 200)
            history.RemoveRange(0, history.Count - 200);
        chronicleOffset = System.Math.Min(chronicleOffset, System.Math.Max(0, history.Count - 9));
        if (Selected.HasValue
            && (incoming.People.All(person => person.Id != Selected)
                || incoming.People.Any(person => person.Id == Selected && person.Alive && !person.Present)))
        {
            Selected = null;
            Following = false;
        }
        ClampCamera();
    }

    /// <summary>
    /// While the followed person is inside a house that the frame describes, the exterior frame is
    /// presented as that house's interior: the room spans its walls, and only the people in the
    /// house remain, at their room coordinates. A frame that is already an interior passes as is.
    /// </summary>
    private ObserverFrame PresentInterior(ObserverFrame incoming)
    {
        // An interior is presented only while following someone. The house comes from the followed
        // person's systems data.
        var house = Following
            ? incoming.People.Find(person => person.Id == Selected)?.Systems.InsideHouseId
            : null;
        var interior = incoming.Interior == null
            ? incoming.Interiors.Find(room => room.Id == house)
            : null;
        if (interior == null)
            return incoming;
        // Only occupants of that house remain, and their coordinates are overwritten with room
        // coordinates.
        var people = incoming.People.FindAll(person => person.Systems.InsideHouseId == house);
        foreach (var person in people)
        {
            person.X = person.Systems.RoomX;
            person.Y = person.Systems.RoomY;
        }
        // The region spans the walls: the largest wall coordinate plus one. For example, walls
        // reaching x 9 give a width of 10. The "interior:" id makes Receive treat entering and
        // leaving as region changes.
        return new ObserverFrame
        {
            Interior = interior,
            Protocol = incoming.Protocol,
            Summary = incoming.Summary,
            Region = new Region
            {
                Id = "interior:" + interior.Id,
                Width = interior.Walls.Max(wall => wall.X) + 1,
                Height = interior.Walls.Max(wall => wall.Y) + 1
            },
            People = people,
            Buildings = incoming.Buildings,
            Events = incoming.Events
        };
    }

    /// <summary>
    /// Whitelist of event kinds that enter the chronicle history. Receive drops every other kind.
    /// </summary>
    private static bool WorthShowing(string kind) => kind is
        "nacimiento_npc" or "pareja_formada" or "muerte" or "visita" or "matrimonio"
        or "compromiso_matrimonial" or "tecnologia_descubierta" or "embarazo"
        or "poblado_fundado" or "campo_preparado" or "proyecto_poblado" or "gobierno_elegido"
        or "combate_iniciado" or "acuerdo_separacion" or "separacion_vecinal"
        or "decision_cotidiana" or "combate_terminado" or "enfermedad_resuelta"
        or "aspiracion_cumplida" or "tratamiento" or "cosecha" or "conspiracion_denunciada";

    private Inhabitant SelectedPerson() =>
        Frame?.People.FirstOrDefault(person => person.Id == Selected);

    /// <summary>
    /// Interpolates from the previous frame's position to the current one by SnapshotAge /
    /// blendSeconds. For example, with a 1-second blend, 0.25 seconds after a frame the person is a
    /// quarter of the way there. People who are new, or seen while disconnected, snap to their
    /// current position.
    /// </summary>
    private Vector2 VisualPosition(Inhabitant person)
    {
        if (!previous.TryGetValue(person.Id, out var from) || !connected)
            return person.Position;
        return from.Lerp(person.Position,
            (float)System.Math.Clamp(SnapshotAge / blendSeconds, 0d, 1d));
    }

    /// <summary>
    /// Keeps the camera on a tile inside the region, from 0 to Width - 1 and 0 to Height - 1.
    /// Without a frame the camera is left as it is.
    /// </summary>
    private void ClampCamera()
    {
        if (Frame != null)
            Camera = Camera.Clamp(Vector2.Zero,
                new Vector2(Frame.Region.Width - 1, Frame.Region.Height - 1));
    }

    // A tile is 32 pixels times Zoom, and the camera's world point sits at the centre of
    // SceneArea, (320, 157).
    private Vector2 ToScreen(Vector2 world) =>
        SceneArea.GetCenter() + (world - Camera) * 32f * Zoom;

    /// <summary>
    /// Inverse of ToScreen. For example, at zoom 1, a point 64 pixels right of the scene centre is
    /// 2 tiles right of Camera.
    /// </summary>
    private Vector2 ToWorld(Vector2 screen) =>
        Camera + (screen - SceneArea.GetCenter()) / (32f * Zoom);

    /// <summary>
    /// Outdoors the camera goes to the followed position. Inside, each axis of a room that fits
    /// the scene is held at the room's centre, so the room does not slide while its occupant moves.
    /// </summary>
    private Vector2 FollowCameraTarget(Vector2 position)
    {
        if (Frame?.Interior == null)
            return position;
        // The view is the scene size in tiles at the current zoom. For example, a room with Width
        // 9 (room.X 8) in a view 12 tiles wide fixes the camera x at 4.
        Vector2 room = new(Frame.Region.Width - 1, Frame.Region.Height - 1), view = SceneArea.Size / (32f * Zoom);
        return new Vector2(room.X < view.X ? room.X / 2 : position.X, room.Y < view.Y ? room.Y / 2 : position.Y);
    }

    /// <summary>
    /// Living, present people whose names contain the search text, case-insensitively. An empty
    /// search matches everyone. They are sorted by name, then id, so N and the row clicks see a
    /// stable order. Without a frame the list is empty.
    /// </summary>
    private List<Inhabitant> Residents() =>
        Frame?.People
            .Where(person => person.Alive && person.Present
                && person.Name.Contains(search.Text, System.StringComparison.OrdinalIgnoreCase))
            .OrderBy(person => person.Name, System.StringComparer.OrdinalIgnoreCase)
            .ThenBy(person => person.Id)
            .ToList()
        ?? new List<Inhabitant>();

    /// <summary>
    /// The selection is stored even when the id is absent from the frame. The camera jumps only
    /// when the person is found, and every panel closes.
    /// </summary>
    private void Select(long id)
    {
        Selected = id;
        var person = SelectedPerson();
        if (person != null)
        {
            Camera = person.Position;
            ClampCamera();
        }
        ClosePanels();
    }

    private void ClosePanels()
    {
        // Also takes the focus off the search box. _Process then hides it, because it shows the
        // box only while ResidentsOpen.
        ResidentsOpen = MapOpen = ChronicleOpen = HelpOpen = LifeOpen = false;
        search.ReleaseFocus();
    }

    private void ToggleResidents()
    {
        // Read before ClosePanels clears the flag, so the key toggles.
        var open = !ResidentsOpen;
        ClosePanels();
        // The search field takes the typing as the list opens, so names never reach the panel keys.
        ResidentsOpen = search.Visible = open;
        if (open)
            search.GrabFocus();
        // Any open or close starts the list at its first row.
        residentOffset = 0;
    }

    /// <summary>
    /// _Input sees keys before GUI controls. J reaches the player chain except while a name or
    /// search field has focus, so J can still be typed there. Escape goes to the player chain while
    /// playing or with the account open, and otherwise closes panels.
    /// </summary>
    public override void _Input(InputEvent input)
    {
        if (faceGalleryOutput != null)
            return;
        // Pointer events over the glyph canvas are consumed only when RpgPointer reports it used
        // them.
        if (Playing && glyphOpen
            && input is InputEventMouseButton or InputEventMouseMotion
            && RpgPointer(input))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        if (input is InputEventKey { Pressed: true, Echo: false } key)
        {
            if (key.Keycode == Key.J && !playerName.HasFocus() && !search.HasFocus()
                || key.Keycode == Key.Escape && (Playing || AccountOpen))
            {
                PlayerKey(input);
                GetViewport().SetInputAsHandled();
                return;
            }
            if (key.Keycode == Key.Escape
                || key.Keycode == Key.Tab && ResidentsOpen && search.HasFocus())
            {
                ClosePanels();
                GetViewport().SetInputAsHandled();
            }
        }
    }

    /// <summary>
    /// What the focused text fields and _Input leave. A key goes first through the player chain
    /// (PlayerKey); while playing or with the account open it never reaches the spectator. A click on
    /// a button or row becomes the key it stands for, so each control keeps one path. Right-drag and
    /// the wheel move the free camera: the spectator's with no panel open, or the nursery overview.
    /// </summary>
    public override void _UnhandledInput(InputEvent input)
    {
        if (faceGalleryOutput != null)
            return;
        // The free camera is available only to the spectator with no panel open, or in the nursery
        // overview while playing.
        var free = Playing ? nurseryOverview && CameraInputAvailable
            : !AccountOpen && !ResidentsOpen && !MapOpen && !ChronicleOpen && !HelpOpen && !LifeOpen;
        // Closing everything before flipping makes opening one panel shut the others. Pressing the
        // same key again closes it.
        bool Toggle(bool open)
        {
            ClosePanels();
            return !open;
        }
        void Press(Key key)
        {
            // The player chain sees the key first. While playing or with the account open,
            // spectator shortcuts never run.
            if (PlayerKey(new InputEventKey { Keycode = key, Pressed = true }) || Playing || AccountOpen)
                return;
            switch (key)
            {
                case Key.Tab: ToggleResidents(); break;
                case Key.M: MapOpen = Toggle(MapOpen); break;
                case Key.C: ChronicleOpen = Toggle(ChronicleOpen); break;
                case Key.H: HelpOpen = Toggle(HelpOpen); break;
                // Life and follow turn on only with someone selected. Pressing either key again
                // turns it off.
                case Key.I: LifeOpen = Toggle(LifeOpen) && SelectedPerson() != null; break;
                case Key.F: Following = !Following && SelectedPerson() != null; break;
                case Key.N:
                    // The next resident in list order, wrapping; with nobody selected, the first.
                    var residents = Residents();
                    if (residents.Count > 0)
                        Select(residents[(residents.FindIndex(person => person.Id == Selected) + 1) % residents.Count].Id);
                    break;
                // Keys 1 to 3 center on settlements 0 to 2.
                case Key.Key1 or Key.Key2 or Key.Key3: CenterTown((int)(key - Key.Key1)); break;
                // The guard applies to every key in this case, so zoom keys do nothing unless the
                // camera is free. The factors 1.25 and 0.8 undo each other.
                case Key.Plus or Key.Equal or Key.KpAdd or Key.Minus or Key.KpSubtract when free:
                    ChangeZoom(key is Key.Minus or Key.KpSubtract ? .8f : 1.25f, GetViewport().GetMousePosition());
                    break;
            }
        }
        if (input is InputEventKey { Pressed: true, Echo: false } pressed)
        {
            // Space opens and closes a glyph stroke at the pointer, as the button would.
            if (pressed.Keycode == Key.Space && Playing && glyphOpen)
                RpgPointer(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = painting == null, Position = paint.Position });
            else
                Press(pressed.Keycode);
        }
        else if (input is InputEventMouseMotion motion && dragging)
        {
            // The pixel delta is converted to tiles and subtracted, so the world moves with the
            // pointer.
            Camera -= motion.Relative / (32f * Zoom);
            Following = false;
            ClampCamera();
        }
        else if (input is InputEventMouseButton { ButtonIndex: MouseButton.Right } right)
            dragging = right.Pressed && free;
        else if (input is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } wheel)
        {
            var down = wheel.ButtonIndex == MouseButton.WheelDown;
            if (ChronicleOpen)
                chronicleOffset = System.Math.Clamp(chronicleOffset + (down ? 1 : -1), 0, System.Math.Max(0, history.Count - 9));
            else if (free)
                ChangeZoom(down ? .8f : 1.25f, wheel.Position);
        }
        else if (input is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } click)
        {
            var at = click.Position;
            var world = ToWorld(at);
            // Four 154-pixel buttons every 158 pixels from x 6, spanning y 333 to 355. For
            // example, x 170 gives button 1. The rectangle test rejects the 4-pixel gaps.
            var button = (int)((at.X - 6) / 158);
            var onButton = button < 4 && new Rect2(6 + button * 158, 333, 154, 22).HasPoint(at);
            // People stand on their position, so the click is measured half a tile lower.
            float Reach(Inhabitant person) => VisualPosition(person).DistanceTo(world + new Vector2(0, .5f));
            // The nearest living, present person within one tile, or 0 for nobody. The person == 0
            // case is not selectable below.
            var person = Frame?.People.Where(p => p.Alive && p.Present && Reach(p) < 1).MinBy(Reach)?.Id ?? 0;
            if (Playing || AccountOpen)
            {
                // A click on a trade field is the field's; any other click takes the focus off the
                // text fields, so the panel keys work again.
                if (choiceDetailsOpen || AgencyTextAt(at))
                    return;
                GetViewport().GuiReleaseFocus();
                if (agencyPanel == "obra" && BlueprintArea.HasPoint(at))
                {
                    // Blueprint cells are square, sized by the larger build dimension, and clicks
                    // outside the build grid are ignored.
                    var cell = (Vector2I)((at - BlueprintArea.Position) / (BlueprintArea.Size.X / System.Math.Max(buildWidth, buildHeight)));
                    if (cell.X < buildWidth && cell.Y < buildHeight)
                        buildAt = cell;
                }
                else if ((AccountOpen || actionsOpen || agencyPanel != null || tacticsGroup != null) && ChoiceRows.HasPoint(at))
                    Press(NumberedKey((int)((at.Y - ChoiceRows.Position.Y) / 30)));
                else if (ActionPageCount > 1 && (ActionPreviousPage.HasPoint(at) || ActionNextPage.HasPoint(at)))
                    ChangeActionPage(ActionPreviousPage.HasPoint(at) ? -1 : 1);
                else if (onButton && CameraInputAvailable && tacticsGroup == null)
                    PlayerSelect(button);
                else if (!SceneArea.HasPoint(at))
                    return;
                else if (aimedSheet > 0)
                    PickAimedSpell(person, (int)world.X, (int)world.Y);
                else if (aimedCombatMove != null)
                    CombatOrder(aimedCombatMove, 0, 0, (int)world.X, (int)world.Y);
                else if (buildAiming)
                {
                    buildAt = new Vector2I((int)world.X, (int)world.Y);
                    buildAiming = false;
                    SubmitBuild();
                }
            }
            else if (onButton)
                Press(new[] { Key.Tab, Key.F, Key.M, Key.C }[button]);
            else if (new Rect2(612, 4, 20, 20).HasPoint(at))
                Press(Key.H);
            else if (MapOpen && Frame != null && MapArea.HasPoint(at))
            {
                // The click's fraction of the map area, times the region size, gives the tile. For
                // example, the centre of the map lands in the middle of the region.
                Camera = (at - MapArea.Position) / MapArea.Size * new Vector2(Frame.Region.Width, Frame.Region.Height);
                Following = false;
                ClampCamera();
            }
            else if (ResidentsOpen && at.X < 256 && at.Y >= 95)
            {
                // Eleven 15-pixel rows from y 95, then the pager: its left half goes back a page.
                var residents = Residents();
                // Rows map to residents through the current page offset.
                var row = residentOffset + (int)((at.Y - 95) / 15);
                if (at.Y >= 260)
                    residentOffset = System.Math.Clamp(residentOffset + (at.X < 133 ? -11 : 11), 0, System.Math.Max(0, residents.Count - 1) / 11 * 11);
                else if (row < residents.Count)
                    Select(residents[row].Id);
            }
            else if (ChronicleOpen && at.Y >= 74
                && RecentEvents().ElementAtOrDefault((int)((at.Y - 74) / 20))?.Actor is long actor
                && Frame.People.Any(p => p.Id == actor))
                Select(actor);
            else if (free && SceneArea.HasPoint(at) && person != 0)
                Select(person);
        }
    }

    /// <summary>
    /// An index past the settlement list is ignored. Otherwise the panels close, following stops
    /// and zoom returns to 1.
    /// </summary>
    private void CenterTown(int index)
    {
        if (Frame == null || index >= Frame.Summary.Settlements.Count)
            return;
        ClosePanels();
        var town = Frame.Summary.Settlements[index];
        Camera = new Vector2(town.X, town.Y);
        Following = false;
        Zoom = 1f;
        ClampCamera();
    }

    /// <summary>
    /// Keeps the world point under the anchor fixed. For example, at zoom 1, an anchor 64 pixels
    /// right of centre is 2 tiles out; after ×1.25 it is 1.6 tiles, so Camera moves 0.4 tiles
    /// toward it. While following, the camera is left to the follow smoothing. Zoom stays within
    /// 0.25 to 2.
    /// </summary>
    private void ChangeZoom(float factor, Vector2 anchor)
    {
        var before = ToWorld(anchor);
        Zoom = System.Math.Clamp(Zoom * factor, 0.25f, 2f);
        if (!Following)
            Camera += before - ToWorld(anchor);
        ClampCamera();
    }

    /// <summary>
    /// Newest first. chronicleOffset skips the most recent events, and at most nine rows are
    /// returned.
    /// </summary>
    private List<WorldEvent> RecentEvents() =>
        history.AsEnumerable().Reverse().Skip(chronicleOffset).Take(9).ToList();

    public override void _ExitTree()
    {
        // Cancelling first lets a fetch in flight stop through its token before the connections
        // are disposed. The token source is disposed only after both connections.
        shutdown.Cancel();
        connection?.Dispose();
        playerConnection?.Dispose();
        shutdown.Dispose();
        clientMeasurements.Dispose();
    }

    public override void _Draw()
    {
        // Verification and gallery modes replace the whole frame and skip the counters.
        if (verificationWorldProps)
        {
            DrawWorldPropsVerification();
            return;
        }
        if (verificationWalkingPage != null)
        {
            DrawWalkingVerification();
            return;
        }
        if (verificationPosePage != null)
        {
            DrawPoseVerification();
            return;
        }
        if (faceGalleryOutput != null)
        {
            DrawFaceGallery();
            return;
        }
        DrawnFrames++;
        DrawnPeople = 0;
        // Clears the 640×360 canvas with Ink before anything else.
        DrawRect(new Rect2(0, 0, 640, 360), Ink);
        if (Frame != null)
            DrawWorld();
        else
        {
            Text(new Vector2(130, 142), "ZENVORIX 2D", Gold, 24);
            Text(new Vector2(130, 170), "La vida continúa al otro lado de la ventana.", Paper, 12);
        }
        DrawInterface();
        // At most one spectator panel is drawn, in this priority: map, residents, chronicle, help,
        // life.
        if (MapOpen)
        {
            Panel(new Rect2(8, 35, 624, 244));
            DrawMap(MapArea, true);
        }
        else if (ResidentsOpen)
            DrawResidents();
        else if (ChronicleOpen)
            DrawChronicle();
        else if (HelpOpen)
            DrawHelp();
        else if (LifeOpen)
            DrawLife();
        // Player overlays come last, and the choice details last of all, so the detail box covers
        // everything else.
        DrawPlayerOverlay();
        DrawRpgPanels();
        DrawAgencyPanels();
        DrawChoiceDetails();
    }
}

/*
 * Handles the spectator's player-facing pieces: the menu status line, loading the natural and
 * activity-icon sprite sheets, the nursery camera, and turning successive observer frames into
 * walk animation, activity captions and speech bubbles. It also holds three self-check runs
 * started from the command line, which write a JSON report beside their input and quit with exit
 * code 0 or 1. The visible-life memories (visibleMovingUntil, activityCaptionAfter,
 * previousVisibleActivity, heardSpeechSequence, observedBubbles) are shared by ObserveVisibleLife,
 * the drawing helpers and VerifyObservedLife. ObserveVisibleLife compares the incoming frame
 * against the current Frame, so it must run before Frame is replaced.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System;
using System.Collections.Generic;
using Godot;
using FileAccess = Godot.FileAccess;

namespace Zenvorix.Spectator;

public partial class Spectator : Node2D {
    public bool Playing { get; private set; }
    public bool AccountOpen { get; private set; }
    /// <summary>
    /// Flag and Number both go through this, so with no account object loaded every flag reads
    /// false and every number reads 0.
    /// </summary>
    bool HasAccount => playerAccount.ValueKind == JsonValueKind.Object;
    /// <summary>
    /// Only a literal JSON true counts; a string "true" or the number 1 reads as false.
    /// </summary>
    bool Flag(string key) => HasAccount && playerAccount.TryGetProperty(key, out var value) &&
        value.ValueKind == JsonValueKind.True;
    /// <summary>
    /// A missing key or a non-numeric value gives 0; GetInt64 throws if the number has a fraction
    /// or does not fit in a long.
    /// </summary>
    long Number(string key) => HasAccount && playerAccount.TryGetProperty(key, out var value) &&
        value.ValueKind == JsonValueKind.Number ? value.GetInt64() : 0;
    /// <summary>
    /// Three ids get their accented spelling back; any other id only has underscores turned into
    /// spaces, so "pescador_de_rio" becomes "pescador de rio".
    /// </summary>
    static string DisciplineName(string id) => id switch { "lenador" => "leñador", "medico" => "médico",
        "albanil" => "albañil", _ => id.Replace('_', ' ') };

    /// <summary>
    /// The first matching case wins: a pending confirmation, then a lost or stale connection
    /// (SnapshotAge above 5) while playing, then changed choices while the actions list is open,
    /// then one prompt swapped for a hint. Otherwise playerMessage is shown unchanged.
    /// </summary>
    string MenuStatusText() =>
        playerPending != null ? "Confirmando con el servidor…" :
        Playing && (!connected || SnapshotAge > 5) ? "Sin conexión confirmada. Esperando al servidor…" :
        choiceChangedRequiresSelection && actionsOpen ? "Las opciones cambiaron. Elige de nuevo con ↑↓ o 1–4." :
        Playing && playerMessage == "Consulta tu cuenta para entrar al mundo." ? "Elige una opción. F permite consultar su detalle." :
        playerMessage;

    /// <summary>
    /// Each catalog cell is cropped from its sheet, its alpha is made binary, and it is stored
    /// under (kind, id) with a logical draw size. A missing sheet, a bad rectangle, a non-positive
    /// scale or a repeated key throws InvalidDataException.
    /// </summary>
    void LoadNaturalArtwork() {
        using var catalog = JsonDocument.Parse(FileAccess.GetFileAsString("res://assets/natural-sprites-v2.json"));
        var sources = new Dictionary<string, Texture2D>();
        foreach (var cell in catalog.RootElement.GetProperty("cells").EnumerateArray()) {
            string source = cell.GetProperty("source").GetString()!;
            // Sheets are cached by source name, so a sheet shared by many cells is loaded once.
            if (!sources.TryGetValue(source, out var texture))
                sources[source] = texture = GD.Load<Texture2D>("res://assets/" + source) ?? throw new InvalidDataException("Natural artwork missing");
            int[] rect = cell.GetProperty("rect").EnumerateArray().Select(value => value.GetInt32()).ToArray();
            // The rectangle must have four values, a non-negative origin and a positive size, and
            // must lie inside the sheet. For example, x 100 and width 40 need a sheet at least 140
            // pixels wide.
            if (rect.Length != 4 || rect[0] < 0 || rect[1] < 0 || rect[2] <= 0 || rect[3] <= 0 ||
                rect[0] + rect[2] > texture.GetWidth() || rect[1] + rect[3] > texture.GetHeight())
                throw new InvalidDataException("Natural artwork bounds");
            using var source_image = texture.GetImage();
            using var cropped = source_image.GetRegion(new Rect2I(rect[0], rect[1], rect[2], rect[3]));
            cropped.Convert(Image.Format.Rgba8);
            var bytes = cropped.GetData();
            // In RGBA8 every fourth byte from index 3 is alpha. Values of 128 and above become 255
            // and lower values become 0, so edges carry no half-transparent halo, which
            // VerifyNaturalArtwork checks.
            for (int i = 3; i < bytes.Length; i += 4) bytes[i] = bytes[i] >= 128 ? (byte)255 : (byte)0;
            using var alpha_image = Image.CreateFromData(rect[2], rect[3], false, Image.Format.Rgba8, bytes);
            var alpha = ImageTexture.CreateFromImage(alpha_image);
            // The logical size is the pixel size times logical/pixel. A 64×96 crop with
            // pixelReferenceHeight 96 and logicalReferenceHeight 1.5 gets the size 1×1.5.
            float pixel = cell.GetProperty("pixelReferenceHeight").GetSingle();
            float logical = cell.GetProperty("logicalReferenceHeight").GetSingle();
            if (pixel <= 0f || logical <= 0f) throw new InvalidDataException("Natural artwork scale");
            // TryAdd returns false for a key already present, which turns a duplicated kind/id
            // into an error.
            if (!naturalArtwork.TryAdd((cell.GetProperty("kind").GetString()!, cell.GetProperty("id").GetString()!),
                    (alpha, new Vector2(rect[2], rect[3]) * (logical / pixel)))) throw new InvalidDataException("Repeated natural artwork");
        }
    }

    /// <summary>
    /// The check callback receives a pass flag and a label. The counts 11 and 7 are compared
    /// against SHA-256 hashes of the pixel data, so two ids with identical pixels count as one.
    /// </summary>
    void VerifyNaturalArtwork(Action<bool, string> check) {
        check(naturalArtwork.Count == 18, "catalogo_natural_11_fauna_y_7_flora");
        // Only "fauna" and "flora" have sets, so a loaded entry of any other kind makes the
        // indexer below throw.
        var identities = new Dictionary<string, HashSet<string>> { ["fauna"] = new(), ["flora"] = new() };
        foreach (var ((kind, id), (texture, size)) in naturalArtwork) {
            using var image = texture.GetImage();
            image.Convert(Image.Format.Rgba8);
            var data = image.GetData();
            // The alpha bytes must all be 0 or 255 (the LoadNaturalArtwork threshold), and at
            // least one must be opaque so the sprite is not empty.
            check(data.Where((_, index) => index % 4 == 3).All(a => a is 0 or 255) &&
                  data.Where((_, index) => index % 4 == 3).Any(a => a == 255), "alfa_natural_sin_halos_" + id);
            // The stored logical size must keep the texture's aspect ratio within 0.0001, which
            // holds because LoadNaturalArtwork scales both axes by the same factor.
            check(Math.Abs(size.X / size.Y -
                          (float)image.GetWidth() / image.GetHeight()) < .0001f, "proporcion_natural_" + id);
            identities[kind].Add(Convert.ToHexString(SHA256.HashData(data)));
            if (id == "eco_arcano") check(SignificantComponents(data, image.GetWidth(), image.GetHeight()) >= 3,
                "constructo_conserva_sus_fragmentos_separados");
        }
        check(identities["fauna"].Count == 11, "once_siluetas_animales_distintas");
        check(identities["flora"].Count == 7, "siete_siluetas_vegetales_distintas");
        check(!naturalArtwork.ContainsKey(("fauna", "especie_futura_desconocida")), "especie_desconocida_no_se_presenta_como_ciervo");
    }

    async void StartNaturalVisualVerification() {
        // Substring(24) drops the 24-character "--verify-natural-visual=" prefix. First throws if
        // the argument is absent.
        string input = Path.GetFullPath(OS.GetCmdlineUserArgs().First(a => a.StartsWith("--verify-natural-visual=")).Substring(24));
        var checks = new List<string>(); string? error = null;
        try {
            naturalVisualReplay = true;
            DisplayServer.WindowSetTitle("Zenvorix · Control de proyecciones naturales grabadas (sin conexión)");
            using var document = JsonDocument.Parse(File.ReadAllBytes(input));
            var root = document.RootElement;
            // C records each label and throws on the first failure, so a wrong status stops the
            // run before any case is drawn.
            C(root.GetProperty("status").GetString() == "PASS_NATURAL_R5_PUBLIC_CONVERSATIONS_READ_ONLY_PROJECTION",
                "prueba_natural_R5_superada_antes_de_representar");
            foreach (var item in root.GetProperty("cases").EnumerateArray()) {
                int seed = item.GetProperty("seed").GetInt32(); long speaker = item.GetProperty("speaker").GetInt64();
                string folder = Path.GetDirectoryName(input)!;
                string framePath = Path.GetFullPath(Path.Combine(folder, item.GetProperty("frameFile").GetString()!));
                // The resolved frame path must sit directly in the input's folder, so a frameFile
                // pointing into a subfolder or a parent folder fails.
                C(Path.GetDirectoryName(framePath) == folder, "proyeccion_local_identificada_" + seed);
                var next = ObserverFrame.Parse(File.ReadAllText(framePath));
                C(next.Summary.WorldId.StartsWith("test-natural-public-visual-", StringComparison.Ordinal), "mundo_de_prueba_sin_partida_humana_" + seed);
                // The frame is serialized before drawing and compared after it, to prove that
                // presenting the frame did not change it.
                string before = JsonSerializer.Serialize(next);
                // Clearing Frame makes ObserveVisibleLife treat the frame as incompatible and wipe
                // every memory, so each seed starts without bubbles or sequences left over from
                // the previous case.
                Frame = null; double now = Time.GetTicksMsec() / 1000d;
                ObserveVisibleLife(next, now); Frame = next; connected = true; receivedAt = progressedAt = now;
                Selected = speaker; Following = true;
                // Single throws unless exactly one person in the frame has the speaker id.
                Camera = next.People.Single(p => p.Id == speaker).Position;
                Zoom = 2.2f;
                C(observedBubbles.Any(b => b.Person == speaker && b.Speech), "frase_natural_llega_a_burbuja_" + seed);
                C(next.People.Single(p => p.Id == speaker).Action is null,
                    "tarea_finalizada_no_es_necesaria_para_mostrar_la_frase_" + seed);
                // Waiting for FramePostDraw makes the capture contain this case's frame rather
                // than the previous one.
                QueueRedraw(); await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                string png = Path.Combine(folder, "seed-" + seed + "-natural-client.png");
                // No PNG is written under the headless display server, and its check label is then
                // never recorded.
                if (DisplayServer.GetName() != "headless")
                    C(GetViewport().GetTexture().GetImage().SavePng(png) == Error.Ok, "captura_de_proyeccion_grabada_" + seed);
                C(JsonSerializer.Serialize(next) == before, "representacion_no_modifica_la_proyeccion_" + seed);
            }
        } catch (Exception exception) { error = exception.ToString(); GD.PrintErr(error); }
        // The report is written on both pass and fail; Error holds the exception text of the first
        // failure.
        var report = new {
            Status = error == null ? "PASS_RECORDED_NATURAL_PROJECTION_UI" : "FAIL", Checks = checks, Error = error,
            Presentation = DisplayServer.GetName(), LiveBridge = false,
            Honesty = "Godot development replay of real R5 autonomous observations; no synthetic speech injection, no live server/network/native package acceptance"
        };
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(input)!, "natural-client.json"),
            JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        GetTree().Quit(error == null ? 0 : 1); return;
        // A failing check throws after being logged, so the remaining cases are skipped and the
        // report status becomes FAIL.
        void C(bool ok, string label) { checks.Add(label + (ok ? ": PASS" : ": FAIL")); if (!ok) throw new InvalidDataException(label); }
    }

    /// <summary>
    /// Spectator mode against a live world: the contract checks use the first received frame as the
    /// example, the asset checks the loaded art. The scene and each art control page are saved as
    /// PNGs beside the report. A failing contract check ends the run; the art checks are all measured,
    /// then passes are listed and the failures rejected together, after the pages are saved.
    /// </summary>
    async void StartVerification() {
        string report = Path.GetFullPath(Arg("--verify-report=")), folder = Path.GetDirectoryName(report)!;
        // The scene capture takes the report's path with a .png extension.
        var tester = new Tester { checks = new(), context = this, capture = Path.ChangeExtension(report, ".png") };
        // Art results are collected here through Measure instead of being checked at once.
        var art = new List<(bool ok, string name)>();
        try {
            await tester.receive(ov, "mundo_obtenido_desde_servidor_real");
            // The first frame's world, minute and snapshot count are kept in tester for the
            // report, before the live checks run.
            tester.verifiedWorld = Frame.Summary.WorldId; tester.firstMinute = Frame.Summary.Minute; tester.firstSnapshots = Snapshots;
            VerifyVisualContract(tester.verify, Frame); VerifyObservedLife(tester.verify, Frame); VerifyTextLayout(tester.verify);
            VerifyAgeArtwork(Measure); VerifyPoseArtwork(Measure); VerifyWalkingArtwork(Measure);
            VerifyNaturalArtwork(Measure); VerifyWorldProps(Measure);
            await tester.receive(() => tester.moved, "reloj_y_snapshots_avanzan_en_directo");
            tester.finalMinute = Frame.Summary.Minute;
            await Capture(tester.capture); tester.capturedPeople = DrawnPeople;
            // The flag is on only for the objetos.png capture and is switched off before the
            // walking and pose pages.
            verificationWorldProps = true; await Capture(Path.Combine(folder, "objetos.png")); verificationWorldProps = false;
            foreach (var stage in new[] { "infancia", "adulto", "vejez" }) {
                // Three stages times two steps give six walking pages, and the loop below adds
                // nine pose pages, named for example caminar-vejez-1.png and
                // sleeping-infancia.png.
                foreach (var step in new[] { "0", "1" }) { verificationWalkingPage = stage + ":" + step; await Capture(Path.Combine(folder, $"caminar-{stage}-{step}.png")); }
                verificationWalkingPage = null;
                foreach (var pose in new[] { "sitting", "kneeling", "sleeping" }) { verificationPosePage = stage + ":" + pose; await Capture(Path.Combine(folder, $"{pose}-{stage}.png")); }
                verificationPosePage = null;
            }
            // Every passing art check is listed first. All failures are then reported as one check
            // whose label joins their names with "; ".
            foreach (var (ok, name) in art.Where(m => m.ok)) tester.verify(true, name);
            if (art.Any(m => !m.ok)) tester.verify(false, string.Join("; ", art.Where(m => !m.ok).Select(m => m.name)));
        } catch (Exception exception) { tester.error = exception.ToString(); GD.PrintErr(tester.error); }
        pd(report, tester.result(tester.error == null ? "PASS" : "FAIL"));
        GetTree().Quit(tester.error == null ? 0 : 1);
        // A redraw is queued and the code waits for FramePostDraw, so each PNG shows the page
        // flags set just before the call.
        async System.Threading.Tasks.Task Capture(string png) {
            QueueRedraw(); await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            GetViewport().GetTexture().GetImage().SavePng(png);
        }
        // Measure is passed to the art checks in place of tester.verify.
        void Measure(bool ok, string name) { var closure = new ex { measured = art }; pw(ok, name, ref closure); }
    }

    /// <summary>
    /// The overview needs a running game, a scenery frame from the server and no true inCombat flag
    /// on the account.
    /// </summary>
    bool NurseryCameraAvailable => Playing && nurseryFrame != null && !Flag("inCombat");
    /// <summary>
    /// Camera keys are ignored while any panel, aiming mode, confirmation or aimed sheet is open.
    /// </summary>
    bool CameraInputAvailable => !AccountOpen && !actionsOpen && !choiceDetailsOpen && agencyPanel == null &&
        !buildAiming && !glyphOpen && !journalOpen && hostileConfirmation == null && aimedSheet == 0;

    void ReceivePlayerViews(ObserverFrame own, JsonElement reply, double now) {
        ownFrame = own;
        // The scenery view is optional: it is parsed only when the reply holds a "scenery" object,
        // otherwise it is null.
        nurseryFrame = reply.TryGetProperty("scenery", out var sceneryValue) &&
            sceneryValue.ValueKind == JsonValueKind.Object ? ObserverFrame.Parse(sceneryValue.GetRawText()) : null;
        // If the overview can no longer be shown (combat, or no scenery in this reply), the view
        // falls back to the player's own frame.
        if (!NurseryCameraAvailable) nurseryOverview = false;
        Receive(nurseryOverview ? nurseryFrame! : own, now);
        // In the own view the player's character is reselected and followed on every reply; with
        // no account Number gives 0.
        if (!nurseryOverview) { Selected = Number("characterId"); Following = true; }
    }

    void ToggleNurseryCamera() {
        // Without an own frame to return to, the toggle does nothing.
        if (!NurseryCameraAvailable || ownFrame == null) return;
        // Panels, the agency view and any drag are closed so no input state from one view carries
        // into the other.
        nurseryOverview = !nurseryOverview; dragging = false; ClosePanels(); CloseAgency();
        AccountOpen = actionsOpen = choiceDetailsOpen = journalOpen = false;
        Receive(nurseryOverview ? nurseryFrame! : ownFrame, Time.GetTicksMsec() / 1000d);
        Following = !nurseryOverview; Selected = nurseryOverview ? null : Number("characterId");
        if (nurseryOverview) {
            var town = Frame.Summary.Settlements.FirstOrDefault();
            // The overview centers on the first settlement, or else on the region's middle. A
            // 200×120 region with no settlements gives (100, 60).
            Camera = town == null ? new(Frame.Region.Width / 2f, Frame.Region.Height / 2f) : new((float)town.X, (float)town.Y);
        } else {
            var person = SelectedPerson(); if (person != null) Camera = person.Position;
        }
        ClampCamera();
    }

    bool NurseryKey(InputEvent input) {
        // Only a fresh press counts; held-key echoes are ignored, as is any key while the overview
        // is unavailable or another input mode is open.
        if (input is not InputEventKey { Pressed: true, Echo: false } key || !NurseryCameraAvailable || !CameraInputAvailable)
            return false;
        // V toggles in both directions, while Escape only leaves the overview. Returning true
        // marks the key as handled.
        if (key.Keycode == Key.V || nurseryOverview && key.Keycode == Key.Escape) { ToggleNurseryCamera(); return true; }
        return false;
    }

    void ProcessNurseryCamera(double delta) {
        if (!nurseryOverview || !CameraInputAvailable) return;
        // Each axis becomes -1, 0 or 1, so pressing both keys of an axis cancels out. Physical
        // keys keep WASD in the same place on any keyboard layout.
        float x = (Input.IsPhysicalKeyPressed(Key.D) || Input.IsPhysicalKeyPressed(Key.Right) ? 1 : 0) -
                  (Input.IsPhysicalKeyPressed(Key.A) || Input.IsPhysicalKeyPressed(Key.Left) ? 1 : 0);
        float y = (Input.IsPhysicalKeyPressed(Key.S) || Input.IsPhysicalKeyPressed(Key.Down) ? 1 : 0) -
                  (Input.IsPhysicalKeyPressed(Key.W) || Input.IsPhysicalKeyPressed(Key.Up) ? 1 : 0);
        var direction = new Vector2(x, y);
        if (direction.LengthSquared() > 0) {
            // Normalizing keeps diagonal movement as fast as straight movement. The speed is 12
            // units per second divided by Zoom, so at Zoom 2 holding right for 0.5 s moves the
            // camera 3 units.
            Camera += direction.Normalized() * (float)delta * 12f / Zoom; ClampCamera();
        }
    }

    /// <summary>
    /// The icons keep catalog order, so a visual's Symbol is an index into activityIcons, as
    /// DrawObservedSigns uses it. Alpha is made binary with the same 128 threshold as the natural
    /// artwork.
    /// </summary>
    void LoadActivityIcons() {
        using var catalog = JsonDocument.Parse(FileAccess.GetFileAsString("res://assets/activity-icons-v1.json"));
        using var sheet = GD.Load<Texture2D>("res://assets/" + catalog.RootElement.GetProperty("source").GetString()!).GetImage();
        var icons = new List<Texture2D>();
        foreach (var cell in catalog.RootElement.GetProperty("cells").EnumerateArray()) {
            var rect = cell.GetProperty("rect").EnumerateArray().Select(value => value.GetInt32()).ToArray();
            using var image = sheet.GetRegion(new Rect2I(rect[0], rect[1], rect[2], rect[3]));
            image.Convert(Image.Format.Rgba8);
            var bytes = image.GetData();
            for (int index = 3; index < bytes.Length; index += 4) bytes[index] = bytes[index] >= 128 ? (byte)255 : (byte)0;
            using var alpha = Image.CreateFromData(rect[2], rect[3], false, Image.Format.Rgba8, bytes);
            icons.Add(ImageTexture.CreateFromImage(alpha));
        }
        activityIcons = icons.ToArray();
    }

    void ObserveVisibleLife(ObserverFrame next, double now) {
        // Memories carry over only within the same world and region, with sequence and minute not
        // going backwards. With Frame null the comparison is false, so everything is reset.
        bool compatible = Frame?.Summary.WorldId == next.Summary.WorldId &&
            Frame.Region.Id == next.Region.Id && next.Summary.Sequence >= Frame.Summary.Sequence &&
            !(next.Summary.Minute < Frame.Summary.Minute);
        if (!compatible) {
            visibleMovingUntil.Clear(); activityCaptionAfter.Clear(); previousVisibleActivity.Clear();
            heardSpeechSequence.Clear(); observedBubbles.Clear();
        }
        var living = next.People.Where(p => p.Alive && p.Present).Select(p => p.Id).ToHashSet();
        // Entries for anyone no longer both alive and present are dropped from all four memories.
        foreach (var id in visibleMovingUntil.Keys.Where(id => !living.Contains(id)).ToArray()) visibleMovingUntil.Remove(id);
        foreach (var id in activityCaptionAfter.Keys.Where(id => !living.Contains(id)).ToArray()) activityCaptionAfter.Remove(id);
        foreach (var id in previousVisibleActivity.Keys.Where(id => !living.Contains(id)).ToArray()) previousVisibleActivity.Remove(id);
        foreach (var id in heardSpeechSequence.Keys.Where(id => !living.Contains(id)).ToArray()) heardSpeechSequence.Remove(id);
        // Without a compatible previous frame there is nothing to compare, so no one starts
        // walking on this frame.
        var previous = compatible ? Frame!.People.ToDictionary(p => p.Id) : new Dictionary<long, Inhabitant>();
        foreach (var person in next.People.Where(p => p.Alive && p.Present)) {
            // Movement is a position change larger than 0.01 units (squared 0.0001); the person
            // then counts as moving for 1.8 s after this frame.
            if (previous.TryGetValue(person.Id, out var old) &&
                person.Position.DistanceSquaredTo(old.Position) > 0.0001f) visibleMovingUntil[person.Id] = now + 1.8;
            if (person.Visual is not { } visual) continue;
            // A caption bubble appears only when the caption changes and the 9 s cooldown has
            // ended. It lasts 3 s. The last caption is recorded even during the cooldown, so a
            // change made then is never shown.
            if (visual.Caption.Length > 0 && previousVisibleActivity.GetValueOrDefault(person.Id) != visual.Caption &&
                now >= activityCaptionAfter.GetValueOrDefault(person.Id)) {
                observedBubbles.Add(new(person.Id, Short(visual.Caption, 55), false, now + 3.0));
                activityCaptionAfter[person.Id] = now + 9.0;
            }
            previousVisibleActivity[person.Id] = visual.Caption;
            // Speech is shown only for a sequence above the last one heard, which defaults to 0,
            // so a repeated snapshot never repeats a phrase and sequence 0 never shows.
            if (visual.Speech is { Length: > 0 } speech && visual.SpeechSequence > heardSpeechSequence.GetValueOrDefault(person.Id)) {
                heardSpeechSequence[person.Id] = visual.SpeechSequence;
                string phrase = speech.Replace('\n', ' ').Replace('\r', ' ').Trim();
                // Line breaks become spaces; a phrase that is blank after trimming updates the
                // sequence but adds no bubble. Speech bubbles last 4 s.
                if (phrase.Length > 0) observedBubbles.Add(new(person.Id, Short(phrase, 110), true, now + 4.0));
            }
        }
        observedBubbles.RemoveAll(b => b.Until < now || !living.Contains(b.Person));
        // Bubbles are appended in order, so removing from the front keeps the 48 newest.
        if (observedBubbles.Count > 48) observedBubbles.RemoveRange(0, observedBubbles.Count - 48);
    }

    int VisibleWalkFrame(Inhabitant person) {
        double now = Time.GetTicksMsec() / 1000d;
        // Walking needs a non-infant who is alive and present, not in a still pose, a connection
        // with SnapshotAge under 4, and a position change seen in the last 1.8 s.
        bool moving = !Infant(person) && person.Alive && person.Present &&
            person.Visual?.Pose is not ("sleeping" or "hidden" or "sitting" or "kneeling") &&
            connected && SnapshotAge < 4 && visibleMovingUntil.GetValueOrDefault(person.Id) > now;
        return moving ? WalkingPhase(now, person.Id) : -1;
    }
    /// <summary>
    /// The phase flips every VisibleFrameSeconds, and adding the id offsets people, so step count 7
    /// gives phase 1 for id 4 and phase 0 for id 5.
    /// </summary>
    static int WalkingPhase(double seconds, long person) => (int)(((long)(seconds / VisibleFrameSeconds) + person) % 2);
    /// <summary>
    /// On phase 1 the body is raised by Zoom pixels, since negative y points up.
    /// </summary>
    float VisibleWalkBob(Inhabitant person) => VisibleWalkFrame(person) == 1 ? -Zoom : 0;
    /// <summary>
    /// Chosen from the visible stage, never the private age: infancy wins over the elder flag, as
    /// in LifeLabel. Babies are always the infant sprite; only a moving adult or elder in a known
    /// pose walks; a live stationary pose has its own art; the dead and anything else get the rest
    /// body. Unknown races use the human art.
    /// </summary>
    (Texture2D Texture, string PaletteKey, Vector2 Size) PersonArtwork(Inhabitant person) {
        var race = FaceRaces.Contains(person.Race) ? person.Race : "humano";
        // Babies are scaled so that infantReferenceHeight maps to 48. A 64×96 sprite with
        // reference height 96 becomes 32×48.
        if (Infant(person)) { var baby = infantSprites[race]; return (baby, "bebe", baby.GetSize() * (48f / infantReferenceHeight)); }
        var stage = person.ApparentStage == "infancia" ? "infancia" : person.ApparentElder || person.ApparentStage == "vejez" ? "vejez" : "adulto";
        var frame = stage != "infancia" && person.Visual?.Pose is "standing" or "talking" ? VisibleWalkFrame(person) : -1;
        if (frame >= 0) return walkingArtwork[$"{stage}:walk_{frame}:{race}"];
        if (person.Alive && person.Visual?.Pose is "sitting" or "kneeling" or "sleeping")
            return poseArtwork[(stage == "adulto" ? "" : stage + ":") + person.Visual.Pose + ":" + race];
        return ageArtwork[$"{stage}:{race}"];
    }
    /// <summary>
    /// Children are drawn at .7, the child draw scale of the walking check; elders keep full size.
    /// </summary>
    float BodyScale(Inhabitant person) => person.ApparentStage == "infancia" ? .7f : 1f;

    void DrawObservedSigns(Inhabitant person, Vector2 at, float height) {
        // Signs are hidden when the connection is lost or the snapshot is older than 5, so stale
        // activities are not shown.
        if (!connected || SnapshotAge > 5 || person.Visual is not { } visual) return;
        if (visual.Pose == "sleeping") { Text(at - new Vector2(3, height + 4), "z", Gold, 10); return; }
        if (visual.Symbol >= 0 && visual.Symbol < activityIcons.Length && Zoom >= .85f) {
            var texture = activityIcons[visual.Symbol];
            // The icon is scaled to fit 11×11 with its proportions kept. A 22×44 icon gets
            // min(0.5, 0.25), giving 5.5×11.
            var size = texture.GetSize() * Math.Min(11f / texture.GetWidth(), 11f / texture.GetHeight());
            // The 16×16 backing square spans height+19 to height+3 above the feet, and the icon is
            // centered at height+11, the square's middle.
            DrawRect(new Rect2(at - new Vector2(8, height + 19), new(16, 16)), Ink);
            DrawTextureRect(texture, new Rect2(at - new Vector2(size.X / 2, height + 11 + size.Y / 2), size), false);
        }
    }
    void VerifyObservedLife(Action<bool, string> check, ObserverFrame example) {
        // A JSON round-trip gives an independent copy, so the edits below never touch the example
        // frame.
        static ObserverFrame Copy(ObserverFrame value) => ObserverFrame.Parse(JsonSerializer.Serialize(value));
        var saved = Frame;
        try {
            var frame = Copy(example);
            var person = frame.People.First(p => p.Alive && p.Present);
            person.Visual = new() { Pose = "talking", Caption = "Conversa",
                Speech = "¿Tienes algo de comer?", SpeechSequence = 41 };
            // With Frame null the first call resets every memory, and speech sequence 41 is above
            // the default 0, so exactly one speech bubble appears.
            Frame = null; ObserveVisibleLife(frame, 100); Frame = frame;
            check(observedBubbles.Count(b => b.Person == person.Id && b.Speech) == 1, "intercambio_publico_se_presenta_una_vez");
            ObserveVisibleLife(frame, 100.2);
            check(observedBubbles.Count(b => b.Person == person.Id && b.Speech) == 1, "repetir_snapshot_no_repite_la_frase");
            var moved = Copy(frame);
            moved.People.Single(p => p.Id == person.Id).X += 1;
            // A 1-unit shift at t=101 sets the moving deadline to 102.8. The caption is unchanged,
            // so no new caption bubble is added.
            ObserveVisibleLife(moved, 101); Frame = moved;
            check(visibleMovingUntil.GetValueOrDefault(person.Id) > 101, "animacion_solo_tras_desplazamiento_confirmado");
            // By t=110 the speech bubble (ending at 104) and the caption bubble (ending at 103)
            // have expired, and the same sequence adds nothing new.
            ObserveVisibleLife(moved, 110);
            check(observedBubbles.Count == 0, "frases_y_actividades_caducan_sin_repetirse");
            var removed = Copy(moved); removed.People.Clear(); ObserveVisibleLife(removed, 111);
            check(observedBubbles.Count == 0 && heardSpeechSequence.Count == 0 && visibleMovingUntil.Count == 0,
                "retirar_personas_limpia_burbujas_y_memoria");
            var otherWorld = Copy(moved); otherWorld.Summary.WorldId += "-otro";
            otherWorld.People.Single(p => p.Id == person.Id).Visual!.SpeechSequence = 1;
            // The world id differs from Frame (still the moved frame), so memories reset and
            // sequence 1 is accepted.
            ObserveVisibleLife(otherWorld, 112);
            check(heardSpeechSequence.GetValueOrDefault(person.Id) == 1, "cambiar_mundo_no_hereda_secuencias_ajenas");
            otherWorld.Summary.Sequence = 100; Frame = otherWorld;
            heardSpeechSequence[person.Id] = 999;
            var restored = Copy(otherWorld); restored.Summary.Sequence = 99;
            // Sequence 99 is below Frame's 100, so the frame is incompatible; the hand-set 999 is
            // wiped and sequence 1 is heard again.
            ObserveVisibleLife(restored, 113);
            check(heardSpeechSequence.GetValueOrDefault(person.Id) == 1, "restaurar_guardado_reinicia_secuencias_visuales_futuras");
            check(activityIcons.Length == 16, "dieciseis_simbolos_de_actividad_cargados");
        } finally {
            // Restoring Frame and clearing every memory keeps the test's bubbles and movement out
            // of the live view.
            Frame = saved; observedBubbles.Clear(); visibleMovingUntil.Clear();
            activityCaptionAfter.Clear(); previousVisibleActivity.Clear(); heardSpeechSequence.Clear();
        }
    }
}

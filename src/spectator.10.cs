/*
 * Handles the keyboard, mouse and drawing for the spectator's role-play panels: the journal, glyph
 * inscription, hostile-action confirmation and spell aiming. RpgKey passes each fresh key press
 * through the modes in a fixed priority, and an open mode consumes every key. RpgPointer records
 * mouse strokes into glyphStrokes. SubmitGlyph resamples those strokes, links them into a graph
 * and sends the result through SendPlayer. DrawRpgPanels reads the same flags and counters to draw
 * the matching panel. VerifySelectionAtCommit runs selection checks against a synthetic account
 * and restores every field it touched.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Zenvorix.Spectator;

public partial class Spectator : Node2D
{
    /// <summary>
    /// Returns true when the key was consumed. Tactics gets the first chance at the key, then
    /// aiming, hostile confirmation, the glyph panel, the journal and combat shortcuts, in that
    /// order.
    /// </summary>
    private bool RpgKey(InputEvent input)
    {
        // Only fresh presses count: key releases and autorepeat echoes fall through unconsumed.
        if (input is not InputEventKey key || !key.Pressed || key.Echo)
            return false;
        if (TacticsKey(key))
            return true;

        // While a spell is being aimed, Esc drops the aim state and its targets and Enter confirms
        // through ConfirmAimedSpell. Every other key is swallowed, so no other mode reacts during
        // aiming.
        if (aimedSheet > 0)
        {
            if (key.Keycode == Key.Escape)
            {
                aimedSheet = 0;
                aimedCombatSpell = false;
                aimedTargets.Clear();
            }
            else if (key.Keycode == Key.Enter)
                ConfirmAimedSpell();
            return true;
        }
        if (hostileConfirmation != null)
        {
            if (key.Keycode == Key.Key1)
            {
                // Key 1 sends the pending option id as an "accion" and then clears it. Key 2 or
                // Esc only clears it, so nothing is sent.
                SendPlayer("accion", 0, 0, 0, hostileConfirmation, "desaparecer"); hostileConfirmation = null;
            }
            else if (key.Keycode is Key.Key2 or Key.Escape) hostileConfirmation = null;
            return true;
        }
        if (glyphOpen)
        {
            if (key.Keycode == Key.Escape) { glyphOpen = false; return true; }
            // Z undoes the last stroke, and only when there is one.
            if (key.Keycode == Key.Z && glyphStrokes.Count > 0) glyphStrokes.RemoveAt(glyphStrokes.Count - 1);
            if (key.Keycode == Key.C) glyphStrokes.Clear();
            // T moves to the next effect and clears the drawing. The counter is reduced modulo the
            // effect count wherever it is read, so here it only increments.
            if (key.Keycode == Key.T) { glyphEffect++; glyphStrokes.Clear(); }
            // A, O and D cycle through 1..max with x % max + 1. With maxCells 3 the sequence is 3
            // → 1 → 2 → 3, and a starting value of 0 becomes 1.
            if (key.Keycode == Key.A) glyphCells = glyphCells % playerAccount.GetProperty("inscription").GetProperty("maxCells").GetInt32() + 1;
            if (key.Keycode == Key.O) glyphTargets = glyphTargets % playerAccount.GetProperty("inscription").GetProperty("maxTargets").GetInt32() + 1;
            if (key.Keycode == Key.D) glyphTicks = glyphTicks % playerAccount.GetProperty("inscription").GetProperty("maxTicks").GetInt32() + 1;
            if (key.Keycode == Key.Q) { glyphPage = Math.Max(0, glyphPage - 1); glyphSelected = 0; }
            // The last page index is (symbols − 1) / 4, so 9 symbols give pages 0..2. Changing
            // page resets the selection to the first slot.
            if (key.Keycode == Key.R) { glyphPage = Math.Min((GlyphSymbols().Length - 1) / 4, glyphPage + 1); glyphSelected = 0; }
            // Number keys choose a slot within the current page. RpgPointer rebuilds the symbol
            // index as page * 4 + slot.
            var pickedSymbol = key.Keycode switch { Key.Key1 => 0, Key.Key2 => 1, Key.Key3 => 2, Key.Key4 => 3, _ => -1 };
            if (pickedSymbol >= 0) glyphSelected = pickedSymbol;
            if (key.Keycode == Key.Enter) SubmitGlyph();
            return true;
        }
        if (key.Keycode == Key.I && !AccountOpen)
        {
            journalOpen = !journalOpen; actionsOpen = false; journalPage = 0; return true;
        }
        if (journalOpen)
        {
            if (key.Keycode == Key.Escape) journalOpen = false;
            if (key.Keycode == Key.Q) journalPage = Math.Max(0, journalPage - 1);
            // R has no upper bound here because DrawRpgPanels clamps journalPage to the number of
            // entries.
            if (key.Keycode == Key.R) journalPage++;
            var picked = key.Keycode switch { Key.Key1 => 0, Key.Key2 => 1, Key.Key3 => 2, Key.Key4 => 3, _ => -1 };
            if (picked >= 0) { journalTab = picked; journalPage = 0; }
            return true;
        }
        // These combat keys apply only outside the modes above. T advances the target counter, and
        // B wraps the body part modulo combatParts.Length.
        if (Flag("inCombat") && key.Keycode == Key.T) { combatTarget++; return true; }
        if (Flag("inCombat") && key.Keycode == Key.B)
        {
            combatPart = (combatPart + 1) % combatParts.Length;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Glyph mouse input. A left press inside GlyphArea opens a stroke of the selected symbol, and
    /// every later pointer position inside the area extends it until the button is released.
    /// Points are kept in pixels from GlyphArea's corner, as DrawRpgPanels draws them; the stroke kind is what SubmitGlyph
    /// reads: the circle is the ring, lines, double bars and points keep their names, and every
    /// other symbol is a node. Events inside the area are consumed.
    /// </summary>
    private bool RpgPointer(InputEvent input)
    {
        // point is relative to GlyphArea's corner, while paint follows the absolute pointer
        // position.
        var at = ((InputEventMouse)input).Position;
        var point = at - GlyphArea.Position;
        paint.Position = at;
        if (input is InputEventMouseButton { ButtonIndex: MouseButton.Left } button)
        {
            // ElementAtOrDefault returns null past the end of the list. Null matches none of the
            // named kinds, so such a stroke becomes a "simbolo" node.
            var symbol = glyphPage * 4 + glyphSelected;
            var name = GlyphSymbols().ElementAtOrDefault(symbol);
            // A release, or a press outside the area, ends the stroke by setting painting to null.
            // A press inside starts a new list, and that same list object is added to
            // glyphStrokes, so later Add calls extend the stored stroke.
            painting = button.Pressed && GlyphArea.HasPoint(at) ? [point] : null;
            if (painting != null)
                glyphStrokes.Add((name is "linea" or "doble_barra" or "punto" ? name : name == "circulo" ? "anillo" : "simbolo", painting, symbol));
        }
        else if (painting != null && GlyphArea.HasPoint(at) && painting[^1] != point)
            painting.Add(point);
        return GlyphArea.HasPoint(at);
    }
    private void SubmitGlyph()
    {
        // With no learned effect nothing is sent and no message is set.
        var effects = GlyphEffects();
        if (effects.Length == 0) return;
        // Each stroke is resampled by arc length: lines to 64 points, double bars to 96 and all
        // other kinds to 72.
        var strokes = glyphStrokes.Select(s => (
            kind: s.kind,
            points: SampleGlyph(s.points, s.kind == "linea" ? 64 : s.kind == "doble_barra" ? 96 : 72))).ToArray();
        // Nodes are the indices of ring and symbol strokes within strokes, and connections refer
        // to those same indices.
        var nodes = Enumerable.Range(0, strokes.Length).Where(i => strokes[i].kind is "simbolo" or "anillo").ToArray();
        // A line end belongs to the node whose centre (the mean of its points) is closest.
        int NearestNode(Vector2 end) => nodes.MinBy(i => (strokes[i].points.Aggregate(Vector2.Zero, (a, b) => a + b) / strokes[i].points.Count).DistanceSquaredTo(end));
        // NearestNode is only called after this check, so MinBy always has at least two nodes to
        // compare.
        if (nodes.Length < 2)
        {
            playerMessage = "Dibuja fuente, elemento y salida, conectados por líneas."; return;
        }
        // Each line becomes a pair of node indices, one for its first sampled point and one for
        // its last. Both ends may resolve to the same node.
        var connections = strokes.Where(s => s.kind == "linea")
            .Select(s => new[] { NearestNode(s.points[0]), NearestNode(s.points[^1]) }).ToArray();
        var payload = new
        {
            effect = effects[glyphEffect % effects.Length].GetProperty("id").GetString(),
            strokes = strokes.Select(s => new { kind = s.kind, points = s.points.Select(p => new { x = (double)p.X, y = (double)p.Y }) }),
            connections, bars = strokes.Count(s => s.kind == "doble_barra"),
            cells = glyphCells, targets = glyphTargets, ticks = glyphTicks
        };
        // In a verification run the payload is also written as ui-strokes.json, in the folder of
        // the path given by the --verify-player-report= argument (its 23-character prefix is cut
        // off).
        if (Godot.OS.GetCmdlineUserArgs().Contains("--verify-journeys"))
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(Godot.OS.GetCmdlineUserArgs().First(a => a.StartsWith("--verify-player-report=")).Substring(23))!, "ui-strokes.json"), JsonSerializer.Serialize(payload));
        // In combat the drawing goes out as a draft tied to CombatRound and the panel closes.
        // Outside combat it is sent as "dibujo" with round 0 and the panel stays open.
        if (Flag("inCombat"))
        {
            SendPlayer("borrador_combate", 0, 0, 0, "", "desaparecer", false, CombatRound, payload);
            glyphOpen = false;
        }
        else SendPlayer("dibujo", 0, 0, 0, "", "desaparecer", false, 0, payload);
    }
    /// <summary>
    /// Resamples a polyline to count points evenly spaced along its length. An input with count
    /// points or fewer is returned as a copy, so the result can be shorter than count. raw must be
    /// non-empty because raw[0] is read. A zero total length collapses the line to one point.
    /// </summary>
    private static List<Vector2> SampleGlyph(List<Vector2> raw, int count)
    {
        if (raw.Count <= 1 || count == 1) return [raw[0]];
        if (raw.Count <= count) return raw.ToList();
        float length = 0; var cumulative = new List<float> { 0f };
        // cumulative[i] is the path length from raw[0] to raw[i], so cumulative[0] is 0 and the
        // last entry equals length.
        for (int i = 1; i < raw.Count; i++) cumulative.Add(length += raw[i - 1].DistanceTo(raw[i]));
        if (length <= 0) return [raw[0]];
        var points = new List<Vector2>();
        int segment = 1;
        for (int sample = 0; sample < count; sample++)
        {
            // Targets run from 0 to length inclusive. With count 3 and length 10 they are 0, 5 and
            // 10.
            float target = length * sample / (count - 1);
            while (segment < raw.Count - 1 && cumulative[segment] < target) segment++;
            float segmentLength = cumulative[segment] - cumulative[segment - 1];
            // With cumulative [0, 4, 10] and target 5, segment is 2 and the fraction is (5 − 4) /
            // 6. A zero-length segment uses its start point.
            points.Add(raw[segment - 1].Lerp(raw[segment], segmentLength > 0 ? (target - cumulative[segment - 1]) / segmentLength : 0));
        }
        return points;
    }
    // Server lines and UI keys go through Godot's translation catalogs; without one they read as sent.
    private string LocalizeUi(string text) => Tr(text);
    private void DrawRpgPanels()
    {
        // Nothing is drawn unless Playing.
        if (!Playing) return;
        if (aimedSheet > 0) Text(new Vector2(12, 280), "Clic: objetivo · Enter: tú · Esc: cancelar", Gold, 10);
        // The control hint appears only when no panel or aim mode is active and the player is not
        // in combat.
        if (Flag("inCombat")) DrawTactics();
        else if (!glyphOpen && !journalOpen && aimedSheet == 0 && !actionsOpen && !AccountOpen && !choiceDetailsOpen) Text(new Vector2(12, 280),
            nurseryOverview ? "WASD / flechas: cámara · botón derecho: arrastrar · rueda: zoom · V: volver"
            : "I: mochila, salud, recuerdos y obligaciones", Muted, 9);
        // The journal is drawn only when Journey is a JSON object. Its tab bodies read their
        // properties without checking they exist.
        if (journalOpen && Journey is { ValueKind: JsonValueKind.Object } j)
        {
            Panel(new Rect2(45, 42, 550, 236));
            Text(new Vector2(60, 63), new[] { "TU MOCHILA", "TU CUERPO", "TU HISTORIA", "TUS OBLIGACIONES" }[journalTab], Gold, 14);
            var entries = new List<string>();
            // Name turns ids into readable text, and tx translates a named string property.
            string Name(JsonElement value) => Readable(value.GetString()!);
            string tx(JsonElement entry, string key) => LocalizeUi(entry.GetProperty(key).GetString()!);
            if (journalTab == 0)
            {
                // Tab 0 lists money first, then inventory lines, then equipped items when the
                // account's progression is an object that has equipment.
                entries.AddRange([$"Dinero: {MoneyText(Journey.GetProperty("money"))} monedas", ..Journey.GetProperty("inventory").EnumerateArray().Select(Line)]);
                if (playerAccount.TryGetProperty("progression", out var equipmentProgression)
                    && equipmentProgression.ValueKind == JsonValueKind.Object
                    && equipmentProgression.TryGetProperty("equipment", out var equipped))
                    entries.AddRange(equipped.EnumerateArray().Select(e => $"Equipado: {Name(e.GetProperty("item"))} ({Name(e.GetProperty("slot"))})"));
            }
            if (journalTab == 1) entries.AddRange(Journey.GetProperty("body").EnumerateArray().Select(l => LocalizeUi(l.GetString()!)));
            if (journalTab == 2) { entries.AddRange(Journey.GetProperty("records").EnumerateArray().Select(l => l.GetString()!)); entries.AddRange(Journey.GetProperty("works").EnumerateArray().Select(l => l.GetString()!)); }
            if (journalTab == 3) entries.AddRange(Journey.GetProperty("agreements").EnumerateArray().Select(e => $"{Name(e.GetProperty("kind"))} de {Name(e.GetProperty("counterpartyKind"))}: {e.GetProperty("state").GetString()} — dinero {e.GetProperty("money").GetString()} · trabajo {e.GetProperty("friendship").GetString()} · intimidad {e.GetProperty("love").GetString()}"));
            // The talents tab puts the available points at the top, then lists talents and options
            // after the records and works.
            if (journalTab == 2 && playerAccount.TryGetProperty("progression", out var progression) && progression.ValueKind == JsonValueKind.Object)
            {
                entries.Insert(0, $"Talentos: {progression.GetProperty("points").GetInt32()} puntos disponibles");
                entries.AddRange(progression.GetProperty("talents").EnumerateArray().Select(e => $"{(e.GetProperty("unlocked").GetBoolean() ? "Rango" : "Puedes adquirir")} {tx(e, "name")}: {tx(e, "text")}"));
                entries.AddRange(progression.GetProperty("options").EnumerateArray().Select(e => $"{(e.GetProperty("legal").GetBoolean() ? "Dominando" : "Requiere talento")} {tx(e, "name")}: {tx(e, "text")}"));
            }
            if (journalTab == 3 && playerAccount.TryGetProperty("offline", out var offline) && offline.ValueKind == JsonValueKind.Object)
                entries.Insert(0, $"Durante ausencia: {MoneyText(offline.GetProperty("spentCoins"))}/{MoneyText(offline.GetProperty("dailyBudgetCoins"))} monedas gastadas hoy");
            // The placeholder keeps the list non-empty, so the page clamp below never gets a
            // negative bound.
            if (entries.Count == 0) entries.Add("Nada que señalar.");
            // Pages hold 7 entries. With 15 entries the last page index is 14 / 7 = 2.
            journalPage = Math.Clamp(journalPage, 0, (entries.Count - 1) / 7);
            int row = 0;
            foreach (var entry in entries.Skip(journalPage * 7).Take(7))
                Text(new Vector2(60, 91 + row++ * 19), entry.Length > 78 ? entry[..75] + "…" : entry, Paper, 11);
            Text(new Vector2(60, 257), "1 Mochila · 2 Salud · 3 Recuerdos · 4 Contratos · Q/R · Esc", Muted, 10);
        }
        // The confirmation panel returns early, so the glyph panel is never drawn over it.
        if (hostileConfirmation != null)
        {
            Panel(new Rect2(60, 87, 520, 145));
            Text(new Vector2(78, 114), "Iniciarás una agresión real.", Gold, 15);
            Text(new Vector2(78, 143), "Pueden intervenir testigos y defensores. Puedes morir.", Paper, 11);
            Text(new Vector2(78, 183), "1 Confirmar ataque · 2 / Esc Volver", Paper, 12);
            return;
        }
        if (glyphOpen)
        {
            Panel(new Rect2(4, 35, 632, 247));
            DrawRect(GlyphArea, new Color("ded5ba"));
            var effects = GlyphEffects();
            // The effect name uses the same modulo index that SubmitGlyph sends.
            Text(new Vector2(12, 51), effects.Length == 0 ? "Aprende un efecto primero" : effects[glyphEffect % effects.Length].GetProperty("id").GetString()!, Gold, 12);
            var symbols = GlyphSymbols();
            // Shows up to four symbols of the current page, with the selected slot highlighted in
            // gold.
            for (int i = 0; i < 4 && glyphPage * 4 + i < symbols.Length; i++)
                Text(new Vector2(12, 80 + i * 25), $"{i + 1} {symbols[glyphPage * 4 + i]}", i == glyphSelected ? Gold : Paper, 11);
            foreach (var stroke in glyphStrokes)
            {
                // Stored points are relative to the area, so they are shifted back by its corner.
                // A stroke with a single point is drawn as a dot.
                var pts = stroke.points.Select(p => GlyphArea.Position + p).ToArray();
                if (pts.Length == 1) DrawCircle(pts[0], 2f, Ink);
                else DrawPolyline(pts, Ink, 1.5f, true);
            }
            Text(new Vector2(446, 65), "Fuente → elemento", Paper, 10);
            Text(new Vector2(446, 82), "→ salida", Paper, 10);
            Text(new Vector2(446, 104), "Dentro del círculo.", Muted, 10);
            Text(new Vector2(446, 122), "1–4: símbolo · Q/R", Muted, 10);
            Text(new Vector2(446, 140), "T: otro efecto", Muted, 10);
            Text(new Vector2(446, 158), "A: área " + glyphCells, Muted, 10);
            Text(new Vector2(446, 176), "O: objetivos " + glyphTargets, Muted, 10);
            Text(new Vector2(446, 194), "D: duración " + glyphTicks, Muted, 10);
            Text(new Vector2(446, 212), "Z: deshacer · C: borrar", Muted, 10);
            Text(new Vector2(446, 239), "Enter: inscribir · Esc", Gold, 10);
            // Messages longer than 90 characters are cut to 87 characters plus an ellipsis.
            Text(new Vector2(12, 272), playerMessage.Length > 90 ? playerMessage[..87] + "…" : playerMessage, Gold, 9);
        }
    }

    /// <summary>
    /// Self-check of choice selection: check receives a pass flag and a case name. Every field
    /// changed below is saved first and restored in finally, even when a step throws.
    /// </summary>
    private void VerifySelectionAtCommit(Action<bool, string> check)
    {
        var savedAccount = playerAccount;
        var savedGroup = playerGroup;
        var savedPage = playerPage;
        var savedActionsOpen = actionsOpen;
        var savedAccountOpen = AccountOpen;
        var savedConfirmation = hostileConfirmation;
        var savedContext = choiceContext;
        var savedFocus = choiceFocus;
        var savedRequiresSelection = choiceChangedRequiresSelection;
        var savedKeys = visibleChoiceKeys;
        var savedLabels = visibleChoiceLabels;
        var savedDetailsOpen = choiceDetailsOpen;
        var savedDetailText = choiceDetailText;
        var savedDetailPage = choiceDetailPage;
        try
        {
            // The account is rebuilt through a dictionary round-trip with its options replaced by
            // one aggression option, to simulate a server update.
            var account = JsonSerializer.Deserialize<Dictionary<string, object>>(playerAccount.GetRawText())!;
            account["options"] = new[] { new { id = "agredir:999", label = "Agredir", group = "Control de selección" } };
            playerAccount = JsonSerializer.SerializeToElement(account);
            actionsOpen = true;
            AccountOpen = false;
            playerGroup = "Control de selección";
            playerPage = 0;
            choiceContext = "";
            // The visible list still shows a retreat with a different key, so the drawn choice and
            // the current options disagree.
            SetVisibleChoices(new[] { "Retirarse" }, new[] { "retirar:999" });
            hostileConfirmation = null;
            OpenChoiceDetails(false);
            check(choiceDetailText.Contains("Esta opción ha cambiado", StringComparison.Ordinal), "detalle_no_atribuye_costes_de_otra_accion_a_la_opcion_antigua");
            choiceDetailsOpen = false;
            // Selecting that stale slot must not open the hostile confirmation. The actions list
            // must stay open and the selection must be marked as needing repetition.
            PlayerSelect(0);
            check(hostileConfirmation == null && actionsOpen && choiceChangedRequiresSelection, "actualizacion_entre_dibujo_y_clic_no_sustituye_retirada_por_agresion");
            choiceContext = "";
            // When the visible key matches the current option, selecting it must still open the
            // confirmation.
            SetVisibleChoices(new[] { "Agredir" }, new[] { "agredir:999" });
            PlayerSelect(0);
            check(hostileConfirmation == "agredir:999", "seleccion_explicita_de_la_opcion_actual_sigue_disponible");
            hostileConfirmation = null;
            actionsOpen = true;
            choiceContext = "";
            // A group entry whose key names another group must not open a group by position.
            SetVisibleChoices(new[] { "Control de selección" }, new[] { "group:Grupo anterior" });
            playerGroup = null;
            PlayerSelect(0);
            check(playerGroup == null && actionsOpen, "categorias_cambiadas_no_abren_otro_grupo_por_posicion");
            choiceContext = "";
            // Two choices with the same label but different ids must not match each other.
            SetVisibleChoices(new[] { "Familia" }, new[] { "offer:41" });
            check(!VisibleChoiceMatches(0, "offer:42") && choiceChangedRequiresSelection, "nacimientos_con_igual_etiqueta_conservan_identidad_distinta");
        }
        finally
        {
            playerAccount = savedAccount;
            playerGroup = savedGroup;
            playerPage = savedPage;
            actionsOpen = savedActionsOpen;
            AccountOpen = savedAccountOpen;
            hostileConfirmation = savedConfirmation;
            choiceContext = savedContext;
            choiceFocus = savedFocus;
            choiceChangedRequiresSelection = savedRequiresSelection;
            visibleChoiceKeys = savedKeys;
            visibleChoiceLabels = savedLabels;
            choiceDetailsOpen = savedDetailsOpen;
            choiceDetailText = savedDetailText;
            choiceDetailPage = savedDetailPage;
        }
    }
}

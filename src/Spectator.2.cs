/*
 * Draws and drives the agency panels of the spectator view (trade offers, birth filters and
 * appearance, building plans, family panels), paints floor tiles and building signs, and tracks
 * keyboard focus over the visible choices. Trade state is kept in tradeGive/tradeReceive together
 * with agencyOffer and agencyRevision, and the live offer is looked up again in the playerAccount
 * JSON whenever it is used. DrawAgencyPanels selects rows by the agencyPanel string, pages them
 * four at a time and draws no more than four. Choice focus follows each row's identity key within
 * an account/group/page context, so reordering a list keeps focus on the same entry.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Zenvorix.Spectator;

public partial class Spectator : Node2D
{
    /// <summary>
    /// Returns default (ValueKind Undefined) when there is no account, no "trades" property, or no
    /// trade whose id equals agencyOffer, so callers check for JsonValueKind.Object before reading
    /// it.
    /// </summary>
    private JsonElement CurrentTradeOffer() => !HasAccount || !playerAccount.TryGetProperty("trades", out JsonElement offers)
        ? default : offers.EnumerateArray().FirstOrDefault(o => o.GetProperty("id").GetInt64() == agencyOffer);
    /// <summary>
    /// The index follows the row order of the "oferta" panel: 0 accepts, 1 opens a counteroffer, 2
    /// sends a withdrawal, and 3 only closes the panel.
    /// </summary>
    private void ReviewOfferChoice(int index)
    {
        JsonElement offer = CurrentTradeOffer();
        // If the offer has gone or its revision no longer equals the one on screen, the player is
        // told and the panel closes, so no choice is ever sent for terms that were not shown.
        if (offer.ValueKind != JsonValueKind.Object || offer.GetProperty("revision").GetInt64() != agencyRevision)
        { playerMessage = "La oferta cambió. Ábrela de nuevo para revisarla."; CloseAgency(); return; }
        if (index == 0)
        { SendPlayer("trueque_aceptar", agencyOffer, 0, 0, "", "desaparecer", false, agencyRevision, null); CloseAgency(); }
        // The ids are copied before OpenAgency runs, because OpenAgency receives them as its new
        // trade context; fromId becomes the counterpart.
        if (index == 1) { long id = agencyOffer, rev = agencyRevision, from = offer.GetProperty("fromId").GetInt64();
            // The sides are swapped: what the sender asked to receive is what this player now
            // gives, and what the sender gave is what this player now receives.
            ClientTradeBundle give = JsonSerializer.Deserialize<ClientTradeBundle>(offer.GetProperty("receive").GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            ClientTradeBundle receive = JsonSerializer.Deserialize<ClientTradeBundle>(offer.GetProperty("give").GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            // OpenAgency runs before the bundles are assigned so that any reset it performs on
            // tradeGive and tradeReceive does not overwrite the swapped contents.
            // The coins field shows the given coins, or Enter would commit its reset "0" over them.
            OpenAgency("trueque", from, id, rev); tradeGive = give; tradeReceive = receive; agencyCoins.Text = give.Coins.Format(CurrencyAtomsPerCoin, "0.######");
        }
        if (index == 2) { SendPlayer("trueque_retirar", agencyOffer, 0, 0, "", "desaparecer", false, agencyRevision, null); CloseAgency(); }
        if (index == 3) CloseAgency();
    }
    /// <summary>
    /// Only the trade panel has text fields, so any other panel reports false for every point.
    /// </summary>
    private bool AgencyTextAt(Vector2 at)
    {
        if (agencyPanel == "trueque") return agencyQuantity.GetGlobalRect().HasPoint(at) || agencyCoins.GetGlobalRect().HasPoint(at);
        return false;
    }
    /// <summary>
    /// The plan seen from above, one square per cell, scaled so the longer side fills BlueprintArea:
    /// wall tops round the edge, floor inside, the marked cell in gold. A click picks the cell.
    /// </summary>
    private void DrawBlueprint()
    {
        // The cell size comes from the area width divided by the longer side. For example, a
        // 200-pixel area with an 8×5 plan gives 25-pixel cells, each drawn inset by 1 pixel as a
        // 23-pixel square. The marked cell is gold even when it lies on the edge.
        float cell = BlueprintArea.Size.X / Math.Max(buildWidth, buildHeight);
        DrawRect(BlueprintArea, StoneDark);
        for (int y = 0; y < buildHeight; y++)
            for (int x = 0; x < buildWidth; x++)
                DrawRect(new Rect2(BlueprintArea.Position + new Vector2(x, y) * cell + Vector2.One, Vector2.One * (cell - 2)),
                    new Vector2I(x, y) == buildAt ? Gold : x == 0 || y == 0 || x == buildWidth - 1 || y == buildHeight - 1 ? StoneTop : StoneFace);
    }
    private void DrawAgencyPanels()
    {
        bool trade = agencyPanel == "trueque";
        // Visibility is set on every draw, so both fields hide again as soon as the panel is no
        // longer the trade panel.
        agencyQuantity.Visible = agencyCoins.Visible = trade;
        // With no panel open, only a key hint is drawn, and only while the account is open and the
        // player is not playing.
        if (agencyPanel == null) { if (AccountOpen && !Playing) Text(new Vector2(80, 292), "F: filtrar nacimientos · P: apariencia y hogar", Muted, 10); return; }
        Panel(new Rect2(65, 44, 510, 270));
        Text(new Vector2(80, 70), agencyPanel switch
        {
            "filtros" => "ELEGIR NACIMIENTO", "nacer" => "TU FUTURA APARIENCIA", "oferta" => "REVISAR OFERTA",
            "obra" => "OBRA Y VIVIENDA", "familia" or "confirmar_familia" => "FAMILIA Y LEGADO", "relevo_familiar" => "CONTINUAR LA FAMILIA", _ => "INTERCAMBIO"
        }, Gold, 14);
        var rows = new List<string>();
        if (agencyPanel is "familia" or "confirmar_familia" or "relevo_familiar") DrawFamilyPanel(rows);
        if (agencyPanel == "filtros")
            rows.AddRange(new[] { "Raza: " + (birthRace == 0 ? "cualquiera" : BirthRaces[birthRace - 1]),
                "Región: " + (birthRegion == 0 ? "cualquiera" : BirthRegions[birthRegion - 1].GetProperty("name").GetString()),
                "Hogar: " + new[] { "cualquiera", "con hogar", "sin hogar" }[birthHome],
                "Cuidadores adicionales: " + (birthCare == 0 ? "cualquiera" : "presentes") });
        if (agencyPanel == "nacer")
        {
            rows.AddRange(new[] { "Peinado: " + HairStyles[cosmeticHair % HairStyles.Length],
                "Preferencia de ropa: " + ClothingColours[cosmeticClothing % ClothingColours.Length],
                "Volver", "Confirmar nacimiento reservado" });
            JsonElement offer = Offers().FirstOrDefault(o => o.GetProperty("reservedByMe").GetBoolean());
            if (offer.ValueKind == JsonValueKind.Object && offer.TryGetProperty("context", out JsonElement ctx))
            {
                Text(new Vector2(82, 236), "Región: " + ctx.GetProperty("region").GetString() + " · " + ctx.GetProperty("town").GetString(), Paper, 10);
                JsonElement home = ctx.GetProperty("home");
                Text(new Vector2(82, 252), home.ValueKind == JsonValueKind.Null ? "Sin hogar disponible" : $"Hogar {home.GetProperty("condition").GetString()} · camas {home.GetProperty("beds").GetInt32()}", Paper, 10);
                Text(new Vector2(82, 268), "Presentes: " + ctx.GetProperty("caregiversPresent").GetInt32() + BirthRiskText(ctx), Muted, 10);
                DrawBirthPreview(ctx.GetProperty("appearance"), offer.GetProperty("race").GetString()!);
                Text(new Vector2(82, 285), "Falta de cuidados ajenos no mata; peligros externos sí.", Muted, 9);
            }
        }
        if (trade) {
            // Clamps the page to the last one that holds rows. For 9 rows the maximum is (9-1)/4 =
            // 2; for 0 rows, (-1)/4 truncates to 0, so the page is 0.
            List<TradeRow> allRows = TradeRows(); agencyPage = Math.Clamp(agencyPage, 0, Math.Max(0, (allRows.Count - 1) / 4));
            rows.AddRange(allRows.Skip(agencyPage * 4).Take(4).Select(row => (SelectedTradeRow(row) ? "✓ " : "") + row.Label));
            Text(new Vector2(82, 86), tradeGiving ? "YO ENTREGO" : "YO PIDO · no revela la mochila ajena", Muted, 10);
            Text(new Vector2(82, 246), "Cantidad del objeto seleccionado:", Paper, 10);
            Text(new Vector2(82, 273), tradeGiving ? "Monedas que entrego:" : "Monedas que pido:", Paper, 10);
        }
        // Page count is (n+3)/4, rounded up. For example, 9 details give 3 pages, and an empty
        // list still reads "1/1" because of Math.Max.
        if (agencyPanel == "detalle_trueque") { string[] allDetails = ReviewTradeDetails(); agencyPage = Math.Clamp(agencyPage, 0, Math.Max(0, (allDetails.Length - 1) / 4)); rows.AddRange(allDetails.Skip(agencyPage * 4).Take(4)); Text(new Vector2(82, 250), $"Bienes · página {agencyPage + 1}/{Math.Max(1,(allDetails.Length+3)/4)}", Muted, 10); }
        if (agencyPanel == "revisar_trueque") rows.AddRange(new[] { "Volver a editar", "Enviar esta revisión", "Retirar oferta anterior", "Cerrar" });
        if (agencyPanel == "oferta")
        {
            rows.AddRange(new[] { "Aceptar la revisión mostrada", "Hacer contraoferta", "Rechazar", "Cerrar" });
            JsonElement offer = CurrentTradeOffer();
            if (offer.ValueKind == JsonValueKind.Object)
            {
                Text(new Vector2(82, 235), "Recibo: " + ShortBundle(offer.GetProperty("give")), Paper, 10); Text(new Vector2(82, 253), "Entrego: " + ShortBundle(offer.GetProperty("receive")), Paper, 10); Text(new Vector2(82, 271), $"Revisión {agencyRevision} · necesita presencia de ambos", Muted, 10);
            }
        }
        if (agencyPanel == "revisar_trueque") { Text(new Vector2(82,236), "Entrego: " + ShortBundle(tradeGive), Paper, 10); Text(new Vector2(82,254), "Pido: " + ShortBundle(tradeReceive), Paper, 10); }
        if (agencyPanel == "obra")
        {
            rows.AddRange(new[] { "Operación: " + buildOperations[buildOperation], "Ancho: " + buildWidth, "Alto: " + buildHeight,
                buildOperations[buildOperation] == "nueva" ? "Elegir ubicación exterior" : "Construir en la casilla marcada" });
            DrawBlueprint(); Text(new Vector2(82, 235), $"Casilla: {buildAt.X}, {buildAt.Y}", Paper, 10); Text(new Vector2(82, 253), "Coste: " + BuildCostText(), Paper, 10);
            Text(new Vector2(82, 272), "La obra necesita materiales, transporte y trabajo.", Muted, 10);
        }
        // At most four rows are drawn. The building panel uses narrower rows so the blueprint fits
        // beside them. Over-long labels are cut with an ellipsis, so a 70-character label becomes
        // its first 64 characters plus "…".
        for (int i = 0; i < rows.Count && i < 4; i++)
        {
            var rect = new Rect2(78, 98 + i * 30, agencyPanel == "obra" ? 248 : 482, 26);
            DrawRect(rect, new Color("283c36"));
            string text = rows[i]; if (text.Length > (agencyPanel == "obra" ? 31 : 67)) text = text[..(agencyPanel == "obra" ? 28 : 64)] + "…";
            Text(rect.Position + new Vector2(6, 17), $"{i + 1}. {text}", Paper, 11);
        }
        Text(new Vector2(80, 304), trade ? "Tab: entrego/pido · Q/R: páginas · Enter: revisar · Esc: volver"
            : agencyPanel == "detalle_trueque" ? "Q/R: páginas · Esc: volver a la revisión" : agencyPanel is "oferta" or "revisar_trueque" ? "Tab: ver todos los bienes y calidad · Enter: confirmar" : agencyPanel == "nacer" ? "Enter: nacer · la preferencia no crea ropa · Esc: volver" : "Enter: confirmar · Esc: volver", Muted, 10);
    }
    /// <summary>
    /// Reads the bundle for the side being edited. Materials match by row.Key; equipment, works and
    /// sheets match by row.Id, and any kind other than material, equipo or obra is looked up in
    /// Sheets.
    /// </summary>
    private bool SelectedTradeRow(TradeRow row) => row.Kind == "material" ? (tradeGiving ? tradeGive : tradeReceive).Materials.ContainsKey(row.Key)
        : (row.Kind == "equipo" ? (tradeGiving ? tradeGive : tradeReceive).Equipment : row.Kind == "obra" ? (tradeGiving ? tradeGive : tradeReceive).Works : (tradeGiving ? tradeGive : tradeReceive).Sheets).Contains(row.Id);
    /// <summary>
    /// When the details belong to a received offer, the server-side detail strings are used, with
    /// "give" shown as what this player receives. Otherwise the list is built from the local
    /// bundles.
    /// </summary>
    private string[] ReviewTradeDetails()
    {
        // The order is materials, equipment, works, sheets, then coins. The coin line is always
        // appended, so even an empty bundle yields one line.
        string[] Rows(ClientTradeBundle c, string prefix) => c.Materials.Select(kv => prefix + kv.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + kv.Key)
            .Concat(c.Equipment.Select(id => prefix + "equipo #" + id)).Concat(c.Works.Select(id => prefix + "escrito #" + id))
            .Concat(c.Sheets.Select(id => prefix + "pergamino #" + id)).Append(prefix + c.Coins.Format(CurrencyAtomsPerCoin, "0.##") + " monedas").ToArray();
        if (agencyDetailReturn == "oferta") { JsonElement offer = CurrentTradeOffer(); if (offer.ValueKind != JsonValueKind.Object) return new[]{"Oferta retirada"}; return offer.GetProperty("giveDetails").EnumerateArray().Select(v=>"Recibo: "+v.GetString()).Concat(offer.GetProperty("receiveDetails").EnumerateArray().Select(v=>"Entrego: "+v.GetString())).ToArray(); }
        return Rows(tradeGive, "Entrego: ").Concat(Rows(tradeReceive, "Pido: ")).ToArray();
    }
    private string ShortBundle(JsonElement b) => ShortBundle(JsonSerializer.Deserialize<ClientTradeBundle>(b.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!);
    /// <summary>
    /// Text longer than 64 characters is cut to 61 characters plus "…", which gives 62 characters.
    /// </summary>
    private string ShortBundle(ClientTradeBundle b) { string text = BundleText(b); return text.Length <= 64 ? text : text[..61] + "…"; }
    // Keep the complete typed bundle. Never show only its first material and then submit more material than the player saw.
    private string BundleText(JsonElement value) => BundleText(JsonSerializer.Deserialize<ClientTradeBundle>(value.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!);
    private string BundleText(ClientTradeBundle b) => string.Join(", ", b.Materials.Select(kv => kv.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + kv.Key)
        .Concat(b.Equipment.Select(id => "equipo #" + id)).Concat(b.Works.Select(id => "escrito #" + id)).Concat(b.Sheets.Select(id => "pergamino #" + id)).Append(b.Coins.Format(CurrencyAtomsPerCoin, "0.##") + " monedas"));
    /// <summary>
    /// Demolition and wall breaking have no material cost line. Until the catalog arrives, the text
    /// reads "consultando".
    /// </summary>
    private string BuildCostText()
    {
        string op = buildOperations[buildOperation];
        if (op.StartsWith("demoler", StringComparison.Ordinal) || op == "romper_pared") return "trabajo; rescate solo de materiales registrados";
        if (AgencyCatalog.ValueKind != JsonValueKind.Object) return "consultando";
        // Any operation other than pared or puerta uses the floor inputs.
        string inputs = op == "pared" ? "wallInputs" : op == "puerta" ? "doorInputs" : "floorInputs";
        // New and extended buildings are charged per cell. For example, a floor input of 2 madera
        // on a 3×4 plan gives "24 madera"; other operations use a multiplier of 1.
        bool occupies = op is "nueva" or "ampliar"; double multiplier = occupies ? buildWidth * buildHeight : 1;
        return string.Join(", ", AgencyCatalog.GetProperty("building").GetProperty(inputs).EnumerateObject()
            .Select(kv => (kv.Value.GetDouble() * multiplier).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + kv.Name));
    }
    /// <summary>
    /// Only the first risk found is named, checked in the order combat, fire, flood; with none, a
    /// no-guarantee note is shown.
    /// </summary>
    private static string BirthRiskText(JsonElement context) { JsonElement r = context.GetProperty("risks"); return r.GetProperty("motherInCombat").GetBoolean() ? " · combate cerca" : r.GetProperty("fire").GetBoolean() ? " · incendio" : r.GetProperty("flood").GetBoolean() ? " · inundación" : " · sin garantía de seguridad"; }
    private void DrawBirthPreview(JsonElement appearance, string race = "humano")
    {
        var value = JsonSerializer.Deserialize<CharacterAppearance>(appearance.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        // The hair is replaced with the player's current cosmetic choice, so the preview follows
        // that choice rather than the offered appearance. The modulo keeps the index inside
        // HairStyles.
        value.Hair = HairStyles[cosmeticHair % HairStyles.Length];
        DrawAppearanceGlyph(new Vector2(529,235), value, 1.7f, race);
    }
    private void DrawAppearanceGlyph(Vector2 at, CharacterAppearance a, float scale, string race = "humano")
    {
        // An unknown race falls back to the human infant sprite.
        Texture2D baby = infantSprites.GetValueOrDefault(race, infantSprites["humano"]);
        Texture2D infant = AppearanceTexture(baby, race, a, "bebe");
        // Fits the sprite inside a 24×32 box while keeping its aspect ratio, then applies the
        // scale. For example, a 48×48 sprite gets min(0.5, 0.667) = 0.5, so 24×24, and ×1.7 makes
        // it 40.8 pixels square.
        Vector2 size = baby.GetSize() * Math.Min(24f / baby.GetWidth(), 32f / baby.GetHeight()) * scale;
        DrawTextureRect(infant, new Rect2(at - size / 2, size), false);
    }

    private void LoadBuildingArt()
    {
        // Index 0 holds wooden floors and index 1 holds stone paving. Both are counted by
        // FloorTones.Length, so PavingTones needs at least that many colours.
        for (int t = 0; t < FloorTones.Length; t++)
        {
            indoorFloors[0,t] = PaintRoomFloor(FloorTones, t, false);
            indoorFloors[1,t] = PaintRoomFloor(PavingTones, t, true);
        }
    }
    private static Texture2D PaintRoomFloor(Color[] palette, int tile, bool stone)
    {
        // Interior pixels are fixed-width. A larger tile therefore contains more floorboards
        // instead of stretching each board across a prime number of screen pixels.
        using Image image = Image.CreateEmpty(ValdeluzTilePixels, ValdeluzTilePixels, false, Image.Format.Rgba8);
        // Each band is 5 pixels high for boards and 8 for paving.
        image.Fill(palette[tile]); int height = stone ? 8 : 5;
        for (int y = 0, row = 0; y < ValdeluzTilePixels; y += height, row++)
        {
            int pattern = ArtPattern(tile, row);
            Color c = palette[pattern % palette.Length];
            // The last band is clamped so it ends at the tile edge.
            image.FillRect(new Rect2I(0, y, ValdeluzTilePixels, Math.Min(height, ValdeluzTilePixels - y)), c);
            // A darkened top line separates each band from the one above; a darker vertical seam
            // and a lighter stripe are then placed at offsets derived from the pattern.
            image.FillRect(new Rect2I(0, y, ValdeluzTilePixels, 1), c.Darkened(.25f));
            image.FillRect(new Rect2I(5 + pattern % 17, y + 1, 1, Math.Min(height - 1, ValdeluzTilePixels - 1 - y)), c.Darkened(.29f));
            if (y + 2 < ValdeluzTilePixels) image.FillRect(new Rect2I(2 + pattern % 21, y + 2, 4 + pattern % 5, 1), c.Lightened(.09f));
        }
        return ImageTexture.CreateFromImage(image);
    }
    private static bool PublicBuilding(string kind) => kind is "enfermeria" or "archivo" or "lonja" or "tribunal";
    private static string BuildingName(string kind) => kind switch { "enfermeria" => "Enfermería", "archivo" => "Archivo", "lonja" => "Lonja", "tribunal" => "Tribunal", _ => "Vivienda" };
    private static Color SignColour(string kind) => kind switch { "enfermeria" => new("cf9b80"), "archivo" => new("d6b877"), "lonja" => new("a2ba88"), "tribunal" => new("b2bbca"), _ => WoodLight };
    private void DrawBuildingSign(Vector2 at, string kind, bool active)
    {
        // The sign is a 16×16 grid of art units centred on the given point and scaled by Zoom. The
        // origin is rounded so the rectangles land on whole pixels.
        Vector2 origin = at - new Vector2(8, 8) * Zoom; origin = origin.Round();
        void InkRect(int x, int y, int w, int h, Color color) => DrawRect(new Rect2(origin + new Vector2(x, y) * Zoom, new Vector2(w, h) * Zoom), color);
        // An inactive sign uses its colour darkened by 45%.
        Color c = active ? SignColour(kind) : SignColour(kind).Darkened(.45f);
        InkRect(0, 0, 16, 16, DeepWood); InkRect(1, 1, 14, 14, Wood); InkRect(2, 2, 12, 1, WoodLight);
        switch (kind)
        {
            case "enfermeria": InkRect(7, 4, 2, 8, c); InkRect(4, 7, 8, 2, c); break;
            case "archivo": InkRect(4, 5, 3, 6, c); InkRect(9, 5, 3, 6, c); InkRect(6, 11, 4, 1, c); break;
            case "lonja": InkRect(4, 5, 8, 2, c); InkRect(5, 7, 6, 5, c); InkRect(7, 8, 2, 2, DeepWood); break;
            // Any kind without its own case, including tribunal, gets this glyph.
            default: InkRect(4, 5, 8, 1, c); InkRect(7, 5, 2, 7, c); InkRect(3, 8, 3, 2, c); InkRect(10, 8, 3, 2, c); InkRect(5, 12, 6, 1, c); break;
        }
    }
    /// <summary>
    /// Returns the raw JSON number text for the key, or a fallback phrase when there is no account
    /// or the value is not a number.
    /// </summary>
    private string WordNumber(string key) => HasAccount && playerAccount.TryGetProperty(key, out JsonElement e) && e.ValueKind == JsonValueKind.Number ? e.GetRawText() : "los días indicados por el servidor";
    /// <summary>
    /// A row is accepted only if the context is unchanged and that row still carries the expected
    /// key. Otherwise focus is cleared, a fresh selection is required, and the view is redrawn.
    /// </summary>
    private bool VisibleChoiceMatches(int row, string currentKey)
    {
        if ($"{AccountOpen}:{playerGroup}:{playerPage}" == choiceContext && row >= 0 && row < visibleChoiceKeys.Length && visibleChoiceKeys[row] == currentKey) return true;
        choiceFocus = -1; choiceChangedRequiresSelection = true; QueueRedraw(); return false;
    }
    private void SetVisibleChoices(string[] labels, string[] keys = null)
    {
        // Default keys combine index and label, so the same label on a different row counts as a
        // different choice.
        keys ??= labels.Select((label, index) => index + ":" + label).ToArray();
        if (keys.Length != labels.Length) throw new InvalidDataException("Visible choices and identities differ");
        // Navigation belongs to the complete context; selection by the current identity, not the visual row number.
        string context = $"{AccountOpen}:{playerGroup}:{playerPage}";
        // A new context resets focus to the first row, or to -1 when the list is empty.
        if (choiceContext != context) { choiceFocus = labels.Length > 0 ? 0 : -1; choiceContext = context; choiceChangedRequiresSelection = false; }
        else if (!visibleChoiceKeys.SequenceEqual(keys))
        {
            // Focus follows the focused key to its new position. For example, with keys [a,b,c]
            // and focus on b, new keys [b,c] move focus to 0; if the key has disappeared, focus
            // becomes -1 and a new selection is required.
            string current = choiceFocus >= 0 && choiceFocus < visibleChoiceKeys.Length ? visibleChoiceKeys[choiceFocus] : null;
            choiceFocus = current == null ? -1 : Array.IndexOf(keys, current);
            if (choiceFocus < 0) choiceChangedRequiresSelection = true;
        }
        visibleChoiceLabels = labels; visibleChoiceKeys = keys; if (labels.Length == 0) choiceFocus = -1;
    }
    private bool ChoiceClarityKey(InputEventKey key)
    {
        // While details are open, every key is consumed. F, Escape and Enter close the details;
        // Q/Up and R/Down change the page, and the page never goes below 0.
        if (choiceDetailsOpen) { if (key.Keycode is Key.F or Key.Escape or Key.Enter) choiceDetailsOpen = false; else if (key.Keycode is Key.Q or Key.Up) choiceDetailPage = Math.Max(0, choiceDetailPage - 1); else if (key.Keycode is Key.R or Key.Down) choiceDetailPage++; return true; }
        // Outside the account and action menus, only F is handled, and only while playing with no
        // glyph, journal or combat.
        if (!AccountOpen && !actionsOpen) { if (key.Keycode == Key.F && Playing && !glyphOpen && !journalOpen && !Flag("inCombat")) { OpenChoiceDetails(true); return true; } return false; }
        if (key.Keycode is Key.Down or Key.Up)
        {
            // Adding n-1 modulo n steps back by one with wrap-around. For example, with n=3 and
            // focus 0, Up gives 2. From no focus, Down starts at the first row and Up at the last.
            int n = visibleChoiceLabels.Length; if (n > 0) { choiceFocus = choiceFocus < 0 ? (key.Keycode == Key.Down ? 0 : n - 1) : (choiceFocus + (key.Keycode == Key.Down ? 1 : n - 1)) % n; choiceChangedRequiresSelection = false; }
            return true;
        }
        // Enter is always consumed, but it selects only when focus points at an existing row.
        if (key.Keycode is Key.Enter or Key.KpEnter) { if (choiceFocus >= 0 && choiceFocus < visibleChoiceLabels.Length) PlayerSelect(choiceFocus); return true; }
        if (key.Keycode == Key.F) { OpenChoiceDetails(false); return true; }
        return false;
    }
}

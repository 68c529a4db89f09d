/*
 * Loads pose sprites from a JSON catalog into atlas regions, registering each cell's eye boxes and
 * material regions with CharacterPalette. It then checks the loaded artwork pixel by pixel through
 * a caller-supplied check callback, and can draw a page comparing the plain and recoloured art for
 * six races. The remaining helpers read the player account JSON. They group and label the RPG menu
 * options, expose the journey and inscription data, and reset the glyph editor state when it
 * opens.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zenvorix.Spectator;

public partial class Spectator : Node2D
{
    /// <summary>
    /// Each cell's rect is read as [x, y, width, height] within its source sheet. The cell becomes
    /// an AtlasTexture stored under its id, together with its palette key and a size scaled so that
    /// pixelReferenceHeight maps to 48 units. Missing artwork, out-of-sheet bounds, a non-positive
    /// reference height or a repeated id throw InvalidDataException, leaving destination holding
    /// the cells added before the failure.
    /// </summary>
    private void LoadPoseCatalog(string filename, Dictionary<string, (Texture2D Texture, string PaletteKey, Vector2 Size)> destination)
    {
        using var catalog = JsonDocument.Parse(Godot.FileAccess.GetFileAsString("res://assets/" + filename));
        var sheets = new Dictionary<string, Texture2D>();
        foreach (var cell in catalog.RootElement.GetProperty("cells").EnumerateArray())
        {
            var sourcePath = cell.GetProperty("source").GetString();
            var race = cell.GetProperty("race").GetString();
            var paletteKey = cell.GetProperty("paletteKey").GetString();
            // Sheets are cached by source path, so many cells cut from one sheet load it only
            // once.
            if (!sheets.TryGetValue(sourcePath, out var sheet))
            {
                sheet = GD.Load<Texture2D>("res://assets/" + sourcePath) ?? throw new InvalidDataException("Pose artwork missing");
                sheets.Add(sourcePath, sheet);
            }
            var rect = cell.GetProperty("rect").EnumerateArray().Select(value => value.GetInt32()).ToArray();
            // The rect must have exactly four values, a non-negative origin, a positive size and
            // must fit entirely inside the sheet.
            if (rect.Length != 4 || rect[0] < 0 || rect[1] < 0 || rect[2] <= 0 || rect[3] <= 0 || rect[0] + rect[2] > sheet.GetWidth() || rect[1] + rect[3] > sheet.GetHeight())
                throw new InvalidDataException("Pose artwork bounds");
            // Turns a JSON array of integer arrays into jagged int arrays, used for the eye and
            // material boxes.
            int[][] Boxes(JsonElement value) => value.EnumerateArray().Select(v => v.EnumerateArray().Select(n => n.GetInt32()).ToArray()).ToArray();
            CharacterPalette.RegisterGeometry(race, paletteKey, rect[2], rect[3], Boxes(cell.GetProperty("eyes")), true, cell.GetProperty("closedEyes").GetBoolean());
            var materialRegions = cell.GetProperty("materialRegions");
            // sourceColours is optional; when present it holds three hex strings read in skin,
            // hair, clothing order, otherwise null is passed on.
            var sampleColours = cell.TryGetProperty("sourceColours", out var colours) ? new[] { "skin", "hair", "clothing" }.Select(k => new Color("#" + colours.GetProperty(k).GetString())).ToArray() : null;
            // The final argument is true only for cells whose stage is "vejez".
            CharacterPalette.RegisterPoseMaterials(race, paletteKey, Boxes(materialRegions.GetProperty("skin")), Boxes(materialRegions.GetProperty("hair")), Boxes(materialRegions.GetProperty("clothing")), sampleColours, cell.GetProperty("stage").GetString() == "vejez");
            var referenceHeight = cell.GetProperty("pixelReferenceHeight").GetSingle();
            if (referenceHeight <= 0) throw new InvalidDataException("Pose reference height");
            var texture = new AtlasTexture { Atlas = sheet, Region = new Rect2(rect[0], rect[1], rect[2], rect[3]), FilterClip = true };
            // For example, a 60×120 rect with pixelReferenceHeight 120 gets size 30×48; the aspect
            // ratio is always kept because both axes share one factor.
            if (!destination.TryAdd(cell.GetProperty("id").GetString(), (texture, paletteKey, new Vector2(rect[2], rect[3]) * (48f / referenceHeight))))
                throw new InvalidDataException("Duplicate pose");
        }
    }
    /// <summary>
    /// Re-reads pose-sprites-v1.json and, for every cell, resolves artwork through PersonArtwork
    /// for a matching inhabitant. It renders the texture unrecoloured (null appearance) and with a
    /// fixed appearance, and compares the RGBA8 byte arrays. Pixel (x, y) lives at byte (y * width
    /// + x) * 4, with alpha at offset 3.
    /// </summary>
    private void VerifyPoseArtwork(Action<bool, string> check)
    {
        check(poseArtwork.Count == 54, "cincuenta_y_cuatro_posturas_por_raza_y_edad_cargadas");
        // Skin c18d6a has red > green > blue, while clothing 367a92 and eyes 4e9cda have blue
        // dominant. The channel-order tests below rely on these orders.
        var appearance = new CharacterAppearance { Skin = "c18d6a", HairColour = "57539a", Eyes = "4e9cda", Clothing = "367a92", Dressed = true };
        using var catalogDocument = JsonDocument.Parse(Godot.FileAccess.GetFileAsString("res://assets/pose-sprites-v1.json"));
        foreach (var cell in catalogDocument.RootElement.GetProperty("cells").EnumerateArray())
        {
            var id = cell.GetProperty("id").GetString()!;
            var race = cell.GetProperty("race").GetString()!;
            var pose = cell.GetProperty("pose").GetString()!;
            var stage = cell.GetProperty("stage").GetString()!;
            var inhabitant = new Inhabitant { Alive = true, Present = true, Race = race, ApparentStage = stage, Visual = new ObservedVisual { Pose = pose } };
            var artwork = PersonArtwork(inhabitant);
            check(artwork.PaletteKey == cell.GetProperty("paletteKey").GetString(), $"postura_depende_del_dato_publico_{id}");
            using var sourceImage = artwork.Texture.GetImage();
            sourceImage.Convert(Image.Format.Rgba8);
            var source = sourceImage.GetData();
            using var baseImage = AppearanceTexture(artwork.Texture, race, null, artwork.PaletteKey).GetImage();
            baseImage.Convert(Image.Format.Rgba8);
            var baseData = baseImage.GetData();
            using var colouredImage = AppearanceTexture(artwork.Texture, race, appearance, artwork.PaletteKey).GetImage();
            colouredImage.Convert(Image.Format.Rgba8);
            var coloured = colouredImage.GetData();
            // The stored size must keep the source pixel aspect ratio within 0.0001.
            check(Math.Abs(artwork.Size.X / artwork.Size.Y - (float)sourceImage.GetWidth() / sourceImage.GetHeight()) < .0001f, $"postura_sin_deformacion_{id}");
            // Height must equal source pixel height × 48 / pixelReferenceHeight, matching the
            // scaling in LoadPoseCatalog.
            check(Math.Abs(artwork.Size.Y - sourceImage.GetHeight() * 48 / cell.GetProperty("pixelReferenceHeight").GetSingle()) < .0001f, $"postura_conserva_escala_corporal_{id}");
            // Only alpha bytes (every fourth) are tested: each must be fully clear or fully
            // opaque, and at least one pixel must be opaque.
            check(baseData.Where((_, n) => n % 4 == 3).All(a => a == 0 || a == 255) && baseData.Where((_, n) => n % 4 == 3).Any(a => a == 255), $"alfa_limpio_de_postura_{id}");
            // With no appearance, the RGB bytes must equal the source exactly, so the base texture
            // adds no colour of its own.
            check(source.Where((_, n) => n % 4 != 3).SequenceEqual(baseData.Where((_, n) => n % 4 != 3)), $"postura_no_inventa_genetica_{id}");
            // Recolouring may change RGB but never alpha, so the silhouette stays identical.
            check(baseData.Where((_, n) => n % 4 == 3).SequenceEqual(coloured.Where((_, n) => n % 4 == 3)), $"recoloracion_no_cambia_silueta_{id}");
            var atlasWidth = sourceImage.GetWidth();
            // Eye boxes are read here as [x0, y0, x1, y1] and inset by 3/2 pixels on the left/top
            // and 2/1 on the right/bottom. A box passes if any opaque pixel inside is
            // blue-dominant in the coloured image and has a blue value that differs from the base.
            // All returns true when there are no boxes.
            var eyesApplied = cell.GetProperty("eyes").EnumerateArray().All(b =>
            {
                var box = b.EnumerateArray().Select(n => n.GetInt32()).ToArray();
                for (int y = box[1] + 2; y < box[3] - 1; y++) for (int x = box[0] + 3; x < box[2] - 2; x++)
                {
                    var i = (y * atlasWidth + x) * 4;
                    if (baseData[i + 3] > 0 && coloured[i + 2] > coloured[i] && coloured[i + 2] > coloured[i + 1] && coloured[i + 2] != baseData[i + 2]) return true;
                }
                return false;
            });
            // Sleeping cells must list no eye boxes, so the vacuous pass from an empty list is
            // accepted only for them.
            check(eyesApplied && (pose != "sleeping" || !cell.GetProperty("eyes").EnumerateArray().Any()), $"iris_o_parpados_de_postura_{id}");
            foreach (var material in new[] { "skin", "hair", "clothing" })
            {
                // For the elder stage, hair is not expected to recolour: the calibration hair
                // pixel must be opaque and unchanged.
                if (stage == "vejez" && material == "hair")
                {
                    var sample = cell.GetProperty("calibrationSamples").GetProperty("hair").EnumerateArray().Select(n => n.GetInt32()).ToArray();
                    var bi = (sample[1] * atlasWidth + sample[0]) * 4;
                    check(baseData[bi + 3] > 0 && coloured[bi] == baseData[bi] && coloured[bi + 1] == baseData[bi + 1] && coloured[bi + 2] == baseData[bi + 2], $"canas_conservadas_en_postura_{id}");
                    continue;
                }
                // Counts opaque pixels inside the material's boxes whose RGB changed; at least 20
                // are required for each material.
                int changed = 0;
                foreach (var box in cell.GetProperty("materialRegions").GetProperty(material).EnumerateArray())
                {
                    var values = box.EnumerateArray().Select(n => n.GetInt32()).ToArray();
                    for (int y = values[1]; y < values[3]; y++) for (int x = values[0]; x < values[2]; x++)
                    {
                        var i = (y * atlasWidth + x) * 4;
                        if (baseData[i + 3] > 0 && (coloured[i] != baseData[i] || coloured[i + 1] != baseData[i + 1] || coloured[i + 2] != baseData[i + 2])) changed++;
                    }
                }
                check(changed >= 20, $"material_heredado_presente_{material}_{id}");
            }
            foreach (var material in new[] { "skin", "clothing" })
            {
                var sample = cell.GetProperty("calibrationSamples").GetProperty(material).EnumerateArray().Select(n => n.GetInt32()).ToArray();
                var i = (sample[1] * atlasWidth + sample[0]) * 4;
                var sampleChanged = baseData[i + 3] > 0 && (coloured[i] != baseData[i] || coloured[i + 1] != baseData[i + 1] || coloured[i + 2] != baseData[i + 2]);
                // Skin must read red > green > blue and clothing blue > green > red, the same
                // orders as the fixed appearance colours.
                var marker = material == "skin" ? coloured[i] > coloured[i + 1] && coloured[i + 1] > coloured[i + 2]
                    : coloured[i + 2] > coloured[i + 1] && coloured[i + 1] > coloured[i];
                check(sampleChanged && marker, $"muestra_artistica_calibrada_{material}_{id}");
            }
            // Fixed foot pixels are checked only for the two troll cells listed; every other id
            // maps to (-1, -1) and skips the test.
            var feet = id switch
            {
                "sitting:troll" => (148, 379),
                "sleeping:troll" => (470, 153),
                _ => (-1, -1)
            };
            if (feet.Item1 >= 0)
            {
                var footIndex = (feet.Item2 * atlasWidth + feet.Item1) * 4;
                check(coloured[footIndex + 3] > 0 && coloured[footIndex] > coloured[footIndex + 1]
                    && coloured[footIndex + 1] > coloured[footIndex + 2],
                    $"postura_conserva_piel_heredada_en_pies_{id}");
            }
            // Optional extra skin points must be opaque and show the skin channel order after
            // recolouring.
            if (cell.TryGetProperty("additionalSkinSamples", out var extraSkin))
                foreach (var sampleElement in extraSkin.EnumerateArray())
                {
                    var sample = sampleElement.EnumerateArray().Select(n => n.GetInt32()).ToArray();
                    var si = (sample[1] * atlasWidth + sample[0]) * 4;
                    check(coloured[si + 3] > 0 && coloured[si] > coloured[si + 1] && coloured[si + 1] > coloured[si + 2],
                        $"piel_expuesta_coherente_{id}_{sample[0]}_{sample[1]}");
                }
            // In sleeping art, dark pixels (every channel below 70) must be left exactly as in the
            // source.
            if (pose == "sleeping")
            {
                bool linesKept = true;
                for (int i = 0; i < source.Length; i += 4)
                    if (baseData[i + 3] > 0 && Math.Max(source[i], Math.Max(source[i + 1], source[i + 2])) < 70)
                        linesKept &= source[i] == coloured[i] && source[i + 1] == coloured[i + 1] && source[i + 2] == coloured[i + 2];
                check(linesKept, $"dormir_conserva_parpados_y_tinta_{race}");
            }
            // The same inhabitant is re-staged to confirm that stage decides the palette key:
            // child and elder keep pose-specific keys, while a baby uses the plain "bebe" key
            // whatever its pose.
            inhabitant.ApparentStage = "infancia";
            check(PersonArtwork(inhabitant).PaletteKey == $"pose_{pose}_infancia_v1", $"postura_no_convierte_nino_en_adulto_{id}");
            inhabitant.ApparentStage = "bebe";
            check(PersonArtwork(inhabitant).PaletteKey == "bebe", $"postura_no_convierte_bebe_en_adulto_{id}");
            inhabitant.ApparentStage = "vejez";
            check(PersonArtwork(inhabitant).PaletteKey == $"pose_{pose}_vejez_v1", $"postura_no_convierte_anciano_en_adulto_{id}");
            inhabitant.ApparentStage = "adulto";
            // An adult flagged as apparently elder must still resolve to the elder pose key.
            inhabitant.ApparentElder = true;
            check(PersonArtwork(inhabitant).PaletteKey == $"pose_{pose}_vejez_v1", $"vejez_aditiva_prevalece_sobre_postura_{id}");
            inhabitant.ApparentElder = false;
            // A dead inhabitant, and then a live one with no Visual, must both fall back to
            // "adulto_v2" and ignore the pose.
            inhabitant.Alive = false;
            check(PersonArtwork(inhabitant).PaletteKey == "adulto_v2", $"restos_no_simulan_sueno_{id}");
            inhabitant.Alive = true; inhabitant.Visual = null;
            check(PersonArtwork(inhabitant).PaletteKey == "adulto_v2", $"servidor_anterior_sin_postura_conserva_cuerpo_{id}");
        }
    }
    /// <summary>
    /// verificationPosePage is either "stage:pose" or just "pose". For example, "vejez:sitting"
    /// draws the elder sitting art and "kneeling" draws adults. Any pose other than sitting or
    /// kneeling gets the sleeping title.
    /// </summary>
    private void DrawPoseVerification()
    {
        DrawRect(new Rect2(0, 0, 640, 360), Ink);
        var parts = verificationPosePage.Split(':');
        var isAge = parts.Length == 2;
        var stage = isAge ? parts[0] : "adulto";
        var pose = parts[^1];
        var title = DisciplineName(stage) + " · " + pose switch { "sitting" => "Descansar sentado", "kneeling" => "Trabajar de rodillas", _ => "Dormir de lado" };
        Text(new Vector2(12, 22), "ZENVORIX · " + title, Gold, 14);
        var races = new[] { "humano", "enano", "elfo", "orco", "goblin", "troll" };
        for (int i = 0; i < races.Length; i++)
        {
            // Three columns 210 apart and two rows 153 apart; race index 4 lands at x = 222, y =
            // 195.
            float x = 12 + i % 3 * 210, y = 42 + i / 3 * 153;
            var inhabitant = new Inhabitant { Alive = true, Race = races[i], ApparentStage = stage, Visual = new ObservedVisual { Pose = pose } };
            var artwork = PersonArtwork(inhabitant);
            var appearance = new CharacterAppearance { Skin = "c18d6a", HairColour = "57539a", Eyes = "4e9cda", Clothing = "367a92", Dressed = true };
            Text(new Vector2(x, y + 12), DisciplineName(races[i]), Paper, 12);
            var baseTexture = AppearanceTexture(artwork.Texture, inhabitant.Race, null, artwork.PaletteKey);
            var dressedTexture = AppearanceTexture(artwork.Texture, inhabitant.Race, appearance, artwork.PaletteKey);
            // Art is drawn at double its catalog size, times the inhabitant's body scale.
            var size = artwork.Size * 2 * BodyScale(inhabitant);
            // Subtracting half the width and the full height anchors each sprite by its bottom
            // centre, so different sizes share one baseline.
            DrawTextureRect(baseTexture, new Rect2(new Vector2(x + 49, y + 116) - new Vector2(size.X / 2, size.Y), size), false);
            DrawTextureRect(dressedTexture, new Rect2(new Vector2(x + 150, y + 116) - new Vector2(size.X / 2, size.Y), size), false);
            Text(new Vector2(x + 13, y + 137), "Fuente  /  apariencia", Muted, 10);
        }
        Text(new Vector2(12, 353), "Control gráfico con datos preparados · arte pendiente de revisión humana", Muted, 10);
    }
    /// <summary>
    /// Yields a default JsonElement (ValueKind Undefined) when there is no account or no journey
    /// object; callers check ValueKind before reading it.
    /// </summary>
    private JsonElement Journey =>
        HasAccount && playerAccount.TryGetProperty("journey", out var journey) && journey.ValueKind == JsonValueKind.Object
            ? journey
            : default;
    /// <summary>
    /// Options without a group fall under "Vida cotidiana". The stable OrderBy moves "Solicitudes
    /// cercanas" first and keeps the other groups in their order after Distinct.
    /// </summary>
    private string[] RpgGroups() => playerAccount.GetProperty("options").EnumerateArray()
        .Select(o => o.TryGetProperty("group", out var group) ? group.GetString()! : "Vida cotidiana")
        .Distinct()
        .OrderBy(group => group == "Solicitudes cercanas" ? 0 : 1)
        .ToArray();
    /// <summary>
    /// A null playerGroup returns every option; otherwise only options whose group, or the default
    /// group, matches.
    /// </summary>
    private JsonElement[] RpgMenuOptions() => playerAccount.GetProperty("options").EnumerateArray()
        .Where(o => playerGroup is null || (o.TryGetProperty("group", out var group) ? group.GetString()! : "Vida cotidiana") == playerGroup)
        .ToArray();
    private IEnumerable<JsonElement> RpgOptions(string group) => playerAccount.GetProperty("options").EnumerateArray()
        .Where(o => (o.TryGetProperty("group", out var found) ? found.GetString()! : "Vida cotidiana") == group);
    /// <summary>
    /// The last " · #" and everything after it is cut from the label, so "X · #3" becomes "X". Some
    /// id prefixes then rewrite the text: "practica:" swaps the discipline id for its display name,
    /// "rpg:legar_obra:" names the recipient, and "lanzar:" appends the sheet's mana cost.
    /// </summary>
    private string RpgOptionLabel(JsonElement option)
    {
        var label = option.GetProperty("label").GetString()!;
        var marker = label.LastIndexOf(" · #", StringComparison.Ordinal);
        if (marker >= 0) label = label[..marker];
        var id = option.GetProperty("id").GetString()!;
        if (id.StartsWith("practica:", StringComparison.Ordinal))
        {
            // Skips the nine characters of "practica:"; an empty remainder leaves the label as it
            // is.
            var discipline = id[9..];
            if (discipline.Length > 0)
                label = label.Replace(discipline, DisciplineName(discipline), StringComparison.Ordinal);
        }
        if (id.StartsWith("rpg:legar_obra:", StringComparison.Ordinal)
            && long.TryParse(id.Split(':')[^1], out var recipient))
            return "Entregar escrito a " + (Frame?.People.FirstOrDefault(p => p.Id == recipient)?.Name
                ?? "persona cercana");
        if (id.StartsWith("lanzar:", StringComparison.Ordinal)
            && long.TryParse(id[7..], out var sheet))
        {
            var stats = Journey;
            // FirstOrDefault returns an Undefined element when no sheet id matches, so the
            // property pattern fails and nothing is appended. A manaPerTick of 1.5 gives " · 1.5
            // maná".
            if (stats.ValueKind == JsonValueKind.Object
                && stats.GetProperty("sheets").EnumerateArray()
                    .FirstOrDefault(s => s.GetProperty("id").GetInt64() == sheet)
                    is { ValueKind: JsonValueKind.Object } definition)
                label += $" · {definition.GetProperty("manaPerTick").GetDouble():0.##} maná";
        }
        return label;
    }
    /// <summary>
    /// Returns an empty array when there is no account or the inscription is not an object.
    /// </summary>
    private JsonElement[] GlyphEffects() => HasAccount
        && playerAccount.TryGetProperty("inscription", out var page)
        && page.ValueKind == JsonValueKind.Object
            ? page.GetProperty("effects").EnumerateArray().ToArray()
            : Array.Empty<JsonElement>();
    private string[] GlyphSymbols()
    {
        var effects = GlyphEffects();
        if (effects.Length == 0) return Array.Empty<string>();
        // glyphEffect selects the effect cyclically, e.g. 5 with three effects picks index 2; its
        // element becomes the third symbol of the fixed palette.
        var element = "elemento:" + effects[glyphEffect % effects.Length].GetProperty("element").GetString();
        return ["circulo", "punto", element, "flecha", "linea", "cuadrado", "triangulo",
            "doble_barra", "onda", "espiral", "bifurcacion", "cierre", "rombo"];
    }
    /// <summary>
    /// Starts the glyph editor from its first page and effect with no strokes and with cell, target
    /// and tick counts of 1. It closes the account, actions and journal panels so that only the
    /// editor is open.
    /// </summary>
    private void OpenGlyph()
    {
        glyphOpen = true;
        glyphPage = glyphSelected = glyphEffect = 0;
        glyphCells = glyphTargets = glyphTicks = 1;
        glyphStrokes.Clear();
        AccountOpen = actionsOpen = journalOpen = false;
    }
}

/*
 * Paints and caches Valdeluz's procedural art: meadow and path tiles, a lantern sprite in lit and
 * unlit forms, and pools of lamplight. It decides where that art is drawn and shades the scene for
 * darkness around one or two lamps. The integer hash ArtPattern drives the pseudo-random choices,
 * so a given cell or variant always gets the same pixels. LoadValdeluzArt fills the texture fields
 * that the drawing methods read, so it has to run before them. The same file self-checks the frame
 * JSON contract and the walking sprite sheet, reporting named results through a callback, and
 * loads world props from a JSON atlas description.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using Zenvorix.RaceMaterials;

namespace Zenvorix.Spectator;

public partial class Spectator : Node2D
{
    /// <summary>
    /// Builds eight meadow variants, then the lantern. The loaded image is cropped to its
    /// non-transparent bounds and scaled to 45 pixels high with nearest filtering. The lit texture
    /// is made from the crop before the recolour loop runs, and the unlit one is made after it.
    /// </summary>
    void LoadValdeluzArt()
    {
        // Eight variants, because DrawValdeluzMeadow picks one with a hash taken modulo 8.
        for (var variant = 0; variant < 8; variant++) valdeluzMeadow[variant] = PaintMeadow(variant);
        using var lantern = GD.Load<Texture2D>("res://assets/valdeluz-lantern-v1.png").GetImage();
        using var cropped = lantern.GetRegion(lantern.GetUsedRect());
        // Keeps the aspect ratio, with a width of at least 1. For example, a 40×60 crop becomes
        // round(45·40/60) = 30 pixels wide and 45 high.
        cropped.Resize(Math.Max(1, Mathf.RoundToInt(45f * cropped.GetWidth() / cropped.GetHeight())), 45, Image.Interpolation.Nearest);
        valdeluzLanternLit = ImageTexture.CreateFromImage(cropped);
        // Paint the same owned candle-glass material cold for daylight and dark at night.
        for (var y = 10; y <= 16; y++) for (var x = cropped.GetWidth() / 2; x < cropped.GetWidth(); x++)
        {
            // Only rows 10 to 16 of the right half are tested. A pixel is darkened by 43% only if
            // it is at least half opaque, its red is at least .42, red is at least 1.28 times
            // green, and green is at least 1.38 times blue. The pixel's own alpha is kept.
            var c = cropped.GetPixel(x, y);
            if (c.A >= .5f && c.R >= .42f && c.R >= c.G * 1.28f && c.G >= c.B * 1.38f)
                cropped.SetPixel(x, y, new Color(c.Darkened(.43f), c.A));
        }
        valdeluzLantern = ImageTexture.CreateFromImage(cropped);
        // The night pool bakes in darkness .24, the same threshold at which DrawLanternShade
        // switches from the twilight pool to the night pool.
        valdeluzTwilight = PaintLamplight(.10f, .11f);
        valdeluzNight = PaintLamplight(.24f, .26f);
    }

    /// <summary>
    /// Fills the tile with the base colour, then stamps 23 two-row speckles. From hash p: x = 1 +
    /// p%28 and y = 1 + (p&gt;&gt;5)%28 both fall in 1..28. The width is 2 to 6 and is clipped at
    /// the right edge. The colour is index 1, 2 or 3. When the low three bits are below 3, which is
    /// 3 of 8 cases, two accent pixels go below and above-right; y-1 never goes negative because y
    /// is at least 1.
    /// </summary>
    static Texture2D PaintMeadow(int variant)
    {
        using var image = Image.CreateEmpty(ValdeluzTilePixels, ValdeluzTilePixels, false, Image.Format.Rgba8);
        image.Fill(MeadowColors[0]);
        for (var i = 0; i < 23; i++)
        {
            var p = ArtPattern(i, variant);
            var x = 1 + p % 28;
            var y = 1 + (p >> 5) % 28;
            var width = 2 + (p >> 12) % 5;
            var colour = MeadowColors[1 + ((p >> 15) % 3)];
            image.FillRect(new Rect2I(x, y, Math.Min(width, ValdeluzTilePixels - x), 2), colour);
            if ((p & 7) < 3) { image.SetPixel(x, y + 2, MeadowColors[4]); image.SetPixel(x + 1, y - 1, MeadowColors[5]); }
        }
        // Only variants 2 and 6 get the extra 5×2 patch with two highlight pixels. It sits at x
        // 4..18 and y 4..20, so it stays clear of the borders.
        if (variant is 2 or 6)
        {
            var x = 4 + ArtPattern(variant, 19) % 15;
            var y = 4 + ArtPattern(variant, 23) % 17;
            image.FillRect(new Rect2I(x, y + 1, 5, 2), MeadowColors[3]);
            image.SetPixel(x + 1, y, new Color("898157"));
            image.SetPixel(x + 4, y + 1, new Color("a09a6d"));
        }
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// A 128-pixel pool of lamp light drawn in place of the shade: its rim is exactly the flat
    /// NightInk shade of DrawLanternShade at this darkness, so no seam shows, and toward the
    /// centre it turns into a warm gold glow of the given alpha.
    /// </summary>
    static Texture2D PaintLamplight(float darkness, float glow)
    {
        using var image = Image.CreateEmpty(128, 128, false, Image.Format.Rgba8);
        for (var y = 0; y < 128; y++) for (var x = 0; x < 128; x++)
        {
            // The distance from the grid centre (63.5, 63.5) is normalised by 64 and clamped, and
            // light is squared for a soft falloff. At 32 pixels out, light is .5, so the colour is
            // a quarter of the way to gold. Beyond 64 pixels, including the corners, the colour is
            // pure ink.
            var light = 1 - Math.Min(1, new Vector2(x - 63.5f, y - 63.5f).Length() / 64);
            image.SetPixel(x, y, new Color(NightInk, darkness).Lerp(new Color(Gold, glow), light * light));
        }
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Fixed membership test for the path shape in the coordinates as given. Row 0 is path from -4
    /// to 4, row -2 from -4 to 2, row 3 from -3 to 3, plus single cells. For example, (2,-3) is
    /// path but (3,-2) is not.
    /// </summary>
    static bool HasValdeluzPath(int x, int y) =>
        (y == 0 && x is >= -4 and <= 4) || (y == -2 && x is >= -4 and <= 2) ||
        (y == -3 && (x == -4 || x == -1 || x == 2)) || (x == 0 && (y == -1 || y == 2)) ||
        (y == 3 && x is >= -3 and <= 3);

    /// <summary>
    /// Builds one 32-pixel path tile per (exits, variant) pair and caches it in valdeluzPaths, so
    /// each pair is painted only once. Exits is a bitmask: 1 up, 2 right, 4 down, 8 left.
    /// </summary>
    Texture2D PathTile(int exits, int variant)
    {
        if (valdeluzPaths.TryGetValue((exits, variant), out var cached)) return cached;
        using var image = Image.CreateEmpty(ValdeluzTilePixels, ValdeluzTilePixels, false, Image.Format.Rgba8);
        for (var y = 0; y < ValdeluzTilePixels; y++) for (var x = 0; x < ValdeluzTilePixels; x++)
        {
            // Each exit is a separate capsule from the tile centre to one edge so
            // turns, crossings and three-way joins keep the same path material.
            float dx = x - 15.5f, dy = y - 15.5f;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            // In the half-plane of an open exit, distance becomes the offset from the centre axis,
            // which turns the disc into a strip running to that edge. With no exits the path is a
            // round patch.
            if (dy < 0 && (exits & 1) != 0 || dy > 0 && (exits & 4) != 0) distance = Math.Min(distance, Math.Abs(dx));
            if (dx > 0 && (exits & 2) != 0 || dx < 0 && (exits & 8) != 0) distance = Math.Min(distance, Math.Abs(dy));
            // Within one pixel of the tile border the wobble is switched off. Strips then meet
            // neighbouring tiles at exactly radius 9, so seams line up.
            var edge = Math.Min(Math.Min(x, y), Math.Min(31 - x, 31 - y));
            // Noise is shared by 2×2 pixel blocks, with 17 as the row stride in the hash input.
            var noise = ArtPattern(x / 2 + y / 2 * 17, variant);
            // The limit is 9 plus or minus .75, because noise%3 - 1 is -1, 0 or 1.
            var limit = 9f + (edge > 1 ? (noise % 3 - 1) * 0.75f : 0f);
            if (distance > limit + 2) continue;
            // The bands are tested from outside inwards. Beyond limit+1 the pixel is outer rim
            // colour 5, and within one pixel of the limit it is border colour 3. Inside, it is
            // speckle 4 (1 in 53), else 2 (1 in 11), else 1 (1 in 7), else base 0. For example,
            // with limit 9, distance 10.5 gives colour 5 and distance 9.5 gives colour 3.
            var colour = distance > limit + 1 ? 5 : (distance > limit - 1 ? 3 : (noise % 53 == 0 ? 4 : (noise % 11 == 0 ? 2 : (noise % 7 == 0 ? 1 : 0))));
            image.SetPixel(x, y, PathColors[colour]);
        }
        var texture = ImageTexture.CreateFromImage(image);
        // Add cannot meet an existing key here, because the cache was checked above.
        valdeluzPaths.Add((exits, variant), texture);
        return texture;
    }

    /// <summary>
    /// Integer hash of two ints. Multiplication wraps instead of throwing, and the uint casts make
    /// the shifts logical. The final mask clears the sign bit, so callers can apply % directly and
    /// get a non-negative index.
    /// </summary>
    static int ArtPattern(int x, int y)
    {
        unchecked
        {
            var h = x * unchecked((int)0x9e3779b1) + y * unchecked((int)0x85ebca77);
            h = (h ^ (int)((uint)h >> 16)) * unchecked((int)0x7feb352d);
            return (h ^ (int)((uint)h >> 15)) & int.MaxValue;
        }
    }

    /// <summary>
    /// Valdeluz exists only in region "cuenca_del_alba". Anywhere else, or when no settlement has
    /// that name, the result is null, which the other helpers read as "no town".
    /// </summary>
    static TownView GetValdeluz(ObserverFrame frame) =>
        frame.Region.Id == "cuenca_del_alba" ? frame.Summary.Settlements.Find(t => t.Name == "Valdeluz") : null;

    /// <summary>
    /// A box 13 cells wide and 11 tall around the town centre. A null town is never inside it.
    /// </summary>
    static bool InValdeluz(TownView town, int x, int y) => town != null && Math.Abs(x - town.X) <= 6 && Math.Abs(y - town.Y) <= 5;

    /// <summary>
    /// Groups columns into threes counted from town.X-6. Offsets -6..-4 give 4, -3..-1 give 5, 0..2
    /// give 4, and 3..5 give 5.
    /// </summary>
    static int ValdeluzHouseStyle(TownView town, int x) => ((x - town.X + 6) / 3) % 2 == 0 ? 4 : 5;

    /// <summary>
    /// The cell hash picks a stable meadow variant. Alpha fades toward the box edge: min(7-|dx|,
    /// 6-|dy|)/3, clamped to 0..1, times .88. Most of the interior gets .88, dx = 6 gives about
    /// .29, and dx = 7 gives 0.
    /// </summary>
    void DrawValdeluzMeadow(TownView town, int x, int y, Rect2 rect)
    {
        var seed = ArtPattern(x, y) % 8;
        var alpha = .88f * Math.Clamp(Math.Min(7 - Math.Abs(x - town.X), 6 - Math.Abs(y - town.Y)) / 3f, 0f, 1f);
        DrawTextureRect(valdeluzMeadow[seed], rect, false, new Color(1, 1, 1, alpha));
    }

    /// <summary>
    /// A lamp exists only while at least one house inside the Valdeluz box has Condition above 0.
    /// It stands at the fixed cell (town.X+2, town.Y-1).
    /// </summary>
    Vector2? ValdeluzLampPosition(ObserverFrame frame, TownView town) =>
        town != null && frame.Houses.Any(h => h.Condition > 0 && InValdeluz(town, h.X, h.Y)) ? new Vector2(town.X + 2, town.Y - 1) : null;

    /// <summary>
    /// The shadow offset and size scale with Zoom. The sprite is drawn at its own texture size.
    /// </summary>
    void DrawValdeluzLamp(Vector2 foot, bool lit)
    {
        var anchor = ToScreen(foot);
        DrawEllipseShadow(anchor + new Vector2(-2, 3) * Zoom, new Vector2(12, 4) * Zoom);
        var texture = lit ? valdeluzLanternLit : valdeluzLantern;
        Sprite(texture, foot, texture.GetSize(), null);
    }

    /// <summary>
    /// Shades the scene at dawn, dusk and night. With both lamps, the scene is split halfway
    /// between them (the crossing lamp is always the eastern one) so each half cuts out its own
    /// light.
    /// </summary>
    void DrawOutdoorDarkness(float darkness, Vector2? lamp, Vector2? crossingLamp)
    {
        // With no darkness, nothing is drawn. With at most one lamp, a single shade covers the
        // whole scene, and it is flat when there is no lamp at all.
        if (darkness <= 0) return;
        if (lamp is not { } west || crossingLamp is not { } east) { DrawLanternShade(darkness, SceneArea, lamp ?? crossingLamp); return; }
        // Splits at the midpoint of the two lamps' screen X, clamped into the scene. For example,
        // lamps at x = 200 and x = 400 split at 300; the left part goes to west and the right to
        // east.
        var split = Math.Clamp((ToScreen(west).X + ToScreen(east).X) / 2, SceneArea.Position.X, SceneArea.End.X);
        DrawLanternShade(darkness, new Rect2(SceneArea.Position.X, SceneArea.Position.Y, split - SceneArea.Position.X, SceneArea.Size.Y), west);
        DrawLanternShade(darkness, new Rect2(split, SceneArea.Position.Y, SceneArea.End.X - split, SceneArea.Size.Y), east);
    }

    void DrawLanternShade(float darkness, Rect2 area, Vector2? lamp)
    {
        // A zero-area half, for example when the split is clamped to an edge, draws nothing.
        if (!area.HasArea()) return;
        var ink = new Color(NightInk, darkness);
        void Shade(float left, float top, float right, float bottom)
        {
            // Skips empty strips, which occur when the pool touches an edge of the area.
            if (right > left && bottom > top) DrawRect(new Rect2(left, top, right - left, bottom - top), ink, true);
        }
        if (lamp is not { } source) { DrawRect(area, ink, true); return; }
        // Chooses the pool by darkness alone. The pool's colours are baked in and do not follow
        // the exact darkness value passed in.
        var night = darkness >= .24f;
        var source_texture = night ? valdeluzNight : valdeluzTwilight;
        // The pool's screen size is the texture size times Zoom, rounded. It is centred 2 units
        // right of and 11 units above the lamp's foot.
        var illuminated = (source_texture.GetSize() * Zoom).Round();
        var at = ToScreen(source) + new Vector2(2, -11) * Zoom;
        var source_area = new Rect2((at - illuminated / 2).Round(), illuminated);
        var intersection = source_area.Intersection(area);
        // A pool entirely outside this area leaves the area flat-shaded.
        if (!intersection.HasArea()) { DrawRect(area, ink, true); return; }
        // Four non-overlapping strips cover the area around the pool: full-width bands above and
        // below, and side pieces within the pool's rows. No pixel gets ink twice, which would
        // darken it.
        Shade(area.Position.X, area.Position.Y, area.End.X, intersection.Position.Y);
        Shade(area.Position.X, intersection.End.Y, area.End.X, area.End.Y);
        Shade(area.Position.X, intersection.Position.Y, intersection.Position.X, intersection.End.Y);
        Shade(intersection.End.X, intersection.Position.Y, area.End.X, intersection.End.Y);
        // Maps the visible part of the pool back to texels. At Zoom 2, the scale is 128/256 = .5,
        // so an intersection that starts 40 pixels into the pool samples from texel 20.
        var scale = source_texture.GetSize() / source_area.Size;
        DrawTextureRectRegion(source_texture, intersection, new Rect2((intersection.Position - source_area.Position) * scale, intersection.Size * scale));
    }

    /// <summary>
    /// Each Reject makes a fresh copy of the example through a JSON round trip, corrupts its first
    /// person, and passes only if Parse throws InvalidDataException. Any other exception
    /// propagates. The example needs at least one person.
    /// </summary>
    void VerifyVisualContract(Action<bool, string> check, ObserverFrame example)
    {
        void Reject(string name, Action<Inhabitant> corrupt)
        {
            var frame = ObserverFrame.Parse(JsonSerializer.Serialize(example));
            corrupt(frame.People[0]);
            var rejected = false;
            try { ObserverFrame.Parse(JsonSerializer.Serialize(frame)); }
            catch (InvalidDataException) { rejected = true; }
            check(rejected, name);
        }
        Reject("contrato_rechaza_caption_nulo_antes_de_burbujas", p => p.Visual = new() { Caption = null });
        Reject("contrato_rechaza_postura_nula", p => p.Visual = new() { Pose = null });
        Reject("contrato_rechaza_secuencia_publica_negativa", p => p.Visual = new() { SpeechSequence = -1 });
        Reject("contrato_rechaza_raza_nula_antes_de_buscar_recurso", p => p.Race = null);
        Reject("contrato_rechaza_color_invalido_antes_de_pintar", p => p.Appearance = new() { Skin = "not-a-colour" });
        // Null Visual and Appearance must still parse. An unknown pose with symbol 999 must also
        // parse and keep its pose string.
        var additive = ObserverFrame.Parse(JsonSerializer.Serialize(example)); additive.People[0].Visual = null; additive.People[0].Appearance = null;
        check(ObserverFrame.Parse(JsonSerializer.Serialize(additive)).People[0].Visual == null, "servidor_anterior_sin_presentacion_aditiva_sigue_compatible");
        additive.People[0].Visual = new() { Pose = "future-visible-pose", Symbol = 999 };
        check(ObserverFrame.Parse(JsonSerializer.Serialize(additive)).People[0].Visual.Pose == "future-visible-pose", "postura_o_icono_futuro_no_rompe_el_contrato");
    }

    /// <summary>
    /// The local check shadows the parameter and collects results. At the end, each pass is
    /// reported on its own, and all failures are joined into one failing call.
    /// </summary>
    void VerifyWalkingArtwork(Action<bool, string> accept)
    {
        var measured = new List<(bool ok, string name)>();
        void check(bool ok, string name) => measured.Add((ok, name));
        check(walkingArtwork.Count == 36, "treinta_y_seis_fotogramas_de_caminata");
        // Phase times .1, .9 and 1.7 must give frames 0, 1, 0, a two-frame alternation.
        check(WalkingPhase(.1, 0) == 0 && WalkingPhase(.9, 0) == 1 && WalkingPhase(1.7, 0) == 0, "caminata_lenta_de_solo_dos_fotogramas");
        var control = new CharacterAppearance { Skin = "c18d6a", HairColour = "57539a", Eyes = "4e9cda", Clothing = "367a92", Dressed = true };
        using var sheet = JsonDocument.Parse(Godot.FileAccess.GetFileAsString("res://assets/walking-sprites-v1.json"));
        foreach (var element in sheet.RootElement.GetProperty("cells").EnumerateArray())
        {
            var page = element.GetProperty("id").GetString();
            var race = element.GetProperty("race").GetString();
            var stage = element.GetProperty("stage").GetString();
            var source = walkingArtwork[page];
            // bytes holds the raw sheet colours. original_alpha holds the full RGBA of the
            // untinted texture, and changed holds that of the texture tinted with the control
            // colours.
            using var original = source.Texture.GetImage(); original.Convert(Image.Format.Rgba8);
            var bytes = original.GetData(); var width = original.GetWidth(); var height = original.GetHeight();
            using var reference = AppearanceTexture(source.Texture, race, null, source.PaletteKey).GetImage(); reference.Convert(Image.Format.Rgba8);
            var original_alpha = reference.GetData();
            using var dressed = AppearanceTexture(source.Texture, race, control, source.PaletteKey).GetImage(); dressed.Convert(Image.Format.Rgba8);
            var changed = dressed.GetData();
            // Logical size and pixel size must share an aspect ratio to within .0001.
            check(Math.Abs(source.Size.X / source.Size.Y - (float)width / height) < .0001f, $"caminata_sin_deformar_{page}");
            // The untinted alpha must be strictly 0 or 255, with at least one opaque pixel.
            check(original_alpha.Where((_, i) => i % 4 == 3).All(v => v == 0 || v == 255) &&
                original_alpha.Where((_, i) => i % 4 == 3).Any(v => v == 255), $"alfa_limpio_caminata_{page}");
            // Tinting may not change any alpha byte, so the silhouette stays identical.
            check(original_alpha.Where((_, i) => i % 4 == 3).SequenceEqual(changed.Where((_, i) => i % 4 == 3)), $"genes_no_cambian_silueta_caminata_{page}");
            // The measured pixels are indispensable: a transparent page cannot pass.
            int outline = 0, outline_changed = 0, iris_changed = 0;
            for (var y = 0; y < height; y++) for (var x = 0; x < width; x++)
            {
                var index = (y * width + x) * 4;
                if (original_alpha[index + 3] == 0) continue;
                var different = original_alpha[index] != changed[index] || original_alpha[index + 1] != changed[index + 1] || original_alpha[index + 2] != changed[index + 2];
                // Iris pixels, judged on the raw colours, count only when tinting changed them,
                // and they skip the outline test. Other opaque pixels whose brightest raw channel
                // is below 70 count as outline and must stay unchanged.
                if (CharacterPalette.Iris(race, x, y, width, height, bytes[index], bytes[index + 1], bytes[index + 2], source.PaletteKey)) { if (different) ++iris_changed; continue; }
                if (Math.Max(bytes[index], Math.Max(bytes[index + 1], bytes[index + 2])) >= 70) continue;
                ++outline; if (different) ++outline_changed;
            }
            check(outline > 10 && outline_changed == 0, $"tinta_y_expresion_conservadas_caminata_{page}");
            check(iris_changed > 8, $"iris_pintados_conservan_genes_caminata_{page}");
            foreach (var material in new[] { "skin", "hair", "clothing" })
            {
                // Each calibration sample is [x, y]. The pixel must be opaque and changed by
                // tinting, except hair at stage "vejez", which must stay unchanged.
                var sample = element.GetProperty("calibrationSamples").GetProperty(material).EnumerateArray().Select(v => v.GetInt32()).ToArray();
                var index = (sample[1] * width + sample[0]) * 4;
                var changedPixel = original_alpha[index + 3] > 0 && (original_alpha[index] != changed[index] || original_alpha[index + 1] != changed[index + 1] || original_alpha[index + 2] != changed[index + 2]);
                check(stage == "vejez" && material == "hair" ? !changedPixel : changedPixel, $"material_calibrado_caminata_{material}_{page}");
            }
            if (element.TryGetProperty("additionalSkinSamples", out var extra)) foreach (var point in extra.EnumerateArray())
            {
                var x = point[0].GetInt32(); var y = point[1].GetInt32(); var index = (y * width + x) * 4;
                // Each extra skin point must be opaque and changed, and its tinted colour must
                // have red above green above blue.
                check(original_alpha[index + 3] > 0 && changed[index] > changed[index + 1] && changed[index + 1] > changed[index + 2] && (original_alpha[index] != changed[index] || original_alpha[index + 1] != changed[index + 1] || original_alpha[index + 2] != changed[index + 2]), $"brazos_y_pies_heredan_piel_caminata_{page}_{x}_{y}");
            }
            var rest = ageArtwork[$"{stage}:{race}"];
            using var restImage = AppearanceTexture(rest.Texture, race, null, rest.PaletteKey).GetImage(); restImage.Convert(Image.Format.Rgba8);
            // Finds the first and last rows with alpha above 127 and converts that span to logical
            // units. For example, rows 10 to 89 of a 100-pixel image with logical height 50 give
            // 80·50/100 = 40.
            float BodyHeight(Image image, Vector2 size)
            {
                var alpha = image.GetData(); int top = image.GetHeight(), bottom = 0;
                for (var y = 0; y < image.GetHeight(); y++) for (var x = 0; x < image.GetWidth(); x++) if (alpha[(y * image.GetWidth() + x) * 4 + 3] > 127)
                    { top = Math.Min(top, y); bottom = Math.Max(bottom, y + 1); }
                return (bottom - top) * size.Y / image.GetHeight();
            }
            // Infancia heights are scaled by .7 before the 3-unit tolerance, the same factor
            // DrawWalkingVerification uses to draw them.
            var adjustment = stage == "infancia" ? .7f : 1f;
            check(Math.Abs(BodyHeight(reference, source.Size) - BodyHeight(restImage, rest.Size)) * adjustment <= 3, $"altura_coherente_entre_reposo_y_caminata_{page}");
        }
        // The page lock applies only to a moving inhabitant of a known visible
        // adult or elder. Rest, absence and unknown live pose keep the body
        // that the server authorized.
        var connectionOwner = connected; var receivedOwner = receivedAt;
        const long id = 9223372036854774907L;
        // The finally block restores connected and receivedAt and drops the test id, even if a
        // check throws.
        try
        {
            // Marks the test person as seen moving for 60 seconds from the current receive time.
            connected = true; receivedAt = Time.GetTicksMsec() / 1000.0; visibleMovingUntil[id] = receivedAt + 60;
            var person = new Inhabitant { Id = id, Alive = true, Present = true, Race = "humano", ApparentStage = "adulto", Visual = new() { Pose = "standing" } };
            check(PersonArtwork(person).PaletteKey.StartsWith("pose_walk_", StringComparison.Ordinal), "cuerpo_camina_solo_con_desplazamiento_observado");
            visibleMovingUntil.Remove(id);
            check(PersonArtwork(person).PaletteKey == "adulto_v2", "al_detenerse_recupera_el_cuerpo_en_reposo");
            visibleMovingUntil[id] = receivedAt + 60;
            foreach (var rest in new[] { "sleeping", "sitting", "kneeling", "hidden" })
            { person.Visual.Pose = rest; check(VisibleWalkFrame(person) == -1, $"postura_estacionaria_no_camina_{rest}"); }
            person.Visual.Pose = "standing"; person.ApparentStage = "bebe"; check(VisibleWalkFrame(person) == -1, "bebe_transportado_no_simula_pasos");
            person.ApparentStage = "adulto"; connected = false; check(VisibleWalkFrame(person) == -1, "sin_conexion_no_simula_pasos");
            // Moving receivedAt five seconds into the past must make the frame count as stale. It
            // is moved back afterwards.
            connected = true; receivedAt -= 5; check(VisibleWalkFrame(person) == -1, "imagen_antigua_no_simula_pasos");
            receivedAt += 5; person.Alive = false; check(VisibleWalkFrame(person) == -1, "restos_no_caminan");
            person.Alive = true; person.Present = false; check(VisibleWalkFrame(person) == -1, "ausente_no_camina");
        }
        finally { connected = connectionOwner; receivedAt = receivedOwner; visibleMovingUntil.Remove(id); }
        foreach (var (ok, name) in measured.Where(m => m.ok)) accept(true, name);
        var rejected = measured.Where(m => !m.ok).Select(m => m.name).ToArray();
        if (rejected.Length > 0) accept(false, string.Join("; ", rejected));
    }

    void DrawWalkingVerification()
    {
        // Fills a 640×360 canvas and reads verificationWalkingPage as "stage:frame". The frame is
        // shown 1-based out of 2.
        DrawRect(new Rect2(0, 0, 640, 360), Ink, true);
        var page = verificationWalkingPage.Split(':'); var stage = page[0]; var frame = page[1];
        Text(new Vector2(12, 22), $"CONTROL DE ARTE · {DisciplineName(stage)} · Caminar {int.Parse(frame) + 1}/2", Gold, 13);
        var races = new[] { "humano", "enano", "elfo", "orco", "goblin", "troll" };
        for (var i = 0; i < races.Length; ++i)
        {
            // Six races in a 3×2 grid, with columns 210 apart and rows 153 apart. In each cell the
            // untinted sprite is left of the tinted one, both bottom-centred at y+132.
            var x = 12 + (i % 3) * 210; var y = 40 + (i / 3) * 153; var race = races[i];
            var source = walkingArtwork[$"{stage}:walk_{frame}:{race}"]; var vitalScale = stage == "infancia" ? .7f : 1f;
            Text(new Vector2(x, y + 12), DisciplineName(race), Paper, 12);
            var natural = AppearanceTexture(source.Texture, race, null, source.PaletteKey);
            var painted = AppearanceTexture(source.Texture, race, new() { Skin = "c18d6a", HairColour = "57539a", Eyes = "4e9cda", Clothing = "367a92", Dressed = true }, source.PaletteKey);
            // Drawn at twice the logical size, times .7 for infancia.
            var draw = source.Size * (2 * vitalScale);
            DrawTextureRect(natural, new Rect2(new Vector2(x + 53, y + 132) - new Vector2(draw.X / 2, draw.Y), draw), false);
            DrawTextureRect(painted, new Rect2(new Vector2(x + 151, y + 132) - new Vector2(draw.X / 2, draw.Y), draw), false);
        }
        Text(new Vector2(12, 354), "Dos fotogramas · datos controlados · revisión humana pendiente", Muted, 10);
    }

    /// <summary>
    /// Reads the prop sheet. Each cell names its own atlas or falls back to the root "source". A
    /// missing atlas, a bad rect, a non-positive logicalWidth or a duplicate id throws
    /// InvalidDataException.
    /// </summary>
    void LoadWorldProps()
    {
        var world_path = "res://assets/world-props-v1.json";
        using var world = JsonDocument.Parse(Godot.FileAccess.GetFileAsString(world_path));
        var sources = new Dictionary<string, Texture2D>();
        foreach (var element in world.RootElement.GetProperty("cells").EnumerateArray())
        {
            var name = element.TryGetProperty("source", out var source) ? source.GetString() : world.RootElement.GetProperty("source").GetString();
            // Each atlas is loaded once per call and reused by later cells.
            if (!sources.TryGetValue(name, out var source_texture))
            {
                source_texture = GD.Load<Texture2D>($"res://assets/{name}") ?? throw new InvalidDataException("Missing world prop source");
                sources[name] = source_texture;
            }
            using var source_image = source_texture.GetImage();
            // Rect is [x, y, width, height] and must lie wholly inside the atlas, with positive
            // size.
            var rectangle = element.GetProperty("rect").EnumerateArray().Select(n => n.GetInt32()).ToArray();
            if (rectangle.Length != 4 || rectangle[0] < 0 || rectangle[1] < 0 || rectangle[2] <= 0 || rectangle[3] <= 0 ||
                rectangle[0] + rectangle[2] > source_image.GetWidth() || rectangle[1] + rectangle[3] > source_image.GetHeight())
                throw new InvalidDataException("World prop outside atlas");
            using var crop = source_image.GetRegion(new Rect2I(rectangle[0], rectangle[1], rectangle[2], rectangle[3]));
            crop.Convert(Image.Format.Rgba8);
            var bytes = crop.GetData();
            // Thresholds alpha to hard edges: 127 becomes 0 and 128 becomes 255.
            for (var a = 3; a < bytes.Length; a += 4) bytes[a] = bytes[a] >= 128 ? (byte)255 : (byte)0;
            using var image = Image.CreateFromData(rectangle[2], rectangle[3], false, Image.Format.Rgba8, bytes);
            var texture = ImageTexture.CreateFromImage(image);
            var logical_width = element.GetProperty("logicalWidth").GetSingle();
            if (logical_width <= 0) throw new InvalidDataException("Invalid world prop scale");
            // The logical height keeps the pixel aspect ratio. For example, a 24×36 rect with
            // logicalWidth 16 gets 16·36/24 = 24.
            if (!worldProps.TryAdd(element.GetProperty("id").GetString(), (texture, new Vector2(logical_width, logical_width * rectangle[3] / rectangle[2]))))
                throw new InvalidDataException("Duplicate world prop");
        }
    }
}

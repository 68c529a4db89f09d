/*
 * Recolours RGBA character artwork by sorting each opaque pixel into iris, skin, hair or clothing
 * and repainting it with an appearance tint scaled by that pixel's luminance. Per-race geometry
 * and pose material regions are stored beforehand in two static dictionaries keyed by (race,
 * palette). Recolour and Iris look these up with the stage string, so registration must come
 * before the recolour for it to take effect. When no pose materials exist, fixed windows in
 * normalised coordinates and per-race colour tests decide. When they exist, rectangle regions with
 * pose colour tests decide, optionally refined by distance to three reference colours.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Zenvorix.Spectator;

internal static class CharacterPalette
{
    /// <summary>
    /// Artwork size in source pixels, eye boxes with exclusive ends, and whether alpha is
    /// thresholded to a hard mask.
    /// </summary>
    private sealed record Geometry(
        int Width,
        int Height,
        (int X0, int Y0, int X1, int Y1)[] Eyes,
        bool Cutout);

    /// <summary>
    /// Each region is [x0, y0, x1, y1], half-open. Within compares these directly with the
    /// recoloured image's pixel positions, with no scaling. References are ordered skin, hair,
    /// clothing.
    /// </summary>
    private sealed record PaintRegions(
        int[][] Skin,
        int[][] Hair,
        int[][] Clothing,
        Godot.Color[]? References = null,
        bool PreserveGrayHair = false);

    /// <summary>
    /// Keyed by (race, palette); Iris, Cutout and Recolour pass the stage string as the palette.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<
        (string Race, string Palette),
        Geometry
    > geometry = new();

    /// <summary>
    /// Only palettes starting with "pose_" that already have geometry can appear here, as
    /// RegisterPoseMaterials enforces.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<
        (string Race, string Palette),
        PaintRegions
    > poseMaterials = new();

    /// <summary>
    /// Validates the eye boxes, then stores them, replacing any earlier entry for the same key.
    /// </summary>
    internal static void RegisterGeometry(
        string race,
        string palette,
        int width,
        int height,
        int[][] eyes,
        bool cutout,
        bool closedEyes = false)
    {
        // Closed eyes are accepted only for palettes starting with "pose_sleeping", and then the
        // eye list must be empty.
        if (closedEyes && !palette.StartsWith("pose_sleeping", System.StringComparison.Ordinal))
            throw new System.IO.InvalidDataException("Closed eyes require sleeping artwork");
        // Without closed eyes, exactly two boxes are required. Each box must be at least 5 wide
        // and 3 tall and lie inside the artwork: (10,20,15,23) passes because 15 > 14 and 23 > 22,
        // while (10,20,14,23) is rejected.
        if (width <= 0
            || height <= 0
            || eyes.Length != (closedEyes ? 0 : 2)
            || System.Linq.Enumerable.Any(eyes, e =>
                e.Length != 4
                || e[0] < 0
                || e[1] < 0
                || e[2] <= e[0] + 4
                || e[3] <= e[1] + 2
                || e[2] > width
                || e[3] > height
            )
        )
            throw new System.IO.InvalidDataException("Eye geometry outside artwork");

        // Converts each four-int array into a tuple; the later registration wins.
        geometry[(race, palette)] = new Geometry(
            width,
            height,
            System.Linq.Enumerable
                .Select(eyes, e => (e[0], e[1], e[2], e[3]))
                .ToArray(),
            cutout
        );
    }

    /// <summary>
    /// Stores the rectangle lists as passed, not copied, so later changes to the caller's arrays
    /// show up in Recolour.
    /// </summary>
    internal static void RegisterPoseMaterials(
        string race,
        string palette,
        int[][] skin,
        int[][] hair,
        int[][] clothing,
        Godot.Color[]? references = null,
        bool preserveGrayHair = false
    )
    {
        // Geometry for the same key must already be registered, because its width and height bound
        // the rectangles below.
        if (
            !geometry.TryGetValue((race, palette), out var cell)
            || !palette.StartsWith("pose_", System.StringComparison.Ordinal)
        )
            throw new System.IO.InvalidDataException("Pose geometry required");
        // Every material group must be non-empty, and each rectangle must be non-degenerate (x0 <
        // x1, y0 < y1) and inside the registered artwork size.
        if (
            System.Linq.Enumerable.Any(
                new[] { skin, hair, clothing },
                group =>
                    group.Length == 0
                    || System.Linq.Enumerable.Any(
                        group,
                        r =>
                            r.Length != 4
                            || r[0] < 0
                            || r[1] < 0
                            || r[0] >= r[2]
                            || r[1] >= r[3]
                            || r[2] > cell.Width
                            || r[3] > cell.Height
                    )
            )
        )
            throw new System.IO.InvalidDataException("Pose material region outside artwork");
        // References are optional, but when given there must be exactly one each for skin, hair
        // and clothing.
        if (references is not null && references.Length != 3)
            throw new System.IO.InvalidDataException("Three source material references required");

        poseMaterials[(race, palette)] = new PaintRegions(
            skin,
            hair,
            clothing,
            references,
            preserveGrayHair
        );
    }

    /// <summary>
    /// Compares chromaticity only: each channel's share of the channel sum, summed as an L1
    /// distance in the range 0 to 2. Pixel bytes and the 0–1 float reference scale out, so only
    /// ratios matter. For example, pixel (200,100,100) against reference (0.8,0.4,0.4) gives shares
    /// 0.5/0.25/0.25 on both sides, a distance of 0.
    /// </summary>
    private static float ReferenceDistance(
        byte r,
        byte g,
        byte b,
        Godot.Color reference)
    {
        int brightest = System.Math.Max(r, System.Math.Max(g, b));
        // Dark pixels (brightest channel under 70) never match any reference, the same cut
        // Recolour applies to line art when pose materials exist.
        if (brightest < 70)
            return float.PositiveInfinity;
        float total = r + g + b;
        float expected = reference.R + reference.G + reference.B;
        // The negated comparison also rejects NaN sums; an all-zero reference yields infinity
        // rather than a division by zero.
        if (!(total > 0f) || !(expected > 0f))
            return float.PositiveInfinity;
        return System.MathF.Abs(r / total - reference.R / expected)
            + System.MathF.Abs(g / total - reference.G / expected)
            + System.MathF.Abs(b / total - reference.B / expected);
    }

    /// <summary>
    /// True if any half-open rectangle contains the pixel; an empty list gives false.
    /// </summary>
    private static bool Within(int[][] regions, int x, int y) =>
        System.Linq.Enumerable.Any(
            regions,
            r => x >= r[0] && x < r[2] && y >= r[1] && y < r[3]
        );

    /// <summary>
    /// Colour-only hair tests, since the pose rectangles already restrict position. The default arm
    /// covers "humano" and any unlisted race. Example for "enano": (150,100,50) passes because 150
    /// &gt; 135, 100 &gt; 75 and 150 &gt; 65.
    /// </summary>
    private static bool PoseHair(string race, byte r, byte g, byte b) => race switch
    {
        "enano" => r > g * 1.35f && g > b * 1.5f && r > 65,
        "elfo" => r > g * 1.05f && r < g * 1.4f && g > b * 1.35f && g > 65,
        "orco" or "goblin" or "troll" =>
            System.Math.Abs(r - g) < 24 && System.Math.Abs(g - b) < 26 && r < 110,
        _ => r > g * 1.1f && g > b * 1.35f && r > 35 && r < 155,
    };

    /// <summary>
    /// Orcs and goblins use a green-dominance test. Other races reuse Skin at the fixed point (0.5,
    /// 0.2), which lies inside every positional window, so only Skin's colour rules count.
    /// </summary>
    private static bool PoseSkin(string race, byte r, byte g, byte b) =>
        race is "orco" or "goblin"
            ? g > r * 0.85f && g > b * 1.25f && g > 40
            : Skin(race, 0.5f, 0.2f, r, g, b, false);

    /// <summary>
    /// These ratios are looser than Clothing's (elf green needs only 0.95× red, not 1.12×), and
    /// goblin has its own rule instead of the default.
    /// </summary>
    private static bool PoseClothing(string race, byte r, byte g, byte b) => race switch
    {
        "enano" => b > r * 1.1f && b > g * 1.05f,
        "elfo" => g > r * 0.95f && g > b * 1.25f,
        "orco" => r > g * 1.35f && r > b * 1.3f,
        "troll" => r > g * 1.1f && b > g * 1.1f,
        "goblin" => r > g * 1.2f && g > b * 1.12f && r > 50,
        _ => r > g * 1.1f && g > b * 1.9f,
    };

    /// <summary>
    /// False when no geometry is registered for the pair.
    /// </summary>
    internal static bool Cutout(string race, string palette) =>
        geometry.TryGetValue((race, palette), out var cell) && cell.Cutout;

    /// <summary>
    /// Only dark pixels (brightest channel under 70) can be iris. Eye boxes come from EyeRegions in
    /// a 313×313 source space, falling back to "humano" for unknown races. Stage "bebe" switches to
    /// InfantEyes with their own source size. Registered geometry for (race, stage) overrides both.
    /// </summary>
    internal static bool Iris(
        string race,
        int x,
        int y,
        int width,
        int height,
        byte r,
        byte g,
        byte b,
        string stage = "adulto"
    )
    {
        int brightest = System.Math.Max(r, System.Math.Max(g, b));
        if (brightest >= 70)
            return false;
        var eyes = EyeRegions.GetValueOrDefault(race, EyeRegions["humano"]);
        int eyeWidth = 313;
        int eyeHeight = 313;
        if (stage == "bebe")
        {
            (eyeWidth, eyeHeight, eyes) = InfantEyes.GetValueOrDefault(race, InfantEyes["humano"]);
        }
        if (geometry.TryGetValue((race, stage), out var cell))
        {
            eyes = cell.Eyes;
            eyeWidth = cell.Width;
            eyeHeight = cell.Height;
        }
        // Maps the pixel centre into source space. For a 626×626 texture, pixel (280,200) gives
        // (140.25, 100.25), which lies inside the human left eye (136,91,147,106) once the box is
        // shrunk by 2 horizontally and 1 vertically.
        float sourceX = (x + 0.5f) * eyeWidth / width;
        float sourceY = (y + 0.5f) * eyeHeight / height;
        // Closed-eye geometry has no boxes, so no pixel is ever iris for it.
        foreach (var eye in eyes)
            if (
                sourceX > eye.X0 + 2
                && sourceX < eye.X1 - 2
                && sourceY > eye.Y0 + 1
                && sourceY < eye.Y1 - 1
            )
                return true;
        return false;
    }

    // Body-bound colour classes.
    private static bool Clothing(
        string race,
        float x,
        float y,
        byte r,
        byte g,
        byte b
    )
    {
        // Only the torso window (x 0.18–0.84, y 0.38–0.79) can be clothing. The default arm covers
        // "humano" and "goblin".
        if (x < 0.18f || x > 0.84f || y < 0.38f || y > 0.79f)
            return false;
        return race switch
        {
            "enano" => b > r * 1.15f && b > g * 1.05f,
            "elfo" => g > r * 1.12f && g > b * 1.12f,
            "orco" => r > g * 1.4f && r > b * 1.3f,
            "troll" => r > g * 1.12f && b > g * 1.12f,
            _ => r > g * 1.1f && g > b * 1.7f,
        };
    }

    /// <summary>
    /// Coordinates are normalised 0–1. Orcs, goblins and trolls are tested by colour alone with no
    /// horizontal limit. Other races need a positional mask plus warm-tone ratios: for example,
    /// (200,150,120) passes since 200 &gt; 157.5, 150 &gt; 123.6, 200 &lt; 270 and 150 &lt; 222.
    /// </summary>
    internal static bool Skin(
        string race,
        float x,
        float y,
        byte r,
        byte g,
        byte b,
        bool infant = false
    )
    {
        // Because && binds tighter than ||, trolls skip only the lower cut at 0.82; the top cut at
        // 0.04 applies to every race.
        if (y < 0.04f || y > 0.82f && race != "troll")
            return false;
        if (race == "orco" || race == "goblin")
            return g > r * 0.97f && g > b * 1.12f && g > 40;
        if (race == "troll")
            return b > g * 1.04f && g >= r * 0.98f && b - r < 85 && g > 45;
        // The adult mask is a head window above 0.40 plus side bands between 0.40 and 0.77. The
        // infant mask is one wide block above 0.64.
        return (
                infant
                    ? y < 0.64f && x > 0.08f && x < 0.92f
                    : (y < 0.40f && x > 0.18f && x < 0.82f)
                        || (y > 0.40f && y < 0.77f && (x < 0.32f || x > 0.68f))
            )
            && r > 80
            && g > 48
            && b > 33
            && r > g * 1.05f
            && g > b * 1.03f
            && r < g * 1.8f
            && g < b * 1.85f;
    }

    private static bool Hair(
        string race,
        float x,
        float y,
        byte r,
        byte g,
        byte b
    )
    {
        // Side margins and the top 3% are never hair.
        if (x < 0.18f || x > 0.84f || y < 0.03f)
            return false;
        if (race == "enano")
            return y < 0.66f
                && r > g * 1.35f
                && g > b * 1.5f
                && r > 65;
        // Elf hair may reach 0.76 only at the sides; below 0.35 the central column between 0.43
        // and 0.61 is excluded.
        if (race == "elfo")
            return y < 0.76f
                && (
                    y < 0.35f
                    || x < 0.43f
                    || x > 0.61f
                )
                && r > g * 0.9f
                && r < g * 1.3f
                && g > b * 1.65f
                && g > 65;
        // Orc and troll hair is a near-gray test confined to the top 0.24.
        if (race == "orco" || race == "troll")
            return y < 0.24f
                && r > 24
                && System.Math.Abs(r - g) < 18
                && System.Math.Abs(g - b) < 22;
        // Default brown-hair test confined to the top 0.35, used by "humano" and "goblin".
        return y < 0.35f && r > g * 1.1f && g > b * 1.35f && r > 35;
    }

    /// Replaces the source colours with the appearance palette while preserving
    /// their local lightness.
    internal static byte[] Recolour(
        byte[] original,
        int width,
        int height,
        string race,
        CharacterAppearance? appearance,
        string stage = "adulto"
    )
    {
        // Expects row-major RGBA, four bytes per pixel. Working on a clone leaves the input
        // unchanged, and unclassified pixels keep their original values.
        var result = (byte[])original.Clone();
        bool cutout = Cutout(race, stage);
        poseMaterials.TryGetValue((race, stage), out var paintRegions);
        // Hex strings are prefixed with "#" for Godot's Color parser. With no appearance the tints
        // are white, but such pixels are skipped below, so only cutout thresholding applies.
        var skinTint = appearance is null ? Godot.Colors.White : new Godot.Color("#" + appearance.Skin);
        var hairTint =
            appearance is null
                ? Godot.Colors.White
                : new Godot.Color("#" + appearance.HairColour);
        var eyeTint = appearance is null ? Godot.Colors.White : new Godot.Color("#" + appearance.Eyes);
        var clothingTint =
            appearance is null
                ? Godot.Colors.White
                : new Godot.Color("#" + appearance.Clothing);
        // Reference skin luminance per race: a pixel at this value gets scale 1 and shows the tint
        // as given. A non-orc pixel at 0.36 luminance gets scale 0.5.
        float sourceSkin = race switch
        {
            "orco" => 0.42f,
            "goblin" => 0.46f,
            "troll" => 0.46f,
            _ => 0.72f,
        };
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int o = (y * width + x) * 4;
                byte r = original[o];
                byte g = original[o + 1];
                byte b = original[o + 2];
                // Thresholding runs before the appearance check, so cutout artwork is masked even
                // when no appearance is given.
                if (cutout)
                {
                    // Threshold alpha to an exact mask.
                    result[o + 3] = original[o + 3] >= 128 ? (byte)255 : (byte)0;
                    if (result[o + 3] == 0)
                        continue;
                }
                if (original[o + 3] == 0 || appearance is null)
                    continue;

                // Pixel centres in 0–1 space feed the window tests of Skin, Hair and Clothing.
                float nx = (x + 0.5f) / width, ny = (y + 0.5f) / height;
                // Rec. 709 luma weights, normalised to 0–1.
                float luminance = (0.2126f * r + 0.7152f * g + 0.0722f * b) / 255f;
                // Iris runs before the line-art check, because iris pixels are by definition
                // darker than 70 and would otherwise be skipped. The shade ranges from 0.32 to
                // 0.72.
                if (Iris(race, x, y, width, height, r, g, b, stage))
                {
                    float shade = 0.32f + luminance * 0.40f;
                    result[o] = (byte)System.Math.Clamp(
                        System.MathF.Round(eyeTint.R * shade * 255f),
                        0f,
                        255f
                    );
                    result[o + 1] = (byte)System.Math.Clamp(
                        System.MathF.Round(eyeTint.G * shade * 255f),
                        0f,
                        255f
                    );
                    result[o + 2] = (byte)System.Math.Clamp(
                        System.MathF.Round(eyeTint.B * shade * 255f),
                        0f,
                        255f
                    );
                    continue;
                }
                // Leave dark line art intact.
                if (System.Math.Max(r, System.Math.Max(g, b)) < (paintRegions is null ? 30 : 70))
                    continue;
                // On this stage no pixel is classified as hair, so hair keeps its drawn colour
                // unless a skin test claims it.
                bool preserveHair = stage == "vejez_v2";
                // Elf hair is claimed before skin so green-tinted strands are not painted as skin.
                // Cutout art adds a looser ratio test (r < 1.4g, g > 1.35b) in the same window as
                // Hair's elf rule.
                bool elfHair =
                    !preserveHair
                    && race == "elfo"
                    && (
                        Hair(race, nx, ny, r, g, b)
                        || (
                            cutout
                            && ny < 0.76f
                            && (
                                ny < 0.35f
                                || nx < 0.43f
                                || nx > 0.61f
                            )
                            && r > g * 0.9f
                            && r < g * 1.4f
                            && g > b * 1.35f
                            && g > 65
                        )
                    );
                // For this goblin stage, low-saturation pixels (channel spread under 40) in the
                // upper central window are forced to hair and barred from skin.
                bool gilSeparatedWindow =
                    stage == "infancia_v2"
                    && race == "goblin"
                    && ny < 0.40f
                    && nx > 0.32f
                    && nx < 0.72f
                    && System.Math.Max(r, System.Math.Max(g, b))
                        - System.Math.Min(r, System.Math.Min(g, b)) < 40;
                bool skin =
                    !elfHair
                    && !gilSeparatedWindow
                    && Skin(race, nx, ny, r, g, b, stage == "bebe");
                // On cutout human, dwarf and elf art, skin is retested with y clamped to 0.39, so
                // the head-window rule reaches down to 0.82. Below 0.45 the central column between
                // 0.42 and 0.58 stays excluded.
                bool enclosedByLineArt = cutout && (race is "humano" or "enano" or "elfo");
                if (
                    enclosedByLineArt
                    && !elfHair
                    && !gilSeparatedWindow
                    && ny < 0.82f
                    && (ny < 0.45f || nx < 0.42f || nx > 0.58f)
                )
                    skin |= Skin(race, nx, System.Math.Min(ny, 0.39f), r, g, b, false);
                // Plain hair is tested only when the pixel is not skin; forced elf and goblin hair
                // bypasses that.
                bool hair = !preserveHair && (elfHair || gilSeparatedWindow || (!skin && Hair(race, nx, ny, r, g, b)));
                bool clothing =
                    !skin
                    && !hair
                    && appearance.Dressed
                    && Clothing(race, nx, ny, r, g, b);
                // Registered pose regions replace every heuristic result above, testing hair first
                // and then skin.
                if (paintRegions is not null)
                {
                    hair =
                        Within(paintRegions.Hair, x, y)
                        && PoseHair(race, r, g, b);
                    skin =
                        !hair
                        && Within(paintRegions.Skin, x, y)
                        && PoseSkin(race, r, g, b);
                    clothing =
                        !skin
                        && !hair
                        && appearance.Dressed
                        && Within(paintRegions.Clothing, x, y)
                        && PoseClothing(race, r, g, b);
                    // Preserved gray hair is left unpainted instead of falling to skin or
                    // clothing.
                    hair &= !paintRegions.PreserveGrayHair;
                    // Each distance is computed only inside its own region, with skin also
                    // requiring PoseSkin and clothing requiring Dressed. Distances beyond the
                    // cut-offs become infinite. The nearest finite one wins, and ties go to skin,
                    // then hair.
                    if (paintRegions.References is { } references)
                    {
                        float skinDistance =
                            Within(paintRegions.Skin, x, y)
                            && PoseSkin(race, r, g, b)
                                ? ReferenceDistance(
                                    r,
                                    g,
                                    b,
                                    references[0]
                                )
                                : float.PositiveInfinity;
                        float hairDistance =
                            Within(paintRegions.Hair, x, y)
                                ? ReferenceDistance(r, g, b, references[1])
                                : float.PositiveInfinity;
                        float clothingDistance =
                            appearance.Dressed
                            && Within(paintRegions.Clothing, x, y)
                                ? ReferenceDistance(r, g, b, references[2])
                                : float.PositiveInfinity;
                        if (skinDistance >= 0.14f)
                            skinDistance = float.PositiveInfinity;
                        if (hairDistance >= 0.18f)
                            hairDistance = float.PositiveInfinity;
                        if (clothingDistance >= 0.20f)
                            clothingDistance = float.PositiveInfinity;
                        // If all three distances are infinite, nothing is painted and the pixel
                        // keeps its source colour.
                        skin =
                            float.IsFinite(skinDistance)
                            && skinDistance <= hairDistance
                            && skinDistance <= clothingDistance;
                        // With PreserveGrayHair, a pixel nearest to hair fails the skin and
                        // clothing comparisons too, so it stays unpainted.
                        hair =
                            !paintRegions.PreserveGrayHair
                            && float.IsFinite(hairDistance)
                            && hairDistance < skinDistance
                            && hairDistance <= clothingDistance;
                        clothing =
                            float.IsFinite(clothingDistance)
                            && clothingDistance < skinDistance
                            && clothingDistance < hairDistance;
                    }
                }
                if (skin || hair || clothing)
                {
                    // Scale clamps differ by class: skin divides by sourceSkin and is clamped to
                    // 0.38–1.42, hair by 0.34 and clothing by 0.42, both clamped to 0.32–1.65.
                    // Hair at luminance 0.17 gets scale 0.5, so a tint red of 0.8 becomes
                    // round(0.8 × 0.5 × 255) = 102.
                    var tint = skin ? skinTint : hair ? hairTint : clothingTint;
                    float scale = skin
                        ? System.Math.Clamp(luminance / sourceSkin, 0.38f, 1.42f)
                        : System.Math.Clamp(luminance / (hair ? 0.34f : 0.42f), 0.32f, 1.65f);
                    // Clamping caps bright results at 255, since the scale can exceed 1.
                    result[o] = (byte)System.Math.Clamp(
                        System.MathF.Round(tint.R * scale * 255f),
                        0f,
                        255f
                    );
                    result[o + 1] = (byte)System.Math.Clamp(
                        System.MathF.Round(tint.G * scale * 255f),
                        0f,
                        255f
                    );
                    result[o + 2] = (byte)System.Math.Clamp(
                        System.MathF.Round(tint.B * scale * 255f),
                        0f,
                        255f
                    );
                }
            }
        }
        // Alpha is left as in the source, except where cutout thresholding rewrote it.
        return result;
    }
    /// <summary>
    /// Eye boxes in the 313×313 source space that Iris assumes by default.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<
        string,
        (int X0, int Y0, int X1, int Y1)[]
    > EyeRegions = new()
    {
        // Measured in source artwork; scaled by each actor's native texture.
        ["humano"] = [(136, 91, 147, 106), (168, 92, 179, 106)],
        ["enano"] = [(135, 110, 148, 118), (167, 109, 178, 118)],
        ["elfo"] = [(127, 91, 140, 102), (159, 92, 170, 100)],
        ["orco"] = [(128, 57, 147, 69), (162, 57, 177, 69)],
        ["goblin"] = [(132, 112, 147, 126), (163, 113, 180, 126)],
        ["troll"] = [(135, 32, 149, 40), (162, 32, 179, 41)],
    };

    /// <summary>
    /// Source width, height and eye boxes for the "bebe" stage, each scaled into the actor's
    /// texture by Iris.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<
        string,
        (int Width, int Height, (int X0, int Y0, int X1, int Y1)[] Eyes)
    > InfantEyes = new()
    {
        ["humano"] = (
            152,
            248,
            new (int, int, int, int)[] { (49, 63, 58, 78), (90, 63, 98, 78) }
        ),
        ["enano"] = (
            142,
            207,
            new (int, int, int, int)[] { (46, 62, 54, 77), (86, 62, 95, 77) }
        ),
        ["elfo"] = (
            158,
            245,
            new (int, int, int, int)[] { (55, 61, 64, 76), (94, 61, 103, 76) }
        ),
        ["orco"] = (
            146,
            248,
            new (int, int, int, int)[] { (47, 57, 57, 72), (89, 57, 99, 72) }
        ),
        ["goblin"] = (
            161,
            177,
            new (int, int, int, int)[] { (55, 41, 64, 56), (94, 41, 103, 55) }
        ),
        ["troll"] = (
            176,
            258,
            new (int, int, int, int)[] { (58, 71, 68, 87), (105, 71, 117, 87) }
        ),
    };
}

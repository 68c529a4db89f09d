/*
 * Checks and displays the world prop textures held in worldProps. VerifyWorldProps reports each
 * test result to the supplied callback under a fixed label. DrawWorldPropsVerification paints
 * every prop on a 640x360 labelled grid.
 */
using System;
using System.Linq;
using System.Text.Json;
using Godot;

namespace Zenvorix.Spectator;

public partial class Spectator : Node2D
{
    private void VerifyWorldProps(Action<bool, string> check)
    {
        check(worldProps.Count == 17, "diecisiete_objetos_del_mundo_cargados");
        foreach (var item in worldProps)
        {
            using var image = item.Value.Texture.GetImage();
            image.Convert(Image.Format.Rgba8);
            var pixels = image.GetData();
            // After the Rgba8 conversion, every fourth byte is alpha. Alpha must be strictly 0 or
            // 255, and at least one pixel must be opaque.
            check(pixels.Where((_, n) => n % 4 == 3).All(a => a == 0 || a == 255)
                && pixels.Where((_, n) => n % 4 == 3).Any(a => a == 255), "objeto_sin_halo_de_fondo_" + item.Key);
            // The displayed width/height ratio must match the texture's pixel ratio within 0.0001.
            check(Math.Abs(item.Value.Size.X / item.Value.Size.Y - image.GetWidth() / (float)image.GetHeight()) < 0.0001f,
                "objeto_sin_deformacion_" + item.Key);
        }
        using var open = worldProps["puerta_abierta"].Texture.GetImage();
        using var closed = worldProps["puerta_cerrada"].Texture.GetImage();
        // Both door textures are sampled at 40% of the width and 55% of the height. The open door
        // must be see-through there and the closed door must not.
        check(open.GetPixel((int)(open.GetWidth() * 0.4f), (int)(open.GetHeight() * 0.55f)).A == 0,
            "paso_de_puerta_abierta_es_transparente");
        check(closed.GetPixel((int)(closed.GetWidth() * 0.4f), (int)(closed.GetHeight() * 0.55f)).A > 0,
            "puerta_cerrada_conserva_hoja_visible");
    }
    private void DrawWorldPropsVerification()
    {
        DrawRect(new Rect2(0, 0, 640, 360), Ink);
        Text(new Vector2(12, 20), "ZENVORIX · Objetos del mundo", Gold, 14);
        int n = 0;
        foreach (var (key, entry) in worldProps)
        {
            // Five columns 125 px apart, rows 77 px apart. For example, n=7 gives column 2, row 1,
            // at (262, 112).
            var p = new Vector2(12 + (n % 5) * 125, 35 + (n / 5) * 77);
            // Fits each prop inside a 112x51 box, never enlarging beyond 1.3x.
            var scale = Math.Min(1.3f, Math.Min(112 / entry.Size.X, 51 / entry.Size.Y));
            var scaledSize = entry.Size * scale;
            // Dibuja directamente las texturas ya verificadas: no cambia ningún
            // objeto cargado por el juego principal ni usa cuadrículas como sustituto.
            DrawTextureRect(entry.Texture, new Rect2(p + new Vector2(59, 52) - new Vector2(scaledSize.X / 2, scaledSize.Y), scaledSize), false);
            Text(p + new Vector2(2, 69), FitText(key.Replace('_', ' '), 117, 9), Paper, 9);
            n++;
        }
        Text(new Vector2(12, 355), "Control de recursos gráficos · estructuras vacías, sin productos ni fuego inventados", Muted, 9);
    }
}

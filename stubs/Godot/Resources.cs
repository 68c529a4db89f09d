// Stand-in for Godot's C# API (GodotSharp 4.4.1): images as RGBA8 pixels, textures, and loading from res:// (= the working folder); PNG goes through StbImageSharp / StbImageWriteSharp.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace Godot;

/// <summary>
/// Every Image in this stub keeps four bytes a pixel whatever format or mipmap flag is passed,
/// unlike Godot, where the format sets the pixel layout and mipmaps add data.
/// </summary>
public enum Error : long { Ok = 0 }

public class Resource : GodotObject { }

public class Image : Resource
{
    public enum Format : long { Rgba8 = 5 }
    public enum Interpolation : long { Nearest = 0, Bilinear = 1 }
    int width, height;
    byte[] data;

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) => new() { width = width, height = height, data = new byte[width * height * 4] };
    /// <summary>
    /// The data is copied without checking its length against width times height times four, while
    /// Godot reports an error when the size does not match.
    /// </summary>
    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data) => new() { width = width, height = height, data = (byte[])data.Clone() };
    public int GetWidth() => width;
    public int GetHeight() => height;
    public Vector2I GetSize() => new(width, height);
    public byte[] GetData() => (byte[])data.Clone();
    /// <summary>
    /// Does nothing here, where Godot converts the pixels to the given format.
    /// </summary>
    public void Convert(Format format) { }
    /// <summary>
    /// Coordinates are unchecked: Godot reports an error and returns a blank color outside the
    /// image, while here an x past the width reads the next row and other stray coordinates throw.
    /// </summary>
    public Color GetPixel(int x, int y)
    {
        var at = (y * width + x) * 4;
        return new Color((float)(data[at] / 255.0), (float)(data[at + 1] / 255.0), (float)(data[at + 2] / 255.0), (float)(data[at + 3] / 255.0));
    }
    public void SetPixel(int x, int y, Color color)
    {
        var at = (y * width + x) * 4;
        data[at] = (byte)Math.Clamp(color.R * 255.0, 0, 255);
        data[at + 1] = (byte)Math.Clamp(color.G * 255.0, 0, 255);
        data[at + 2] = (byte)Math.Clamp(color.B * 255.0, 0, 255);
        data[at + 3] = (byte)Math.Clamp(color.A * 255.0, 0, 255);
    }
    public void Fill(Color color) => FillRect(new Rect2I(0, 0, width, height), color);
    public void FillRect(Rect2I rect, Color color)
    {
        for (var y = Math.Max(rect.Position.Y, 0); y < Math.Min(rect.Position.Y + rect.Size.Y, height); y++)
            for (var x = Math.Max(rect.Position.X, 0); x < Math.Min(rect.Position.X + rect.Size.X, width); x++)
                SetPixel(x, y, color);
    }
    // Pixels outside the image stay transparent, as Godot's blit leaves them.
    public Image GetRegion(Rect2I region)
    {
        var part = CreateEmpty(region.Size.X, region.Size.Y, false, Format.Rgba8);
        for (var y = 0; y < region.Size.Y; y++)
            for (var x = 0; x < region.Size.X; x++)
            {
                int sx = region.Position.X + x, sy = region.Position.Y + y;
                if (sx >= 0 && sy >= 0 && sx < width && sy < height) Array.Copy(data, (sy * width + sx) * 4, part.data, (y * part.width + x) * 4, 4);
            }
        return part;
    }
    public Rect2I GetUsedRect()
    {
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if (data[(y * width + x) * 4 + 3] > 0) { minX = Math.Min(minX, x); minY = Math.Min(minY, y); maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y); }
        return maxX < 0 ? new Rect2I() : new Rect2I(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }
    // Nearest neighbour whatever the interpolation asked for.
    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        var resized = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                Array.Copy(data, ((long)y * this.height / height * this.width + (long)x * this.width / width) * 4, resized, (y * width + x) * 4, 4);
        (this.width, this.height, data) = (width, height, resized);
    }
    public Error SavePng(string path)
    {
        using var file = File.Create(GD.Globalize(path));
        new ImageWriter().WritePng(data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, file);
        return Error.Ok;
    }
}

public abstract class Texture2D : Resource
{
    internal abstract Vector2I Size { get; }
    public int GetWidth() => Size.X;
    public int GetHeight() => Size.Y;
    public Vector2 GetSize() => new(Size.X, Size.Y);
    public abstract Image GetImage();
}

public class ImageTexture : Texture2D
{
    Image image;
    public static ImageTexture CreateFromImage(Image image) => new() { image = image.GetRegion(new Rect2I(0, 0, image.GetWidth(), image.GetHeight())) };
    internal override Vector2I Size => image.GetSize();
    public override Image GetImage() => image.GetRegion(new Rect2I(0, 0, Size.X, Size.Y));
}

public class AtlasTexture : Texture2D
{
    public Texture2D Atlas { get; set; }
    public Rect2 Region { get; set; }
    public bool FilterClip { get; set; }
    internal override Vector2I Size => new((int)Region.Size.X, (int)Region.Size.Y);
    public override Image GetImage() => Atlas.GetImage().GetRegion(new Rect2I((int)Region.Position.X, (int)Region.Position.Y, Size.X, Size.Y));
}

// The renderer is not rebuilt: the window's picture is a blank 640x360 image.
public class ViewportTexture : Texture2D
{
    internal override Vector2I Size => new(640, 360);
    public override Image GetImage() => Image.CreateEmpty(640, 360, false, Image.Format.Rgba8);
}

public static class GD
{
    static readonly Dictionary<string, Texture2D> loaded = new();
    public static T Load<T>(string path) where T : class
    {
        if (!loaded.TryGetValue(path, out var texture))
        {
            if (!File.Exists(Globalize(path))) { PrintErr("ERROR: Resource file not found: " + path); return null; }
            var png = ImageResult.FromMemory(File.ReadAllBytes(Globalize(path)), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            loaded[path] = texture = ImageTexture.CreateFromImage(Image.CreateFromData(png.Width, png.Height, false, Image.Format.Rgba8, png.Data));
        }
        return texture as T;
    }
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    internal static string Globalize(string path) => path.StartsWith("res://") ? Path.Combine(Directory.GetCurrentDirectory(), path[6..]) : path;
}

public class FileAccess : GodotObject
{
    public static string GetFileAsString(string path)
    {
        if (File.Exists(GD.Globalize(path))) return File.ReadAllText(GD.Globalize(path));
        GD.PrintErr("ERROR: Can't open file from path '" + path + "'.");
        return "";
    }
}

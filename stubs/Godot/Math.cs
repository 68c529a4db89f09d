// Stand-in for Godot's C# API (GodotSharp 4.4.1): the value types the client computes with (vectors, rectangles, colours, Mathf).
using System;
using System.Globalization;

namespace Godot;

/// <summary>
/// Imitates the Godot value types the client computes with: Vector2 and Rect2 arithmetic, integer
/// vectors and rectangles, colours and Mathf helpers, each with fewer members than Godot's.
/// </summary>
public record struct Vector2
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(Vector2 left, Vector2 right) => new(left.X * right.X, left.Y * right.Y);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);
    public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Math.Clamp(X, min.X, max.X), Math.Clamp(Y, min.Y, max.Y));
    public readonly float Length() => MathF.Sqrt(LengthSquared());
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;
    public readonly float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();
    public readonly float DistanceTo(Vector2 to) => MathF.Sqrt(DistanceSquaredTo(to));
    public readonly Vector2 Lerp(Vector2 to, float weight) => new(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight));
    public readonly Vector2 Normalized() { var l = LengthSquared(); return l == 0 ? Zero : this / MathF.Sqrt(l); }
    public readonly Vector2 Round() => new(MathF.Round(X), MathF.Round(Y));
}

public record struct Vector2I
{
    public int X, Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
    public static Vector2I Zero => new(0, 0);
    public static explicit operator Vector2I(Vector2 value) => new((int)value.X, (int)value.Y);
}

public record struct Rect2
{
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    public Vector2 End { readonly get => Position + Size; set => Size = value - Position; }
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }
    public readonly Vector2 GetCenter() => Position + Size * 0.5f;
    public readonly bool HasArea() => Size.X > 0 && Size.Y > 0;
    public readonly bool HasPoint(Vector2 point) => point.X >= Position.X && point.Y >= Position.Y && point.X < End.X && point.Y < End.Y;
    public readonly bool Intersects(Rect2 b, bool includeBorders = false) => includeBorders
        ? Position.X <= b.End.X && End.X >= b.Position.X && Position.Y <= b.End.Y && End.Y >= b.Position.Y
        : Position.X < b.End.X && End.X > b.Position.X && Position.Y < b.End.Y && End.Y > b.Position.Y;
    public readonly Rect2 Intersection(Rect2 b)
    {
        if (!Intersects(b)) return new Rect2();
        var at = new Vector2(Math.Max(b.Position.X, Position.X), Math.Max(b.Position.Y, Position.Y));
        return new Rect2(at, new Vector2(Math.Min(b.End.X, End.X), Math.Min(b.End.Y, End.Y)) - at);
    }
}

public record struct Rect2I
{
    public Vector2I Position { get; set; }
    public Vector2I Size { get; set; }
    public Rect2I(int x, int y, int width, int height) { Position = new(x, y); Size = new(width, height); }
}

public record struct Color
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1f) : this(c.R, c.G, c.B, a) { }
    // Html notation "rrggbb" or "rrggbbaa", with or without '#'.
    public Color(string code)
    {
        // Only six- or eight-digit codes are read here, and anything else throws or misreads;
        // Godot's constructor also takes the three- and four-digit short forms and named colours.
        var hex = code.TrimStart('#');
        float Part(int at) => int.Parse(hex.AsSpan(at, 2), NumberStyles.HexNumber) / 255f;
        R = Part(0); G = Part(2); B = Part(4); A = hex.Length > 6 ? Part(6) : 1f;
    }
    public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);
    public readonly Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);
    public readonly Color Lerp(Color to, float weight) => new(Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
}

public static class Mathf
{
    public const float Tau = MathF.Tau;
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s);
}

// Stand-in for Godot's C# API (GodotSharp 4.4.1): input events, the Input singleton and the engine singletons (OS, Time, Engine, DisplayServer, RenderingServer).
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Godot;

/// <summary>
/// Imitates Godot's key and mouse codes, input events, the Input singleton and a few engine
/// singletons, with only a subset of Godot's keys and members.
/// </summary>
public enum Key : long
{
    Escape = 4194305, Tab = 4194306, Backspace = 4194308, Enter = 4194309, KpEnter = 4194310,
    Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322, KpSubtract = 4194435, KpAdd = 4194437,
    Space = 32, Plus = 43, Minus = 45, Equal = 61,
    Key0 = 48, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
}
public enum MouseButton : long { Left = 1, Right = 2, WheelUp = 4, WheelDown = 5 }

public class InputEvent : Resource { }

public class InputEventKey : InputEvent
{
    public bool Pressed { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public long Unicode { get; set; }
    public bool Echo { get; set; }
}

public class InputEventMouse : InputEvent
{
    public Vector2 Position { get; set; }
}

public class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

public class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}

// Events parsed here are buffered and dispatched at the start of the next frame, as Godot does.
public static class Input
{
    static readonly HashSet<Key> pressed = new();
    static readonly Queue<InputEvent> buffered = new();
    public static bool IsPhysicalKeyPressed(Key keycode) => pressed.Contains(keycode);
    public static void ParseInputEvent(InputEvent @event) => buffered.Enqueue(@event);
    internal static void Reset() { pressed.Clear(); buffered.Clear(); }
    internal static void Flush(Viewport viewport)
    {
        while (buffered.TryDequeue(out var @event))
        {
            if (@event is InputEventKey key && key.Pressed) pressed.Add(key.PhysicalKeycode);
            else if (@event is InputEventKey released) pressed.Remove(released.PhysicalKeycode);
            viewport.PushInput(@event);
        }
    }
}

public static class OS
{
    internal static string[] userArgs = [];
    public static string[] GetCmdlineUserArgs() => userArgs;
    // The engine is the host program, whose assembly holds the client.
    public static string GetExecutablePath() => typeof(OS).Assembly.Location;
}

public static class Time
{
    internal static readonly Stopwatch clock = Stopwatch.StartNew();
    public static ulong GetTicksMsec() => (ulong)clock.ElapsedMilliseconds;
}

public static class Engine
{
    public static int MaxFps { get; set; }
}

public static class DisplayServer
{
    public static string GetName() => "stand-in";
    public static void WindowSetTitle(string title, int windowId = 0) { }
}

public class RenderingServerInstance : GodotObject { }

public static class RenderingServer
{
    public class SignalName { public static readonly StringName FramePostDraw = "frame_post_draw"; }
    public static RenderingServerInstance Singleton { get; } = new();
}

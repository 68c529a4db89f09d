// Stand-in for Godot's C# API (GodotSharp 4.4.1): objects, signals, the node tree and its main loop, GUI focus and drawing recorded as lists instead of rendered.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Godot;

/// <summary>
/// Imitates Godot's object, node and GUI layer without rendering. SceneTree.Step dispatches
/// buffered input, then deferred calls, _Process and timers, then redraws visible items into a list
/// of DrawCommand records. Last, it wakes frame_post_draw awaiters and runs posted async
/// continuations.
/// </summary>
public sealed class StringName
{
    readonly string name;
    public StringName(string name) => this.name = name;
    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string(StringName from) => from?.name;
}

public struct Variant { }

public class GodotObject : IDisposable
{
    static ulong lastId;
    readonly ulong id = Interlocked.Increment(ref lastId);
    public ulong GetInstanceId() => id;
    // No translation catalogue is loaded, so texts read as given.
    public string Tr(StringName message, StringName context = null) => message;
    public virtual void _Notification(int what) { }
    /// <summary>
    /// Empty here, while Godot frees the native object.
    /// </summary>
    public void Dispose() { }
    // Carried out at the next flush of the main loop, by reflection on the method's name.
    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        // The args are ignored, and only a parameterless method with exactly that name is found,
        // whereas Godot passes the arguments on to the method.
        SceneTree.Current.deferred.Enqueue(() => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes).Invoke(this, null));
        return default;
    }
    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal, this);
}

public interface IAwaiter<out TResult> : INotifyCompletion
{
    bool IsCompleted { get; }
    TResult GetResult();
}

public class SignalAwaiter : IAwaiter<Variant[]>
{
    internal static readonly List<SignalAwaiter> waiting = new();
    readonly GodotObject source;
    readonly string signal;
    Action continuation;
    public SignalAwaiter(GodotObject source, StringName signal, GodotObject target) { this.source = source; this.signal = signal; waiting.Add(this); }
    public bool IsCompleted { get; private set; }
    public void OnCompleted(Action continuation) => this.continuation = continuation;
    public Variant[] GetResult() => [];
    public IAwaiter<Variant[]> GetAwaiter() => this;
    internal static void Emit(GodotObject source, string signal)
    {
        foreach (var awaiter in waiting.Where(w => w.source == source && w.signal == signal).ToList())
        {
            waiting.Remove(awaiter);
            awaiter.IsCompleted = true;
            awaiter.continuation?.Invoke();
        }
    }
}

public class Node : GodotObject
{
    public enum InternalMode : long { Disabled = 0 }
    public const long NotificationWMCloseRequest = 1006;
    internal readonly List<Node> children = new();
    internal Node parent;
    SceneTree tree;

    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }
    public virtual void _ExitTree() { }
    public SceneTree GetTree() => tree;
    public Viewport GetViewport() => tree?.Root;
    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        // There is no check for a node that already has a parent; Godot refuses such a node with
        // an error.
        children.Add(node);
        node.parent = this;
        if (tree != null) node.Enter(tree);
    }
    // Children are ready before their parent; a child added during _Ready is ready at once.
    internal void Enter(SceneTree into)
    {
        tree = into;
        foreach (var child in children.ToList()) child.Enter(into);
        SceneTree.Guard(_Ready);
    }
    internal void Exit()
    {
        foreach (var child in Enumerable.Reverse(children).ToList()) child.Exit();
        SceneTree.Guard(_ExitTree);
        tree = null;
    }
    internal IEnumerable<Node> Subtree() => children.SelectMany(c => c.Subtree()).Prepend(this);
}

// What a draw call left in the frame: Position is the text's, circle's or arc's; Rect the rectangle's or
// texture's (Source its region); Points the line's or polyline's; Size the font size, radius or width.
public sealed record DrawCommand(string Kind, Color Color, Vector2 Position = default, Rect2 Rect = default, Vector2[] Points = null,
    float Size = 0, string Text = null, Texture2D Texture = null, Rect2 Source = default, float From = 0, float To = 0);

public class CanvasItem : Node
{
    public enum TextureFilterEnum : long { Nearest = 1 }
    bool visible = true;
    internal bool dirty = true;
    internal readonly List<DrawCommand> drawn = new();
    Vector2 origin, scale = Vector2.One;
    float rotation;

    public TextureFilterEnum TextureFilter { get; set; }
    public bool Visible
    {
        get => visible;
        set { visible = value; QueueRedraw(); if (!value && this is Control control) control.ReleaseFocus(); }
    }
    public virtual void _Draw() { }
    public void QueueRedraw() => dirty = true;
    /// <summary>
    /// Always 640 by 360 here, while Godot gives the viewport's actual size.
    /// </summary>
    public Rect2 GetViewportRect() => new(0, 0, 640, 360);
    internal bool IsVisibleInTree() => visible && (parent is not CanvasItem item || item.IsVisibleInTree());
    internal virtual void Redraw()
    {
        drawn.Clear();
        DrawSetTransform(Vector2.Zero);
        _Draw();
    }

    public void DrawSetTransform(Vector2 position, float rotation = 0f, Vector2? scale = null) => (origin, this.rotation, this.scale) = (position, rotation, scale ?? Vector2.One);
    Vector2 At(Vector2 point)
    {
        var (sin, cos) = MathF.SinCos(rotation);
        point *= scale;
        return origin + new Vector2(point.X * cos - point.Y * sin, point.X * sin + point.Y * cos);
    }
    Rect2 At(Rect2 rect)
    {
        Vector2 a = At(rect.Position), b = At(rect.End);
        return new Rect2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
    }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) =>
        drawn.Add(new("text", modulate ?? Colors.White, At(pos), Size: fontSize, Text: text));
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) =>
        drawn.Add(new(filled ? "rect" : "outline", color, Rect: At(rect), Size: width));
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) =>
        drawn.Add(new("line", color, Points: [At(from), At(to)], Size: width));
    public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) =>
        drawn.Add(new("polyline", color, Points: points.Select(At).ToArray(), Size: width));
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false) =>
        drawn.Add(new("circle", color, At(position), Size: radius * scale.X));
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) =>
        drawn.Add(new("arc", color, At(center), Size: radius * scale.X, From: startAngle, To: endAngle));
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) =>
        drawn.Add(new("texture", modulate ?? Colors.White, Rect: At(rect), Texture: texture, Source: new Rect2(Vector2.Zero, texture.GetSize())));
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) =>
        drawn.Add(new("texture", modulate ?? Colors.White, Rect: At(rect), Texture: texture, Source: srcRect));
}

public class Node2D : CanvasItem { }

public class Control : CanvasItem
{
    internal int fontSize = 16;
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    /// <summary>
    /// Position is taken as is, with no ancestor offsets added, unlike Godot's global rectangle.
    /// </summary>
    public Rect2 GetGlobalRect() => new(Position, Size);
    public bool HasFocus() => GetViewport()?.focus == this;
    public void GrabFocus() { if (GetViewport() is { } viewport) viewport.focus = this; }
    public void ReleaseFocus() { if (HasFocus()) GetViewport().focus = null; }
    /// <summary>
    /// The name is ignored, so any override sets the one font size; Godot keeps one value per theme
    /// item name.
    /// </summary>
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => this.fontSize = fontSize;
    internal virtual bool TypeKey(InputEventKey key) => false;
}

// Focus, typed characters, Backspace and Enter as Godot's LineEdit takes them; the caret stays at the end.
public class LineEdit : Control
{
    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);
    public event TextChangedEventHandler TextChanged;
    public event TextSubmittedEventHandler TextSubmitted;
    public string Text { get; set; } = "";
    public string PlaceholderText { get; set; } = "";
    public int MaxLength { get; set; }

    internal override void Redraw()
    {
        base.Redraw();
        DrawRect(GetGlobalRect(), new Color(0.1f, 0.1f, 0.1f, 0.6f));
        DrawString(null, Position + new Vector2(4, (Size.Y + fontSize * 0.7f) / 2), Text == "" ? PlaceholderText : Text, fontSize: fontSize, modulate: new Color(0.875f, 0.875f, 0.875f, Text == "" ? 0.6f : 1));
    }
    internal override bool TypeKey(InputEventKey key)
    {
        if (!key.Pressed) return false;
        if (key.Keycode is Key.Enter or Key.KpEnter) TextSubmitted?.Invoke(Text);
        else if (key.Keycode == Key.Backspace) Edit(Text.Length > 0 ? Text[..^1] : Text);
        else if (key.Unicode < 32) return false;
        else if (MaxLength <= 0 || Text.Length < MaxLength) Edit(Text + char.ConvertFromUtf32((int)key.Unicode));
        return true;
    }
    void Edit(string text)
    {
        if (text == Text) return;
        Text = text;
        TextChanged?.Invoke(text);
    }
}

public class Viewport : Node
{
    internal Control focus;
    bool handled;
    Vector2 mouse;
    public ViewportTexture GetTexture() => new();
    public Vector2 GetMousePosition() => mouse;
    public void GuiReleaseFocus() => focus = null;
    public void SetInputAsHandled() => handled = true;
    // Godot's order: _Input on every node (last first), then the GUI (the focused control for keys, the
    // control under the pointer for the mouse), then _UnhandledInput; each step only while unhandled.
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        handled = false;
        if (@event is InputEventMouse moved) mouse = moved.Position;
        var nodes = Subtree().Reverse().ToList();
        foreach (var node in nodes.TakeWhile(_ => !handled)) SceneTree.Guard(() => node._Input(@event));
        if (handled) return;
        if (@event is InputEventKey key && focus != null && focus.IsVisibleInTree()) handled = focus.TypeKey(key);
        // Any visible control under the pointer takes every mouse event, and a left press focuses
        // it; Godot also weighs each control's mouse filter and focus mode and calls _GuiInput,
        // which this stub never does.
        if (@event is InputEventMouse && nodes.OfType<Control>().FirstOrDefault(c => c.IsVisibleInTree() && c.GetGlobalRect().HasPoint(mouse)) is { } control)
        {
            if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) focus = control;
            handled = true;
        }
        foreach (var node in nodes.TakeWhile(_ => !handled)) SceneTree.Guard(() => node._UnhandledInput(@event));
    }
}

public class SceneTreeTimer : GodotObject
{
    public class SignalName { public static readonly StringName Timeout = "timeout"; }
    internal double timeLeft;
}

// The main loop: one Step is one frame. Async continuations posted to its SynchronizationContext run on
// the main loop at the end of the frame, as Godot's do.
public class SceneTree : GodotObject
{
    internal static SceneTree Current;
    internal readonly Viewport Root = new();
    internal readonly ConcurrentQueue<Action> deferred = new();
    internal readonly MainLoopContext Context = new();
    internal readonly List<Exception> Errors = new();
    internal List<DrawCommand> Frame = new();
    internal int? QuitCode;
    readonly List<SceneTreeTimer> timers = new();

    internal SceneTree()
    {
        Current = this;
        Input.Reset();
        SignalAwaiter.waiting.Clear();
        Time.clock.Restart();
        Root.Enter(this);
    }
    public bool AutoAcceptQuit { get; set; } = true;
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        // processAlways, processInPhysics and ignoreTimeScale are ignored, and the timer always
        // counts down by the frame delta.
        var timer = new SceneTreeTimer { timeLeft = timeSec };
        timers.Add(timer);
        return timer;
    }
    public void Quit(int exitCode = 0) => QuitCode = exitCode;

    internal static void Guard(Action action)
    {
        try { action(); }
        catch (Exception e)
        {
            e = (e as TargetInvocationException)?.InnerException ?? e;
            Current.Errors.Add(e);
            Console.Error.WriteLine("ERROR: " + e);
        }
    }
    void Flush()
    {
        for (var n = deferred.Count; n > 0 && deferred.TryDequeue(out var call); n--) Guard(call);
    }
    internal void Step(double delta)
    {
        Input.Flush(Root);
        Flush();
        foreach (var node in Root.Subtree().ToList()) Guard(() => node._Process(delta));
        Flush();
        foreach (var timer in timers.ToList())
            if ((timer.timeLeft -= delta) <= 0) { timers.Remove(timer); SignalAwaiter.Emit(timer, SceneTreeTimer.SignalName.Timeout); }
        var items = Root.Subtree().OfType<CanvasItem>().Where(c => c.IsVisibleInTree()).ToList();
        // Every visible Control is redrawn each frame even when not queued, while Godot redraws
        // only after QueueRedraw.
        foreach (var item in items.Where(c => c.dirty || c is Control)) { item.dirty = false; Guard(item.Redraw); }
        Frame = items.SelectMany(c => c.drawn).ToList();
        SignalAwaiter.Emit(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Context.Drain();
    }
    internal void CloseRequest()
    {
        foreach (var node in Root.Subtree().ToList()) Guard(() => node._Notification((int)Node.NotificationWMCloseRequest));
        if (AutoAcceptQuit) QuitCode ??= 0;
    }
}

sealed class MainLoopContext : SynchronizationContext
{
    readonly ConcurrentQueue<(SendOrPostCallback, object)> posted = new();
    public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));
    internal void Drain()
    {
        for (var n = posted.Count; n > 0 && posted.TryDequeue(out var post); n--) SceneTree.Guard(() => post.Item1(post.Item2));
    }
}

public enum HorizontalAlignment : long { Left = 0 }

public class TextServer : GodotObject
{
    [Flags] public enum JustificationFlag : long { Kashida = 1, WordBound = 2 }
    public enum Direction : long { Auto = 0 }
    public enum Orientation : long { Horizontal = 0 }
}

// Measures as a monospace font: 0.6 x size per text element, one size high.
public class Font : Resource
{
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) =>
        new(0.6f * fontSize * new StringInfo(text).LengthInTextElements, fontSize);
}

public class SystemFont : Font
{
    public string[] FontNames { get; set; }
    public bool AllowSystemFallback { get; set; }
}

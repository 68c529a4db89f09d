// Stand-in for the Godot engine's part: builds the tree with the Spectator node as the main scene, runs frames
// at 60 per second (real time, 1/60 s each) and feeds typed commands in as keyboard and mouse input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Godot;

namespace Zenvorix.Host;

public sealed class GameHost
{
    const double FrameTime = 1 / 60.0;
    readonly SceneTree tree;
    readonly Stopwatch clock = Stopwatch.StartNew();
    TimeSpan next;
    bool finished;

    public GameHost(params string[] userArgs)
    {
        OS.userArgs = userArgs;
        tree = new SceneTree();
        Run(() => tree.Root.AddChild(Client = new Spectator.Spectator()));
    }

    public Spectator.Spectator Client { get; private set; }
    public bool Quit => tree.QuitCode != null;
    public int ExitCode => tree.QuitCode ?? 0;
    public IReadOnlyList<DrawCommand> Frame => tree.Frame;
    public IReadOnlyList<Exception> Errors => tree.Errors;
    public IEnumerable<string> Screen() => Frame.Where(c => c.Kind == "text").Select(c => $"({c.Position.X:0}, {c.Position.Y:0}) {c.Text}");

    public void RunFrames(int count) => Run(() =>
    {
        for (; count > 0 && !Quit; count--)
        {
            var wait = next - clock.Elapsed;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            next = (next > clock.Elapsed ? next : clock.Elapsed) + TimeSpan.FromSeconds(FrameTime);
            tree.Step(FrameTime);
        }
    });

    public void Wait(double seconds) => RunFrames((int)Math.Round(seconds * 60));

    // One typed command (README: key, hold, click, drag, wheel, type, wait, screen, close); returns what it prints.
    public IEnumerable<string> Execute(string line)
    {
        var word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (word.Length == 0) return [];
        float N(int i) => float.Parse(word[i], CultureInfo.InvariantCulture);
        switch (word[0])
        {
            case "key": KeyEvent(Enum.Parse<Key>(word[1], true), true); KeyEvent(Enum.Parse<Key>(word[1], true), false); break;
            case "hold": KeyEvent(Enum.Parse<Key>(word[1], true), true); Wait(N(2)); KeyEvent(Enum.Parse<Key>(word[1], true), false); break;
            case "click": Click(word.Length > 3 && word[3] == "right" ? MouseButton.Right : MouseButton.Left, new Vector2(N(1), N(2))); break;
            case "wheel": Click(word[1] == "up" ? MouseButton.WheelUp : MouseButton.WheelDown, new Vector2(N(2), N(3))); break;
            case "drag":
                Vector2 from = new(N(1), N(2)), to = new(N(3), N(4)), at = from;
                Send(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = true, Position = from });
                for (var step = 1; step <= 10; step++)
                {
                    var then = at; at = from.Lerp(to, step / 10f);
                    Send(new InputEventMouseMotion { Relative = at - then, Position = at });
                }
                Send(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Position = to });
                break;
            case "type":
                foreach (var c in line.TrimStart()[4..].TrimStart())
                {
                    Send(new InputEventKey { Pressed = true, Keycode = (Key)char.ToUpperInvariant(c), PhysicalKeycode = (Key)char.ToUpperInvariant(c), Unicode = c });
                    Send(new InputEventKey { Keycode = (Key)char.ToUpperInvariant(c), PhysicalKeycode = (Key)char.ToUpperInvariant(c) });
                }
                break;
            case "wait": Wait(N(1)); break;
            case "screen": return Screen().ToList();
            case "close": Run(tree.CloseRequest); RunFrames(1); break;
            default: throw new ArgumentException("Orden desconocida: " + line);
        }
        return [];
    }

    // A printable key also brings its character, as a keyboard does.
    void KeyEvent(Key key, bool pressed) => Send(new InputEventKey
    {
        Pressed = pressed, Keycode = key, PhysicalKeycode = key,
        Unicode = pressed && (long)key < 0x400000 ? char.ToLowerInvariant((char)key) : 0
    });

    void Click(MouseButton button, Vector2 at)
    {
        Send(new InputEventMouseButton { ButtonIndex = button, Pressed = true, Position = at });
        Send(new InputEventMouseButton { ButtonIndex = button, Position = at });
    }

    // Each event reaches the client at the start of the next frame, one frame apart.
    void Send(InputEvent @event)
    {
        Input.ParseInputEvent(@event);
        RunFrames(1);
    }

    // Client code runs with the main loop's SynchronizationContext, so its awaits resume on the main loop.
    // When the tree has quit, it leaves: every node gets _ExitTree.
    void Run(Action action)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(tree.Context);
        try
        {
            action();
            if (Quit && !finished) { finished = true; tree.Root.Exit(); }
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }
}

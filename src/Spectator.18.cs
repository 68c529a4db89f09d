/*
 * Scripts the game client for automated runs. Session turns one text command into a key press, a
 * wait, a trade-row pick or a full glyph inscription, all through the owning Spectator's input,
 * wait and capture helpers. Draw opens the inscription screen, picks an effect, draws four symbols
 * and two linking strokes, saves a screenshot and waits until the server adds a sheet. Tester and
 * the two harnesses record each passed check by label and throw on the first failed one. Tester
 * also builds the status object reported for a run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Task = System.Threading.Tasks.Task;

namespace Zenvorix.Spectator;

public partial class Spectator : Node2D
{
    private sealed partial class Session
    {
        private async Task Draw()
        {
            await ui("dibujar");
            await retry(inscriptionOpen, "No abre inscripción", 45);
            // Presses T to cycle the selected effect until its id is "chispa", for at most 20
            // presses; the modulo keeps the index inside the effect list. If "chispa" is never
            // reached, the loop stops and drawing goes on with whatever effect is selected.
            for (int i = 0; i < 20 && Glyphs.GlyphEffects()[Glyphs.glyphEffect % Glyphs.GlyphEffects().Length].GetProperty("id").GetString() != "chispa"; i++) await key(Key.T);
            // Symbol 0 is a circle of radius .48 around the centre of the glyph area. The 73
            // points span 72 steps, so the last point, at angle Tau, lands back on the first; for
            // example, i = 18 gives (.5, .98).
            await path(0, Enumerable.Range(0, 73).Select(i => new Vector2(.5f + .48f * MathF.Cos(i * MathF.Tau / 72), .5f + .48f * MathF.Sin(i * MathF.Tau / 72))));
            await path(1, [new Vector2(.2f, .2f)]);
            // The first point is given again at the end, so this shape returns to its start.
            await path(2, Write(new Vector2(.4f, .3f), new Vector2(.55f, .5f), new Vector2(.25f, .5f), new Vector2(.4f, .3f)));
            await path(3, Write(new Vector2(.65f, .65f), new Vector2(.8f, .8f), new Vector2(.7f, .8f)));
            // The centres are read here, before R is pressed, so they come from the strokes of
            // symbols 1, 2 and 3 just drawn; the pairs link 1 to 2 and 2 to 3.
            var strokes = new[] { (corner(1), corner(2)), (corner(2), corner(3)) };
            await key(Key.R);
            foreach (var (a, b) in strokes)
            {
                // Each connector is drawn with symbol 0, from one centre to the next.
                await path(0, Write(a, b));
            }
            await retry(() =>
            {
                // Polls the account's inscription ready flag for up to 45 s.
                var ready = Glyphs.playerAccount.GetProperty("inscription").GetProperty("ready");
                return ready.GetBoolean();
            }, "No cumple tiempo de inscripción", 45);
            // Waiting for one drawn frame makes the saved image include the latest strokes.
            await Glyphs.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            Glyphs.GetViewport().GetTexture().GetImage().SavePng(Path.Combine(folder, seen + "-glyph.png"));
            // The sheet count is taken before Enter, so only growth after this submit counts as
            // the server accepting this drawing.
            var before = Glyphs.Journey.GetProperty("sheets").GetArrayLength();
            await key(Key.Enter);
            await retry(() => Glyphs.Journey.GetProperty("sheets").GetArrayLength() > before, "El servidor no acepta el dibujo", 45);
            await key(Key.Escape);
        }
        /// <summary>
        /// Resumes when a one-shot scene-tree timer fires its timeout signal.
        /// </summary>
        private async Task wait(double seconds) => await Glyphs.ToSignal(Glyphs.GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
        private async Task scroll(string item)
        {
            // The index counts every row, whatever its kind, and sets both the page of four and
            // the slot: index 9 gives page 2, slot 1.
            var page = Glyphs.TradeRows().FindIndex(r => r.Kind == "material" && r.Key == item);
            // Throws when no material row has that key.
            if (page < 0) throw new InvalidDataException("No figura en la oferta: " + item);
            while (Glyphs.agencyPage < page / 4) await key(Key.R);
            while (Glyphs.agencyPage > page / 4) await key(Key.Q);
            // A number key picks the slot within the page just reached.
            await key(symbolKey(page % 4));
        }
    }
    /// <summary>
    /// Drives the client for one command of a shared command sequence; screenshots go to folder,
    /// named after seen.
    /// </summary>
    private sealed partial class Session
    {
        /// <summary>
        /// Set before Run is called; every helper goes through Glyphs.
        /// </summary>
        public Spectator Glyphs; public string folder, seen;
        /// <summary>
        /// "tecla Enter" presses a key, "esperar 1.5" waits, "material madera" picks that trade row,
        /// "dibujar" inscribes the glyph; any other line is an action id chosen from the menu.
        /// </summary>
        public Task Run(string command) => command.Split(' ') switch
        {
            ["tecla", var name] => key(Enum.Parse<Key>(name)),
            ["esperar", var seconds] => wait(double.Parse(seconds, System.Globalization.CultureInfo.InvariantCulture)),
            ["material", var item] => scroll(item),
            ["dibujar"] => Draw(),
            _ => ui(command)
        };
        private bool inscriptionOpen() => Glyphs.glyphOpen;
        private Task ui(string id) => Glyphs.ChooseRpg(folder, seen, id);
        private Task retry(Func<bool> condition, string label, double seconds) => Glyphs.WaitFor(condition, label, seconds);
        private Task path(int symbol, IEnumerable<Vector2> points) => Glyphs.DrawGlyph(symbol, points);
        private Task key(Key key) => Glyphs.PressKey(key);
        private Key symbolKey(int slot) => Glyphs.NumberedKey(slot);
        /// <summary>The centre of the last stroke drawn with that symbol, in glyph space.</summary>
        private Vector2 corner(int symbol) => Glyphs.GlyphCenter(Glyphs.glyphStrokes.FindLastIndex(s => s.symbol == symbol)) / GlyphArea.Size;
    }
    private sealed class Tester
    {
        public List<string> checks; public bool reload; public string error; public string verifiedWorld; public long? character; public long firstMinute, finalMinute; public int capturedPeople; public string capture; public int firstSnapshots; public string release; public Spectator context;
        /// <summary>
        /// Throws on a false value, so checks lists only labels that passed, in order.
        /// </summary>
        public void verify(bool value, string label) { if (!value) throw new InvalidDataException(label); checks.Add(label); }
        /// <summary>
        /// Polls every 0.1 s for at most 400 rounds, about 40 s, then tests once more, so a late
        /// success still counts.
        /// </summary>
        public async Task receive(Func<bool> condition, string label) { for (int i = 0; i < 400 && !condition(); i++) await context.Sleep(0.1); verify(condition(), label); }
        public object result(string status) => new { status, mode = context.playerOnly ? "player" : "observer", reload, checks, error, verifiedWorld, character, firstMinute, finalMinute, snapshots = context.Snapshots, drawnFrames = context.DrawnFrames, capturedPeople, display = DisplayServer.GetName(), godot = OS.GetExecutablePath(), library = typeof(Spectator).Assembly.Location, directory = Directory.GetCurrentDirectory(), capture };
        /// <summary>
        /// True once at least three snapshots have arrived since firstSnapshots and the frame's
        /// minute is past firstMinute.
        /// </summary>
        public bool moved => context.Snapshots >= firstSnapshots + 3 && context.Frame.Summary.Minute > firstMinute;
        /// <summary>
        /// The run counts as finished once the release file exists.
        /// </summary>
        public bool finished => File.Exists(release);
    }
    private sealed class StochasticHarness
    {
        public Spectator root; public List<string> checks;
        public async Task wait(double seconds) => await root.ToSignal(root.GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
        public void verify(bool condition, string name) { if (!condition) throw new InvalidDataException(name); checks.Add(name); }
        /// <summary>
        /// Sends a press and then a release, pausing 0.07 s after each, so one key takes about 0.14
        /// s.
        /// </summary>
        public async Task key(Key key) { Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true }); await wait(.07); Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false }); await wait(.07); }
    }
    private sealed partial class TradeHarness
    {
        public List<string> checks; public Spectator root;
        public void verify(bool value, string name) { if (!value) throw new InvalidDataException(name); checks.Add(name); }
        /// <summary>
        /// Rows other than materials always pass; a material row passes only when its quantity
        /// equals the MaterialLimit result for its key with "1000".
        /// </summary>
        public bool withinLimit(TradeRow r) => r.Kind != "material" || r.Quantity?.Atoms == root.MaterialLimit(r.Key, "1000").Atoms;
    }
}

/*
 * Plays the game by sending synthetic keyboard and mouse input, as a scripted player would, and
 * waits on game state between steps. PressKey and Click each send a press and then a release, with
 * short timer waits between them. ChooseRpg, CloseMenus and DrawGlyph are built from these calls.
 * WaitFor polls a condition until a deadline and throws its label as InvalidDataException if the
 * condition never holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace Zenvorix.Spectator;

public partial class Spectator : Node2D
{
    async Task ChooseRpg(string folder, string seen, string id)
    {
        // The earlier player request must clear before E opens the menu.
        await WaitFor(() => playerPending == null, "petición previa pendiente");
        await CloseMenus();
        await PressKey(Godot.Key.E);
        string[] groups = RpgGroups();
        int group = Array.FindIndex(groups, g => RpgOptions(g).Any(o => o.GetProperty("id").GetString() == id));
        if (group < 0) throw new InvalidDataException("No está disponible: " + id);
        // Groups sit four to a page: each R press moves one page, then keys 1 to 4 choose within
        // it. For example, group 6 means one R press and then key 3.
        for (int k = 0; k < group / 4; k++) await PressKey(Godot.Key.R);
        await PressKey(NumberedKey(group % 4));
        // The option is looked up again in the menu that is now open, and a missing id throws.
        int option = Array.FindIndex(RpgMenuOptions(), o => o.GetProperty("id").GetString() == id);
        if (option < 0) throw new InvalidDataException("Opción cambió: " + id);
        for (int k = 0; k < option / 4; k++) await PressKey(Godot.Key.R);
        // Waiting for FramePostDraw lets the saved screenshot show the paged menu before the last
        // key picks the option.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        GetViewport().GetTexture().GetImage().SavePng(Path.Combine(folder, seen + "-menu.png"));
        await PressKey(NumberedKey(option % 4));
    }

    async Task CloseMenus()
    {
        ((Control)playerName).ReleaseFocus();
        ((Control)agencyQuantity).ReleaseFocus();
        ((Control)agencyCoins).ReleaseFocus();
        // Escape is pressed at most eight times and stops once no panel, menu or sheet flag is
        // still set.
        for (int i = 0; i < 8 && (agencyPanel != null || journalOpen || glyphOpen || actionsOpen
                || AccountOpen || tacticsGroup != null || aimedSheet > 0); i++)
            await PressKey(Godot.Key.Escape);
    }

    async Task Click(Vector2 at) // GUI event, not a hard-coded effect.
    {
        GetViewport().PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = at }, true);
        await Wait(.04);
        GetViewport().PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = at }, true);
        await Wait(.04);
    }

    void Mouse(MouseButton button, bool pressed, Vector2 position) =>
        GetViewport().PushInput(new InputEventMouseButton { ButtonIndex = button, Pressed = pressed, Position = position }, true);

    async Task PressKey(Key key)
    {
        // Keycode and PhysicalKeycode are both set, so handlers that read either one see the key.
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
        await Wait(.04);
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
        await Wait(.04);
    }

    async Task DrawGlyph(int symbol, IEnumerable<Vector2> points)
    {
        await PressKey(NumberedKey(symbol));
        Vector2 start = points.First();
        paint.Position = Center(start);
        await PressKey(Godot.Key.Space);
        await Wait(.04);
        foreach (var point in points) { paint.Position = Center(point); await Wait(.02); }
        // Space is sent again only when the glyph panel has closed or the journey no longer
        // reports drawing.
        if (!glyphOpen || !Journey.GetProperty("drawing").GetBoolean()) await PressKey(Godot.Key.Space);
        await WaitFor(() => !(glyphOpen && Journey.GetProperty("drawing").GetBoolean()),
            "glyph stayed suspended", 20);
    }

    Vector2 GlyphCenter(int i)
    {
        // A "punto" stroke takes one sample, and other strokes take the account's inscription
        // sample count.
        int samples = glyphStrokes[i].Item1 == "punto"
            ? 1 : (int)playerAccount.GetProperty("inscription").GetProperty("samples").GetDouble();
        var values = SampleGlyph(glyphStrokes[i].Item2, samples);
        return values.Aggregate(Vector2.Zero, (a, b) => a + b) / values.Count;
    }

    // Glyph space is the unit square over GlyphArea.
    Vector2 Center(Vector2 point) => GlyphArea.Position + point * GlyphArea.Size;

    // Slots 0 to 3 are the keys 1 to 4.
    Key NumberedKey(int slot) => Key.Key1 + slot;

    async Task WaitFor(Func<bool> condition, string label, double seconds = 45)
    {
        // The condition is checked once more after the loop, so a condition met right at the
        // deadline still passes.
        ulong end = Time.GetTicksMsec() + (ulong)(seconds * 1000);
        while (!condition() && Time.GetTicksMsec() < end) await Wait(.05);
        if (!condition()) throw new InvalidDataException(label);
    }

    async Task Wait(double seconds = 0.08) => await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
}

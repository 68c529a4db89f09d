// Every job the player's panels and hints offer, run by use (`--player-only`) against the server stand-in.
using System.Linq;
using Godot;
using Xunit;
using Zenvorix.Host;

namespace Zenvorix.Tests;

/// <summary>
/// Each fact starts its own server, mostly with "--start born", and drives a client in
/// "--player-only" mode with typed commands. It then checks the text on screen or the client's
/// state.
/// </summary>
public class PlayerTests
{
    // Types the commands, then waits until the screen shows the text.
    static void See(GameHost host, string text, params string[] commands)
    {
        // Commands run first. Up to the default 10 seconds of frames then pass until the text
        // appears, and the text is the failure message.
        host.Type(commands);
        Assert.True(host.Until(() => host.Shows(text)), text);
    }

    // The existing character (`--start born`) continued from the account panel.
    static GameHost Play(Server server)
    {
        // `true` passes the account token file, so the account panel can load the character.
        var host = server.Client(true, "--player-only");
        See(host, "1. Continuar con tu personaje");
        // Picks option 1 of the panel, the one shown as continuing the character.
        host.Type("key Key1");
        // Play hands back a host only once the client reports Playing.
        Assert.True(host.Until(() => host.Client.Playing));
        return host;
    }

    // The frames drawn from the key press until its order is sent, one at a time, so the answer cannot pass unseen.
    static bool Pressed(GameHost host, Key key, string text)
    {
        // The press is parsed and one frame is drawn while the key is held. Only then is the
        // release parsed; that event leaves Pressed at its default, false.
        Input.ParseInputEvent(new InputEventKey { Pressed = true, Keycode = key, PhysicalKeycode = key });
        host.RunFrames(1);
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key });
        // Up to 60 single frames, checking after each one. Until would check only every 6 frames
        // and could miss text that shows briefly.
        for (var frames = 0; frames < 60 && !host.Shows(text); frames++) host.RunFrames(1);
        return host.Shows(text);
    }

    [Fact]
    public void Account()
    {
        using var server = new Server();
        // No account file is given, so one frame is enough for the missing-account message.
        var none = server.Client(false, "--player-only");
        none.RunFrames(1);
        Assert.True(none.Shows("Falta la cuenta local"));
        var host = server.Client(true, "--player-only");
        host.RunFrames(1);
        // On the first frame the account client still waits for the server's answer.
        Assert.True(host.Shows("Confirmando con el servidor…"));
        See(host, "4. goblin · Jana");
        // R and Q change the listed entries. Each step is confirmed by the entry expected at the
        // given position.
        See(host, "1. orco · Ugo", "key R");
        See(host, "1. humano · Alba", "key R");
        See(host, "1. humano · Carmen", "key Q");
        // Each filter row cycles and applies; only the newest waiting order is kept.
        See(host, "4. Cuidadores adicionales: presentes", "key F", "key Key1", "key Key2", "key Key3", "key Key4");
        // After the filter keys, each of the first three rows shows the value it applied.
        Assert.True(host.Shows("1. Raza: humano") && host.Shows("2. Región: Cuenca del Alba") && host.Shows("3. Hogar: con hogar"));
        See(host, "2. humano · Alba", "key Enter");
        See(host, "1. Confirmar nacimiento", "key Key1");
        See(host, "1. humano · Carmen", "key Escape", "key Key2");
        See(host, "1. Confirmar nacimiento", "key Key1");
        // Four Backspace presses clear the name field before "Luna" is typed, and Escape leaves
        // the field. The later check on me.Name depends on this.
        host.Type("key Backspace", "key Backspace", "key Backspace", "key Backspace", "type Luna", "key Escape");
        See(host, "1. Peinado: corto", "key P", "key Key1");
        // The region and home chosen earlier are shown on the summary before the birth is
        // confirmed.
        Assert.True(host.Shows("Región: Cuenca del Alba · Valdeluz") && host.Shows("Hogar buena · camas 3"));
        See(host, "Luna · Bebé", "key Enter");
        // Single throws unless exactly one person in the current frame has the selected id.
        var me = host.Client.Frame.People.Single(p => p.Id == host.Client.Selected);
        Assert.True(me.Name == "Luna" && me.Appearance.Hair == "corto" && host.Client.Following && !host.Client.AccountOpen);
        // A newborn cannot walk: the server sends scenery, and V gives the world view its own camera.
        See(host, "Cámara libre", "key V");
        // The X read here, before D is held for half a second, must be smaller than the X read
        // afterwards.
        var camera = host.Client.Camera;
        host.Type("hold D 0.5");
        Assert.True(host.Client.Camera.X > camera.X);
        // A second V returns from the free camera.
        See(host, "3 Ver mundo [V]", "key V");

        // A second window on the account waits while this one plays, and may continue once it leaves.
        var other = server.Client(true, "--player-only");
        // Opened while the first window still plays on the same account.
        See(other, "La cuenta ya está jugando en otra ventana.");
        // J then Key2 leaves the game. Only after Playing turns false does the second window offer
        // to continue.
        host.Type("key J", "key Key2");
        Assert.True(host.Until(() => !host.Client.Playing));
        See(other, "1. Continuar con tu personaje");
        // A second server runs beside the first on its own port, and "--start lab" gives its
        // account a trial adult.
        using var lab = new Server("--start", "lab");
        var trial = lab.Client(true, "--player-only");
        See(trial, "1. Ensayar con un adulto · SOLO PRUEBA");
        See(trial, "Alba · 27 años", "key Key1");
    }

    [Fact]
    public void Playing()
    {
        using var server = new Server("--start", "born");
        var host = Play(server);
        See(host, "Alba · 27 años · sano");
        See(host, "1/2", "key E");
        See(host, "2/2", "key R");
        // The click at these screen coordinates must bring the page back to 1/2.
        See(host, "1/2", "click 477 74");
        See(host, "1. Comer", "key Down", "key Enter");
        See(host, "Come algo de tu mochila.", "key F");
        See(host, "2/2 · Q/R: leer", "key R");
        See(host, "1/2 · Q/R: leer", "key Q");
        See(host, "Comer…", "key F", "key Key1");
        See(host, "Dormir…", "key Key2");
        // The confirmation text is checked frame by frame with Pressed, not with See.
        Assert.True(Pressed(host, Key.Key3, "Confirmando…"));
        See(host, "1. Continuar jugando", "key Key4");
        // This time the press must show the longer waiting message, and the answer after it names
        // what follows sleep.
        Assert.True(Pressed(host, Key.Key3, "Confirmando con el servidor…"));
        See(host, "3. Tras el sueño: npc");
        host.Type("key Key1");
        Assert.False(host.Client.AccountOpen);
        // The first Key4 only asks for a second press. The second one leaves, after which Playing
        // is false.
        See(host, "Pulsa 4 de nuevo", "key J", "key Key4");
        See(host, "Espera por el abandono de tu personaje", "key Key4");
        Assert.False(host.Client.Playing);
    }

    [Fact]
    public void Journal()
    {
        using var server = new Server("--start", "born");
        var host = Play(server);
        See(host, "madera: 12 · seca", "key I");
        Assert.True(host.Shows("Dinero: 24 monedas"));
        See(host, "Hambre leve", "key Key2");
        See(host, "Rango Pulso firme", "key Key3");
        Assert.True(host.Shows("Talentos: 1 puntos disponibles"));
        See(host, "Requiere talento Brisa", "key R");
        See(host, "Naciste en Valdeluz", "key Q");
        See(host, "aprendizaje de persona: vigente", "key Key4");
        host.Type("key Escape");
        // After Escape the obligations heading must be gone.
        Assert.False(host.Shows("TUS OBLIGACIONES"));
    }

    [Fact]
    public void Glyph()
    {
        using var server = new Server("--start", "born");
        var host = Play(server);
        See(host, "Enter: inscribir · Esc", "key E", "key Key4", "key Key1");
        // Counts the polyline draw commands in the current frame, one per visible stroke.
        int Strokes() => host.Frame.Count(c => c.Kind == "polyline");
        // A stroke: the pointer moves to its start, Space opens it, the pointer draws, Space closes it.
        void Draw(int x1, int y1, int x2, int y2) => host.Type($"drag {x1} {y1} {x1} {y1}", "key Space", $"drag {x1} {y1} {x2} {y2}", "key Space");
        // Each of T, A, O and D changes one setting of the sheet, and all four show level 2
        // afterwards.
        host.Type("key T", "key A", "key O", "key D");
        Assert.True(host.Shows("chispa") && host.Shows("A: área 2") && host.Shows("O: objetivos 2") && host.Shows("D: duración 2"));
        Draw(250, 90, 300, 130);
        Assert.Equal(1, Strokes());
        host.Type("key C");
        // C removes every stroke, so the count drops from 1 to 0.
        Assert.Equal(0, Strokes());
        Draw(250, 90, 300, 130);
        host.Type("key Key3");
        Draw(380, 220, 400, 240);
        Draw(300, 200, 320, 220);
        host.Type("key Z", "key R", "key Key1");
        Assert.True(host.Shows("1 linea"));
        Draw(275, 110, 390, 230);
        // Three polylines must be on screen after the last stroke.
        Assert.Equal(3, Strokes());
        // The server readies the sheet three seconds after the drawing starts.
        See(host, "3. Lanzar chispa · 2 maná", "wait 2", "key Enter", "key Escape", "key E", "key Key4");
    }

    [Fact]
    public void Combat()
    {
        using var server = new Server("--start", "born");
        var host = Play(server);
        See(host, "Iniciarás una agresión real.", "key E", "key R", "key Key1", "key Key3");
        See(host, "Ronda 1 · 8s · Sin orden", "key Key1");
        See(host, "· Defender", "key Key2");
        See(host, "1. Inscribir", "key O", "key R");
        See(host, "Clic: destino · Esc: cancelar", "key Q", "key Key3");
        See(host, "· Tecnica:embestida", "click 320 150");
        See(host, "Clic: objetivo · Enter: tú", "key M", "key Key1");
        // The enemy is the first arc drawn at size 11 times the current zoom. Its position is
        // clicked, so the test does not depend on the zoom.
        var enemy = host.Frame.First(c => c.Kind == "arc" && c.Size == 11 * host.Client.Zoom).Position;
        See(host, "· Hechizo", $"click {enemy.X} {enemy.Y}");
        host.Type("key T", "key B");
        Assert.True(host.Shows("T: Nerea · B: cabeza"));
        See(host, "· Venda", "key V");
        See(host, "Enter: inscribir · Esc", "key G");
        // Two clicks place points on the sheet before Enter inscribes it. The half-second wait
        // lets the server answer.
        host.Type("click 250 90", "click 380 220", "key Enter", "wait 0.5");
        See(host, "· Inscribir", "key O", "key R", "key Key1");
        See(host, "1 Acciones [E]", "key Key3");
    }

    [Fact]
    public void Trade()
    {
        using var server = new Server("--start", "born");
        var host = Play(server);
        See(host, "YO ENTREGO", "key E", "key R", "key Key1", "key Key1");
        // Quantity and coins: more than the backpack holds, or an amount that is not one, is refused.
        host.Type("click 450 242", "key Backspace", "type 5", "key Enter", "key Key2");
        Assert.True(host.Shows("2. Venda · común"));
        host.Type("click 450 242", "key Backspace", "type 1", "key Enter", "key Key2");
        // Quantity 1 is accepted, and the item shows the check mark.
        Assert.True(host.Shows("2. ✓ Venda · común"));
        host.Type("click 450 269", "key Backspace", "type 1,5x", "key Enter", "key Tab");
        // "1,5x" is refused with the coin error, and the page stays on the giving side.
        Assert.True(host.Shows("Escribe una cantidad de monedas válida.") && host.Shows("YO ENTREGO"));
        // Four Backspace presses clear the coin field before "1.50" is typed. It is accepted, and
        // Tab moves to the asking side.
        host.Type("click 450 269", "key Backspace", "key Backspace", "key Backspace", "key Backspace", "type 1.50", "key Enter", "key Tab");
        Assert.True(host.Shows("YO PIDO"));
        host.Type("key Tab");
        // The screen line carries its position and shows the coins as 1.5, without the trailing
        // zero.
        Assert.Contains("(390, 273) 1.5", host.Screen());
        See(host, "1. Pergamino de chispa · legible", "key R");
        See(host, "Entrego: 1 venda, 1.5 monedas", "key Q", "key Enter");
        See(host, "2. Entrego: 1.5 monedas", "key Tab");
        host.Type("key Escape", "key Key2");
        // Waits until the confirmation text is gone, and requires that no failure text is shown.
        Assert.True(host.Until(() => !host.Shows("Confirmando…")) && !host.Shows("no pudo confirmar"));
        // A received offer: reviewed in full, countered with the sides swapped, then accepted.
        See(host, "Recibo: 4 bayas, 0 monedas", "key E", "key Key1", "key Key1");
        See(host, "1. Recibo: bayas: 4", "key Tab");
        See(host, "1. ✓ Madera · seca", "key Escape", "key Key2");
        See(host, "Revisión 1", "key Escape", "key E", "key Key1", "key Key1");
        See(host, "Trueque #1 aceptado con Nerea", "key Key1", "key I", "key Key3");
        // Ugo's offer rejected; Carmen's countered, keeping the coins it asks, and withdrawn from the review.
        See(host, "Recibo: 1 sal, 0 monedas", "key Escape", "key E", "key Key1", "key Key1");
        host.Type("key Key3");
        Assert.True(host.Until(() => !host.Shows("Confirmando…")));
        See(host, "Recibo: 1 pan, 0 monedas", "key E", "key Key1", "key Key1");
        See(host, "3. Retirar oferta anterior", "key Key2", "key Enter");
        // The counter keeps the single coin the received offer asked for.
        Assert.True(host.Shows("Entrego: 1 monedas"));
        host.Type("key Key3");
        Assert.True(host.Until(() => !host.Shows("Confirmando…")));
        host.Type("key E");
        // Once every request is settled, the nearby-requests heading no longer shows.
        Assert.False(host.Shows("Solicitudes cercanas"));
    }

    [Fact]
    public void Building()
    {
        using var server = new Server("--start", "born");
        var host = Play(server);
        See(host, "Coste: 32 madera", "key E", "key R", "key Key2", "key Key2");
        host.Type("key Key2", "key Key3", "click 440 150");
        // After those keys and the click, the cost rises from 32 to 50 wood, and the chosen tile
        // is 2, 1.
        Assert.True(host.Shows("Coste: 50 madera") && host.Shows("Casilla: 2, 1"));
        // The count is read before placing, so the next check needs exactly one new site.
        var sites = host.Client.Frame.ConstructionSites.Count;
        See(host, "Clic en el lugar de la vivienda", "key Key4");
        host.Type("click 320 200");
        Assert.True(host.Until(() => host.Client.Frame.ConstructionSites.Count == sites + 1));
        See(host, "1. Operación: pared", "key E", "key R", "key Key2", "key Key1");
        host.Type("key Key4");
        // Waits for a construction site of kind "pared" to appear in a frame.
        Assert.True(host.Until(() => host.Client.Frame.ConstructionSites.Any(s => s.Kind == "pared")));
    }

    [Fact]
    public void Family()
    {
        using var server = new Server("--start", "born");
        var host = Play(server);
        See(host, "2. Destinar próximo hijo a NPC", "key E", "key R", "key Key3", "key Key1");
        See(host, "La reserva no protege ni realiza la crianza.", "key Key1");
        host.Type("key Key2");
        // Key2 offers a named reservation and no longer shows a confirm option.
        Assert.True(host.Shows("1. Reservar a Lía") && !host.Shows("1. Confirmar"));
        See(host, "3. Cancelar reserva familiar", "key Key1", "key Key1");
        host.Type("key Key3", "key Enter");
        Assert.True(host.Until(() => !host.Shows("Cancelar reserva familiar")));
        // A third server, "--start family", gives the account a child whose parent is dead.
        using var orphan = new Server("--start", "family");
        var child = orphan.Client(true, "--player-only");
        See(child, "1. Continuar con Lía");
        See(child, "Tu progenitor permanece muerto.", "key Key1");
        See(child, "Lía · Infancia · 6 años", "key Key1");
    }

    [Fact]
    public void Leaving()
    {
        using var server = new Server("--start", "born");
        var host = Play(server);
        See(host, "1. Continuar con tu personaje", "key J", "key Key2");
        Assert.False(host.Client.Playing);
        host.Type("key Key1");
        Assert.True(host.Until(() => host.Client.Playing));
        // While the server runs, "close" must quit within 2.5 seconds.
        host.Type("close");
        Assert.True(host.Until(() => host.Quit, 2.5));
        // Confirmed: a new window finds the character out of the world.
        var again = Play(server);
        // The server is stopped while the new window still plays.
        server.Stop();
        again.Type("close");
        // Without a server the close does not finish within 2.5 seconds, but it does within 1.5
        // more, so it quits between 2.5 and 4 seconds.
        Assert.False(again.Until(() => again.Quit, 2.5));
        Assert.True(again.Until(() => again.Quit, 1.5));
    }
}

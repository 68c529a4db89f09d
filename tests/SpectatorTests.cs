// The spectator's jobs, each run by use: the host's typed input against the server stand-in.
using System;
using System.IO;
using System.Linq;
using Godot;
using Xunit;
using Zenvorix.Host;

namespace Zenvorix.Tests;

/// <summary>
/// Drives the spectator client end to end. Each test starts a Server and attaches a GameHost
/// through Watch, then feeds typed input strings (keys, held keys, clicks, drags, wheel steps,
/// typed text). It asserts on the text the client shows, its public state and the draw calls
/// recorded in host.Frame. World rewrites the JSON the server loads, so a test can change the
/// minute, weather, events or identifiers. Stopping and starting the server around such a rewrite
/// shows how a connected client reacts.
/// </summary>
public class SpectatorTests
{
    /// <summary>
    /// Read once from the repository; World edits copies of this text and never writes back to this
    /// path.
    /// </summary>
    static readonly string Source = File.ReadAllText(Path.Combine(Server.Repo, "stubs/Server/world.json"));

    // The stand-in's world with text replaced, written where a restarted server reads it again.
    static string World(string file, params string[] pairs)
    {
        var text = Source;
        // Pairs are applied in order, each pairs[i] replaced everywhere by pairs[i + 1], so an odd
        // count would index past the end.
        for (var i = 0; i < pairs.Length; i += 2) text = text.Replace(pairs[i], pairs[i + 1]);
        // A null file gets a fresh temporary folder and its path is assigned back. The first call
        // picks the location, and later calls pass that path to overwrite the file before
        // server.Start.
        File.WriteAllText(file ??= Path.Combine(Directory.CreateTempSubdirectory("zenvorix-world-").FullName, "world.json"), text);
        return file;
    }

    static GameHost Watch(Server server)
    {
        var host = server.Client(false);
        // Tests start only after a first frame has arrived; Until returns false on timeout, which
        // fails the assert.
        Assert.True(host.Until(() => host.Client.Frame != null));
        return host;
    }

    [Fact]
    public void LiveViewDrawsTheNightWorldAndRefusesAStaleMinute()
    {
        // Day 3, 20:20, raining.
        var world = World(null, "\"minute\":3240", "\"minute\":4100", "\"raining\":false", "\"raining\":true");
        // The minutes are minutes since the start of day 1: 4100 − 2·1440 = 1220, which is 20:20
        // on day 3.
        using var server = new Server("--world", world);
        var host = Watch(server);
        host.RunFrames(2);
        Assert.True(host.Shows("¡Buenos días!") && host.Shows("Amasa pan"));
        host.Wait(3);
        // Three seconds of waiting must yield between three and five snapshots.
        Assert.InRange(host.Client.Snapshots, 3, 5);
        foreach (var text in new[] { "Día 3   2", "Lluvia", "EN DIRECTO", "Valdeluz", "Enfermería", "Campamento" })
            Assert.True(host.Shows(text), text);
        Assert.True(host.Client.DrawnPeople >= 6);
        // The count of lines in this translucent colour is pinned exactly, so any change to how
        // many are drawn fails here.
        Assert.Equal(42, host.Frame.Count(c => c.Kind == "line" && c.Color == new Color(.7f, .85f, .9f, .4f)));
        Assert.Contains(host.Frame, c => c.Kind == "rect" && c.Color.A == .24f);
        // The path over the bridge is painted on the tiles beside the river, and drawn.
        var trails = (System.Collections.Generic.Dictionary<Vector2I, Texture2D>)typeof(Spectator.Spectator)
            .GetField("exteriorTrail", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(host.Client)!;
        Assert.True(trails.TryGetValue(new Vector2I(21, 15), out var trail) && trails.ContainsKey(new Vector2I(23, 15)));
        // The cached texture must also appear among this frame's draw calls, not only exist in the
        // cache.
        Assert.Contains(host.Frame, c => c.Texture == trail);
        // The person chosen here must still be selected after the refused update, which expects
        // 30.
        host.Type("key N");
        // The same world an hour earlier is refused; another world is taken and starts afresh.
        server.Stop();
        // 4040 is 60 minutes before 4100, i.e. 19:20 on day 3, older than the view already shown.
        World(world, "\"minute\":3240", "\"minute\":4040");
        server.Start();
        Assert.True(host.Until(() => host.Shows("Vista atrasada. Esperando una confirmación reciente.")));
        Assert.Equal(30, host.Client.Selected);
        server.Stop();
        // A new world identifier counts as one world change, and the kind swap gives Bruno's
        // status text.
        World(world, "test-cuenca", "otro-mundo", "pareja_formada", "matrimonio");
        server.Start();
        Assert.True(host.Until(() => host.Client.WorldChanges == 1));
        host.Type("key C");
        Assert.Null(host.Client.Selected);
        Assert.True(host.Shows("Bruno · Celebra su matrimonio"));
    }

    [Fact]
    public void LostServerIsRetriedEveryTwoSecondsAndRecovers()
    {
        using var server = new Server();
        var host = Watch(server);
        server.Stop();
        // Allows up to twelve seconds for the first failed poll to turn the view offline.
        Assert.True(host.Until(() => host.Shows("SIN CONEXIÓN") && host.Shows("Sin conexión. Reintentando…"), 12));
        var failures = host.Client.Failures;
        host.Wait(4.2);
        // At one retry every two seconds, 4.2 s holds two or three failures depending on where the
        // first one fell.
        Assert.InRange(host.Client.Failures - failures, 2, 3);
        server.Start();
        Assert.True(host.Until(() => host.Shows("EN DIRECTO")));
        // Exactly one recovery is expected from one outage.
        Assert.Equal(1, host.Client.Recoveries);
    }

    [Fact]
    public void RefusedTokenAndAddressAreShown()
    {
        using var server = new Server();
        var wrong = Path.Combine(server.Folder, "wrong.token");
        // A 40-character token the server does not know; no frame may be drawn with it.
        File.WriteAllText(wrong, new string('x', 40));
        var host = Run.Client(server.Url, wrong, null);
        Assert.True(host.Until(() => host.Shows("Credencial de observador no reconocida por este servidor")));
        Assert.Null(host.Client.Frame);
        // Plain http only on loopback (0.0.0.0 is not), and no other scheme.
        foreach (var address in new[] { "http://0.0.0.0:9/", "ftp://127.0.0.1:9/" })
        {
            // AdminFile is an accepted token, so only the address can cause the refusal. Failures
            // staying 0 shows no request was made.
            host = Run.Client(address, server.AdminFile, null);
            host.Wait(1.5);
            Assert.True(host.Shows("Dirección o CA autorizada inválida. Revisa el lanzador."), address);
            Assert.Equal(0, host.Client.Failures);
        }
    }

    [Fact]
    public void CameraMovesDragsZoomsAroundTheCursorAndCentresSettlements()
    {
        using var server = new Server();
        var host = Watch(server);
        host.Type("key Key2");
        // Key2 jumps the camera to the second settlement's centre.
        Assert.Equal(new Vector2(30, 8), host.Client.Camera);
        host.Type("key Key1", "hold D 0.5", "hold Up 0.25");
        Assert.InRange(host.Client.Camera.X, 17.5f, 19.5f);
        Assert.InRange(host.Client.Camera.Y, 10.5f, 11.5f);
        var before = host.Client.Camera;
        host.Type("drag 300 150 364 182");
        // A drag of (64, 32) pixels at 32 px per tile and zoom 1 moves the camera by (−2, −1), so
        // the world follows the cursor.
        Assert.True(host.Client.Camera.DistanceTo(before - new Vector2(2, 1)) < .001f);
        // Screen to world: the offset from (320, 157) scaled by 32·zoom. At zoom 1, (480, 100)
        // lies at camera + (5, −1.78125).
        Vector2 Under(Vector2 at) => host.Client.Camera + (at - new Vector2(320, 157)) / (32 * host.Client.Zoom);
        var point = Under(new Vector2(480, 100));
        host.Type("wheel up 480 100");
        Assert.Equal(1.25f, host.Client.Zoom);
        // The point under the cursor must stay put while zooming.
        Assert.True(Under(new Vector2(480, 100)).DistanceTo(point) < .01f);
        host.Type("key Minus", "key Minus");
        // Each Minus divides by 1.25: 1.25 → 1 → 0.8.
        Assert.Equal(.8f, host.Client.Zoom, .001f);
    }

    [Fact]
    public void PeopleAreChosenFollowedAndTheirLifeRead()
    {
        using var server = new Server();
        var host = Watch(server);
        // Bruno stands at (10, 13); Valdeluz, the camera's centre, at (12, 14).
        host.Type("key Key1", "click 256 109");
        Assert.Equal(1, host.Client.Selected);
        host.Type("key I");
        foreach (var text in new[] { "Madre: sin registro", "Pareja: Carmen", "Hogar: vivienda 101", "Aspira a: oficio panaderia", "Hijos registrados: 2" })
            Assert.True(host.Shows(text), text);
        // Escape closes the life panel, N moves the selection from 1 to 2, and F follows that
        // person.
        host.Type("key Escape", "key N", "key F");
        Assert.False(host.Client.LifeOpen);
        Assert.Equal(2, host.Client.Selected);
        Assert.True(host.Client.Following && host.Shows("Dejar de seguir [F]"));
        host.Type("key F");
        Assert.False(host.Client.Following);
    }

    [Fact]
    public void ResidentsAreSearchedPagedAndChosen()
    {
        using var server = new Server();
        var host = Watch(server);
        host.Type("key Tab");
        // Thirteen residents paged eleven at a time.
        Assert.True(host.Shows("Habitantes · 13") && host.Shows("< Anteriores   1–11   Siguientes >"));
        host.Type("click 200 271");
        Assert.True(host.Shows("12–13") && host.Shows("Nerea"));
        // This click goes back to the first page, then the typed text filters the list.
        host.Type("click 60 271", "type ar");
        Assert.True(host.Shows("Habitantes · 2") && host.Shows("Darío"));
        host.Type("key Tab");
        Assert.False(host.Client.ResidentsOpen);
        // Tab toggled the list shut; this click reopens it so Escape can be checked as the other
        // way to close it.
        host.Type("click 20 340", "key Escape");
        Assert.False(host.Client.ResidentsOpen);
        // Choosing a row selects that resident and closes the list.
        host.Type("click 20 340", "click 40 102");
        Assert.Equal(2, host.Client.Selected);
        Assert.False(host.Client.ResidentsOpen);
    }

    [Fact]
    public void MapClickMovesTheCamera()
    {
        using var server = new Server();
        var host = Watch(server);
        host.Type("key M");
        Assert.True(host.Shows("MAPA DEL TERRITORIO · clic para mover la cámara"));
        host.Type("click 320 155");
        // The map's centre maps to the region centre (20, 15).
        Assert.Equal(new Vector2(20, 15), host.Client.Camera);
        host.Type("click 400 340");
        Assert.False(host.Client.MapOpen);
    }

    [Fact]
    public void ChronicleShowsTheNewestPagesBackAndObservesTheActor()
    {
        // Six events with sequences 11–16 at minutes 3201–3206 by actor 13 are inserted at the
        // head of the array. The newest, 3206, reads D3 05:26.
        var extra = string.Concat(Enumerable.Range(1, 6).Select(i => $"{{\"sequence\":{10 + i},\"minute\":{3200 + i},\"kind\":\"visita\",\"actor\":13,\"detail\":\"\"}},"));
        using var server = new Server("--world", World(null, "\"events\":[", "\"events\":[" + extra));
        var host = Watch(server);
        host.Type("click 500 340");
        Assert.True(host.Shows("D3 05:26"));
        host.Type("wheel down 300 150");
        // One wheel step back moves past the newest page.
        Assert.False(host.Shows("D3 05:26"));
        host.Type("click 200 88");
        Assert.Equal(13, host.Client.Selected);
        Assert.False(host.Client.ChronicleOpen);
    }

    [Fact]
    public void HelpOpensByKeyAndGlyphAndCloses()
    {
        using var server = new Server();
        var host = Watch(server);
        host.Type("key H");
        Assert.True(host.Shows("UNA VENTANA AL MUNDO"));
        host.Type("key H");
        Assert.False(host.Client.HelpOpen);
        // The help glyph sits near the top-right corner.
        host.Type("click 620 15");
        Assert.True(host.Client.HelpOpen);
        host.Type("key Escape");
        Assert.False(host.Client.HelpOpen);
    }

    [Fact]
    public void FollowingSomeoneIndoorsShowsTheirRoom()
    {
        using var server = new Server();
        var host = Watch(server);
        // Darío sits inside house 101 at (10, 12).
        host.Type("key Tab", "type darío", "click 40 102", "key F");
        // Following Darío switches the frame to house 101's interior.
        Assert.True(host.Until(() => host.Client.Frame.Interior?.Id == 101));
        host.RunFrames(2);
        Assert.Equal(new[] { "Darío" }, host.Client.Frame.People.Select(p => p.Name));
        Assert.True(host.Shows("Darío") && !host.Shows("Valdeluz"));
        // Indoors, no texture is drawn faded.
        Assert.DoesNotContain(host.Frame, c => c.Kind == "texture" && c.Color.A < 1);
        host.Type("key F");
        Assert.True(host.Until(() => host.Client.Frame.Interior == null));
        // The outside is a new region: it opens at its centre.
        Assert.True(host.Client.Camera.DistanceTo(new Vector2(20, 15)) < 1);
    }

    [Fact]
    public void MeasurementsGoToTheNamedFile()
    {
        using var server = new Server();
        var file = Path.Combine(server.Folder, "frames.csv");
        // The variable is set only while the client starts, then cleared so later tests are not
        // affected.
        Environment.SetEnvironmentVariable("ZENVORIX_CLIENT_MEASUREMENTS_FILE", file);
        var host = Watch(server);
        Environment.SetEnvironmentVariable("ZENVORIX_CLIENT_MEASUREMENTS_FILE", null);
        host.Wait(1.5);
        host.Type("close");
        Assert.True(host.Quit);
        var lines = File.ReadAllLines(file);
        Assert.Equal("delta,snapshots,minute", lines[0]);
        // Column 1 is the snapshot count and column 2 the world minute, which is at least the
        // starting 3240.
        Assert.Contains(lines, line => line.Split(',')[1] == "2" && long.Parse(line.Split(',')[2]) >= 3240);
    }
}

// The built-in self-checks, each started by its user argument on input made here (fixtures/selfcheck or the server
// stand-in), read back from the report it writes and its exit code.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;
using Zenvorix.Host;

namespace Zenvorix.Tests;

/// <summary>
/// xUnit builds one instance per fact, so each fact gets its own temp folder, deleted on Dispose.
/// Inputs are copied there, and the client writes its reports and captures beside them.
/// </summary>
public sealed class SelfCheckTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("zenvorix-self-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Copies a file from tests/fixtures/selfcheck into this fact's folder and returns the copy's
    /// path.
    /// </summary>
    string Fixture(string name)
    {
        var path = Path.Combine(dir, name);
        File.Copy(Path.Combine(Server.Repo, "tests/fixtures/selfcheck", name), path);
        return path;
    }

    string At(string name) => Path.Combine(dir, name);

    /// <summary>
    /// Every setting is null, so the server URL and both token variables are removed.
    /// </summary>
    static GameHost Offline(params string[] args) => Run.Client(null, null, null, args);

    // Runs the client to its own quit and checks the code it quits with.
    static void Done(GameHost host, int code, double seconds = 90)
    {
        // The client must quit on its own within the time given, with no errors logged and the
        // expected exit code.
        Assert.True(host.Until(() => host.Quit, seconds));
        Assert.Empty(host.Errors);
        Assert.Equal(code, host.ExitCode);
    }

    JsonElement Report(string name) => JsonDocument.Parse(File.ReadAllText(At(name))).RootElement;

    /// <summary>
    /// Reads the string array under the key. The key is case-sensitive, and some reports use
    /// "Checks".
    /// </summary>
    static string[] Checks(JsonElement report, string key = "checks") => report.GetProperty(key).EnumerateArray().Select(c => c.GetString()).ToArray();

    [Fact]
    public void FaceGalleryOnPlaceholderArtLeavesErrorAndCodeOne()
    {
        // The gallery run exits with 1 and writes error.txt into the "caras" folder.
        Done(Offline("--faces-gallery=" + At("caras"), "--faces-samples=" + Fixture("faces.json")), 1);
        // The grey placeholder keeps its outlines (it has no dark pixels) but has no irises to colour.
        Assert.Contains("inherited eye colour applied inside authored pupils", File.ReadAllText(At("caras/error.txt")));
        // A failed gallery writes no verification file.
        Assert.False(File.Exists(At("caras/verification.json")));
    }

    [Fact]
    public void FamilyPassesWithItsCaptures()
    {
        // The family report is written beside its input as family-client.json.
        Done(Offline("--verify-family=" + Fixture("family.json")), 0);
        var report = Report("family-client.json");
        Assert.Equal("PASS_REAL_GODOT_FAMILY_CONTROLS", report.GetProperty("status").GetString());
        Assert.Equal(9, Checks(report).Length);
        // The captures are full paths inside this folder, in this order, and each must exist.
        Assert.Equal(new[] { "family-reservation", "family-succession", "family-continued" }.Select(n => At(n + ".png")), Checks(report, "captures"));
        Assert.True(Checks(report, "captures").All(File.Exists) && report.GetProperty("realFile").GetBoolean());
    }

    [Fact]
    public void InteriorPasses()
    {
        Done(Offline("--verify-interior=" + Fixture("interior.json")), 0);
        var report = Report("interior-client.json");
        Assert.Equal("PASS_CLIENT_SCENE_CONTRACT", report.GetProperty("status").GetString());
        Assert.Contains("sin_interpolacion_desde_fachada", Checks(report));
    }

    [Fact]
    public void NaturalVisualPassesWithTheSeedCapture()
    {
        // seed-7.json is copied next to natural.json, which names it. The failing fact shows the
        // run fails when that path points elsewhere.
        Fixture("seed-7.json");
        Done(Offline("--verify-natural-visual=" + Fixture("natural.json")), 0);
        var report = Report("natural-client.json");
        // This report capitalises its keys, as "Status" and "Checks".
        Assert.Equal("PASS_RECORDED_NATURAL_PROJECTION_UI", report.GetProperty("Status").GetString());
        Assert.Contains("frase_natural_llega_a_burbuja_7: PASS", Checks(report, "Checks"));
        Assert.True(File.Exists(At("seed-7-natural-client.png")));
    }

    [Fact]
    public void StartupPassesForSpectatorThenFreshPlayerThenReload()
    {
        using var server = new Server();
        // Builds four arguments per name: the report path, the world, the capture path and the
        // release.
        string[] Args(string name) => ["--verify-startup-report=" + At(name + ".json"), "--startup-world=test-cuenca", "--startup-capture=" + At(name + ".png"), "--startup-release=r1"];
        var spectator = server.Client(false, Args("espectador"));
        // The ready file appears while the client keeps running, before the final report exists.
        Assert.True(spectator.Until(() => File.Exists(At("espectador.json.ready.json")), 60));
        Assert.False(File.Exists(At("espectador.json")));
        Assert.Equal("READY", Report("espectador.json.ready.json").GetProperty("status").GetString());
        Done(spectator, 0);
        // The fresh player and the reload each run to exit code 0 on the same server.
        Done(server.Client(true, ["--player-only", .. Args("nacer")]), 0);
        Done(server.Client(true, ["--player-only", "--startup-reload", .. Args("recargar")]), 0);
        foreach (var (name, check) in new[] { ("espectador", "seguimiento_desde_interfaz"), ("nacer", "nacimiento_real_disponible"), ("recargar", "misma_identidad_al_reingresar") })
        {
            var report = Report(name + ".json");
            Assert.Equal("PASS_REAL_INSTALLED_CLIENT", report.GetProperty("status").GetString());
            Assert.Contains(check, Checks(report));
            Assert.True(File.Exists(At(name + ".png")));
        }
        // The reload must report the same character id as the fresh birth.
        Assert.Equal(Report("nacer.json").GetProperty("character").GetInt64(), Report("recargar.json").GetProperty("character").GetInt64());
    }

    [Fact]
    public void VerifyReportPassesTheLiveChecksAndNamesTheArtItLacks()
    {
        using var server = new Server();
        // This run quits with 1 and may take up to 120 seconds, yet the report still lists every
        // live check that passed.
        Done(server.Client(false, "--verify-report=" + At("informe.json")), 1, 120);
        var report = Report("informe.json");
        Assert.Equal("FAIL", report.GetProperty("status").GetString());
        var checks = Checks(report);
        // The live contract and clock, and every catalogue loaded with its count.
        Assert.Subset(checks.ToHashSet(), new[] { "contrato_rechaza_postura_nula", "intercambio_publico_se_presenta_una_vez", "rotulo_se_ajusta_por_pixeles_y_conserva_elipsis",
            "reloj_y_snapshots_avanzan_en_directo", "catalogo_de_18_cuerpos_por_edad_y_raza", "cincuenta_y_cuatro_posturas_por_raza_y_edad_cargadas",
            "treinta_y_seis_fotogramas_de_caminata", "catalogo_natural_11_fauna_y_7_flora", "once_siluetas_animales_distintas",
            "siete_siluetas_vegetales_distintas", "dieciseis_simbolos_de_actividad_cargados", "diecisiete_objetos_del_mundo_cargados" }.ToHashSet());
        // AppearanceTexture caches by its inputs and leaves colours untouched without an appearance; PersonArtwork picks the
        // body by visible stage, pose and observed movement, never by the private age: each rule passes for every race, stage and pose.
        foreach (var (prefix, count) in new[] { ("paleta_reutilizada_", 24), ("colores_originales_sin_genetica_inventada_", 24),
            ("postura_no_inventa_genetica_", 54), ("infancia_no_depende_de_edad_privada_", 6), ("vejez_observable_sin_revelar_edad_", 6),
            ("contrato_anterior_conserva_aspecto_adulto_", 6), ("contrato_r5_no_miniaturiza_ancianos_de_edad_oculta_", 6),
            ("postura_depende_del_dato_publico_", 54), ("postura_no_convierte_", 162), ("vejez_aditiva_prevalece_sobre_postura_", 54),
            ("restos_no_simulan_sueno_", 54), ("servidor_anterior_sin_postura_conserva_cuerpo_", 54),
            ("cuerpo_camina_solo_con_desplazamiento_observado", 1), ("al_detenerse_recupera_el_cuerpo_en_reposo", 1),
            ("postura_estacionaria_no_camina_", 4), ("bebe_transportado_no_simula_pasos", 1), ("sin_conexion_no_simula_pasos", 1),
            ("imagen_antigua_no_simula_pasos", 1), ("restos_no_caminan", 1), ("ausente_no_camina", 1) })
            Assert.True(checks.Count(c => c.StartsWith(prefix, StringComparison.Ordinal)) == count, prefix);
        // The error names the art the report lacks.
        Assert.Contains("dos_iris_heredados_visibles_en_el_recurso_adulto:humano; ", report.GetProperty("error").GetString());
        Assert.All(new[] { "informe", "objetos", "caminar-vejez-1", "sleeping-infancia" }, page => Assert.True(File.Exists(At(page + ".png"))));
    }

    [Fact]
    public void PlayerReportChecksThePageAndJourneysWriteTheStrokes()
    {
        using var server = new Server("--start", "born");
        // The player report reads this file, and its report is then read back from the same path.
        File.WriteAllText(At("jugador.json"), """{"title":"Respuesta del servidor","stateText":"Consulta tu cuenta para entrar al mundo."}""");
        Done(server.Client(true, "--verify-player-report=" + At("jugador.json"), "--verify-journeys"), 0, 120);
        var report = Report("jugador.json");
        Assert.Equal("PASS", report.GetProperty("status").GetString());
        Assert.Equal("opcion_seleccionable=ok", Checks(report)[0]);
        Assert.Contains("actualizacion_entre_dibujo_y_clic_no_sustituye_retirada_por_agresion", Checks(report));
        // "--verify-journeys" writes ui-strokes.json, and its effect must be "chispa".
        Assert.Equal("chispa", Report("ui-strokes.json").GetProperty("effect").GetString());
    }

    [Fact]
    public void AgencyNurseryAndSessionPass()
    {
        Done(Offline("--verify-agency=" + Fixture("agency.json")), 0);
        // The agency report holds exactly one check.
        Assert.Equal(new[] { "materiales_pedidos_hasta_el_limite" }, Checks(Report("agency-client.json")));
        Done(Offline("--verify-nursery=" + Fixture("nursery.json")), 0);
        Assert.Equal(3, Checks(Report("nursery-client.json")).Length);
        using var server = new Server("--start", "born");
        Done(server.Client(true, "--player-only", "--verify-session=" + Fixture("session.txt")), 0, 120);
        var session = Report("session-client.json");
        Assert.Equal("PASS", session.GetProperty("status").GetString());
        // The session report lists one check per line of the session file, in the same order.
        Assert.Equal(File.ReadAllLines(At("session.txt")), Checks(session));
        Assert.True(File.Exists(At("3-glyph.png")));
    }

    [Fact]
    public void OfflineChecksThatFailStillReportAndQuitWithOne()
    {
        // The fixture is changed so its testWorld flag is false, and the family check fails with
        // the error naming that.
        File.WriteAllText(At("family.json"), File.ReadAllText(Fixture("family.json")).Replace("\"testWorld\":true", "\"testWorld\":false"));
        Done(Offline("--verify-family=" + At("family.json")), 1);
        Assert.Equal("FAIL", Report("family-client.json").GetProperty("status").GetString());
        Assert.Contains("mundo_mecanico_aislado", Report("family-client.json").GetProperty("error").GetString());
        // The seed path now points to the parent of this folder, where no seed file was copied.
        // The last check then fails.
        File.WriteAllText(At("natural.json"), File.ReadAllText(Fixture("natural.json")).Replace("seed-7.json", "../seed-7.json"));
        Done(Offline("--verify-natural-visual=" + At("natural.json")), 1);
        Assert.Equal("proyeccion_local_identificada_7: FAIL", Checks(Report("natural-client.json"), "Checks")[^1]);
        // With the nursery set in combat, no check passes and the run quits with 1.
        File.WriteAllText(At("nursery.json"), File.ReadAllText(Fixture("nursery.json")).Replace("\"inCombat\":false", "\"inCombat\":true,\"combat\":{\"round\":1,\"enemies\":[]}"));
        Done(Offline("--verify-nursery=" + At("nursery.json")), 1);
        Assert.Empty(Checks(Report("nursery-client.json")));
    }

    [Fact]
    public void LiveChecksThatFailStillReportAndQuitWithOne()
    {
        using var server = new Server("--start", "born");
        // Without "--startup-reload", a character that already exists makes the startup check
        // fail.
        Done(server.Client(true, "--player-only", "--verify-startup-report=" + At("inicio.json"), "--startup-world=test-cuenca", "--startup-capture=" + At("inicio.png")), 1);
        Assert.Contains("personaje_preexistente_solo_en_recarga", Report("inicio.json").GetProperty("error").GetString());
        File.WriteAllText(At("jugador.json"), """{"title":"Otra cosa","stateText":""}""");
        // The title and state text given here do not match the page, so the only check is marked
        // failed.
        Done(server.Client(true, "--verify-player-report=" + At("jugador.json")), 1);
        Assert.Equal(new[] { "opcion_seleccionable=FAILED" }, Checks(Report("jugador.json")));
        // The first line passes. The unknown second command stops the session, so only the first
        // line is listed, and the error names the second.
        File.WriteAllText(At("orden.txt"), "esperar 0.1\nvolar\n");
        Done(server.Client(true, "--player-only", "--verify-session=" + At("orden.txt")), 1);
        Assert.Equal(new[] { "esperar 0.1" }, Checks(Report("session-client.json")));
        Assert.Contains("No está disponible: volar", Report("session-client.json").GetProperty("error").GetString());
    }
}

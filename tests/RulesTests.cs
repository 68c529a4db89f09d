// Rules the jobs rest on: the catalogues loaded at start, the client's own artwork checks, material and coin
// amounts on the wire and as typed, and the addresses the client accepts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Xunit;
using Zenvorix.Host;
using Zenvorix.Spectator;
using Zenvorix.Transport;
using Zenvorix.Transport.Fixed;

namespace Zenvorix.Tests;

public class RulesTests
{
    // Runs the client's own Verify… checks on the started client; some verifiers report all failures as one
    // name joined by "; ".
    static List<(bool Ok, string Name)> ClientChecks(GameHost host, params string[] verifiers)
    {
        Assert.True(host.Until(() => host.Client.Frame != null, 20));
        var results = new List<(bool, string)>();
        Action<bool, string> check = (ok, name) => results.AddRange(name.Split("; ").Select(n => (ok, n)));
        foreach (var name in verifiers)
        {
            var method = typeof(Spectator.Spectator).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!;
            method.Invoke(host.Client, method.GetParameters().Length == 1 ? [check] : [check, host.Client.Frame]);
        }
        return results;
    }

    [Fact]
    public void StartLoadsEveryCatalogueWithItsCount()
    {
        using var server = new Server();
        var host = server.Client(false);
        var checks = ClientChecks(host, "VerifyAgeArtwork", "VerifyPoseArtwork", "VerifyWalkingArtwork", "VerifyNaturalArtwork", "VerifyWorldProps", "VerifyObservedLife");
        foreach (var name in new[] { "catalogo_de_18_cuerpos_por_edad_y_raza", "cincuenta_y_cuatro_posturas_por_raza_y_edad_cargadas",
            "treinta_y_seis_fotogramas_de_caminata", "catalogo_natural_11_fauna_y_7_flora", "once_siluetas_animales_distintas",
            "siete_siluetas_vegetales_distintas", "dieciseis_simbolos_de_actividad_cargados", "diecisiete_objetos_del_mundo_cargados" })
            Assert.Contains((true, name), checks);
        Assert.Equal(6, ((ICollection)typeof(Spectator.Spectator).GetField("infantSprites", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(host.Client)!).Count);
        Assert.Empty(host.Errors);
    }

    // AppearanceTexture caches by its inputs and leaves colours untouched without an appearance; PersonArtwork
    // picks the body by visible stage, pose and observed movement, never by the private age.
    [Fact]
    public void ArtworkFollowsWhatIsVisible()
    {
        using var server = new Server();
        var checks = ClientChecks(server.Client(false), "VerifyAgeArtwork", "VerifyPoseArtwork", "VerifyWalkingArtwork");
        foreach (var (prefix, count) in new[] { ("paleta_reutilizada_", 24), ("colores_originales_sin_genetica_inventada_", 24),
            ("postura_no_inventa_genetica_", 54), ("infancia_no_depende_de_edad_privada_", 6), ("vejez_observable_sin_revelar_edad_", 6),
            ("contrato_anterior_conserva_aspecto_adulto_", 6), ("contrato_r5_no_miniaturiza_ancianos_de_edad_oculta_", 6),
            ("postura_depende_del_dato_publico_", 54), ("postura_no_convierte_", 162), ("vejez_aditiva_prevalece_sobre_postura_", 54),
            ("restos_no_simulan_sueno_", 54), ("servidor_anterior_sin_postura_conserva_cuerpo_", 54),
            ("cuerpo_camina_solo_con_desplazamiento_observado", 1), ("al_detenerse_recupera_el_cuerpo_en_reposo", 1),
            ("postura_estacionaria_no_camina_", 4), ("bebe_transportado_no_simula_pasos", 1), ("sin_conexion_no_simula_pasos", 1),
            ("imagen_antigua_no_simula_pasos", 1), ("restos_no_caminan", 1), ("ausente_no_camina", 1) })
        {
            var named = checks.Where(c => c.Name.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            Assert.True(named.Count == count && named.All(c => c.Ok), prefix + ": " + string.Join(", ", named.Where(c => !c.Ok).Select(c => c.Name)));
        }
    }

    // One JSON form, the integer of atoms, for materials and coins alike, in and out of a trade bundle.
    [Fact]
    public void QuantitiesTravelAsAtoms()
    {
        var bundle = new ClientTradeBundle { Coins = new FixedAmount(2_500_001) };
        bundle.Materials["madera"] = ClientMaterialQuantity.Parse(JsonDocument.Parse("1500").RootElement);
        bundle.Equipment.Add(7);
        var json = PlayerWire.Serialize(bundle);
        Assert.Equal("""{"materials":{"madera":1500},"equipment":[7],"works":[],"sheets":[],"coins":2500001}""", json);
        var back = JsonSerializer.Deserialize<ClientTradeBundle>(json, JsonSerializerOptions.Web)!;
        Assert.Equal((1500L, 2_500_001L), (back.Materials["madera"].Atoms, back.Coins.Atoms));
        // A fraction of an atom is no quantity.
        Assert.ThrowsAny<Exception>(() => ClientMaterialQuantity.Parse(JsonDocument.Parse("1.5").RootElement));
        // A queued payload is a snapshot: later changes to the caller's objects do not reach it.
        var frozen = PlayerWire.Freeze(bundle);
        bundle.Equipment.Add(8);
        Assert.Equal(json, PlayerWire.Serialize(frozen));
    }

    // Typed amounts: a plain decimal with a dot, to whole atoms; formatting is invariant and shows every atom.
    [Fact]
    public void TypedAmountsParseAndFormat()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("es-ES");
        try
        {
            foreach (var (text, atoms) in new[] { ("12", 12_000L), ("0.5", 500L), ("0.001", 1L) })
                Assert.True(FixedAmount.TryParse(text, ClientMaterialQuantity.AtomsPerUnit, out var amount) && amount.Atoms == atoms, text);
            foreach (var text in new[] { "-1", "+1", "1,5", "1,000", "1e3", "0.0001", " 1", "", "uno" })
                Assert.False(FixedAmount.TryParse(text, ClientMaterialQuantity.AtomsPerUnit, out _), text);
            Assert.Equal("0.000001", new FixedAmount(1).Format(1_000_000, "0.######"));
            Assert.True(FixedAmount.TryParse("0.000001", 1_000_000, out var coin) && coin.Atoms == 1);
            Assert.Equal("1.5", new ClientMaterialQuantity { Atoms = 1500 }.ToString("0.##", CultureInfo.InvariantCulture));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void EndpointIsHttpOnlyOnLoopback()
    {
        foreach (var (address, endpoint) in new[] { ("http://127.0.0.1:5088", "http://127.0.0.1:5088/"), ("http://localhost:1/api", "http://localhost:1/api/"),
            ("http://[::1]:1/", "http://[::1]:1/"), ("https://servidor.invalid/juego/?x=1", "https://servidor.invalid/juego/") })
            Assert.Equal(endpoint, ValidatedHttp.Endpoint(address).ToString());
        foreach (var address in new[] { "http://10.0.0.1:5088", "http://127.0.0.1.servidor.invalid", "http://localhost.servidor.invalid", "ftp://127.0.0.1", "ws://127.0.0.1", "127.0.0.1:5088", "" })
            Assert.Throws<InvalidDataException>(() => ValidatedHttp.Endpoint(address));
    }
}

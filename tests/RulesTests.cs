// Rules the jobs rest on: material and coin amounts on the wire and as typed.
using System;
using System.Globalization;
using System.Text.Json;
using Xunit;
using Zenvorix.Spectator;
using Zenvorix.Transport;
using Zenvorix.Transport.Fixed;

namespace Zenvorix.Tests;

public class RulesTests
{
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
}

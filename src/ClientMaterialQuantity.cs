// Fixed-point material quantities and the trade bundle that carries them.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zenvorix.Transport.Fixed;

namespace Zenvorix.Spectator;

/// <summary>
/// A material quantity in atoms, 1000 to the unit. Its JSON form, everywhere, is the integer of
/// atoms: frames, trade bundles, inventories and commands all go through the one converter.
/// </summary>
[JsonConverter(typeof(Json))]
public sealed class ClientMaterialQuantity {
    public const long AtomsPerUnit=1000;
    public long Atoms{get;init;}
    public bool IsPositive=>Atoms>0;
    public bool HasWholeUnit=>Atoms>=AtomsPerUnit;
    public static ClientMaterialQuantity Parse(JsonElement value)=>value.Deserialize<ClientMaterialQuantity>();
    public string ToString(string format,IFormatProvider provider)=>((decimal)Atoms/AtomsPerUnit).ToString(format,provider);
    private sealed class Json:JsonConverter<ClientMaterialQuantity>{
        public override ClientMaterialQuantity Read(ref Utf8JsonReader reader,Type type,JsonSerializerOptions options)=>new(){Atoms=reader.GetInt64()};
        public override void Write(Utf8JsonWriter writer,ClientMaterialQuantity value,JsonSerializerOptions options)=>writer.WriteNumberValue(value.Atoms);
    }
}

/// <summary>One side of a trade: {materials, equipment, works, sheets, coins}.</summary>
public sealed class ClientTradeBundle {
    public Dictionary<string,ClientMaterialQuantity> Materials{get;set;}=new();
    public List<long> Equipment{get;set;}=new();
    public List<long> Works{get;set;}=new();
    public List<long> Sheets{get;set;}=new();
    public FixedAmount Coins{get;set;}
}

// Transport helpers the client imports: validated HTTP, the player command wire, the fixed-point
// amount and the launcher's endpoint.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvorix.Transport {
public static class ValidatedHttp {
    /// <summary>
    /// http is accepted only for a loopback host and https for any host; anything else throws
    /// InvalidDataException. The path gets a trailing slash, so relative requests stay under it.
    /// </summary>
    public static Uri Endpoint(string address){
        if(!Uri.TryCreate(address,UriKind.Absolute,out var uri)||!(uri.Scheme==Uri.UriSchemeHttps||uri.Scheme==Uri.UriSchemeHttp&&uri.IsLoopback))throw new InvalidDataException("Dirección no autorizada");
        return new Uri(uri.GetLeftPart(UriPartial.Path).TrimEnd('/')+"/");
    }
    /// <summary>
    /// With a CA file, that CA is the only trusted root; without one the system roots apply. A bad
    /// file throws CryptographicException. Revocation stays unchecked, as HttpClient's default.
    /// </summary>
    public static HttpClient Client(Uri endpoint,TimeSpan timeout,string caFile){
        var handler=new SocketsHttpHandler();
        if(!string.IsNullOrEmpty(caFile))handler.SslOptions.CertificateChainPolicy=new X509ChainPolicy{TrustMode=X509ChainTrustMode.CustomRootTrust,CustomTrustStore={X509CertificateLoader.LoadCertificateFromFile(caFile)},RevocationMode=X509RevocationMode.NoCheck};
        return new HttpClient(handler){BaseAddress=endpoint,Timeout=timeout};
    }
}
/// <summary>
/// Command bodies are camelCase JSON. Freeze snapshots a payload as a detached JsonElement, so later
/// changes to the caller's objects do not reach a queued command; Serialize writes it unchanged.
/// </summary>
public static class PlayerWire {
    private static readonly JsonSerializerOptions Options=new(JsonSerializerDefaults.Web);
    public static string Serialize(object value)=>JsonSerializer.Serialize(value,Options);
    public static object Freeze(object value)=>value==null?null:JsonSerializer.SerializeToElement(value,Options);
}
}

namespace Zenvorix.Transport.Fixed {
/// <summary>
/// A whole number of atoms; the caller gives the atoms per unit. On the wire it is the JSON
/// integer of atoms.
/// </summary>
[JsonConverter(typeof(Json))]
public readonly record struct FixedAmount(long Atoms) {
    public string Format(long atomsPerUnit,string format)=>((decimal)Atoms/atomsPerUnit).ToString(format,CultureInfo.InvariantCulture);
    /// <summary>
    /// Accepts a plain decimal with a dot ("12", "0.5"). A sign, a thousands separator or a
    /// fraction finer than one atom is refused.
    /// </summary>
    public static bool TryParse(string text,long atomsPerUnit,out FixedAmount amount){
        amount=default;
        if(!decimal.TryParse(text,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var units))return false;
        var atoms=units*atomsPerUnit;
        if(atoms!=decimal.Truncate(atoms)||atoms>long.MaxValue)return false;
        amount=new((long)atoms);return true;
    }
    private sealed class Json:JsonConverter<FixedAmount>{
        public override FixedAmount Read(ref Utf8JsonReader reader,Type type,JsonSerializerOptions options)=>new(reader.GetInt64());
        public override void Write(Utf8JsonWriter writer,FixedAmount value,JsonSerializerOptions options)=>writer.WriteNumberValue(value.Atoms);
    }
}
}

namespace Zenvorix.Core {
/// <summary>
/// The player's server: --endpoint=URL from the launcher, else the observer's address setting, else
/// the local default. The result is validated like every other endpoint.
/// </summary>
public static class LaunchEndpoint {
    public static Uri Resolve(string[] userArgs,string observerUrlEnv)=>Transport.ValidatedHttp.Endpoint(userArgs.FirstOrDefault(a=>a.StartsWith("--endpoint=",StringComparison.Ordinal))?["--endpoint=".Length..]??observerUrlEnv??"http://127.0.0.1:5088");
}
}
namespace Zenvorix.ContentTooling { }
namespace Zenvorix.RaceMaterials { }

// The observer's poll connection, its failure type and the optional per-frame measurements file.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zenvorix.Transport;

namespace Zenvorix.Spectator;

/// <summary>A failure whose message is shown to the user as the connection state.</summary>
public sealed class ObserverException(string message) : Exception(message);

/// <summary>
/// Polls GET observer/frame with the token file's Bearer token, through the same ValidatedHttp
/// endpoint and client as PlayerConnection.
/// </summary>
public sealed class ObserverConnection : IDisposable {
    private readonly HttpClient http;private readonly Uri endpoint;private readonly string tokenFile;
    public ObserverConnection(string address,string tokenFile){endpoint=ValidatedHttp.Endpoint(address);this.tokenFile=tokenFile;http=ValidatedHttp.Client(endpoint,TimeSpan.FromSeconds(8),Environment.GetEnvironmentVariable("ZENVORIX_TLS_LAB_CA_FILE"));
        // A body over 16 MiB fails while it is buffered instead of filling memory.
        http.MaxResponseContentBufferSize=16*1024*1024;}
    /// <summary>
    /// Every failure comes out as ObserverException, so the poll shows its message and retries;
    /// parse and validation failures of the frame included.
    /// </summary>
    public async Task<ObserverFrame> Fetch(CancellationToken ct){
        try{
            // The token file is read again on every request, so a renewed token applies without
            // reconnecting. A token with CR or LF could split the header, so it is refused.
            var token=File.Exists(tokenFile)?(await File.ReadAllTextAsync(tokenFile,ct)).Trim():throw new ObserverException("Falta la credencial del observador. Abre desde el lanzador actualizado.");
            if(token.Length<32||token.Contains('\n')||token.Contains('\r'))throw new ObserverException("Credencial de observador inválida");
            using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(endpoint,"observer/frame"));request.Headers.Authorization=new("Bearer",token);
            using var response=await http.SendAsync(request,ct);
            if(response.StatusCode==HttpStatusCode.Unauthorized)throw new ObserverException("Credencial de observador no reconocida por este servidor");
            if(!response.IsSuccessStatusCode)throw new ObserverException("El servidor no entregó la vista. Reintentando…");
            return ObserverFrame.Parse(await response.Content.ReadAsStringAsync(ct));
        }catch(Exception error) when (error is not ObserverException){throw new ObserverException(error is JsonException or InvalidDataException?"Vista del servidor inválida. Reintentando…":"Sin conexión. Reintentando…");}
    }
    public void Dispose()=>http.Dispose();
}

/// <summary>
/// Writes one CSV line per frame (delta seconds, snapshots, world minute) to the file its setting
/// names. Without a file it writes nothing.
/// </summary>
public sealed class ClientFrameMeasurements : IDisposable {
    private readonly StreamWriter writer;
    public ClientFrameMeasurements(string path){if(string.IsNullOrEmpty(path))return;writer=new StreamWriter(path);writer.WriteLine("delta,snapshots,minute");}
    public void Record(double delta,int snapshots,long minute)=>writer?.WriteLine(FormattableString.Invariant($"{delta},{snapshots},{minute}"));
    public void Dispose()=>writer?.Dispose();
}

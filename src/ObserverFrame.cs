/*
 * Turns a JSON observer snapshot into a tree of view classes, and sends authenticated player
 * requests to a server over HTTP. ObserverFrame.Parse deserializes the whole frame at once and
 * then runs its checks in order, so that earlier checks make sure the lists that later checks walk
 * are non-null. PlayerConnection reads a credential file on every request and sends it as a bearer
 * token along with a random session id. It caps the reply size and records the outcome and three
 * reply headers in properties that callers read after each call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Zenvorix.Transport;
namespace Zenvorix.Spectator;

/// <summary>
/// Root of one snapshot. A property whose JSON key is absent keeps its initializer, but an explicit
/// JSON null overwrites it. That is why Parse checks lists for null even though most of them start
/// as new().
/// </summary>
public sealed class ObserverFrame {
    public InteriorView Interior { get; set; }
    public System.Collections.Generic.List<InteriorView> Interiors { get; set; }=new();
    public string Protocol {get;set;}="";
    public Overview Summary {get;set;}=new();
    public Region Region {get;set;}=new();
    public System.Collections.Generic.List<Inhabitant> People {get;set;}=new();
    public System.Collections.Generic.List<HouseView> Houses {get;set;}=new();
    public System.Collections.Generic.List<BuildingView> Buildings {get;set;}=new();
    public System.Collections.Generic.List<ConstructionView> ConstructionSites {get;set;}=new();
    public System.Collections.Generic.List<NodeView> Nodes {get;set;}=new();
    public System.Collections.Generic.List<WorkshopView> Workshops{get;set;}=new();
    public System.Collections.Generic.List<EquipmentCacheView> EquipmentCaches{get;set;}=new();
    public System.Collections.Generic.List<AnimalView> Animals {get;set;}=new();
    public System.Collections.Generic.List<CropView> Crops     {get;set;}=new();
    public System.Collections.Generic.List<ProjectView> Projects {get;set;}=new();
    public System.Collections.Generic.List<WorldEvent> Events {get;set;}=new();
    public EnvironmentView WorldSystems {get;set;}=new();
    public System.Collections.Generic.List<CivicView> Civic {get;set;}=new();
    public System.Collections.Generic.List<TerritoryView> Territories {get;set;}=new();
    public System.Collections.Generic.List<DungeonView> Dungeons {get;set;}=new();
    public System.Collections.Generic.List<VesselView> Vessels {get;set;}=new();
    public System.Collections.Generic.List<FloraView> Flora {get;set;}=new();
    public static ObserverFrame Parse(string json) {
        // Case-insensitive matching lets keys such as "people" fill People. JSON nested deeper
        // than 64 levels fails inside Deserialize with a JsonException rather than an
        // InvalidDataException.
        var options=new JsonSerializerOptions{PropertyNameCaseInsensitive=true,MaxDepth=64};
        // A payload that is the JSON literal null deserializes to null and is turned into an
        // InvalidDataException here.
        var f=JsonSerializer.Deserialize<ObserverFrame>(json,options)??throw new System.IO.InvalidDataException("Vista vacía");
        // A workshop needs a non-null Kind and a finite Condition. A missing Condition key keeps
        // its default of 100 and passes.
        if(f.Workshops==null||f.Workshops.Any(w=>w==null||w.Kind==null||!double.IsFinite(w.Condition)))throw new System.IO.InvalidDataException("Estaciones visibles invalidas");
        // Each cache needs X+Y finite, Count of at least 1 and a unique Id. For example, Ids 4, 7,
        // 4 give 2 distinct values for 3 caches, so the frame is rejected.
        if(f.EquipmentCaches==null||f.EquipmentCaches.Any(c=>c==null||!float.IsFinite(c.X+c.Y)||c.Count<1)||f.EquipmentCaches.Select(c=>c.Id).Distinct().Count()!=f.EquipmentCaches.Count)throw new System.IO.InvalidDataException("Equipo visible sin posicion o identidad valida");
        // The protocol string must match exactly. WorldSystems?.Ecology fails when either the
        // container or its list is null. This check must stay ahead of the later ones, which
        // enumerate these lists without null guards.
        if(f.Protocol!="zenvorix-observer-v1"||f.Region==null||f.Summary==null||f.People==null||f.Houses==null||f.Nodes==null||f.Animals==null||f.Crops==null||f.Events==null||f.Projects==null||f.WorldSystems?.Ecology==null||f.Civic==null||f.Summary.Settlements==null||f.Summary.Weather==null)throw new System.IO.InvalidDataException("Protocolo incompatible");
        // Width and Height must each be 1 to 4096 inclusive. Minute must not be negative, and
        // WorldId must contain a non-whitespace character.
        if(f.Region.Width<1||f.Region.Width>4096||f.Region.Height<1||f.Region.Height>4096||f.Summary.Minute<0||string.IsNullOrWhiteSpace(f.Summary.WorldId))throw new System.IO.InvalidDataException("Región inválida");
        // Name may be empty but not null. Duplicate person Ids are found the same way as cache
        // Ids. Aspirations being non-null here lets the later check enumerate it.
        if(f.People.Any(p=>p==null||p.Systems==null||p.Aspirations==null||!double.IsFinite(p.X)||!double.IsFinite(p.Y)||!double.IsFinite(p.Age)||p.Name==null)||f.People.Select(p=>p.Id).Distinct().Count()!=f.People.Count)throw new System.IO.InvalidDataException("Identidades o posiciones inválidas");
        // Visual and Appearance are optional, but when present they must be complete. Each of the
        // four colour fields must pass Hex, and SpeechSequence must not be negative. Race fails
        // only on an explicit null, because an absent key keeps "humano".
        if(f.People.Any(p=>p.Race==null||(p.Visual!=null&&(string.IsNullOrWhiteSpace(p.Visual.Pose)||p.Visual.Caption==null||p.Visual.SpeechSequence<0))||(p.Appearance!=null&&(!Hex(p.Appearance.Skin)||!Hex(p.Appearance.HairColour)||!Hex(p.Appearance.Eyes)||!Hex(p.Appearance.Clothing)))))throw new System.IO.InvalidDataException("Presentación de personaje incompatible");
        // Relies on the earlier checks having proven every list here non-null. It then rejects
        // null entries and null required strings inside them.
        if(f.Houses.Any(h=>h==null)||f.Nodes.Any(n=>n==null)||f.Animals.Any(a=>a==null||!double.IsFinite(a.X)||!double.IsFinite(a.Y))||f.Crops.Any(c=>c==null)||f.Projects.Any(p=>p==null)||f.WorldSystems.Ecology.Any(e=>e==null)||f.Civic.Any(c=>c==null||c.Systems==null)||f.Summary.Settlements.Any(t=>t==null||t.Name==null)||f.Events.Any(e=>e==null||e.Kind==null||e.Detail==null)||f.People.Any(p=>p.Aspirations.Any(g=>g==null||g.Kind==null||g.Subject==null)))throw new System.IO.InvalidDataException("Elementos de vista inválidos");
        // Buildings and ConstructionSites are checked last. Each list and each Kind must be
        // non-null.
        if(f.Buildings==null||f.Buildings.Any(b=>b==null||b.Kind==null)||f.ConstructionSites==null||f.ConstructionSites.Any(s=>s==null||s.Kind==null))throw new System.IO.InvalidDataException("Detalles de edificio inválidos");
        return f;
    }
    /// <summary>
    /// Accepts exactly six hex digits in either case. "d9aa82" passes, while "#d9aa8" fails on '#'
    /// even though it is six characters long.
    /// </summary>
    internal static bool Hex(string value)=>value!=null&&value.Length==6&&value.All(Uri.IsHexDigit);
}

public sealed class EquipmentCacheView {
    public long Id{get;set;}
    public float X{get;set;}
    public float Y{get;set;}
    public long? HouseId{get;set;}
    public int Count{get;set;}
}

public sealed class Region {
    public string Id{get;set;}="";
    public int Width{get;set;}
    public int Height{get;set;}
    public double TileMeters{get;set;}
    public int RiverX{get;set;}
    public int BridgeY{get;set;}
}
public sealed class Overview {
    public string WorldId{get;set;}="";
    public long Minute{get;set;}
    public long Sequence{get;set;}
    public bool TestWorld{get;set;}
    public System.Collections.Generic.List<TownView> Settlements{get;set;}=new();
    public WeatherView Weather{get;set;}=new();
}
public sealed class WeatherView {
    public bool Raining{get;set;}
    public double TemperatureC{get;set;}
}
public sealed class TownView  {
    public int    Id{get;set;}
    public string Name{get;set;}="";
    public int    X{get;set;}
    public int    Y{get;set;}
    public int    Population{get;set;}
    public string Status{get;set;}="";
}
public sealed class Inhabitant {
    public long   Id{get;set;}
    public string Name{get;set;}="";
    public int    TownId{get;set;}
    /// <summary>
    /// Race falls back to "humano" only when the key is absent from the JSON.
    /// </summary>
    public string Race{get;set;}="humano"; public double X{get;set;} public double Y{get;set;}
    public double Age{get;set;}
    public CharacterAppearance Appearance{get;set;}
    public ObservedVisual Visual{get;set;}
    public string ApparentStage{get;set;}
    public bool ApparentElder{get;set;}
    /// <summary>
    /// Present is true unless the JSON says otherwise.
    /// </summary>
    public bool   Alive{get;set;} public bool Present{get;set;}=true; public double Health{get;set;} public double Mood{get;set;}
    public long?  MotherId{get;set;}
    public long?  FatherId{get;set;}
    public long?  PartnerId{get;set;}
    public string DeathCause{get;set;}
    public Activity Action{get;set;}
    public PersonView Systems{get;set;}=new();
    public System.Collections.Generic.List<GoalView> Aspirations{get;set;}=new();
    /// <summary>
    /// Narrows the double coordinates to float for Godot, so very large or finely fractional
    /// positions lose precision.
    /// </summary>
    public Godot.Vector2 Position => new((float)X, (float)Y);
}
public sealed class PersonView {
    public double RoomX{get;set;} public double RoomY{get;set;}
    public long? InsideHouseId{get;set;} public long? DungeonId{get;set;} public long? HomeHouseId{get;set;}
    public long? EncounterId{get;set;} public string BedSlot{get;set;}
}
public sealed class Activity {
    public string Kind   {get;set;}=""; public string Phase {get;set;}=""; public string Recipe{get;set;}
    public int  TargetX  {get;set;} public int TargetY{get;set;}
}
public sealed class GoalView{public string Kind{get;set;}="";public string Subject{get;set;}="";public long? CompletedMinute{get;set;}}
public sealed class HouseView  {
    public long Id{get;set;}
    public int  X{get;set;}
    public int  Y{get;set;}
    public System.Collections.Generic.List<long> Residents{get;set;}=new();
    public double Condition{get;set;}
}
public sealed class WorkshopView {
    public long Id{get;set;}
    public int X{get;set;}
    public int Y{get;set;}
    public string Kind{get;set;}="";
    public double Condition{get;set;}=100;
    public bool Operational{get;set;}=true;
}
public sealed class NodeView   {
    public long Id{get;set;}
    public int X{get;set;}
    public int Y{get;set;}
    public string Kind{get;set;}="";
    /// <summary>
    /// Binds the JSON key "amount" to AmountFixed.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("amount")]
    public ClientMaterialQuantity AmountFixed{get;set;}=new();
    public bool? Present{get;set;}
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasVisibleResource=>Present??AmountFixed.IsPositive;
    public double ProducerHealth{get;set;}
}
public sealed class AnimalView  {
    public long Id{get;set;}
    public string Species{get;set;}="";
    public double X{get;set;}
    public double Y{get;set;}
    public bool Alive{get;set;}
    public string Cover{get;set;}="";
}
public sealed class CropView { public int SoilId{get;set;} public int TownId{get;set;} public long ReadyMinute{get;set;} }
public sealed class ProjectView {
    public long Id{get;set;}
    public string Stage{get;set;}="";
    public int X{get;set;}
    public int Y{get;set;}
    public System.Collections.Generic.List<long> Members{get;set;}=new();
    public long? EndMinute{get;set;}
}
public sealed class WorldEvent {
    public long Sequence{get;set;}
    public long Minute{get;set;}
    public string Kind{get;set;}="";
    public long Actor{get;set;}
    public string Detail{get;set;}="";
}
/// <summary>
/// Pose defaults to "standing" and Symbol to -1 when their keys are absent. Parse requires a
/// non-blank Pose and a non-null Caption only when Visual itself is present.
/// </summary>
public sealed class ObservedVisual{public string Pose{get;set;}="standing";public string Caption{get;set;}="";public string Speech{get;set;}public long SpeechSequence{get;set;}public int Symbol{get;set;}=-1;}
public sealed class EnvironmentView{public System.Collections.Generic.List<EcoView> Ecology{get;set;}=new();}
public sealed class EcoView{public int Id{get;set;}public int X{get;set;}public int Y{get;set;}public double WaterDepth{get;set;}public double Fire{get;set;}public double Pollution{get;set;}}
public sealed class CivicView{public int Id{get;set;}public TownSystemsView Systems{get;set;}=new();}
public sealed class TownSystemsView{public double WellIntegrity{get;set;}public System.Collections.Generic.List<int> FarmCells{get;set;}=new();}

/// <summary>
/// Establishes the player transport from explicitly supplied TLS address and account credential paths.
/// </summary>
public sealed class PlayerConnection : System.IDisposable {
    private readonly System.Net.Http.HttpClient http;private readonly System.Uri endpoint;private readonly string credential;
    /// <summary>
    /// Replaces the session id with a new value of 32 random bytes, written as 64 lowercase hex
    /// characters. Requests made afterwards send the new id.
    /// </summary>
    public void RenewSession()=>Session=System.Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    public string Session { get; private set; }=System.Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// The credential path is only stored here and is first read when a request runs. Requests time
    /// out after 8 seconds, and an environment variable's value is passed through to
    /// ValidatedHttp.Client.
    /// </summary>
    public PlayerConnection(string address,string file) { var endpoint=ValidatedHttp.Endpoint(address); this.endpoint=endpoint; credential=file; http=ValidatedHttp.Client(endpoint,TimeSpan.FromSeconds(8),Environment.GetEnvironmentVariable("ZENVORIX_TLS_LAB_CA_FILE")); }
    /// <summary>
    /// For the startup report: the server this connection speaks to; the last request's outcome,
    /// "idle", "ok" or "failed" with its message; and what the last reply's headers stated.
    /// </summary>
    public string Identity=>endpoint.Authority;
    public string State{get;private set;}="idle";
    public string Error{get;private set;}="";
    public string Browsing{get;private set;}="";
    /// <summary>
    /// True only when the header text is exactly "checked". Repeated header values are joined with
    /// commas, so two "checked" values give "checked,checked" and this stays false.
    /// </summary>
    public bool DebateStartLockChecked{get;private set;}
    public bool ReleaseIntegrityOk{get;private set;}
    public System.Threading.Tasks.Task<System.Text.Json.JsonElement> Account(System.Threading.CancellationToken ct) => Request("play/account",null,ct);
    /// <summary>
    /// Every call creates a new operation id as 32 hex digits without hyphens and sends the current
    /// Session in the body. A null targets becomes an empty array.
    /// </summary>
    public System.Threading.Tasks.Task<System.Text.Json.JsonElement> Command(long sequence,string kind,long target,int x,int y,string action,string name,string mode,bool confirm,long round,System.Threading.CancellationToken ct,object drawing=null,string part="torso",long sheetId=0,System.Collections.Generic.IEnumerable<long> targets=null,object cosmetics=null,object filter=null,object trade=null,object build=null,object theft=null)=>Request("play/command",new{kind,operation=Guid.NewGuid().ToString("N"),sequence,sessionId=Session,target,x,y,action,name,mode,confirm,round,drawing,part,sheetId,targets=targets??Array.Empty<long>(),cosmetics,filter,trade,build,theft},ct);
    private async System.Threading.Tasks.Task<System.Text.Json.JsonElement> Request(string path,object body,System.Threading.CancellationToken ct){
        // Any exception in this block, including cancellation and the ObserverExceptions below,
        // sets State to "failed" and Error to its message before rethrowing. State becomes "ok"
        // only after the body has parsed.
        try{
        var reference=File.Exists(credential)?(await File.ReadAllTextAsync(credential,ct)).Trim():throw new ObserverException("Falta la cuenta local. Abre desde el lanzador actualizado.");
        // Checked after trimming, so the token must be at least 32 characters and may not contain
        // an inner line break.
        if(reference.Length<32||reference.Contains('\n')||reference.Contains('\r'))throw new ObserverException("Credencial de cuenta inválida");
        // A request with no body is sent as GET and one with a body as POST. Both carry the bearer
        // token and the X-Player-Session header.
        using var request=new System.Net.Http.HttpRequestMessage(body==null?System.Net.Http.HttpMethod.Get:System.Net.Http.HttpMethod.Post,new Uri(endpoint,path));request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",reference);request.Headers.Add("X-Player-Session",Session);if(body!=null)request.Content=new System.Net.Http.StringContent(PlayerWire.Serialize(body),System.Text.Encoding.UTF8,"application/json");
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed below
        // under a size cap.
        using var response=await http.SendAsync(request,System.Net.Http.HttpCompletionOption.ResponseHeadersRead,ct);
        if(response.StatusCode==System.Net.HttpStatusCode.Unauthorized) throw new ObserverException("Cuenta no reconocida por este servidor");
        if(response.StatusCode==System.Net.HttpStatusCode.NotFound) throw new ObserverException("Este servidor aún no tiene habilitada la entrada de jugadores");
        // The three header properties below are updated only after a success status, so a failed
        // call leaves the previous reply's values in place.
        if(!response.IsSuccessStatusCode) throw new ObserverException("La cuenta no pudo confirmar la solicitud. Actualizando estado…");
        string Header(string name)=>response.Headers.TryGetValues(name,out var values)?string.Join(",",values):"";
        Browsing=Header("X-Zenvorix-Browsing");DebateStartLockChecked=Header("X-Zenvorix-Debate-Start-Lock")=="checked";ReleaseIntegrityOk=Header("X-Zenvorix-Release-Integrity")=="ok";
        using var stream=await response.Content.ReadAsStreamAsync(ct);using var memory=new System.IO.MemoryStream();var buffer=new byte[16384];int count;
        // Reads 16 KiB chunks and throws as soon as the running total would pass 16 MiB
        // (16,777,216 bytes).
        while((count=await stream.ReadAsync(buffer,ct))>0){if(memory.Length+count>16*1024*1024)throw new ObserverException("Respuesta de cuenta demasiado grande");memory.Write(buffer,0,count);}
        // Clone copies the root out of the JsonDocument, so the returned element remains usable
        // after the document is disposed.
        using var document=System.Text.Json.JsonDocument.Parse(memory.ToArray());State="ok";return document.RootElement.Clone();
        }catch(Exception error){State="failed";Error=error.Message;throw;}
    }
    /// <summary>
    /// Disposes the HttpClient created in the constructor, which this connection owns.
    /// </summary>
    public void Dispose()=>http.Dispose();
}

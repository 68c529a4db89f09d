// Stand-in for the game server (observer and player HTTP API), on loopback only. It serves a world
// file as live frames and one account that each command changes plainly; it runs no world rules.
using System.Text.Json.Nodes;

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var cfg = app.Configuration;
string Token(string key) => File.ReadAllText(cfg[key]).Trim();
string admin = Token("admin-token-file"), player = Token("account-token-file");
var world = JsonNode.Parse(File.ReadAllText(cfg["world"]));
var acc = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "account.json")));
// Every birth is kept here; the account's "offers" is the filtered page of them.
var births = acc["offers"].AsArray();
acc.AsObject().Remove("offers");
// The world clock runs from when the admin token was written, so a restarted server keeps its time.
var started = File.GetLastWriteTimeUtc(cfg["admin-token-file"]);
long minute0 = (long)world["summary"]["minute"], seq0 = (long)world["summary"]["sequence"], extra = 0;
DateTime? readyAt = null;
// The window session (X-Player-Session) that entered play; other windows wait until it leaves.
string holder = null;
bool Elsewhere(string session) => holder != null && holder != session;
var gate = new object();

// Ten game minutes a real second: a day passes in 144 s.
double Seconds() => (DateTime.UtcNow - started).TotalSeconds;
long Minute() => minute0 + (long)(Seconds() * 10);
long Sequence() => seq0 + (long)Seconds() + extra;
JsonArray Arr(JsonNode n, string key) => n[key].AsArray();
JsonNode Find(JsonNode n, string key, long id) => Arr(n, key).FirstOrDefault(e => (long)e["id"] == id);
JsonNode Person(long id) => Find(world, "people", id);
bool Flag(string key) => (bool?)acc[key] == true;
string Days(string key) => DateTime.UtcNow.AddDays((int)acc[key]).ToString("yyyy-MM-dd HH:mm 'UTC'");
string Frame()
{
    world["summary"]["minute"] = Minute();
    world["summary"]["sequence"] = Sequence();
    return world.ToJsonString();
}
void Event(string kind, long actor, string detail)
{
    extra++;
    Arr(world, "events").Add(new JsonObject { ["sequence"] = Sequence(), ["minute"] = Minute(), ["kind"] = kind, ["actor"] = actor, ["detail"] = detail });
}
void Play(long id)
{
    acc["characterId"] = id;
    acc["hasCharacter"] = true;
    acc["inSession"] = true;
    acc["canWalk"] = (double)Person(id)["age"] >= 1;
}
void EndCombat()
{
    acc["inCombat"] = false;
    acc.AsObject().Remove("combat");
    Event("combate_terminado", (long)acc["characterId"], "El combate termina");
}
// The character dies: a living child can take over, otherwise the account waits.
void Die(string cause)
{
    var me = Person((long)acc["characterId"]);
    me["alive"] = false;
    me["deathCause"] = cause;
    if (Flag("inCombat")) EndCombat();
    acc["hasCharacter"] = false;
    acc["inSession"] = false;
    var family = acc["family"];
    var child = Arr(family, "children").FirstOrDefault();
    family["canContinue"] = child != null;
    if (child != null) { family["childId"] = child["id"].DeepClone(); family["childName"] = child["name"].DeepClone(); }
    else { acc["available"] = false; acc["reason"] = "tu muerte"; acc["availableAtUtc"] = Days("deathWaitDays"); }
    Event("muerte", (long)me["id"], $"{me["name"]} muere: {cause}");
}
JsonObject Bundle(JsonNode b) => new()
{
    ["materials"] = b?["materials"]?.DeepClone() ?? new JsonObject(), ["equipment"] = b?["equipment"]?.DeepClone() ?? new JsonArray(),
    ["works"] = b?["works"]?.DeepClone() ?? new JsonArray(), ["sheets"] = b?["sheets"]?.DeepClone() ?? new JsonArray(), ["coins"] = b?["coins"]?.DeepClone() ?? 0
};
// Quantities travel as atoms: 1000 to a material unit, 1000000 to a coin.
decimal Units(JsonNode n, int atoms) => decimal.Parse(n.ToJsonString()) / atoms;
JsonArray Details(JsonNode b) => new(b["materials"].AsObject().Select(m => $"{m.Key}: {Units(m.Value, 1000)}")
    .Concat(new[] { ("equipment", "equipo"), ("works", "escrito"), ("sheets", "pergamino") }.SelectMany(f => Arr(b, f.Item1).Select(i => $"{f.Item2} #{i}")))
    .Append($"monedas: {Units(b["coins"], 1000000)}").Select(s => (JsonNode)s).ToArray());

// Returns null when the command is taken, or the reason it is refused.
string Command(JsonNode c)
{
    string kind = (string)c["kind"], action = (string)c["action"] ?? "";
    long target = (long?)c["target"] ?? 0, id = (long)acc["characterId"];
    var me = Person(id);
    var mine = births.FirstOrDefault(o => (bool)o["reservedByMe"]);
    if (kind is "reservar" or "cancelar_reserva" or "nacer" or "laboratorio" or "filtrar_nacimientos" && (Flag("hasCharacter") || !Flag("available")))
        return "Tu cuenta ya tiene personaje o está en espera.";
    if (kind is "salir" or "configurar" or "abandonar" or "accion" or "intencion" or "lanzar" or "borrador_combate" or "dibujo" or "trueque_ofrecer"
        or "trueque_aceptar" or "trueque_retirar" or "construccion" or "reservar_familia" or "cancelar_familia" or "mover" && !Flag("inSession"))
        return "Tu personaje no está en el mundo.";
    if (kind is "intencion" or "borrador_combate" && !Flag("inCombat")) return "No estás en combate.";
    switch (kind)
    {
        case "reservar":
            var offer = births.FirstOrDefault(o => (long)o["id"] == target);
            if (offer == null || (bool)offer["reserved"] || mine != null) return "Ese nacimiento ya no está disponible.";
            offer["reserved"] = true;
            offer["reservedByMe"] = true;
            break;
        case "cancelar_reserva":
            if (mine == null) return "No tienes ningún nacimiento reservado.";
            mine["reserved"] = false;
            mine["reservedByMe"] = false;
            break;
        case "nacer":
            if (mine == null || (long)mine["id"] != target) return "Reserva primero ese nacimiento.";
            births.Remove(mine);
            var look = mine["context"]["appearance"].DeepClone();
            look["hair"] = (string)c["cosmetics"]?["hairstyle"] ?? "natural";
            var town = Find(world["summary"], "settlements", (long)mine["townId"]);
            id = 900 + Arr(world, "people").Count;
            Arr(world, "people").Add(new JsonObject
            {
                ["id"] = id, ["name"] = (string)c["name"] ?? "Alba", ["townId"] = town["id"].DeepClone(), ["race"] = mine["race"].DeepClone(),
                ["x"] = (int)town["x"] + 1.5, ["y"] = (int)town["y"] + 2.0, ["age"] = 0.0, ["apparentStage"] = "bebe", ["alive"] = true, ["present"] = true,
                ["health"] = 90, ["mood"] = 70, ["appearance"] = look, ["visual"] = new JsonObject { ["pose"] = "sleeping", ["caption"] = "" },
                ["systems"] = new JsonObject(), ["aspirations"] = new JsonArray()
            });
            Play(id);
            Event("nacimiento_npc", id, $"Nace {c["name"]} en {town["name"]}");
            break;
        case "laboratorio":
            if (!Flag("laboratory")) return "El laboratorio no está disponible.";
            Play(30);
            break;
        case "filtrar_nacimientos":
            var f = c["filter"];
            string home = (string)f?["home"];
            acc["birthSelection"]["filter"] = new JsonObject
            {
                ["race"] = (string)f?["race"] ?? "", ["region"] = (string)f?["region"] ?? "",
                ["home"] = home is "con_hogar" or "sin_hogar" ? home : "cualquiera", ["care"] = (string)f?["care"] ?? "cualquiera", ["page"] = (int?)f?["page"] ?? 0
            };
            break;
        case "entrar":
            if (!Flag("hasCharacter") || Flag("inSession")) return "No tienes un personaje que continuar.";
            Play(id);
            break;
        case "salir":
            if (Flag("inCombat")) Die("se desconectó en combate");
            acc["inSession"] = false;
            break;
        case "configurar":
            acc["afterSleep"] = (string)c["mode"] == "npc" ? "npc" : "desaparecer";
            break;
        case "abandonar":
            if (Flag("inCombat") || (bool?)c["confirm"] != true) return "No puedes abandonar ahora.";
            acc["hasCharacter"] = false;
            acc["inSession"] = false;
            acc["characterId"] = 0L;
            acc["available"] = false;
            acc["reason"] = "el abandono de tu personaje";
            acc["availableAtUtc"] = Days("abandonWaitDays");
            break;
        case "accion" when action.StartsWith("agredir:"):
            acc["inCombat"] = true;
            // The living people present within five tiles of an attacked person join as witnesses; an animal fights alone.
            long attacked = long.Parse(action[8..]);
            var victim = Person(attacked);
            var witnesses = victim == null ? [] : Arr(world, "people").Where(p => p != victim && p != me && (bool)p["alive"] && (bool)p["present"]
                && Math.Pow((double)p["x"] - (double)victim["x"], 2) + Math.Pow((double)p["y"] - (double)victim["y"], 2) <= 25).Select(p => (JsonNode)(long)p["id"]);
            acc["combat"] = new JsonObject
            {
                ["round"] = 1, ["enemies"] = new JsonArray([attacked, .. witnesses]), ["shortcuts"] = new JsonArray("atacar", "defender", "retirar"),
                ["catalog"] = new JsonArray(
                    new JsonObject { ["id"] = "esquivar", ["label"] = "Esquivar", ["available"] = true },
                    new JsonObject { ["id"] = "respirar", ["label"] = "Recuperar aliento", ["available"] = true },
                    new JsonObject { ["id"] = "tecnica:embestida", ["label"] = "Embestida", ["available"] = true, ["destination"] = true },
                    new JsonObject { ["id"] = "usar_objeto", ["label"] = "Usar venda", ["available"] = true },
                    new JsonObject { ["id"] = "inscribir", ["label"] = "Inscribir", ["available"] = true },
                    new JsonObject { ["id"] = "rendirse", ["label"] = "Rendirse", ["available"] = true }),
                ["remainingRealSeconds"] = 8, ["ownIntention"] = null
            };
            Event("combate_iniciado", id, $"{me["name"]} inicia un combate");
            break;
        case "accion" when action != "observar":
            me["action"] = new JsonObject
            {
                ["kind"] = action switch { "dibujar" => "dibujar_hechizo", _ when action.StartsWith("practica:") => "practicar_disciplina", _ => action.Split(':')[0] },
                ["phase"] = "", ["recipe"] = action.StartsWith("practica:") ? action[9..] : null
            };
            me["visual"]["pose"] = action == "dormir" ? "sleeping" : "standing";
            if (action == "dibujar") { readyAt = DateTime.UtcNow.AddSeconds(3); acc["inscription"]["ready"] = false; }
            break;
        case "accion":
        case "latido":
        case "consulta":
            break;
        case "intencion":
            if (action is "rendirse" or "retirar" or "forzar_retirar") EndCombat();
            else acc["combat"]["ownIntention"] = action;
            break;
        case "lanzar":
            var sheet = Find(acc["journey"], "sheets", (long?)c["sheetId"] ?? 0);
            if (sheet == null) return "No tienes ese pergamino.";
            acc["mana"] = Math.Max(0, (double)acc["mana"] - (double)sheet["manaPerTick"]);
            me["action"] = new JsonObject { ["kind"] = "lanzar_hechizo", ["phase"] = "", ["targetX"] = c["x"].DeepClone(), ["targetY"] = c["y"].DeepClone() };
            break;
        case "borrador_combate":
            acc["combat"]["inscription"] = new JsonObject { ["effect"] = c["drawing"]?["effect"]?.DeepClone() };
            break;
        case "dibujo":
            if ((bool)acc["inscription"]["ready"] != true) return "La inscripción aún no está lista.";
            var sheets = Arr(acc["journey"], "sheets");
            long sheetId = sheets.Max(s => (long)s["id"]) + 1;
            string effect = (string)c["drawing"]?["effect"] ?? "chispa";
            sheets.Add(new JsonObject { ["id"] = sheetId, ["effect"] = effect, ["manaPerTick"] = 2, ["targets"] = (int?)c["drawing"]?["targets"] ?? 1 });
            Arr(acc, "options").Add(new JsonObject { ["id"] = $"lanzar:{sheetId}", ["label"] = $"Lanzar {effect} · #{sheetId}", ["group"] = "Magia" });
            acc["inscription"]["ready"] = false;
            readyAt = null;
            break;
        case "trueque_ofrecer":
            var t = c["trade"];
            var trade = Find(acc, "trades", (long?)t?["offer"] ?? 0);
            if (trade == null)
            {
                trade = new JsonObject { ["id"] = Arr(acc, "trades").Select(x => (long)x["id"]).DefaultIfEmpty().Max() + 1, ["revision"] = 0L, ["toId"] = t?["target"]?.DeepClone() };
                Arr(acc, "trades").Add(trade);
            }
            else if ((long)trade["revision"] != ((long?)t["revision"] ?? 0)) return "La oferta cambió.";
            trade["revision"] = (long)trade["revision"] + 1;
            trade["fromId"] = id;
            trade["give"] = Bundle(t?["give"]);
            trade["receive"] = Bundle(t?["receive"]);
            trade["giveDetails"] = Details(trade["give"]);
            trade["receiveDetails"] = Details(trade["receive"]);
            break;
        case "trueque_aceptar":
        case "trueque_retirar":
            var open = Find(acc, "trades", target);
            if (open == null || (long)open["revision"] != ((long?)c["round"] ?? 0)) return "La oferta cambió.";
            Arr(acc, "trades").Remove(open);
            if (kind == "trueque_aceptar") Arr(acc["journey"], "records").Add($"Trueque #{target} aceptado con {Person((long)open["fromId"])?["name"]}");
            break;
        case "construccion":
            var b = c["build"];
            var house = Find(world, "houses", (long?)b?["house"] ?? 0);
            string op = (string)b?["operation"] ?? "nueva";
            if (house == null && op != "nueva") return "Esa vivienda no existe.";
            int bx = (int?)b?["x"] ?? 0, by = (int?)b?["y"] ?? 0;
            Arr(world, "constructionSites").Add(new JsonObject
            {
                ["x"] = bx + ((int?)house?["x"] ?? 0), ["y"] = by + ((int?)house?["y"] ?? 0), ["kind"] = op == "nueva" ? "vivienda" : op, ["houseId"] = house?["id"].DeepClone()
            });
            Event("proyecto_poblado", id, $"{me["name"]} empieza una obra: {op}");
            break;
        case "reservar_familia":
            acc["family"]["status"] = action == "embarazo" ? "intencion" : "reservada";
            break;
        case "cancelar_familia":
            acc["family"]["status"] = "ninguna";
            break;
        case "continuar_familia":
            var family = acc["family"];
            if ((bool?)family["canContinue"] != true) return "No hay relevo familiar disponible.";
            long child = (long)family["childId"];
            Arr(family, "children").Remove(Find(family, "children", child));
            family["canContinue"] = false;
            acc["available"] = true;
            Play(child);
            break;
        case "mover":
            if (!Flag("canWalk")) return "Aún no puedes caminar.";
            me["x"] = (double?)c["x"] ?? 0;
            me["y"] = (double?)c["y"] ?? 0;
            me["action"] = null;
            break;
        default:
            return "Orden desconocida.";
    }
    acc["sequence"] = (long)acc["sequence"] + 1;
    return null;
}

string Reply(string session)
{
    if (readyAt < DateTime.UtcNow) acc["inscription"]["ready"] = true;
    // Incoming trades show as "Solicitudes cercanas" options with their revision.
    var options = Arr(acc, "options");
    foreach (var o in options.Where(o => ((string)o["id"]).StartsWith("trueque:aceptar:")).ToList()) options.Remove(o);
    foreach (var t in Arr(acc, "trades").Where(t => (long)t["fromId"] != (long)acc["characterId"]))
        options.Add(new JsonObject { ["id"] = $"trueque:aceptar:{t["id"]}:{t["revision"]}", ["label"] = $"Revisar la oferta de {Person((long)t["fromId"])?["name"]}", ["group"] = "Solicitudes cercanas" });
    var filter = acc["birthSelection"]["filter"];
    string race = (string)filter["race"], region = (string)filter["region"], home = (string)filter["home"];
    var match = births.Where(o => (race == "" || (string)o["race"] == race) && (region == "" || (string)o["regionId"] == region)
        && (home == "cualquiera" || home == "con_hogar" == (o["context"]["home"] != null))
        && ((string)filter["care"] != "presentes" || (int)o["context"]["caregiversPresent"] > 0)).ToList();
    int rows = (int)acc["birthSelection"]["rowsPerPage"], page = (int)filter["page"];
    acc["birthSelection"]["count"] = match.Count;
    acc["offers"] = new JsonArray(match.Skip(page * rows).Take(rows).Union(births.Where(o => (bool)o["reservedByMe"])).Select(o => o.DeepClone()).ToArray());
    // Another window sees the account playing elsewhere, without its frames.
    bool elsewhere = Elsewhere(session);
    var account = elsewhere ? acc.DeepClone() : acc;
    if (elsewhere) { account["canEnter"] = false; account["inSession"] = false; }
    string frame = Flag("inSession") && !elsewhere ? Frame() : "null";
    return $"{{\"account\":{account.ToJsonString()},\"frame\":{frame},\"scenery\":{(!Flag("canWalk") ? frame : "null")}}}";
}

switch (cfg["start"])
{
    case "born": acc["hasCharacter"] = true; acc["characterId"] = 30L; acc["canWalk"] = true; break;
    case "family": acc["characterId"] = 30L; Die("una herida de caza"); break;
    case "lab": acc["laboratory"] = true; break;
}

bool Allowed(HttpRequest r, string token) => r.Headers.Authorization == "Bearer " + token;
IResult Json(string body, int status = 200) => Results.Text(body, "application/json", null, status);
app.MapGet("/observer/frame", (HttpRequest r) => { lock (gate) return Allowed(r, admin) ? Json(Frame()) : Results.Unauthorized(); });
app.MapGet("/play/account", (HttpRequest r) => { lock (gate) return Allowed(r, player) ? Json(Reply(r.Headers["X-Player-Session"])) : Results.Unauthorized(); });
app.MapPost("/play/command", async (HttpRequest r) =>
{
    var body = await new StreamReader(r.Body).ReadToEndAsync();
    lock (gate)
    {
        if (!Allowed(r, player)) return Results.Unauthorized();
        string session = r.Headers["X-Player-Session"];
        var refusal = Elsewhere(session) ? "La cuenta ya está jugando en otra ventana."
            : Command(JsonNode.Parse(body, new JsonNodeOptions { PropertyNameCaseInsensitive = true }));
        holder = Flag("inSession") ? holder ?? session : null;
        // Reparsed so every number reads back as any numeric type.
        acc = JsonNode.Parse(acc.ToJsonString());
        world = JsonNode.Parse(world.ToJsonString());
        return refusal == null ? Json(Reply(session)) : Json(new JsonObject { ["error"] = refusal }.ToJsonString(), 409);
    }
});
app.Run($"http://127.0.0.1:{cfg["port"]}");

/*
 * Runs the player side of the spectator client: the local connection and name field, the key and
 * number-choice handling that turns into commands, the bottom bar and the account or action
 * overlay, and the per-frame polling loop. Commands go through SendPlayer, which keeps at most one
 * request in flight in playerPending and parks the latest extra call in queuedPlayerAction.
 * ProcessPlayer collects each reply into playerAccount and Playing, runs the parked call, then
 * polls or sends a walking step once playerNextPoll passes. The overlay rebuilds its choices on
 * every draw, clamps playerPage and publishes the choice ids that PlayerSelect checks before
 * acting on a number key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Zenvorix.Core;
using Zenvorix.ContentTooling;
using Zenvorix.Transport;
using Godot;
using Environment = System.Environment;

namespace Zenvorix.Spectator;

public partial class Spectator : Node2D
{
    /// <summary>
    /// Reads a string property of the current account, giving "" when there is no account, the
    /// property is missing or its value is not a JSON string, so callers can compare and print it
    /// without null checks.
    /// </summary>
    private string Word(string key) => HasAccount && playerAccount.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    /// <summary>
    /// Materializes the account's "offers" array so callers can count and index it; without an
    /// account or an "offers" property the result is empty.
    /// </summary>
    private JsonElement[] Offers() => HasAccount && playerAccount.TryGetProperty("offers", out var offers) ? offers.EnumerateArray().ToArray() : [];


    /// <summary>
    /// Builds the hidden name field, opens the player connection only when a token file is
    /// configured, and turns off automatic quitting so a window close reaches _Notification.
    /// </summary>
    private void SetupPlayer()
    {
        // Starts hidden; ProcessPlayer shows it only while a reserved birth waits. Its text,
        // "Alba" by default, goes out as the name with every command.
        playerName = new LineEdit
        {
            Position = new Vector2(82, 222),
            Size = new Vector2(300, 24),
            PlaceholderText = "Nombre de tu personaje",
            Text = "Alba",
            MaxLength = 40,
            Visible = false
        };
        playerName.AddThemeFontSizeOverride("font_size", 12);
        AddChild(playerName);

        // Without this variable playerConnection stays null, SendPlayer does nothing and the
        // overlay asks to start from the launcher.
        var tokenPath = Environment.GetEnvironmentVariable("ZENVORIX_ACCOUNT_TOKEN_FILE");
        if (!string.IsNullOrWhiteSpace(tokenPath))
        {
            try
            {
                // The server address comes from the command-line user arguments together with the
                // observer URL variable; a failure of the listed kinds leaves the connection null
                // and sets a message instead.
                var url = LaunchEndpoint.Resolve(OS.GetCmdlineUserArgs(), Environment.GetEnvironmentVariable("ZENVORIX_OBSERVER_URL"));
                playerConnection = new PlayerConnection(url.AbsoluteUri, tokenPath);
            }
            catch (Exception error) when (error is IOException or InvalidDataException or System.Security.Cryptography.CryptographicException)
            {
                playerMessage = "No se pudo preparar la conexión segura. Revisa la dirección del lanzador y la credencial local.";
            }
        }
        SetupAgency();
        // With automatic quitting off, closing the window only raises NotificationWMCloseRequest,
        // so a session can send its leave before the client exits.
        GetTree().AutoAcceptQuit = false;
    }

    /// <summary>
    /// Toggles the account panel and resets every menu state that could act on it: open panels,
    /// pending confirmations and the page.
    /// </summary>
    private void OpenAccount()
    {
        choiceDetailsOpen = false;
        ClosePanels();
        actionsOpen = false;
        AccountOpen = !AccountOpen;
        confirmAbandon = confirmDisconnect = false;
        playerPage = 0;
        // A zero poll time makes ProcessPlayer ask for the account on the next frame when nothing
        // is in flight.
        playerNextPoll = 0;
        // PlayerKey passes keys to the name field while it has focus, so focus is released for the
        // menu keys to work.
        playerName.ReleaseFocus();
    }

    /// <summary>
    /// Sends one command, or parks it when a request is already in flight; a parked call replaces
    /// any earlier one, so only the latest survives until ProcessPlayer runs it after the reply.
    /// </summary>
    private void SendPlayer(string kind, long target = 0, int x = 0, int y = 0, string action = "",
        string mode = "desaparecer", bool confirm = false, long round = 0, object drawing = null, string part = "torso", long sheetId = 0,
        IEnumerable<long> targets = null, object cosmetics = null, object filter = null, object trade = null, object build = null, object theft = null)
    {
        if (playerConnection == null || !HasAccount) return;
        cosmetics = FreezeAgency(cosmetics);
        filter = FreezeAgency(filter);
        trade = FreezeAgency(trade);
        build = FreezeAgency(build);
        theft = FreezeAgency(theft);
        // The targets are copied into an array here so a parked call sends the selection as it was
        // at call time.
        var selectedTargets = targets?.ToArray();
        if (playerPending != null)
        {
            queuedPlayerAction = () => SendPlayer(kind, target, x, y, action, mode, confirm, round, drawing, part, sheetId, selectedTargets, cosmetics, filter, trade, build, theft);
            return;
        }
        // Counted only when the move actually goes out; a parked move is counted when it re-enters
        // after the reply.
        if (kind == "mover") playerMovementRequests++;
        playerPendingKind = kind;
        // The sequence is one past the account's last known sequence, and the name field's text is
        // sent with every command.
        playerPending = playerConnection.Command(
            Number("sequence") + 1, kind, target, x, y, action, playerName.Text, mode, confirm, round, shutdown.Token, drawing, part, sheetId, selectedTargets, cosmetics, filter, trade, build, theft);
        playerNextPoll = Time.GetTicksMsec() / 1000d + 1;
    }

    /// <summary>
    /// Returns true when the player view consumed the event. Choice details, agency, RPG and
    /// nursery handlers get the event first, in that order, before the player keys are looked at.
    /// </summary>
    private bool PlayerKey(InputEvent input)
    {
        if (choiceDetailsOpen
            && input is InputEventKey clarity
            && clarity.Pressed
            && !clarity.Echo)
            return ChoiceClarityKey(clarity);
        if (AgencyKey(input)) return true;
        if (Playing && RpgKey(input)) return true;
        if (Playing && NurseryKey(input)) return true;
        // Releases, echoes and non-key events are swallowed while playing or while the panel is
        // open, so they do not reach the observer controls.
        if (input is not InputEventKey key || !key.Pressed || key.Echo) return Playing || AccountOpen;
        if (key.Keycode == Key.J) { OpenAccount(); return true; }
        // J works in every state; the other keys belong to the player view only while playing or
        // while the account panel is open.
        if (!Playing && !AccountOpen) return false;
        // Escape steps back one level at a time: leave the name field, leave a category, close the
        // actions menu, and only then toggle the account panel.
        if (key.Keycode == Key.Escape)
        {
            if (playerName.HasFocus()) playerName.ReleaseFocus();
            else if (actionsOpen && playerGroup != null) { playerGroup = null; playerPage = 0; }
            else if (actionsOpen) actionsOpen = false;
            else AccountOpen = !AccountOpen;
            return true;
        }
        // The name field keeps the keys it needs for typing.
        if (playerName.HasFocus()) return false;
        if (ChoiceClarityKey(key)) return true;
        if (key.Keycode == Key.E && Playing && !AccountOpen)
        {
            actionsOpen = !actionsOpen;
            playerGroup = null;
            playerPage = 0;
            return true;
        }
        // Q and R page the actions menu, else the birth list when ChangeBirthPage handles it, else
        // playerPage; R is not bounded here because the overlay clamps playerPage when it draws.
        if (key.Keycode == Key.Q)
        {
            if (actionsOpen) ChangeActionPage(-1);
            else if (!ChangeBirthPage(-1)) playerPage = Math.Max(0, playerPage - 1);
            return true;
        }
        if (key.Keycode == Key.R)
        {
            if (actionsOpen) ChangeActionPage(1);
            else if (!ChangeBirthPage(1)) playerPage++;
            return true;
        }
        // Keys 1 to 4 map to choices 0 to 3; any other key is still consumed.
        var number = key.Keycode switch { Key.Key1 => 0, Key.Key2 => 1, Key.Key3 => 2, Key.Key4 => 3, _ => -1 };
        if (number >= 0) PlayerSelect(number);
        return true;
    }

    /// <summary>
    /// Carries out choice 0 to 3 in the current state: the account panel, combat, the quick bar,
    /// the category list or an action in a category.
    /// </summary>
    private void PlayerSelect(int number)
    {
        if (number is < 0 or > 3) return;
        choiceChangedRequiresSelection = false;
        if (AccountOpen)
        {
            if (Playing)
            {
                // Choosing anything else drops a pending two-step confirmation; pressing 4, then 2
                // asks again before abandoning.
                if (number != 3) confirmAbandon = false;
                if (number != 1) confirmDisconnect = false;
                if (number == 0) AccountOpen = false;
                if (number == 1)
                {
                    // In combat the first press of 2 only warns; the second sends the leave.
                    if (Flag("inCombat") && !confirmDisconnect)
                    {
                        confirmDisconnect = true;
                        playerMessage = $"Desconectarte en combate termina esta vida: {WordNumber("deathWaitDays")} días reales de espera. Pulsa 2 otra vez para confirmar.";
                    }
                    else SendPlayer("salir");
                }
                // Flips the after-sleep setting: when it reads "npc" the request asks for
                // "desaparecer", otherwise for "npc".
                if (number == 2) SendPlayer("configurar", 0, 0, 0, "", Word("afterSleep") == "npc" ? "desaparecer" : "npc");
                if (number == 3)
                {
                    if (Flag("inCombat")) { confirmAbandon = false; playerMessage = "No puedes abandonar durante un combate."; return; }
                    if (!confirmAbandon) { confirmAbandon = true; playerMessage = $"Abandonar es irreversible: pasa a NPC y esperas {WordNumber("abandonWaitDays")} días reales. Pulsa 4 de nuevo para confirmar."; return; }
                    SendPlayer("abandonar", 0, 0, 0, "", "desaparecer", true);
                }
            }
            else if (CanContinueFamily)
            {
                if (number == 0) OpenAgency("relevo_familiar");
                if (number == 1) AccountOpen = false;
            }
            else
            {
                if (!Flag("available") || !Flag("canEnter")) return;
                if (Flag("hasCharacter")) { if (number == 0) SendPlayer("entrar"); }
                else
                {
                    // FirstOrDefault on JsonElement yields a default element with ValueKind
                    // Undefined when nothing matches, which the next check tells apart from a real
                    // reserved offer.
                    var reserved = Offers().FirstOrDefault(o => o.GetProperty("reservedByMe").GetBoolean());
                    if (reserved.ValueKind == JsonValueKind.Object)
                    {
                        if (number == 0) OpenAgency("nacer");
                        if (number == 1) SendPlayer("cancelar_reserva");
                        if (number == 2) OpenAgency("nacer");
                        if (number == 3) OpenAgency("filtros");
                    }
                    else if (Flag("laboratory") && number == 0) SendPlayer("laboratorio");
                    else
                    {
                        // Choices are four per page, so page 2 with key 3 picks offer 10; the
                        // reservation goes out only when VisibleChoiceMatches accepts the offer id
                        // for that slot.
                        var list = Offers(); var index = playerPage * 4 + number;
                        if (index < list.Length && VisibleChoiceMatches(number, "offer:" + list[index].GetProperty("id").GetInt64())) SendPlayer("reservar", list[index].GetProperty("id").GetInt64());
                    }
                }
            }
            return;
        }
        if (!Playing) return;
        if (Flag("inCombat"))
        {
            var combat = playerAccount.GetProperty("combat");
            var visibleEnemies = combat.GetProperty("enemies").EnumerateArray().Select(x => x.GetInt64()).ToArray();
            // When the server supplies shortcuts, keys 1 to 3 run them and key 4 opens the
            // maneuvers group on its first page.
            if (combat.TryGetProperty("shortcuts", out var shortcuts))
            {
                if (number == 3) { tacticsGroup = "maniobras"; tacticsPage = 0; return; }
                SelectCombatAction(shortcuts[number].GetString()!);
                return;
            }
            // Without shortcuts the keys map to defend, retreat, surrender and attack against
            // enemy combatTarget modulo the enemy count, e.g. target 4 of 3 enemies is the second
            // one; Math.Max prevents a modulo by zero, and with no enemies ElementAtOrDefault
            // sends 0.
            var old = new[] { "defender", "retirar", "rendirse", "atacar" }[number];
            SendPlayer("intencion", visibleEnemies.ElementAtOrDefault(combatTarget % Math.Max(1, visibleEnemies.Length)), 0, 0, old,
                "desaparecer", false, combat.GetProperty("round").GetInt64(), null, combatParts[combatPart]);
            return;
        }
        // With the actions menu closed, 1 to 4 are the quick bar: open actions, sleep, observe or
        // toggle the nursery camera, and the account.
        if (!actionsOpen)
        {
            if (number == 0) { actionsOpen = true; playerGroup = null; playerPage = 0; }
            if (number == 1) SendPlayer("accion", 0, 0, 0, "dormir");
            if (number == 2)
            {
                if (nurseryFrame != null) ToggleNurseryCamera();
                else SendPlayer("accion", 0, 0, 0, "observar");
            }
            if (number == 3) OpenAccount();
            return;
        }
        var options = RpgMenuOptions();
        var optionIndex = playerPage * 4 + number;
        // At the category level a number only enters a category; actions are chosen on the next
        // level.
        if (playerGroup == null)
        {
            var groups = RpgGroups();
            if (optionIndex < groups.Length && VisibleChoiceMatches(number, "group:" + groups[optionIndex]))
            {
                playerGroup = groups[optionIndex];
                playerPage = 0;
            }
            return;
        }
        if (optionIndex < options.Length)
        {
            var action = options[optionIndex].GetProperty("id").GetString()!;
            if (!VisibleChoiceMatches(number, action)) return;
            // The menu stays open only for absence and appearance actions; every other action
            // closes it.
            actionsOpen = action.StartsWith("ausencia:", StringComparison.Ordinal)
                          || action.StartsWith("aspecto:", StringComparison.Ordinal);
            if (OpenAgencyOption(action)) return;
            // Hostile actions are held in hostileConfirmation instead of being sent.
            if (action.StartsWith("agredir:", StringComparison.Ordinal))
            {
                hostileConfirmation = action;
                return;
            }
            if (action.StartsWith("lanzar:", StringComparison.Ordinal))
            {
                // The text after the seven characters of "lanzar:" is the sheet id, so "lanzar:12"
                // aims sheet 12 and clears earlier targets for the clicks that follow.
                aimedSheet = long.Parse(action[7..]);
                aimedTargets.Clear();
                playerMessage = "Elige objetivos con clic. Enter: confirmar. Esc: cancelar.";
                return;
            }
            SendPlayer("accion", 0, 0, 0, action);
            // The glyph editor opens after the drawing action has been sent or parked.
            if (action == "dibujar") OpenGlyph();
        }
    }

    private void DrawAccountBadge()
    {
        // The badge turns gold when the account can enter a life.
        Text(new Vector2(540, 27), Flag("canEnter") ? "Jugar [J]" : "Cuenta [J]", Flag("canEnter") ? Gold : Muted, 10);
    }

    /// <summary>
    /// Builds the status label for the character's current activity; unknown kinds show with
    /// underscores as spaces. Kind "receta", recipe "pan_blanco" and phase "travel" give "En camino
    /// · Fabricar: pan blanco".
    /// </summary>
    private static string PlayerActivityText(Activity activity)
    {
        var label = activity.Kind switch
        {
            "receta" => "Fabricar: " + (activity.Recipe ?? "producto").Replace('_', ' '),
            "practicar_disciplina" => "Practicar: " + DisciplineName(activity.Recipe ?? "oficio"),
            "beber" => "Beber agua",
            "beber_cruda" => "Beber agua sin tratar",
            "comer" => "Comer",
            "dormir" => "Dormir",
            "dibujar_hechizo" => "Dibujar un hechizo",
            "obra_vivienda" => "Trabajar en la vivienda",
            "intercambiar" => "Entregar el trueque",
            "acompanar" => "Acompañar",
            "conversar" => "Conversar",
            "registrar_bolsa" => "Registrar pertenencias",
            "hurtar" => "Intentar un hurto",
            "entrar_hogar" => "Entrar en la vivienda",
            "salir_hogar" => "Salir de la vivienda",
            _ => activity.Kind.Replace('_', ' ')
        };
        return activity.Phase == "travel"
            ? "En camino · " + label
            : activity.Phase == "return" ? "Transportando · " + label : label + "…";
    }

    /// <summary>
    /// Picks one status line by priority: no connection, a command awaiting confirmation, an error,
    /// a mobility notice, the emotion, the current activity, a mobility hint, and finally the plain
    /// message.
    /// </summary>
    private string PlayerStatusText()
    {
        if (!connected || SnapshotAge > 5)
            return "Sin conexión confirmada. Esperando al servidor…";
        // Background account queries and heartbeats do not show as "Confirmando…".
        if (playerPending != null && playerPendingKind is not ("latido" or "consulta"))
            return "Confirmando…";
        if (playerMessageError) return playerMessage;
        if (Time.GetTicksMsec() / 1000d < mobilityNoticeUntil)
            return MobilityHint();
        if (!string.IsNullOrWhiteSpace(Word("emotion"))) return Word("emotion");
        var activity = SelectedPerson()?.Action;
        if (activity != null) return PlayerActivityText(activity);
        if (NurseryCameraAvailable && !Flag("canWalk"))
            return MobilityHint();
        return playerMessage;
    }

    private void DrawPlayerInterface()
    {
        DrawRect(new Rect2(0, 0, 640, 32), Ink);
        DrawLine(new Vector2(0, 31), new Vector2(640, 31), Gold);
        Text(new Vector2(12, 15), "ZENVORIX · TU VIDA", Gold, 13);
        Text(new Vector2(12, 28), Flag("testWorld") ? "MUNDO DE PRUEBA AISLADO" : "MUNDO PERSISTENTE", Muted, 9);
        if (Frame != null)
            Text(new Vector2(280, 16), $"Día {Frame.Summary.Minute / 1440 + 1}", Paper, 12);
        DrawAccountBadge();
        DrawRect(new Rect2(0, 283, 640, 77), Ink);
        // The own character comes from the player's frame by characterId; the selected person
        // stands in when that frame lacks it.
        var own = ownFrame?.People.FirstOrDefault(p => p.Id == Number("characterId")) ?? SelectedPerson();
        Text(new Vector2(12, 299), PlayerIdentityLine(own), Paper, 11);
        var status = PlayerStatusText();
        // A status wider than 616 pixels is cut so " [F]" still fits after it, pointing to the
        // detail view.
        Text(new Vector2(12, 317), TextWidth(status, 10) > 616
            ? FitText(status, 616 - TextWidth(" [F]", 10), 10) + " [F]" : status, Gold, 10);
        // The loop below reads four labels, so both label sets give exactly four; in combat the
        // combat labels replace the quick bar.
        string[] quick = Flag("inCombat")
            ? CombatQuickLabels()
            : ["1 Acciones [E]", "2 Dormir", nurseryFrame == null ? "3 Observar"
              : nurseryOverview ? "3 Volver [V]" : "3 Ver mundo [V]", "4 Cuenta [J]"];
        for (var index = 0; index < 4; index++)
        {
            // Four slots 154 pixels wide, 158 apart, starting at x 6, 164, 322 and 480.
            var rect = new Rect2(6 + index * 158, 333, 154, 22);
            DrawRect(rect, Muted, false);
            Text(rect.Position + new Vector2(6, 15), FitText(quick[index], 142, 11), Paper, 11);
        }
    }

    /// <summary>
    /// Rebuilds the overlay's choices from the account on every draw; states with nothing to choose
    /// set playerMessage instead, and the visible choices and ids are published for PlayerSelect.
    /// </summary>
    private void DrawPlayerOverlay()
    {
        if (!AccountOpen && !actionsOpen) return;
        Panel(new Rect2(64, 58, 512, 224));
        var title = !AccountOpen ? playerGroup ?? "¿QUÉ QUIERES HACER?" : "TU CUENTA";
        Text(new Vector2(80, 78), title.Length > 38 ? title[..35] + "…" : title, Gold, 14);
        string[] choices = [];
        string[] choiceIds = null;
        if (actionsOpen && HasAccount)
        {
            var groups = RpgGroups();
            // A category that vanished from the account sends the menu back to the category list.
            if (playerGroup != null && !groups.Contains(playerGroup))
            { playerGroup = null; playerPage = 0; }
            var options = RpgMenuOptions();
            var total = playerGroup == null ? groups.Length : options.Length;
            // Keeps the page in range as the list changes: nine entries give pages 0 to 2.
            playerPage = Math.Clamp(playerPage, 0, Math.Max(0, (total - 1) / 4));
            choices = playerGroup == null
                ? groups.Skip(playerPage * 4).Take(4).ToArray()
                : options.Skip(playerPage * 4).Take(4).Select(RpgOptionLabel).ToArray();
            // Ids run parallel to the labels, so VisibleChoiceMatches can tell which entry a
            // number key pointed at when drawn.
            choiceIds = playerGroup == null
                ? groups.Skip(playerPage * 4).Take(4).Select(group => "group:" + group).ToArray()
                : options.Skip(playerPage * 4).Take(4).Select(o => o.GetProperty("id").GetString()).ToArray();
            if (playerGroup == "Magia" && playerAccount.TryGetProperty("mana", out var mana)
                && mana.ValueKind == JsonValueKind.Number)
                Text(new Vector2(80, 244), $"Maná disponible: {mana.GetDouble():0.##}", Muted, 10);
        }
        else if (playerConnection == null)
            playerMessage = "Falta la cuenta local. Abre desde el lanzador actualizado.";
        else if (!HasAccount)
            playerMessage = "Comprobando disponibilidad con el servidor…";
        else if (Playing)
            choices = ["Continuar jugando",
                confirmDisconnect && Flag("inCombat")
                    ? "CONFIRMAR salida: muerte permanente" : "Volver al espectador",
                $"Tras el sueño: {Word("afterSleep")}",
                confirmAbandon ? "CONFIRMAR abandono irreversible"
                    : Flag("inCombat") ? "Abandono no disponible durante el combate" : "Abandonar esta vida (irreversible)"];
        else if (CanContinueFamily)
            choices = [$"Continuar con {FamilyAccount.GetProperty("childName").GetString()}", "Observar el mundo"];
        else if (!Flag("available"))
            playerMessage = "Espera por " + Word("reason") + " hasta " + Word("availableAtUtc");
        else if (!Flag("canEnter"))
            playerMessage = "La cuenta ya está jugando en otra ventana.";
        else if (Flag("hasCharacter"))
            choices = ["Continuar con tu personaje"];
        else
        {
            var offers = Offers();
            var mine = offers.FirstOrDefault(o => o.GetProperty("reservedByMe").GetBoolean());
            if (mine.ValueKind == JsonValueKind.Object)
            {
                choices = ["Confirmar nacimiento", "Cancelar reserva", "Apariencia y hogar", "Filtrar nacimientos"];
                Text(new Vector2(82, 251), "Predisposición: " + string.Join(" / ",
                    mine.GetProperty("genetics").EnumerateArray().Select(g => g.GetDouble().ToString("0.00"))), Muted, 10);
            }
            else if (Flag("laboratory"))
                choices = ["Ensayar con un adulto · SOLO PRUEBA"];
            else if (offers.Length == 0)
                playerMessage = "Cuenta habilitada. Todavía no hay nacimientos disponibles.";
            else
            {
                // Same clamp for the birth list, here safe because at least one offer exists.
                playerPage = Math.Clamp(playerPage, 0, (offers.Length - 1) / 4);
                var page = offers.Skip(playerPage * 4).Take(4).ToArray();
                choices = page.Select(o => o.GetProperty("race").GetString() + " · " + o.GetProperty("mother").GetString()
                    + (o.GetProperty("reserved").GetBoolean() ? " (reservado)" : "")).ToArray();
                choiceIds = page.Select(o => "offer:" + o.GetProperty("id").GetInt64()).ToArray();
            }
        }
        // Account menus pass null ids, so only the action and birth lists carry ids.
        SetVisibleChoices(choices, choiceIds);
        DrawActionPaging();
        for (var i = 0; i < choices.Length; i++)
        {
            // Rows are 30 pixels apart from y 98, matching choices 1 to 4.
            var rect = new Rect2(78, 98 + i * 30, 482, 26);
            DrawRect(rect, new Color("283c36"));
            // The focused row gets a border and a ">" marker.
            if (i == choiceFocus) DrawRect(rect, Paper, false, 2);
            Text(rect.Position + new Vector2(6, 17), FitText($"{(i == choiceFocus ? ">" : " ")}{i + 1}. {choices[i]}", 470, 11), Paper, 11);
        }
        var hint = MenuStatusText();
        Text(new Vector2(80, 264), FitText(hint, 480, 10), Gold, 10);
        Text(new Vector2(80, 277), actionsOpen && playerGroup != null
            ? "↑↓ Enter · 1–4 · F: detalle · Q/R: páginas · Esc: categorías"
            : "↑↓ Enter · 1–4 · F: detalle · Q/R: páginas · Esc: volver",
            Muted, 9);
    }

    /// <summary>
    /// The page buttons of the action menu, shown only when it has more than one page; a click on
    /// them turns the page like Q/R.
    /// </summary>
    private void DrawActionPaging()
    {
        if (ActionPageCount < 2) return;
        DrawRect(ActionPreviousPage, Muted, false);
        DrawRect(ActionNextPage, Muted, false);
        Text(ActionPreviousPage.Position + new Vector2(8, 15), "<", Paper, 12);
        Text(ActionNextPage.Position + new Vector2(8, 15), ">", Paper, 12);
        // The page number is shown from 1.
        Text(new Vector2(505, 79), $"{playerPage + 1}/{ActionPageCount}", Muted, 10);
    }

    /// <summary>
    /// Closing the window outside a session quits at once; during a session it flags the quit with
    /// a three-second deadline and sends the leave if nothing is in flight, and ProcessPlayer quits
    /// when play ends or the deadline passes.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what != NotificationWMCloseRequest)
            return;

        if (!Playing)
        {
            GetTree().Quit();
            return;
        }

        quitAfterPlayer = true;
        playerQuitDeadline = Time.GetTicksMsec() / 1000d + 3;
        if (playerPending == null)
            SendPlayer("salir");
    }

    /// <summary>
    /// The player loop, run every frame. An answered request stores the reply's account; the
    /// account is playing while it is in session and the reply carries its own frame, which is then
    /// shown. A parked order goes out after each answer. One second after an answer (two after a
    /// failure) the account is asked for again, or, while walking, a step is sent in its place.
    /// Returns true when the player view owns the frame: while playing, and always in player-only
    /// mode, which has no observer.
    /// </summary>
    private bool ProcessPlayer(double delta)
    {
        var now = Time.GetTicksMsec() / 1000d;
        if (playerPending?.IsCompleted ?? false)
        {
            // Cleared first, so a reply that cannot be read is not read again on every frame.
            var task = playerPending;
            playerPending = null;
            playerNextPoll = now + 1;
            try
            {
                // GetResult rethrows the task's own exception, not an AggregateException, so the
                // filtered catch below can match it.
                var reply = task.GetAwaiter().GetResult();
                var wasPlaying = Playing;
                // An answer settles a failure or the wait for the first account: the status starts over.
                if (playerMessageError || !HasAccount) playerMessage = "Consulta tu cuenta para entrar al mundo.";
                playerAccount = reply.GetProperty("account");
                reply.TryGetProperty("frame", out var own);
                // Play needs both the session flag and a frame object in the reply; either missing
                // ends play.
                Playing = Flag("inSession") && own.ValueKind == JsonValueKind.Object;
                playerMessageError = false;
                if (Playing)
                {
                    // Entering play closes the account panel, so the keys reach the character.
                    if (!wasPlaying) AccountOpen = false;
                    // The own frame is parsed from the reply's raw JSON and handed over with the
                    // full reply and the time of receipt.
                    ReceivePlayerViews(ObserverFrame.Parse(own.GetRawText()), reply, now);
                    connected = true;
                }
            }
            catch (Exception error) when (error is ObserverException or System.Net.Http.HttpRequestException
                or OperationCanceledException or IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
            {
                playerMessage = error is ObserverException ? error.Message : "Sin conexión. Reintentando…";
                playerMessageError = true;
                // After a failure the next poll waits two seconds instead of one.
                playerNextPoll = now + 2;
            }
            // The parked call is taken and cleared before it runs, so it goes out once, after
            // success and failure alike, and may start the next request at once.
            var queued = queuedPlayerAction;
            queuedPlayerAction = null;
            queued?.Invoke();
        }
        // After a close request the client quits once the leave is confirmed, or after three seconds.
        if (quitAfterPlayer && (!Playing || now >= playerQuitDeadline))
            GetTree().Quit();
        // 1 while either key of a pair is held, else 0.
        int Held(Key a, Key b) => Input.IsPhysicalKeyPressed(a) || Input.IsPhysicalKeyPressed(b) ? 1 : 0;
        // Opposite keys cancel: D with W gives (1, -1), D with A gives 0 on x.
        var step = new Vector2I(Held(Key.D, Key.Right) - Held(Key.A, Key.Left), Held(Key.S, Key.Down) - Held(Key.W, Key.Up));
        var self = ownFrame?.People.FirstOrDefault(p => p.Id == Number("characterId"));
        if (playerConnection != null && playerPending == null && now >= playerNextPoll)
        {
            // A walking step asks for the next tile and its reply also refreshes the account.
            if (Playing && self != null && step != Vector2I.Zero && CameraInputAvailable && !nurseryOverview
                && Flag("canWalk") && !Flag("inCombat"))
                SendPlayer("mover", 0, (int)self.X + step.X, (int)self.Y + step.Y);
            else
            {
                // Marked as a query, so PlayerStatusText does not show it as awaiting
                // confirmation.
                playerPendingKind = "consulta";
                playerPending = playerConnection.Account(shutdown.Token);
            }
        }
        // The name is asked for while a reserved birth waits; it takes the keys when it appears.
        var naming = AccountOpen && !Playing && agencyPanel == null
            && Offers().Any(o => o.GetProperty("reservedByMe").GetBoolean());
        // Focus is grabbed only on the frame the field appears, so the player can leave it
        // afterwards without it being taken back.
        if (naming && !playerName.Visible)
        {
            playerName.Visible = true;
            playerName.GrabFocus();
        }
        playerName.Visible = naming;
        // Outside play the player view owns the frame only in player-only mode.
        if (!Playing)
            return playerOnly;
        ObserveUnavailableMovement(now);
        ProcessNurseryCamera(delta);
        // While the glyph editor is open and a stroke is in progress, the pointer keeps painting.
        if (glyphOpen && painting != null)
            RpgPointer(paint);
        if (Following && SelectedPerson() is { } followed)
        {
            // Following keeps the camera on the selected person's drawn position, clamped to the
            // bounds.
            Camera = FollowCameraTarget(VisualPosition(followed));
            ClampCamera();
        }
        return true;
    }

    private void LoadPoseArtwork()
    {
        // Fills poseArtwork from the pose sprite catalog.
        LoadPoseCatalog("pose-sprites-v1.json", poseArtwork);
    }

    private void LoadWalkingArtwork()
    {
        // Fills walkingArtwork from the walking sprite catalog.
        LoadPoseCatalog("walking-sprites-v1.json", walkingArtwork);
    }
}

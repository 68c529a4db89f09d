/*
 * Runs scripted self-checks of the installed client and also drives the combat tactics controls of
 * the player HUD. Each verification records named checks, turns any exception into an error
 * string, writes a JSON report and quits with exit code 0 on success or 1 on failure. In combat,
 * TacticsKey, SelectTactic, SelectCombatAction, PickAimedSpell and DrawTactics share the fields
 * tacticsGroup, tacticsPage, aimedCombatMove, aimedSheet and aimedTargets: a menu entry either
 * becomes an immediate "intencion" order or arms an aim that a click or Enter completes. The text
 * helpers measure pixel width with the font and cut only between whole text elements, and
 * VerifyTextLayout exercises them.
 */
using Godot;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;

namespace Zenvorix.Spectator;

public partial class Spectator : Node2D
{
	/// <summary>
	/// The startup check has two paths, a player account and a spectator, which meet at the world
	/// identity check. The finally block always tries to leave play, write the final report and
	/// quit, whatever happened in between.
	/// </summary>
	private async void StartStartupVerification()
	{
		var reportPath = Arg("--verify-startup-report=");
		var expected = Arg("--startup-world=");
		var release = Arg("--startup-release=");
		var capture = Arg("--startup-capture=");
		// Reload is a bare flag with no value; only its presence counts.
		var reload = OS.GetCmdlineUserArgs().Contains("--startup-reload");
		var checks = new List<string>();
		string error = null, verifiedWorld = null;
		long? character = null;
		// A value of -1 stays in the report when the run stops before the first frame is read.
		long firstMinute = -1, finalMinute = -1;
		int firstSnapshots = 0, capturedPeople = 0;
		try
		{
			// The world id must begin with "test-" before any key is pressed.
			Require(expected.StartsWith("test-", StringComparison.Ordinal), "mundo_de_prueba_identificado");
			Require(DisplayServer.GetName() != "headless", "renderizador_real_sin_editor");
			var exeDir = Path.GetDirectoryName(OS.GetExecutablePath());
			// The trailing separator makes a sibling folder that only shares the prefix fail, so
			// "C:\game2\x.dll" does not pass for "C:\game". The comparison ignores case.
			Require(Path.GetFullPath(typeof(Spectator).Assembly.Location).StartsWith(Path.GetFullPath(exeDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "ensamblado_cargado_del_paquete_instalado");
			if (playerOnly)
			{
				Require(connection == null, "jugador_sin_conexion_administrativa");
				await Until(() => HasAccount, "cuenta_recibida_por_http");
				Require(Flag("testWorld"), "servidor_confirma_mundo_aislado_antes_de_actuar");
				await Until(() => playerPending == null, "consulta_cuenta_completada");
				Require(Flag("available") && Flag("canEnter"), "cuenta_habilitada");
				// An existing character is accepted only on a reload run, and a new birth only on
				// a first run.
				if (Flag("hasCharacter"))
				{
					Require(reload, "personaje_preexistente_solo_en_recarga");
					// Kept so that the identity can be compared after the character re-enters.
					character = Number("characterId");
					await PressKey(Key.Key1);
				}
				else
				{
					Require(!reload, "nueva_partida_puede_elegir_nacimiento");
					Require(Offers().Any(o => !o.GetProperty("reserved").GetBoolean()), "nacimiento_real_disponible");
					await PressKey(Key.Key1);
					// Waits until the server marks an offer as reserved by this account and no
					// request is still pending.
					await Until(() => Offers().Any(o => o.GetProperty("reservedByMe").GetBoolean()) && playerPending == null, "reserva_confirmada_por_servidor");
					// Takes focus off the name field so that the next key press is not taken by
					// it.
					playerName.ReleaseFocus();
					await PressKey(Key.Key1);
					Require(agencyPanel == "nacer", "revision_del_nacimiento_en_interfaz");
					await PressKey(Key.Key4);
				}
				await Until(() => Playing && SelectedPerson() != null, "personaje_controlado_desde_cliente_instalado");
				if (character.HasValue)
					Require(Number("characterId") == character.Value, "misma_identidad_al_reingresar");
				// Read again after the comparison so the report holds the current id on both
				// branches.
				character = Number("characterId");
				Require(Selected == character && Following, "camara_y_control_del_personaje_propio");
				await Until(() => playerPending == null, "entrada_confirmada");
				await PressKey(Key.Key3);
				await Until(() => playerPending == null, "observacion_solicitada_por_interfaz");
			}
			else
			{
				Require(playerConnection == null, "espectador_sin_credencial_de_jugador");
				await Until(() => Frame != null, "mundo_obtenido_desde_servidor_real");
				Require(Frame.Summary.TestWorld, "espectador_en_mundo_aislado");
				Require(Frame.People.Any(p => p.Alive && p.Present), "habitantes_reales_visibles");
				// N and F must leave a person selected and followed, as the next check requires.
				await PressKey(Key.N);
				await PressKey(Key.F);
				Require(Selected != null && Following, "seguimiento_desde_interfaz");
			}
			Require(Frame.Summary.WorldId == expected, "identidad_del_mundo_correcta");
			verifiedWorld = Frame.Summary.WorldId;
			// Every prop and terrain slot must be loaded, and the artwork collections must have
			// exactly the counts checked here.
			Require(props.All(t => t != null) && terrain.All(t => t != null) && naturalArtwork.Count == 18 && ageArtwork.Count == 18 && infantSprites.Count == 6, "texturas_del_paquete_cargadas");
			firstMinute = Frame.Summary.Minute;
			firstSnapshots = Snapshots;
			// Both the snapshot count and the world minute must rise above the values taken just
			// before, which proves the clock is live.
			await Until(() => Snapshots > firstSnapshots && Frame.Summary.Minute > firstMinute, "reloj_y_snapshots_avanzan_en_directo");
			await Until(() => DrawnPeople > 0, "habitantes_dibujados_en_escena");
			// Waiting for FramePostDraw means the viewport texture holds a finished frame when it
			// is captured and when the drawn people are counted.
			await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
			capturedPeople = DrawnPeople;
			Require(GetViewport().GetTexture().GetImage().SavePng(capture) == Error.Ok, "captura_del_render_real");
			var (readySnapshots, readyMinute) = (Snapshots, Frame.Summary.Minute);
			// The READY report uses the same path with a ".ready.json" suffix. Its values are the
			// ones at this moment.
			File.WriteAllText(reportPath + ".ready.json", JsonSerializer.Serialize(Report("READY"), new JsonSerializerOptions { WriteIndented = true }));
			// The second wait needs a new snapshot and a later minute than when the ready file was
			// written, so the world must keep running after it exists.
			await Until(() => Snapshots > readySnapshots && Frame.Summary.Minute > readyMinute, "ambos_clientes_activos_simultaneamente");
			finalMinute = Frame.Summary.Minute;
			// A player leaves only outside combat, after the last request completes, and the run
			// waits until the server confirms the session has ended.
			if (playerOnly)
			{
				Require(!Flag("inCombat"), "salida_fuera_de_combate");
				await Until(() => playerPending == null, "ultima_peticion_completada");
				await PressKey(Key.J);
				await PressKey(Key.Key2);
				await Until(() => !Playing && !Flag("inSession"), "salida_confirmada_y_personaje_conservado");
			}
		}
		catch (Exception ex)
		{
			error = ex.ToString();
			GD.PrintErr(error);
		}
		finally
		{
			// Cleanup runs even after a failure. It sends "salir" only when the character is still
			// in play in a test world, not in combat and with no request pending.
			if (Playing && Flag("testWorld") && !Flag("inCombat") && playerPending == null)
			{
				SendPlayer("salir", 0, 0, 0, "");
				await Wait(2);
			}
			try
			{
				// The status is PASS_REAL_INSTALLED_CLIENT only if no exception was caught.
				File.WriteAllText(reportPath, JsonSerializer.Serialize(Report(error == null ? "PASS_REAL_INSTALLED_CLIENT" : "FAIL"), new JsonSerializerOptions { WriteIndented = true }));
			}
			catch (Exception ex)
			{
				// A report that cannot be written still counts as an error, so the exit code
				// becomes 1.
				error = ex.ToString();
				GD.PrintErr(error);
			}
			GetTree().Quit(error != null ? 1 : 0);
		}

		// The report reads the captured locals when it is called, so the READY and final files
		// each show their own moment. connectionError is filled only when the connection state is
		// "failed", and tableCapture only when the viewport is wider than it is tall.
		object Report(string status) => new Dictionary<string, object>
		{
			["status"] = status,
			["client"] = playerOnly ? "player" : "spectator_with_separate_player_sizing",
			["release"] = release,
			["identity"] = playerConnection == null ? "" : playerConnection.Identity,
			["connectionError"] = playerConnection == null || playerConnection.State != "failed" ? "" : playerConnection.Error,
			["browsing"] = playerConnection == null ? "" : playerConnection.Browsing,
			["debateStartLocked"] = playerConnection?.DebateStartLockChecked == true,
			["world"] = verifiedWorld,
			["character"] = character,
			["locale"] = LocalizeUi("scene_text"),
			["firstMinute"] = firstMinute,
			["finalMinute"] = finalMinute,
			["firstSnapshots"] = firstSnapshots,
			["finalSnapshots"] = Snapshots,
			["capturedPeople"] = capturedPeople,
			["filePeople"] = Frame?.People.Count ?? 0,
			["filePlayerName"] = PlayerName(),
			["filePlayerDescription"] = PlayerDescription(),
			["fileIdentityLine"] = IdentityLine(),
			["fileSheetLevels"] = CombatSheets(),
			["checks"] = checks,
			["tableCapture"] = (Screen.Size.X > Screen.Size.Y ? System.Environment.GetEnvironmentVariable("ZENVORIX_STARTUP_TABLE_CAPTURE") : "") ?? "",
			["releaseIntegrityOk"] = playerConnection?.ReleaseIntegrityOk == true,
			["error"] = error ?? ""
		};
		// Each call gets a new closure that shares the same checks list, so every result collects
		// in one report.
		void Require(bool ok, string name)
		{
			var closure = new db { checks = checks };
			ob(ok, name, ref closure);
		}
		// Returns the Tester's task so that callers can await each labelled condition against the
		// shared checks list.
		System.Threading.Tasks.Task Until(Func<bool> condition, string label) => new Tester { checks = checks, context = this }.receive(condition, label);
	}

	/// <summary>
	/// Spectator mode with a player account. The report page ({title, stateText}) is checked against
	/// the detail view, then overwritten with the result. The detail closes (Enter) and the character
	/// enters (J, a click on the first row), since a selection only acts in play; with
	/// --verify-journeys it then inscribes the glyph, so SubmitGlyph writes ui-strokes.json beside it.
	/// </summary>
	private async void StartPlayerVerification()
	{
		var report = Arg("--verify-player-report=");
		var checks = new List<string>();
		string error = null;
		try
		{
			await WaitFor(oi, "cuenta_recibida_por_http");
			await VerifyChoiceClarity(checks, report);
			// The last check written by VerifyChoiceClarity must end in "=ok", and its text
			// becomes the exception message. An empty list makes checks[^1] throw, and the catch
			// turns that into FAIL as well.
			if (!checks[^1].EndsWith("=ok", StringComparison.Ordinal)) throw new InvalidDataException(checks[^1]);
			await PressKey(Key.Enter);
			await PressKey(Key.J);
			// The click lands 10 and 15 pixels inside the first choice row.
			await Click(ChoiceRows.Position + new Vector2(10, 15));
			await WaitFor(ol, "personaje_en_juego");
			// The callback records each result in the same checks list.
			VerifySelectionAtCommit((ok, name) => Require(ok, name, checks));
			if (OS.GetCmdlineUserArgs().Contains("--verify-journeys"))
				await new Session { Glyphs = this, folder = Path.GetDirectoryName(Path.GetFullPath(report)), seen = "viaje" }.Run("dibujar");
		}
		catch (Exception ex)
		{
			error = ex.ToString();
			GD.PrintErr(error);
		}
		// The status is PASS only when nothing was caught, and the same condition sets the exit
		// code below.
		pd(report, new { status = error == null ? "PASS" : "FAIL", checks, error });
		GetTree().Quit(error == null ? 0 : 1);
	}

	/// <summary>
	/// Player only. Once the account is in, runs each line of the shared command file (see
	/// Session.Run) and writes session-client.json beside it.
	/// </summary>
	private async void StartSessionVerification()
	{
		// The full path gives an absolute folder, where the session writes its files.
		var input = Path.GetFullPath(Arg("--verify-session="));
		var session = new Session { Glyphs = this, folder = Path.GetDirectoryName(input) };
		var checks = new List<string>();
		string error = null;
		try
		{
			await WaitFor(() => HasAccount && playerPending == null, "cuenta_recibida_por_http");
			// TrimEntries strips a trailing '\r', and RemoveEmptyEntries drops blank lines, so
			// "a\r\n\r\nb" runs the two commands "a" and "b".
			foreach (var command in (await SessionCommandFile.ReadAsync(input)).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				// seen holds the index of the command that is about to run.
				session.seen = checks.Count.ToString();
				await session.Run(command);
				// A command is added only after it finishes, so a failing command is missing from
				// the list.
				checks.Add(command);
			}
		}
		catch (Exception ex)
		{
			error = ex.ToString();
			GD.PrintErr(error);
		}
		pd(Path.Combine(session.folder, "session-client.json"), new { status = error == null ? "PASS" : "FAIL", checks, error });
		GetTree().Quit(error == null ? 0 : 1);
	}
	private int AimedTargetLimit()
	{
		// A default JsonElement has kind Undefined, so an unknown sheet, or one without "targets",
		// gives a limit of 1.
		var sheet = CombatSheets().FirstOrDefault(s => s.GetProperty("id").GetInt64() == aimedSheet);
		return sheet.ValueKind == JsonValueKind.Object && sheet.TryGetProperty("targets", out var limit) ? limit.GetInt32() : 1;
	}

	/// <summary>
	/// Outside combat the round is 0.
	/// </summary>
	private long CombatRound => Flag("inCombat") ? playerAccount.GetProperty("combat").GetProperty("round").GetInt64() : 0;

	private long CombatTarget()
	{
		// combatTarget wraps around the enemy list, so with 3 enemies a value of 4 picks index 1.
		// With no enemies, Math.Max avoids a modulo by zero and ElementAtOrDefault returns 0,
		// which means no target.
		var enemies = playerAccount.GetProperty("combat").GetProperty("enemies").EnumerateArray().Select(v => v.GetInt64()).ToArray();
		return enemies.ElementAtOrDefault(combatTarget % Math.Max(1, enemies.Length));
	}

	/// <summary>
	/// Empty when no journey object has been received.
	/// </summary>
	private JsonElement[] CombatSheets() => Journey.ValueKind == JsonValueKind.Object ? Journey.GetProperty("sheets").EnumerateArray().ToArray() : [];
	private JsonElement[] CombatCatalogView() => Flag("inCombat") && playerAccount.GetProperty("combat").TryGetProperty("catalog", out var catalog) ? catalog.EnumerateArray().ToArray() : [];
	private string[] CombatQuickLabels()
	{
		var combat = playerAccount.GetProperty("combat");
		var seesTarget = CombatTarget() > 0;
		// Without server shortcuts, four fixed labels are shown, and the fourth says whether there
		// is a target.
		if (!combat.TryGetProperty("shortcuts", out var actions)) return ["1 Defender", "2 Retirarse", "3 Rendirse", seesTarget ? "4 Atacar" : "4 Sin objetivo"];
		// Shortcuts are numbered from 1, and attack entries read "Sin objetivo" when no target is
		// seen. A "4 Todas las acciones" entry is always added at the end.
		var result = actions.EnumerateArray().Select((shortcut, i) => $"{i + 1} {(!seesTarget && shortcut.GetString() is "atacar" or "forzar_atacar" ? "Sin objetivo" : ShortCombatLabel(shortcut.GetString()))}").Append("4 Todas las acciones").ToArray();
		return result;
	}

	/// <summary>
	/// Unlisted actions only get their first letter capitalised, so "defender" becomes "Defender".
	/// </summary>
	private static string ShortCombatLabel(string action) => action switch
	{
		"respirar" => "Aliento",
		"usar_objeto" => "Venda",
		"lanzar" => "Hechizo",
		"inscribir" => "Inscribir",
		"retirar" => "Retirarse",
		"rendirse" => "Rendirse",
		"forzar_atacar" => "Forzar ataque",
		"forzar_retirar" => "Forzar retirada",
		_ => char.ToUpperInvariant(action[0]) + action[1..],
	};

	private void SelectCombatAction(string action)
	{
		// A technique id must exist in the current catalog, and an unknown one is ignored. A
		// technique that needs a destination waits for a click through aimedCombatMove. Any other
		// technique is sent at once with the current target and body part.
		if (action.StartsWith("tecnica:", StringComparison.Ordinal))
		{
			var option = CombatCatalogView().FirstOrDefault(v => v.GetProperty("id").GetString() == action);
			if (option.ValueKind != JsonValueKind.Object) return;
			if (option.GetProperty("destination").GetBoolean())
			{
				aimedCombatMove = action;
				tacticsGroup = null;
				return;
			}
			SendPlayer("intencion", CombatTarget(), 0, 0, action, "desaparecer", false, CombatRound, null, combatParts[combatPart]);
			tacticsGroup = null;
			return;
		}
		if (action == "lanzar")
		{
			tacticsGroup = "magia";
			tacticsPage = 0;
			return;
		}
		if (action == "inscribir")
		{
			var combat = playerAccount.GetProperty("combat");
			// A reviewed inscription object in the combat state is ordered directly. Otherwise the
			// glyph editor opens so that one can be drawn.
			if (combat.TryGetProperty("inscription", out var reviewed) && reviewed.ValueKind == JsonValueKind.Object) CombatOrder("inscribir");
			else OpenGlyph();
			return;
		}
		if (action is "mover" or "correr")
		{
			aimedCombatMove = action;
			tacticsGroup = null;
			playerMessage = "Clic: destino solicitado. Tu cuerpo limita cuánto avanzas.";
		}
		else if (action is "atacar" or "forzar_atacar")
		{
			var target = CombatTarget();
			// With no enemy visible, the attack is not sent, and the menu stays open.
			if (target == 0)
			{
				playerMessage = "No ves a un objetivo.";
				return;
			}
			SendPlayer("intencion", target, 0, 0, action, "desaparecer", false, CombatRound, null, combatParts[combatPart]);
			tacticsGroup = null;
		}
		else CombatOrder(action);
	}

	private void CombatOrder(string kind, long target = 0, long sheet = 0, int x = 0, int y = 0, IEnumerable<long> targets = null)
	{
		// The order is sent only in combat, but the menu and aimed move are cleared in every case.
		// The body part is always "torso".
		if (Flag("inCombat")) SendPlayer("intencion", target, x, y, kind, "desaparecer", false, CombatRound, null, "torso", sheet, targets);
		tacticsGroup = null;
		aimedCombatMove = null;
	}

	private void UseAimedSpell(long target, int x, int y)
	{
		// The main target is removed from the extra list so it is not sent twice.
		var extra = aimedTargets.Where(id => id != target).ToArray();
		if (aimedCombatSpell) CombatOrder("lanzar", target, aimedSheet, x, y, extra);
		else SendPlayer("lanzar", target, x, y, "", "desaparecer", false, 0, null, "torso", aimedSheet, extra);
		// The aiming state is reset after every cast, so the next spell starts from nothing.
		aimedTargets.Clear(); aimedSheet = 0; aimedCombatSpell = false;
	}

	private void PickAimedSpell(long target, int x, int y)
	{
		// A spell with one target, or a click on empty ground (target 0), casts at once.
		if (AimedTargetLimit() <= 1 || target == 0)
		{
			aimedTargets.Clear();
			UseAimedSpell(target, x, y);
			return;
		}
		// Clicks toggle targets up to the limit. With a limit of 3, clicking A then B shows 2/3,
		// clicking A again shows 1/3, and a new target is ignored once 3 are picked.
		if (aimedTargets.Contains(target)) aimedTargets.Remove(target);
		else if (aimedTargets.Count < AimedTargetLimit()) aimedTargets.Add(target);
		playerMessage = $"Objetivos {aimedTargets.Count}/{AimedTargetLimit()} · Enter confirma · clic de nuevo quita";
	}

	private void ConfirmAimedSpell()
	{
		var self = SelectedPerson(); if (self == null) return;
		// With no picked target, the caster's own id is used. The position is always the caster's.
		UseAimedSpell(aimedTargets.FirstOrDefault(self.Id), (int)self.X, (int)self.Y);
	}

	private void SelectTactic(int number)
	{
		// Keys 1 to 4 map to 0 to 3 within a page of four, so page 1 and key 3 give index 6.
		var index = tacticsPage * 4 + number;
		switch (tacticsGroup)
		{
			case "magia":
				var sheets = CombatSheets();
				if (index >= sheets.Length) return;
				aimedSheet = sheets[index].GetProperty("id").GetInt64();
				aimedTargets.Clear();
				aimedCombatSpell = true;
				tacticsGroup = null;
				playerMessage = "Elige objetivos con clic. Enter: confirmar. Esc: cancelar.";
				break;
			default:
				var catalog = CombatCatalogView();
				if (catalog.Length > 0)
				{
					if (index >= catalog.Length) return;
					var option = catalog[index];
					// Unavailable entries show a message instead of acting.
					if (!option.GetProperty("available").GetBoolean()) { playerMessage = "Tu estado o tus medios no permiten esa acción ahora."; return; }
					SelectCombatAction(option.GetProperty("id").GetString());
					break;
				}
				// Used when the server sends no catalog. This list matches the five fallback
				// labels drawn by DrawTactics.
				var fallback = new[] { "defender", "esquivar", "respirar", "mover", "correr" };
				if (index >= fallback.Length) return;
				SelectCombatAction(fallback[index]);
				break;
		}
	}

	/// <summary>
	/// Returns true when the key is consumed here and false when other handlers should see it.
	/// </summary>
	private bool TacticsKey(InputEventKey key)
	{
		if (!Flag("inCombat")) return false;
		if (aimedCombatMove != null)
		{
			// While a destination is being aimed, every key is swallowed, and Esc cancels the aim.
			if (key.Keycode == Key.Escape) aimedCombatMove = null;
			return true;
		}
		if (tacticsGroup != null)
		{
			if (key.Keycode == Key.Escape) tacticsGroup = null;
			if (key.Keycode == Key.Q) tacticsPage = Math.Max(0, tacticsPage - 1);
			// R has no upper bound here, but DrawTactics clamps the page on the next draw.
			if (key.Keycode == Key.R) tacticsPage++;
			if (key.Keycode == Key.T) combatTarget++;
			var index = key.Keycode switch { Key.Key1 => 0, Key.Key2 => 1, Key.Key3 => 2, Key.Key4 => 3, _ => -1 };
			if (index >= 0) SelectTactic(index);
			return true;
		}
		// With the account, journal or glyph view open, or a spell being aimed, these shortcuts do
		// nothing.
		if (AccountOpen || journalOpen || glyphOpen || aimedSheet > 0) return false;
		if (key.Keycode == Key.M)
		{
			tacticsGroup = "magia";
			tacticsPage = 0;
			actionsOpen = false;
			return true;
		}
		if (key.Keycode == Key.O)
		{
			tacticsGroup = "maniobras";
			tacticsPage = 0;
			actionsOpen = false;
			return true;
		}
		if (key.Keycode == Key.V)
		{
			CombatOrder("usar_objeto");
			return true;
		}
		if (key.Keycode == Key.G)
		{
			OpenGlyph();
			return true;
		}
		return false;
	}

	private void DrawTactics()
	{
		if (!Flag("inCombat")) return;
		var target = CombatTarget();
		var person = Frame?.People.FirstOrDefault(p => p.Id == target);
		var beast = Frame?.Animals.FirstOrDefault(a => a.Id == target);
		var combat = playerAccount.GetProperty("combat");
		if (combat.TryGetProperty("remainingRealSeconds", out var remaining))
		{
			// The remaining time is shown with no decimals, next to the player's own order or "Sin
			// orden".
			var intention = combat.TryGetProperty("ownIntention", out var own) && own.ValueKind == JsonValueKind.String ? ShortCombatLabel(own.GetString()) : "Sin orden";
			Text(new Vector2(12, 249), $"Ronda {CombatRound} · {remaining.GetDouble():0}s · {intention}", Paper, 10);
		}
		var enemyName = person?.Name ?? (beast == null ? "ninguno" : beast.Species + (string.IsNullOrEmpty(beast.Cover) ? "" : " · " + beast.Cover));
		Text(new Vector2(12, 264), "T: " + enemyName + " · B: " + combatParts[combatPart].Replace('_', ' '), Gold, 10);
		var actions = "O: maniobras";
		if (CombatSheets().Length > 0) actions += " · M: magia";
		// V is offered only when the inventory holds "venda" with at least one whole unit.
		if (Journey.ValueKind == JsonValueKind.Object && Journey.GetProperty("inventory").EnumerateArray().Any(i => i.GetProperty("item").GetString() == "venda" && ClientMaterialQuantity.Parse(i.GetProperty("quantity")).HasWholeUnit)) actions += " · V: venda";
		Text(new Vector2(12, 279), aimedCombatMove == null ? actions : "Clic: destino · Esc: cancelar", Muted, 10);
		var focus = person != null ? person.Position : beast == null ? null : (Vector2?)new Vector2((float)beast.X, (float)beast.Y);
		// A red ring scaled by Zoom marks the current target, whether it is a person or an animal.
		if (focus.HasValue) DrawArc(ToScreen(focus.Value), 11f * Zoom, 0, Mathf.Tau, 20, new Color("d65858"), 1);
		if (tacticsGroup == null) return;
		Panel(new Rect2(64, 58, 512, 224));
		Text(new Vector2(80, 78), tacticsGroup == "magia" ? "HECHIZOS PREPARADOS" : "MANIOBRAS", Gold, 14);
		// The label order matches the indexing in SelectTactic: sheets for magic, the catalog if
		// it has entries, or else the five fallback actions.
		var labels = tacticsGroup == "magia"
			? CombatSheets().Select(s => s.GetProperty("effect").GetString() + " · " + s.GetProperty("manaPerTick").GetDouble().ToString("0.##") + " maná").ToArray()
			: CombatCatalogView().Length > 0
				? CombatCatalogView().Select(c => c.GetProperty("label").GetString() + (c.GetProperty("available").GetBoolean() ? "" : " · no disponible")).ToArray()
				: ["Defender", "Esquivar", "Recuperar aliento", "Moverse", "Correr"];
		// Nine labels allow pages 0 to 2. Math.Max keeps an empty list on page 0.
		tacticsPage = Math.Clamp(tacticsPage, 0, Math.Max(0, (labels.Length - 1) / 4));
		if (labels.Length == 0) Text(new Vector2(80, 119), "No llevas pergaminos preparados.", Paper, 11);
		for (var i = 0; i < 4 && tacticsPage * 4 + i < labels.Length; i++)
		{
			DrawRect(new Rect2(78, 98 + i * 30, 482, 26), new Color("283c36"), true);
			Text(new Vector2(84, 115 + i * 30), $"{i + 1}. {labels[tacticsPage * 4 + i]}", Paper, 11);
		}
		Text(new Vector2(80, 264), "Q/R: página · Esc: volver · El combate continúa", Muted, 10);
	}

	/// <summary>
	/// Width of a single line at the given size, measured with no width limit.
	/// </summary>
	private float TextWidth(string text, int size) => font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;

	private string FitText(string text, float width, int size)
	{
		if (TextWidth(text, size) <= width) return text;
		const string ellipsis = "…";
		// When even the ellipsis is too wide, nothing is drawn at all.
		if (TextWidth(ellipsis, size) > width) return "";
		// boundaries holds the start of each text element, so a prefix always keeps whole elements
		// and never splits an accent or an emoji.
		var boundaries = StringInfo.ParseCombiningCharacters(text);
		int low = 0, high = boundaries.Length;
		while (low < high)
		{
			// Rounding the midpoint up lets low = middle still make progress. low 0 leaves only
			// the ellipsis.
			var middle = (low + high + 1) / 2;
			var candidate = middle == boundaries.Length ? text : text[..boundaries[middle]];
			if (TextWidth(candidate + ellipsis, size) <= width) low = middle;
			else high = middle - 1;
		}
		var prefix = low == boundaries.Length ? text : text[..boundaries[low]];
		return prefix + ellipsis;
	}

	private IEnumerable<string> SplitTextToWidth(string text, float width, int size)
	{
		var current = "";
		var reader = StringInfo.GetTextElementEnumerator(text);
		while (reader.MoveNext())
		{
			var element = reader.GetTextElement();
			// Greedy wrapping by text element: a line is yielded before the element that would
			// overflow it. One element wider than the limit still gets its own line, because an
			// empty line always takes it.
			if (current.Length > 0 && TextWidth(current + element, size) > width)
			{
				yield return current;
				current = "";
			}
			current += element;
		}
		if (current.Length > 0) yield return current;
	}

	private string PlayerIdentityLine(Inhabitant self)
	{
		if (self == null) return "Esperando tu personaje…";
		const int nameSize = 11;
		const float width = 616;
		// La etapa es información propia esencial: siempre conserva espacio y la identidad acepta compresión.
		var suffix = FitText(" · " + LifeLabel(self) + " · " + Word("condition"), 500, nameSize);
		return FitText(self.Name, width - TextWidth(suffix, nameSize), nameSize) + suffix;
	}

	// The own character as the player HUD finds it, or else the followed person.
	private string IdentityLine() => PlayerIdentityLine(ownFrame?.People.FirstOrDefault(og) ?? SelectedPerson());
	/// <summary>
	/// Same lookup as IdentityLine. The result is null when there is neither an own character nor a
	/// selected person.
	/// </summary>
	private string PlayerName() => (ownFrame?.People.FirstOrDefault(og) ?? SelectedPerson())?.Name;
	private string PlayerDescription() => (ownFrame?.People.FirstOrDefault(og) ?? SelectedPerson()) is { } self ? LifeLabel(self) : null;
	/// <summary>
	/// The viewport rectangle, whose shape decides whether tableCapture is reported.
	/// </summary>
	private Rect2 Screen => GetViewportRect();

	private void VerifyTextLayout(Action<bool, string> check)
	{
		// A name of 180 'W's with no spaces must be cut, end with the ellipsis and fit in 470
		// pixels.
		var longWord = new string('W', 180);
		var fitted = FitText(longWord, 470, 11);
		check(fitted.EndsWith('…') && TextWidth(fitted, 11) <= 470, "rotulo_se_ajusta_por_pixeles_y_conserva_elipsis");
		// Short text comes back unchanged, and a width of 0 gives an empty string.
		check(FitText("Hola", 470, 11) == "Hola" && FitText("Hola", 0, 11) == "", "texto_breve_sin_cambios_y_ancho_nulo_sin_desbordar");
		// Accented letters and emoji must wrap within 466 pixels and join back to the exact input.
		var unicode = string.Concat(Enumerable.Repeat("Á🙂", 120));
		var wrapped = SplitTextToWidth(unicode, 466, 11).ToArray();
		check(string.Concat(wrapped) == unicode && wrapped.All(s => TextWidth(s, 11) <= 466), "palabra_larga_se_reparte_sin_perder_acentos_o_unicode");
		check(ChoiceDetailLines(longWord).All(s => TextWidth(s, 11) <= 466), "detalle_no_desborda_por_palabra_sin_espacios");
		// A 150-character name must not push the life stage out, so the line must fit 616 pixels
		// and still contain "Bebé".
		var identity = PlayerIdentityLine(new Inhabitant { Name = new string('W', 150), Age = 0.6, ApparentStage = "bebe" });
		check(TextWidth(identity, 11) <= 616 && identity.Contains("Bebé", StringComparison.Ordinal), "nombre_largo_no_oculta_la_etapa_propia");
	}
}

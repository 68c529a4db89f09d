/*
 * Small static and instance helpers for the Spectator node. They cover mapping points into a
 * drawing rectangle, stamping polyline segments into grid cells, turning key presses into Godot
 * input events, guard predicates that mostly wait for no pending player action, and formatting
 * JSON elements into text. Other helpers interpolate polylines, write JSON files through a
 * temporary file, read user command-line arguments and measure the opaque height of an image. The
 * structs at the end carry the shared state that the helpers receive by ref.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Zenvorix.Spectator;

public partial class Spectator : Node2D
{
	/// <summary>
	/// Scales a point from the a.size space into a.rect; with size (100,50) and a rect at (10,10)
	/// of size (200,100), the point (50,25) maps to (110,60).
	/// </summary>
	private static Vector2 ny(float x, float y, ref ck a) =>
		a.rect.Position + new Vector2(x, y) / a.size * a.rect.Size;

	private static void nz(Vector2[] points, ref cq a)
	{
		for (var i = 1; i < points.Length; i++)
		{
			var from = points[i - 1];
			var to = points[i];
			// The segment's bounding box is padded by one cell and clamped to the region, so from
			// (2.5,3) to (4,3) covers x 1..5 and y 2..4; arrays with fewer than two points stamp
			// nothing.
			var left = Math.Max(0, Mathf.FloorToInt(Math.Min(from.X, to.X) - 1f));
			var top = Math.Max(0, Mathf.FloorToInt(Math.Min(from.Y, to.Y) - 1f));
			var right = Math.Min(a.region.Width - 1, Mathf.CeilToInt(Math.Max(from.X, to.X) + 1f));
			var bottom = Math.Min(a.region.Height - 1, Mathf.CeilToInt(Math.Max(from.Y, to.Y) + 1f));
			for (var y = top; y <= bottom; y++)
			for (var x = left; x <= right; x++)
			{
				// The a.river column never receives a segment.
				if (x == a.river) continue;
				var cell = new Vector2I(x, y);
				// Lists are created on first use; stamping the same points again adds duplicate
				// entries.
				if (!a.stamps.TryGetValue(cell, out var segments))
					a.stamps.Add(cell, segments = new List<(Vector2, Vector2)>());
				segments.Add((from, to));
			}
		}
	}

	/// <summary>
	/// A failing check throws with its name as the message and is not recorded, so only passed
	/// names reach a.checks.
	/// </summary>
	private static void ob(bool ok, string name, ref db a)
	{
		if (!ok) throw new InvalidDataException(name);
		a.checks.Add(name);
	}

	private static void oc(bool value, string name, ref dc a)
	{
		if (!value) throw new InvalidDataException(name);
		a.checks.Add(name);
	}

	/// <summary>
	/// Simulates one key tap by sending a press and then a release, awaiting Sleep(0.08) after
	/// each; pg does the same.
	/// </summary>
	private async Task oh(Key key)
	{
		Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
		await Sleep(0.08);
		Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
		await Sleep(0.08);
	}

	private bool og(Inhabitant p) => p.Id == Number("characterId");
	private bool oi() => Frame != null && HasAccount;
	/// <summary>
	/// Esta compra solo se prueba cuando esa reserva ya es tuya.
	/// </summary>
	private bool oj() =>
		Offers().Any(o => o.GetProperty("reservedByMe").GetBoolean()) && playerPending == null;
	/// <summary>
	/// Las pruebas que cambian la escena se detienen mientras la partida esté en
	/// pausa.
	/// </summary>
	private bool ol() => Playing;
	private bool om() => playerPending == null;

	/// <summary>
	/// Pedir un contrato cruza tick y red: no debe competir con otra acción.
	/// </summary>
	private bool oo() => playerPending == null;
	private bool op() => playerPending == null;
	/// <summary>
	/// This guard requires the actions panel to be closed as well as no pending player action.
	/// </summary>
	private bool oq() => !actionsOpen && playerPending == null;
	private bool os() => Word("afterSleep") == "npc" && playerPending == null;
	private bool ot() => Word("afterSleep") == "desaparecer" && playerPending == null;
	private bool ou() => !Playing;

	private bool ov() => Frame != null;

	/// <summary>
	/// Turns a JSON array of integer arrays into a jagged array; any non-array or non-integer
	/// element throws.
	/// </summary>
	internal static int[][] ow(JsonElement value) =>
		value.EnumerateArray()
			.Select(e => e.EnumerateArray().Select(n => n.GetInt32()).ToArray())
			.ToArray();

	/// <summary>
	/// The " · quality" suffix is added only when the element has a quality property.
	/// </summary>
	private string Line(JsonElement v) =>
		$"{v.GetProperty("item").GetString()}: {MaterialText(v.GetProperty("quantity"))}" +
		(v.TryGetProperty("quality", out var q) ? " · " + q.GetString() : "");

	private string oz(JsonElement v) =>
		$"{v.GetProperty("kind").GetString()} · {v.GetProperty("item").GetString()} · {MoneyText(v.GetProperty("principal"))} monedas · " +
		v.GetProperty("state").GetString();

	/// <summary>Relieve curvo sobre una poligonal serverside: interpolación, no API de runtime.</summary>
	internal static IEnumerable<Vector2> Write(params Vector2[] vertices) =>
		Enumerable.Take(vertices, vertices.Length - 1).SelectMany(
			(a, i) => Enumerable.Range(0, 9).Select(j => a.Lerp(vertices[i + 1], j / 8f)));

	/// <summary>
	/// Identical to Write: each segment yields 9 points at steps of j/8, so shared vertices repeat
	/// and three vertices give 18 points.
	/// </summary>
	internal static IEnumerable<Vector2> pc(params Vector2[] vertices) =>
		Enumerable.Take(vertices, vertices.Length - 1).SelectMany(
			(a, i) => Enumerable.Range(0, 9).Select(j => a.Lerp(vertices[i + 1], j / 8f)));

	internal static void pd(string path, object value)
	{
		// Writing to path + ".tmp" first means the target is replaced only after the full text has
		// been written.
		var temporal = path + ".tmp";
		File.WriteAllText(temporal, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
		File.Move(temporal, path, true);
	}
	/// <summary>
	/// Returns the text after the prefix from the first matching user argument, for example "5" for
	/// prefix "--x=" and argument "--x=5"; returns "" when none matches.
	/// </summary>
	internal static string Arg(string prefix) =>
		OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith(prefix, StringComparison.Ordinal))?.Substring(prefix.Length) ?? "";

	private async Task pg(Key key)
	{
		Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
		await Sleep(0.08);
		Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
		await Sleep(0.08);
	}

	private void pu(float left, float top, float right, float bottom, ref et a)
	{
		// Empty or inverted rectangles are skipped instead of being drawn.
		if (right <= left || bottom <= top) return;
		DrawRect(new Rect2(left, top, right - left, bottom - top), a.ink);
	}

	/// <summary>
	/// Unlike ob and oc, this records failed checks too and never throws.
	/// </summary>
	private static void pw(bool ok, string name, ref ex a) => a.measured.Add((ok, name));

	/// <summary>
	/// Reads the data as 4 bytes per pixel with alpha at offset 3, finds the first and last rows
	/// holding alpha above 127, and scales that row span to size.Y.
	/// </summary>
	internal static float pz(Image image, Vector2 size)
	{
		var data = image.GetData();
		var limit = image.GetHeight();
		var trim = 0;
		for (var y = 0; y < image.GetHeight(); y++)
		for (var x = 0; x < image.GetWidth(); x++)
			if (data[(y * image.GetWidth() + x) * 4 + 3] > 127) { limit = Math.Min(limit, y); trim = Math.Max(trim, y + 1); }
		// Opaque rows 10..41 in a 64-row image give 32 * size.Y / 64; when no pixel is opaque, the
		// result is -size.Y.
		return (trim - limit) * size.Y / image.GetHeight();
	}

	private record TradeRow(string Kind, string Key, long Id, string Label, ClientMaterialQuantity Quantity);

	private record FamilyRow(string Kind, long Id, string Label);
	private sealed record ObservedBubble(long Person, string Text, bool Speech, double Until);
	/// <summary>
	/// These structs are passed by ref to the helpers above, and their lists and dictionary must
	/// already exist before those helpers add to them.
	/// </summary>
	private struct ck { public Rect2 rect; public Vector2 size; }
	private struct cq { public Region region; public int river; public Dictionary<Vector2I, List<(Vector2, Vector2)>> stamps; }
	private struct db { public List<string> checks; }
	private struct dc { public List<string> checks; }
	private struct et { public Color ink; }
	private struct ex { public List<(bool ok, string name)> measured; }
}

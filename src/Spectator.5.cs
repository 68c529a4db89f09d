/*
 * Paints the procedural 32-pixel-grid tile textures for the land outside the town and draws the
 * exterior map from them, followed by the selected inhabitant's life panel and its text helpers.
 * LoadExteriorArt must run before drawing, because DrawExteriorTile indexes the ground, water,
 * bank and plaza-edge arrays it fills. PrepareExterior runs per frame before tiles are drawn. It
 * rebuilds the trail textures only when the region, river, bridge or town position changes. It
 * also clears the groundStyles cache that TerrainStyle fills whenever biomes or region geometry
 * change.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvorix.Spectator;

public sealed partial class Spectator
{
	void LoadExteriorArt()
	{
		// Eight variants of every ground type and of the water; DrawExteriorTile picks one per
		// tile with ArtPattern(x, y) % 8.
		for (var variant = 0; variant < 8; variant++)
		{
			for (var type = 0; type < ExteriorColors.Length; type++)
				exteriorGround[type, variant] = PaintExteriorGround(ExteriorColors[type], variant);
			exteriorWater[variant] = PaintChannel(variant);
		}
		westBank = PaintBank(false);
		eastBank = PaintBank(true);
		// Plaza edges are cut from the fourth terrain texture, rescaled with nearest-neighbour so
		// its pixels stay sharp at tile size.
		using var paving = terrain[3].GetImage();
		paving.Convert(Image.Format.Rgba8);
		paving.Resize(ValdeluzTilePixels, ValdeluzTilePixels, Image.Interpolation.Nearest);
		// The index is a side bitmask (1 top, 2 right, 4 bottom, 8 left) matching the mask
		// DrawExteriorTile builds around a plaza centre.
		for (var sides = 0; sides < plazaEdges.Length; sides++)
			plazaEdges[sides] = PaintPlazaEdge(paving, sides);
	}

	static Texture2D PaintExteriorGround(Color[] palette, int variant)
	{
		using var image = Image.CreateEmpty(ValdeluzTilePixels, ValdeluzTilePixels, false, Image.Format.Rgba8);
		image.Fill(palette[0]);
		// Each stone is a 3-row bar with a 2-row bar one pixel narrower and inset underneath,
		// giving a rounded lower edge; left spans 1..25, top 1..26, width 4..12 cut at the tile
		// edge.
		for (var stone = 0; stone < 10; stone++)
		{
			var value = ArtPattern(variant * 19 + stone, 67);
			var left = 1 + (value & 31) % 25;
			var top = 1 + (value >> 6) % 26;
			var width = Math.Min(4 + (value >> 16) % 9, ValdeluzTilePixels - left);
			// Stone colour sits about halfway between the base and either the second or third
			// palette entry, so the palette needs at least four colours.
			var color = palette[0].Lerp(palette[1 + (value >> 12) % 2], 0.48f);
			image.FillRect(new Rect2I(left, top, width, 3), color);
			image.FillRect(new Rect2I(left + 1, top + 3, Math.Max(1, width - 2), 2), color);
		}
		for (var grass = 0; grass < 12; grass++)
		{
			var value = ArtPattern(variant * 31 + grass, 31);
			// Tufts land in 2..28 on both axes, leaving room for the pixel painted one row above
			// on every third tuft.
			var x = 2 + value % 27;
			var y = 2 + (value >> 7) % 27;
			image.FillRect(new Rect2I(x, y + 1, 3, 1), palette[1]);
			image.SetPixel(x + 1, y, palette[2]);
			if (grass % 3 == 0) image.SetPixel(x, y - 1, palette[3]);
		}
		return ImageTexture.CreateFromImage(image);
	}

	static Texture2D PaintChannel(int variant)
	{
		using var image = Image.CreateEmpty(ValdeluzTilePixels, ValdeluzTilePixels, false, Image.Format.Rgba8);
		image.Fill(new Color("315a5b"));
		for (var row = 0; row < ValdeluzTilePixels; row++)
		{
			// sway is -1, 0 or 1 and changes every three rows; both banks move by the same sway,
			// so the channel meanders instead of narrowing.
			var sway = ArtPattern(row / 3, variant) % 3 - 1;
			for (var bank = 0; bank < 5; bank++)
			{
				// The two outermost bank pixels are darker than the three inner ones.
				var color = bank < 2 ? new Color("213f43") : new Color("3b6260");
				image.SetPixel(Math.Clamp(bank + sway, 0, 31), row, color);
				// Mirror of the left bank: bank 0 lands on column 31 shifted by sway, e.g. sway 1
				// puts bank 0 at column 31 clamped.
				image.SetPixel(31 - Math.Clamp(bank - sway, 0, 31), row, color);
			}
		}
		for (var stream = 0; stream < 5; stream++)
		{
			var value = ArtPattern(stream, variant);
			var x = 8 + value % 12;
			var root = 2 + (value >> 5) % 27;
			image.FillRect(new Rect2I(x, root, 3 + (value >> 11) % 5, 1), stream % 2 == 0 ? new Color("487676") : new Color("3a686b"));
		}
		return ImageTexture.CreateFromImage(image);
	}

	/// <summary>
	/// Only a strip from the shore side is set, so the ground drawn beneath stays visible; eastBank
	/// is painted from the left because its shore faces the river to its west.
	/// </summary>
	static Texture2D PaintBank(bool shoreAtLeft)
	{
		using var image = Image.CreateEmpty(ValdeluzTilePixels, ValdeluzTilePixels, false, Image.Format.Rgba8);
		for (var row = 0; row < ValdeluzTilePixels; row++)
		{
			// Strip width is 7..10 pixels and changes every three rows.
			var height = 7 + ArtPattern(row / 3, 94) % 4;
			for (var depth = 0; depth < height; depth++)
			{
				var x = shoreAtLeft ? depth : 31 - depth;
				var color = depth < 3 ? new Color("534e3f") : new Color("786c50");
				// Beyond depth 4 roughly one pixel in nine becomes a lighter speck.
				if (depth > 4 && ArtPattern(x, row) % 9 == 0) color = new Color("8f815d");
				image.SetPixel(x, row, color);
			}
		}
		return ImageTexture.CreateFromImage(image);
	}
	static Texture2D PaintPlazaEdge(Image paving, int sides)
	{
		using var image = Image.CreateEmpty(ValdeluzTilePixels, ValdeluzTilePixels, false, Image.Format.Rgba8);
		for (var y = 0; y < ValdeluzTilePixels; y++)
		for (var x = 0; x < ValdeluzTilePixels; x++)
		{
			// distance is the pixel's gap to the nearest flagged side; with no side flagged it
			// stays at tile size, so mask 0 gives a full paving tile.
			var distance = ValdeluzTilePixels;
			if ((sides & 1) != 0) distance = Math.Min(distance, y);
			if ((sides & 2) != 0) distance = Math.Min(distance, 31 - x);
			if ((sides & 4) != 0) distance = Math.Min(distance, 31 - y);
			if ((sides & 8) != 0) distance = Math.Min(distance, x);
			var feather = ArtPattern(x / 3, y / 3) % 3;
			// The middle twelve pixels of each side, within five pixels of it, are always paved so
			// the plaza meets the streets without a ragged gap.
			var border = (y >= 10 && y <= 21 && (x < 5 || x > 26)) || (x >= 10 && x <= 21 && (y < 5 || y > 26));
			// Within four pixels of a flagged side, pixels become mortar when distance exceeds the
			// 0..2 feather, else stay empty; e.g. distance 2 with feather 2 is left blank, with
			// feather 1 it is mortar.
			if (distance >= 4 || border) image.SetPixel(x, y, paving.GetPixel(x, y));
			else if (distance >= feather + 1) image.SetPixel(x, y, StoneMortar);
		}
		return ImageTexture.CreateFromImage(image);
	}

	void PrepareExterior(ObserverFrame frame, TownView? town)
	{
		var region = frame.Region;
		var biomes = frame.Territories;
		// Territories are compared by biome and rectangle; any change invalidates every cached
		// terrain blend.
		if (knownBiomes.Count != biomes.Count || !knownBiomes.Zip(biomes).All(pair => pair.First.Biome == pair.Second.Biome && pair.First.X == pair.Second.X && pair.First.Y == pair.Second.Y && pair.First.Width == pair.Second.Width && pair.First.Height == pair.Second.Height))
		{
			knownBiomes = biomes;
			groundStyles.Clear();
		}
		// The key covers everything trails depend on; an unchanged key means the existing trail
		// textures are still valid.
		var landscape = (region.Id, region.Width, region.Height, region.RiverX, region.BridgeY, town is null ? new Vector2I?() : new Vector2I(town.X, town.Y));
		if (submittedLandscape == landscape) return;
		// Only region identity, size or river position affect TerrainStyle, so a moved bridge or
		// town rebuilds trails but keeps cached blends; the first call always clears.
		if (submittedLandscape is not (var regionId, var width, var height, var riverX, _, _) || regionId != region.Id || width != region.Width || height != region.Height || riverX != region.RiverX) groundStyles.Clear();
		submittedLandscape = landscape;
		exteriorTrail.Clear();
		// With the river on a map edge or the bridge off the map no trail is laid, and
		// exteriorTrail stays empty.
		if (region.RiverX <= 0 || region.RiverX >= region.Width - 1 || region.BridgeY < 0 || region.BridgeY >= region.Height)
			return;
		var river = region.RiverX;
		var stamps = new Dictionary<Vector2I, List<(Vector2 A, Vector2 B)>>();
		void Leg(Vector2[] points)
		{
			// Each segment is sampled at eight points with t from 0 to 7/8; the final point of a
			// leg is not sampled itself.
			for (var index = 0; index + 1 < points.Length; index++)
				for (var step = 0; step < 8; step++)
				{
					var t = step / 8f;
					var point = points[index] + (points[index + 1] - points[index]) * t;
					// Points are in tiles; adding 0.5 puts tile boundaries halfway between tile
					// centres, so a point at 0.4 falls in tile 0 and one at 0.6 in tile 1.
					var podX = (int)Math.Floor(point.X + 0.5f);
					var podY = (int)Math.Floor(point.Y + 0.5f);
					if (podX < 0 || podX >= region.Width || podY < 0 || podY >= region.Height || podX == region.RiverX) continue;
					Vector2 start = new(points[index].X, points[index].Y);
					Vector2 end = new(points[index + 1].X, points[index + 1].Y);
					// local is the sample's position inside its tile on a 0..1 scale; within 0.25
					// of an edge the neighbouring tile, or the diagonal one near a corner, also
					// receives the segment so the trail's width is not cut at the border.
					Vector2 local = point + new Vector2(0.5f, 0.5f) - new Vector2(podX, podY);
					// The segment is stored relative to the centre of the sampled tile, the
					// coordinates PaintTrail measures from.
					var segment = (start - new Vector2(podX, podY), end - new Vector2(podX, podY));
					foreach (var pod in new[] { new Vector2I(podX, podY), new(podX + (local.X < 0.25f ? -1 : local.X > 0.75f ? 1 : 0), podY + (local.Y < 0.25f ? -1 : local.Y > 0.75f ? 1 : 0)) })
					{
						if (pod.X < 0 || pod.X >= region.Width || pod.Y < 0 || pod.Y >= region.Height || pod.X == region.RiverX) continue;
						if (!stamps.TryGetValue(pod, out var list)) stamps[pod] = list = [];
						// A tile can receive the same segment many times; PaintTrail keeps the
						// minimum distance, so repeats do not change the image.
						list.Add(segment);
					}
				}
		}
		// The bridge crossing runs five tiles each side of the river with a slight tilt of 0.15
		// tiles per side.
		Leg([new(river - 5, region.BridgeY - 0.15f), new(river, region.BridgeY), new(river + 5, region.BridgeY + 0.15f)]);
		// Town roads are added only when the town lies more than thirteen tiles west of the river;
		// the first ends where the bridge crossing begins.
		if (town is { } at && at.X + 13 < river)
		{
			Vector2 hub = new(at.X, at.Y);
			Leg([hub + new Vector2(4, 0), hub + new Vector2(9, .25f), hub + new Vector2(14, 2.3f), hub + new Vector2(18, 4.5f), new(river - 5, region.BridgeY - .15f)]);
			Leg([hub + new Vector2(3, 3), hub + new Vector2(4.5f, 3.2f), hub + new Vector2(5.9f, 2.4f), hub + new Vector2(6.7f, .1f)]);
			Leg([hub - new Vector2(4, 0), hub - new Vector2(6.7f, .7f), hub - new Vector2(8.5f, 4.3f), hub - new Vector2(9.1f, 8.6f), hub - new Vector2(12.7f, 13.2f), hub - new Vector2(13.2f, 16)]);
		}
		foreach (var (position, segments) in stamps)
		{
			var trail = PaintTrail(position, segments);
			// Tiles whose stamps paint no pixel return null and get no entry.
			if (trail is not null) exteriorTrail.Add(position, trail);
		}
	}
	static Texture2D PaintTrail(Vector2I position, List<(Vector2 A, Vector2 B)> segments)
	{
		using var image = Image.CreateEmpty(ValdeluzTilePixels, ValdeluzTilePixels, false, Image.Format.Rgba8);
		Vector2 origin = new(-.5f, -.5f);
		var laid = false;
		for (var y = 0; y < ValdeluzTilePixels; y++)
		for (var x = 0; x < ValdeluzTilePixels; x++)
		{
			// Pixel centres map to -0.5..0.5 tile units, matching the tile-centred segment
			// coordinates.
			var point = origin + new Vector2(x + .5f, y + .5f) / ValdeluzTilePixels;
			var distance = float.PositiveInfinity;
			foreach (var segment in segments)
			{
				var delta = segment.B - segment.A;
				var amount = Math.Clamp((point - segment.A).Dot(delta) / delta.LengthSquared(), 0f, 1f);
				// Squared distance to the segment, using the clamped projection onto it.
				distance = Math.Min(distance, point.DistanceSquaredTo(segment.A + delta * amount));
			}
			var worldX = position.X * ValdeluzTilePixels + x;
			var worldY = position.Y * ValdeluzTilePixels + y;
			// Noise uses world pixel positions in 2x2 blocks, so speckle and edge wobble continue
			// across tile borders.
			var noise = ArtPattern(worldX / 2, worldY / 2);
			// Half-width is 0.235 tile units adjusted by -0.024..0.024; e.g. noise % 5 == 4 gives
			// 0.259.
			var radius = .235f + (noise % 5 - 2) * .012f;
			if (distance > radius * radius) continue;
			// The outer 0.045 of the radius uses edge colour 3; inside, noise % 29 == 0 gives
			// colour 4, else noise % 9 == 0 gives colour 2, otherwise colour 0.
			var palette = distance > (radius - .045f) * (radius - .045f) ? 3 : noise % 29 == 0 ? 4 : noise % 9 == 0 ? 2 : 0;
			image.SetPixel(x, y, PathColors[palette]);
			laid = true;
		}
		return laid ? ImageTexture.CreateFromImage(image) : null;
	}
	static Ground ExteriorBiome(ObserverFrame frame, int x, int y)
	{
		// The first territory in list order containing the tile wins; tiles outside all
		// territories, or unknown biome names, become Meadow.
		var biome = frame.Territories.Find(t => x >= t.X && y >= t.Y && x - t.X < t.Width && y - t.Y < t.Height)?.Biome;
		return biome switch
		{
			"bosque_templado" => Ground.Woodland,
			"colinas" => Ground.Hill,
			"humedal" => Ground.Marsh,
			_ => Ground.Meadow
		};
	}
	void DrawExteriorTile(ObserverFrame frame, TownView? valdeluz, int x, int y)
	{
		// Both corners are rounded before the size is taken, so neighbouring tiles share edges
		// without seams.
		var tile = new Rect2(ToScreen(new Vector2(x - .5f, y - .5f)).Round(), ToScreen(new Vector2(x + .5f, y + .5f)).Round() - ToScreen(new Vector2(x - .5f, y - .5f)).Round());
		var region = frame.Region;
		var variant = (int)ArtPattern(x, y) % 8;
		// River tiles show only water, plus the bridge on the bridge row; no ground, plaza or
		// trail is drawn there.
		if (x == region.RiverX) { DrawTextureRect(exteriorWater[variant], tile, false); if (y == region.BridgeY) DrawBridge(tile); return; }
		var style = TerrainStyle(frame, x, y);
		// Tiles darken by up to 4.5% in 4x4-tile blocks to break up repetition.
		var contrast = 1f - .045f * (ArtPattern(x / 4, y / 4) % 9) / 8f;
		DrawTextureRect(exteriorGround[(int)style.Base, variant], tile, false, new Color(contrast, contrast, contrast, 1f));
		if (style.Blend > 0)
			DrawTextureRect(exteriorGround[(int)style.Secondary, variant], tile, false, new Color(1, 1, 1, style.Blend));
		if (Math.Abs(x - region.RiverX) is 1 && region.RiverX >= 0 && region.RiverX < region.Width) DrawTextureRect(x < region.RiverX ? westBank : eastBank, tile, false);
		if (InValdeluz(valdeluz, x, y)) DrawValdeluzMeadow(valdeluz, x, y, tile);
		// A plaza returns early, so trails and street paths never draw over it; the mortar colour
		// is tinted by ValdeluzStone too.
		if (frame.Summary.Settlements.Find(town => IsPlaza(town, x, y)) is { } plaza)
		{
			// Tiles north of the centre feather their top edge, east their right, and so on; e.g.
			// the north-west corner gets 1 | 8 = 9.
			var sides = (y < plaza.Y ? 1 : y > plaza.Y ? 4 : 0) | (x < plaza.X ? 8 : x > plaza.X ? 2 : 0);
			DrawTextureRect(plazaEdges[sides], tile, false, ValdeluzStone);
			return;
		}
		if (exteriorTrail.TryGetValue(new(x, y), out var trail)) DrawTextureRect(trail, tile, false);
		if (TerritoryAt(x, y))
		{
			// Neighbour bits use the same order as the plaza mask: 1 north, 2 east, 4 south, 8
			// west.
			var mask = (TerritoryAt(x, y - 1) ? 1 : 0) | (TerritoryAt(x + 1, y) ? 2 : 0) | (TerritoryAt(x, y + 1) ? 4 : 0) | (TerritoryAt(x - 1, y) ? 8 : 0);
			DrawTextureRect(PathTile(mask, variant), tile, false);
		}
		// Territory paths are the Valdeluz street plan, laid out relative to the town centre.
		bool TerritoryAt(int column, int row) => valdeluz != null && HasValdeluzPath(column - valdeluz.X, row - valdeluz.Y);
	}

	(Ground Base, Ground Secondary, float Blend) TerrainStyle(ObserverFrame frame, int x, int y)
	{
		var position = new Vector2I(x, y);
		// Results are cached per tile until PrepareExterior clears groundStyles.
		if (groundStyles.TryGetValue(position, out var cached)) return cached;
		var region = frame.Region;
		var baseGround = ExteriorBiome(frame, x, y);
		cached = (baseGround, baseGround, 0f);
		// Neighbours are checked north, south, west, east at distance 1 before distance 2; the
		// first differing biome is blended at 0.38, or 0.14 if two tiles away; river-column tiles
		// are skipped as horizontal neighbours.
		for (var distance = 1; distance <= 2; distance++)
		{
			var neighbour = baseGround;
			if (y >= distance) neighbour = ExteriorBiome(frame, x, y - distance);
			if (neighbour == baseGround && y + distance < region.Height) neighbour = ExteriorBiome(frame, x, y + distance);
			if (neighbour == baseGround && x >= distance && x - distance != region.RiverX) neighbour = ExteriorBiome(frame, x - distance, y);
			if (neighbour == baseGround && x + distance < region.Width && x + distance != region.RiverX) neighbour = ExteriorBiome(frame, x + distance, y);
			if (neighbour != baseGround)
			{
				cached = (baseGround, neighbour, distance == 1 ? .38f : .14f);
				break;
			}
		}
		// Past 8192 entries results are still returned but recomputed on every call.
		if (groundStyles.Count < 8192) groundStyles.Add(position, cached);
		return cached;
	}

	/// <summary>
	/// The plaza is the 3x3 block centred on the town.
	/// </summary>
	static bool IsPlaza(TownView town, int x, int y) => Math.Abs(town.X - x) <= 1 && Math.Abs(town.Y - y) <= 1;

	void DrawBridge(Rect2 tile)
	{
		// The bridge is drawn on a 32-unit grid scaled to the tile, so it fits any zoom.
		var unit = tile.Size / 32;
		void Mark(int x, int y, int w, int h, string color) => DrawRect(new Rect2(tile.Position + new Vector2(x, y) * unit, new Vector2(w, h) * unit), new Color(color));
		Mark(0, 4, 32, 25, "39352a");
		Mark(0, 5, 32, 22, "9a784e");
		for (var z = 8; z < 26; z += 4) Mark(0, z, 32, 1, "705840");
		Mark(0, 4, 32, 2, "b3945f");
		Mark(0, 26, 32, 2, "6d5138");
		// Four posts, one near each corner of the deck.
		Mark(2, 2, 4, 6, "594732");
		Mark(26, 2, 4, 6, "594732");
		Mark(2, 24, 4, 6, "594732");
		Mark(26, 24, 4, 6, "594732");
	}

	/// <summary>
	/// The lamp sits two tiles west of the river and one above the bridge; the bounds keep that
	/// position at column and row 1 or more.
	/// </summary>
	static Vector2? CrossingLamp(Region region) => region.RiverX < 3 || region.RiverX >= region.Width - 1 || region.BridgeY < 2 || region.BridgeY >= region.Height ? null : new Vector2(region.RiverX - 2, region.BridgeY - 1);

	void DrawLife()
	{
		if(SelectedPerson() is not {} p) return;
		Panel(new(14,44,362,225)); Text(new(28,66),p.Name,Gold,16);
		var town=Frame?.Summary.Settlements.FirstOrDefault(t=>t.Id==p.TownId);
		// Rows are cut to 48 characters; the first two draw in Paper, the rest in Muted.
		string[] rows=[p.Race+" · "+(town?.Name??"Sin poblado"),ActivityText(p),"Madre: "+Name(p.MotherId),"Padre: "+Name(p.FatherId),"Pareja: "+Name(p.PartnerId),"Hogar: "+(p.Systems.HomeHouseId is null?"sin vivienda asignada":"vivienda "+p.Systems.HomeHouseId)];
		for(var i=0;i<rows.Length;i++)Text(new(28,86+i*19),Short(rows[i],48),i<2?Paper:Muted,11);
		// Only the first aspiration without a completion minute is shown.
		if(p.Aspirations.FirstOrDefault(g=>g.CompletedMinute is null) is {} ambition)
			Text(new(28,211),Short("Aspira a: "+Readable(ambition.Kind)+" "+Readable(ambition.Subject),46),Gold,11);
		// Children are counted among people in the current frame only, and show 0 when there is no
		// frame.
		var children=Frame?.People.Count(c=>c.MotherId==p.Id||c.FatherId==p.Id)??0;
		Text(new(28,232),$"Hijos registrados: {children}",Muted,11);
		Text(new(28,255),"I / Esc: volver al mundo",Paper,10);
		// Relatives outside the frame, or not recorded, get the same plain text.
		string Name(long? id)=>Frame?.People.FirstOrDefault(q=>q.Id==id)?.Name??"sin registro";
	}

	void Panel(Rect2 rect)
	{
		DrawRect(rect,Ink,true); DrawRect(rect,Paper,false,1);
	}

	void Text(Vector2 at,string value,Color color,int size=12)
	{
		DrawString(font,at.Round(),value,HorizontalAlignment.Left,-1,size,color);
	}

	void Label(Vector2 at,string value,Color color)
	{
		// The backing box starts 10 pixels above the baseline point and is 4 pixels wider than the
		// text.
		DrawRect(new Rect2(at-new Vector2(2,10),new Vector2(font.GetStringSize(value,fontSize:10).X+4,13)),new Color(.04f,.05f,.07f,.80f));
		Text(at,value,color,10);
	}

	/// <summary>
	/// Truncated results are exactly length characters including the ellipsis; e.g. "abcdef" with 4
	/// gives "abc…".
	/// </summary>
	static string Short(string s,int length) => s.Length>length ? s[..(length-1)]+"…" : s;

	static string Readable(string s) => s.Replace('_',' ');

	static string ActivityText(Inhabitant p)
	{
		// A visual caption takes priority over the action; a blank caption falls back to a generic
		// line.
		if(p.Visual is {} visual) return string.IsNullOrWhiteSpace(visual.Caption)?"Está aquí":visual.Caption;
		// While travelling, the recipe is preferred over the action kind.
		var a=p.Action; if(a is null) return "Decide qué hacer"; if(a.Phase=="travel") return "Camina hacia su actividad: "+Readable(a.Recipe??a.Kind);
		return a.Kind switch
		{
			"dormir" => "Duerme", "comer" => "Come", "beber" or "beber_cruda" => "Bebe agua",
			"conversar" => a.Recipe is null ? "Conversa" : Readable(a.Recipe), "visitar" => "Visita a un conocido",
			"receta" or "producir" => "Trabaja: "+Readable(a.Recipe??"oficio"), "extraer" => "Recoge "+Readable(a.Recipe??"recursos"),
			"ensenar" => "Enseña", "aprender" => "Aprende", "cuidar" => "Cuida a su familia", "jugar" => "Juega", "pasear" => "Pasea",
			"descansar" => "Descansa", "meditar" => "Medita", "banarse" => "Se asea", "necesidades" => "Hace sus necesidades",
			"tratar" => "Atiende una dolencia", "convivir" => "Convive con su hogar",
			"acompanar" => "Comparte una actividad",
			"investigar" => "Investiga", "pareja" or "familia" => "Comparte tiempo con su pareja", _ => Readable(a.Kind)
		};
	}

	/// <summary>
	/// Unknown kinds fall back to the kind with underscores replaced; daily decisions show only the
	/// detail text before the first colon.
	/// </summary>
	static string EventText(WorldEvent e) => e.Kind switch
	{
		"nacimiento_npc" => "Ha nacido un nuevo habitante", "muerte" => "Ha fallecido", "pareja_formada" => "Comienza una relación",
		"matrimonio" => "Celebra su matrimonio", "embarazo" => "Espera un hijo", "poblado_fundado" => "Se funda un poblado",
		"proyecto_poblado" => "Planea un nuevo poblado", "campo_preparado" => "Prepara nuevas tierras", "gobierno_elegido" => "Cambio de gobierno",
		"tecnologia_descubierta" => "Descubre un conocimiento", "cosecha" => "Recoge la cosecha",
		"decision_cotidiana" => Readable(e.Detail.Split(':')[0]),
		"tratamiento" => "Atiende una dolencia",
		"enfermedad_resuelta" => "Se recupera de una enfermedad",
		"aspiracion_cumplida" => "Cumple una aspiración",
		_ => Readable(e.Kind)
	};
}

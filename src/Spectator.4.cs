/*
 * Draws the spectator's screen: the world view (outdoors, or the inside of a house), the minimap,
 * and the interface panels (top bar, status panel, resident list, chronicle and help). DrawWorld
 * culls ground tiles to the visible area. It then collects props, houses, workshops, animals,
 * people and lamps into a list keyed by world Y and draws them in ascending order, so things lower
 * on screen overlap those behind. Labels, darkness, rain, speech bubbles and the minimap follow.
 * Every position goes through ToScreen and Zoom and is read from the current Frame; DrawWorld
 * assumes Frame is set, while DrawMap and DrawInterface check for null.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Zenvorix.Spectator;

public partial class Spectator : Node2D
{
	void DrawWorld()
	{
		// An interior view replaces the whole exterior pass, including the minimap drawn at the
		// end.
		if (Frame!.Interior != null) { DrawInterior(); return; }
		var frame = Frame;
		// One world unit spans 32 pixels at zoom 1, so step is a tile's on-screen size; at Zoom
		// 1.5 it is 48.
		float step = 32 * Zoom;
		var valdeluz = GetValdeluz(frame);
		var lamp = ValdeluzLampPosition(frame, valdeluz);
		var crossingLamp = CrossingLamp(frame.Region);
		PrepareExterior(frame, valdeluz);
		// The hour comes from minutes into the day: Minute 1830 gives 390, hour 6. Hours before 6
		// or from 20 get 24, hours 8 to 17 get 0, and dawn and dusk hours (6, 7, 18, 19) get 10.
		int hour = (int)(frame.Summary.Minute%1440/60), darkHour = hour is < 6 or >= 20 ? 24 : hour is >= 8 and < 18 ? 0 : 10;
		float darkness = darkHour/100f;
		// The scene's corners (0,32) and (640,282) are converted to world tiles and padded by one
		// tile, then clamped to the region, so only visible tiles are drawn.
		int minX = Math.Max(0, (int)Math.Floor(ToWorld(new Vector2(0,32)).X)-1), maxX = Math.Min(frame.Region.Width-1, (int)Math.Ceiling(ToWorld(new Vector2(640,282)).X)+1);
		int minY = Math.Max(0, (int)Math.Floor(ToWorld(new Vector2(0,32)).Y)-1), maxY = Math.Min(frame.Region.Height-1, (int)Math.Ceiling(ToWorld(new Vector2(640,282)).Y)+1);
		// Ground tiles go down first, so everything after this sits on top of them.
		for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++) DrawExteriorTile(frame, valdeluz, x, y);
		foreach (var ecology in frame.WorldSystems.Ecology)
		{
			Vector2 position = ToScreen(new(ecology.X, ecology.Y));
			// Water deeper than 0.05 gets a translucent blue square four tiles wide, centred on
			// the ecology point.
			if (ecology.WaterDepth > 0.05) DrawRect(new Rect2(position - new Vector2(step*2,step*2), new Vector2(step*4,step*4)), new Color(.15f,.4f,.65f,.30f));
			if (ecology.Fire > 0) Sprite(props[7], new(ecology.X,ecology.Y), new(32,42));
		}
		// Crops are grouped by town and soil, so each plot draws one patch however many crops it
		// holds.
		foreach (var group in frame.Crops.GroupBy(c => (c.TownId,c.SoilId)))
		{
			var soil = frame.WorldSystems.Ecology.FirstOrDefault(e => e.Id == group.Key.SoilId);
			// A group whose town is not in the summary is skipped; a missing soil record falls
			// back to a spot two tiles right and one below the town.
			var town = frame.Summary.Settlements.FirstOrDefault(t => t.Id == group.Key.TownId); if (town == null) continue;
			Vector2 at = soil == null ? new(town.X + 2, town.Y + 1) : new(soil.X, soil.Y);
			Vector2 screen = ToScreen(at);
			DrawTextureRect(terrain[1], new Rect2(screen - Vector2.One * step * .65f, Vector2.One * step * 1.3f), false);
			// The patch shows untinted once any crop in it has reached its ready minute; until
			// then it is tinted green.
			Sprite(props[14], at + new Vector2(0, .3f), new(40, 36), group.Any(c => c.ReadyMinute <= frame.Summary.Minute) ? Colors.White : new Color(.65f,.86f,.55f));
		}
		// Each entry pairs a world Y with a deferred draw. Small offsets order ties: at equal Y a
		// person (+.01) draws before a house (+.02), so the house covers them.
		var items = new List<(float order, Action draw)>();
		foreach (var kv in frame.EquipmentCaches) { var item = kv; items.Add((item.Y, () => DrawWorldProp("objetos", new(item.X,item.Y)))); }
		foreach (var n in frame.Nodes.Where(n => n.HasVisibleResource))
		{
			// Mature trees, branches and fruit map to their props; any other kind maps to 2. Water
			// maps to -1 and is drawn at once rather than depth-sorted, as a river source when its
			// X equals the river's.
			int index = n.Kind switch { "arbol_maduro" => 0, "ramas_disponibles" => 1, "frutos_maduros" => 3, "agua_accesible_litros" => -1, _ => 2 };
			if (index < 0) { DrawWaterSource(ToScreen(new Vector2(n.X,n.Y)), n.X == frame.Region.RiverX); continue; }
			items.Add((n.Y, () => { Vector2 at = new(n.X,n.Y);
				if (index == 0) { DrawEllipseShadow(ToScreen(at)+new Vector2(5,3)*Zoom,new Vector2(42,12)*Zoom); Sprite(props[0],at,new(68,78)); }
				else
				{
					// The substring checks run in order and the first match wins. A kind naming
					// one of these materials uses natural artwork instead of its prop.
					var material = n.Kind.Contains("hierro") ? "hierro" : n.Kind.Contains("arcilla") ? "arcilla" : n.Kind.Contains("sal") ? "sal" : n.Kind.Contains("arena") ? "arena" : null;
					if (material != null) DrawNatural("resource", material, at, true);
					else Sprite(props[index],at,new(38,36));
				}
			}));
		}
		foreach (var house in frame.Houses)
		{
			var material = frame.Buildings.Find(b => b.HouseId == house.Id);
			// The "Dentro" tag appears over a house only while the selected person is inside it.
			items.Add((house.Y+.02f,()=>{ DrawHouseFacade(house, material, valdeluz); if(SelectedPerson()?.Systems.InsideHouseId==house.Id) Text(ToScreen(new(house.X,house.Y))+new Vector2(-15,-52*Zoom),"Dentro",Gold,10); }));
		}
		// Only sites with no house are drawn here.
		foreach (var site in frame.ConstructionSites.Where(s => s.HouseId == null)) items.Add((site.Y, ()=>DrawConstructionSite(site)));
		foreach (var bed in frame.Workshops) { var station = bed; items.Add((station.Y,()=>{if(station.Operational)DrawFooting(ToScreen(new Vector2(station.X,station.Y)),23);DrawWorkshop(station);}));}
		foreach (var town in frame.Summary.Settlements)
		{
			var civic = frame.Civic.FirstOrDefault(c => c.Id == town.Id);
			// A well is drawn only when the town has a civic record with positive integrity; a
			// missing record compares as false.
			if (civic?.Systems.WellIntegrity > 0) items.Add((town.Y+1,()=>{ Vector2 at = new(town.X+1,town.Y+1); DrawFooting(ToScreen(at),29); Sprite(props[6],at,new(36,38));}));
		}
		foreach (var project in frame.Projects.Where(p => p.EndMinute == null))
		{
			// An unfinished project shows as a flag. Its label, like other labels in this file,
			// appears only at zoom 0.7 or more.
			var item = project; items.Add((item.Y,()=>{ Vector2 at = ToScreen(new(item.X,item.Y)); DrawLine(at,at-new Vector2(0,28*Zoom), Paper,2); DrawRect(new Rect2(at-new Vector2(0,28*Zoom),new Vector2(18,9)*Zoom),Gold); if(Zoom>=.7f)Text(at+new Vector2(-28,14),"Campamento",Gold,10);}));
		}
		foreach (var animal in frame.Animals) { var a = animal; items.Add(((float)a.Y,()=>DrawNatural("fauna",a.Species,new((float)a.X,(float)a.Y),a.Alive))); }
		// Regional content is drawn immediately and is not in the sorted list, so every sorted
		// item draws over it.
		DrawRegionalContent();
		foreach (var person in frame.People.Where(p => p.Present || !p.Alive))
		{
			var position = VisualPosition(person);
			// Outside play mode, people inside a house are hidden unless selected; the selected
			// one is drawn faded by DrawPerson.
			if (person.Systems.InsideHouseId != null && person.Id != Selected && !Playing) continue;
			items.Add((position.Y+.01f,()=>DrawPerson(person,position)));
		}
		if (lamp != null) { var foot = lamp.Value; items.Add((foot.Y,()=>DrawValdeluzLamp(foot,darkness>0))); }
		// A crossing lamp lying 0 to 5 tiles right of the Valdeluz lamp is dropped and set to
		// null. The darkness pass then does not light that spot twice. For example, a lamp at X 10
		// and a bridge at X 13 differ by 3, so the bridge lamp is dropped.
		if (crossingLamp != null) { var bridgeFoot = crossingLamp.Value; if (lamp == null || bridgeFoot.X-lamp.Value.X is < 0 or > 5) items.Add((bridgeFoot.Y,()=>DrawValdeluzLamp(bridgeFoot,darkness>0))); else crossingLamp = null; }
		foreach (var item in items.OrderBy(o=>o.order)) item.draw();
		// Other towns' labels are drawn before the darkness so they dim with it. The Valdeluz
		// label comes after darkness and rain and stays bright.
		foreach (var town in frame.Summary.Settlements) if (town != valdeluz) DrawSettlementLabel(town);
		DrawOutdoorDarkness(darkness, lamp, crossingLamp);
		if (frame.Summary.Weather.Raining)
			for (int i = 0; i < 42; i++) DrawLine(new((i*97+17)%640,32+(i*53+animation*92)%250), new((i*97+17)%640-3,39+(i*53+animation*92)%250),new Color(.7f,.85f,.9f,.4f));
		if (valdeluz != null) DrawSettlementLabel(valdeluz);
		DrawObservedBubbles();
		DrawMap(MiniArea,false);
	}

	void DrawSettlementLabel(TownView town)
	{
		Vector2 s = ToScreen(new(town.X, town.Y));
		// The label is drawn only when the town's foot lies inside the scene band.
		if (s.X > -40 && s.X < 640 && s.Y > 40 && s.Y < 264) Label(s + new Vector2(-40, 29 * Zoom), town.Name, Gold);
	}

	void Sprite(Texture2D texture, Vector2 position, Vector2 size, Color? color = null)
	{
		var screen = ToScreen(position);
		size *= Zoom;
		// The rect is centred horizontally on the point and rises so the point sits 12% above the
		// image's bottom. A 64×60 sprite at zoom 1 starts 32 left and 52.8 up, rounded to whole
		// pixels.
		var rect = new Rect2(new Vector2(screen.X-size.X/2, screen.Y-size.Y*.88f).Round(), size);
		if (rect.Intersects(SceneArea)) DrawTextureRect(texture, rect, false, color ?? Colors.White);
	}

	void DrawPerson(Inhabitant person, Vector2 position)
	{
		Vector2 screen = ToScreen(position);
		// The culling rect is larger than the screen so figures that are partly visible still
		// draw; DrawnPeople counts only those that pass.
		if (!new Rect2(-30, 10, 700, 310).HasPoint(screen)) return;
		DrawnPeople++;
		var artwork = PersonArtwork(person);
		var texture = AppearanceTexture(artwork.Texture, person.Race, person.Appearance, artwork.PaletteKey);
		float bodyScale = BodyScale(person);
		if (!person.Alive)
		{
			// Remains lie rotated a quarter turn at 70% scale, greyed. The transform is reset
			// right after, or every later draw would inherit the rotation.
			DrawSetTransform(screen, MathF.PI/2, Vector2.One*Zoom*bodyScale*.7f);
			DrawTextureRect(texture, new Rect2(-artwork.Size/2, artwork.Size), false, new Color(.65f,.65f,.65f));
			DrawSetTransform(Vector2.Zero);
			if (Playing) Label(screen + new Vector2(-15, 12), "Restos", Muted);
			return;
		}
		// Only the exterior view fades someone inside a house to half alpha; in an interior the
		// check fails and they draw normally.
		bool interiorGhost = person.Systems.InsideHouseId != null && !Playing && Frame.Interior == null;
		DrawEllipseShadow(screen, new Vector2(9 * Zoom * bodyScale, 3 * Zoom));
		if (person.Id == Selected) DrawArc(screen - new Vector2(0, 2 * Zoom), 13 * Zoom, 0, Mathf.Tau, 24, Gold, 1.5f);
		// Walk-pose artwork already carries its motion, so the extra bob is skipped for it. The
		// bob in pixels is turned into world units by dividing by 32*Zoom.
		float walk = artwork.PaletteKey.StartsWith("pose_walk_", StringComparison.Ordinal) ? 0 : VisibleWalkBob(person);
		Sprite(texture, position+new Vector2(0,walk/(32*Zoom)),artwork.Size*bodyScale,interiorGhost ? new Color(1,1,1,.5f) : Colors.White);
		DrawObservedSigns(person,screen,artwork.Size.Y*bodyScale*Zoom);
		// The sleep and encounter marks show only when the person has no Visual; sleep takes
		// precedence.
		if(person.Visual==null&&person.Action?.Kind=="dormir") Text(screen - new Vector2(3,38*Zoom*bodyScale),"z",Gold,10);
		else if(person.Visual==null&&person.Systems.EncounterId.HasValue) Text(screen + new Vector2(-3,-41*Zoom),"!",new Color("eb826d"),14);
		if (person.Id == Selected && !Playing) Label(screen + new Vector2(-20,13), person.Name, Paper);
	}

	void DrawEllipseShadow(Vector2 at, Vector2 size)
	{
		// Three bands, each a third of the height, with the middle one full width and the outer
		// ones 65% wide. They approximate an ellipse with rectangles.
		for (int i = 0; i < 3; i++)
		{
			float width = size.X*(i==1?1:.65f);
			DrawRect(new Rect2(at-new Vector2(width/2,size.Y/2)+new Vector2(0,i*size.Y/3),new(width,size.Y/3)), new Color(0,0,0,.30f));
		}
	}

	void DrawInterior()
	{
		var interior = Frame.Interior;
		// Public buildings have stone paving and walls, homes boards and timber. The floor tone is
		// fixed per tile, so it does not flicker between redraws.
		bool stone = PublicBuilding(Frame.Buildings.Find(b => b.HouseId == interior.Id)?.Kind);
		// Both corners are rounded separately, so neighbouring tiles share an edge with no gaps or
		// overlaps at any zoom.
		Rect2 Tile(int x, int y) { var a = ToScreen(new Vector2(x - .5f, y - .5f)).Round(); return new Rect2(a, ToScreen(new Vector2(x + .5f, y + .5f)).Round() - a); }
		// Floor art is picked by building type and by ArtPattern wrapped to the number of floor
		// tones.
		for (int y = 0; y < Frame.Region.Height; y++) for (int x = 0; x < Frame.Region.Width; x++) DrawTextureRect(indoorFloors[stone ? 1 : 0, ArtPattern(x, y) % FloorTones.Length], Tile(x, y), false);
		foreach (var wall in interior.Walls) { var r = Tile(wall.X, wall.Y); DrawRect(r, stone ? StoneFace : Wood); DrawRect(new Rect2(r.Position, new Vector2(r.Size.X, r.Size.Y / 4)), stone ? StoneTop : WoodLight); }
		foreach (var door in interior.Doors) DrawTextureRect(worldProps[door.Open ? "puerta_abierta" : "puerta_cerrada"].Texture, Tile(door.X, door.Y), false);
		// Indoors, every present or dead person is drawn, sorted by Y, without the house-occupant
		// filter used outdoors.
		foreach (var person in Frame.People.Where(p => p.Present || !p.Alive).OrderBy(p => p.Y)) DrawPerson(person, VisualPosition(person));
		DrawObservedBubbles();
	}

	void DrawHouseFacade(HouseView house, BuildingView building, TownView valdeluz)
	{
		Vector2 at = new(house.X, house.Y), foot = ToScreen(at);
		// Valdeluz houses alternate two styles in their timber tint; elsewhere every house uses the
		// first style as painted.
		bool local = InValdeluz(valdeluz, house.X, house.Y);
		DrawEllipseShadow(foot + new Vector2(0, 3) * Zoom, new Vector2(60, 12) * Zoom);
		// Houses elsewhere use props[4] untinted; Valdeluz houses take the style
		// ValdeluzHouseStyle gives for their X and the timber tint.
		Sprite(props[local ? ValdeluzHouseStyle(valdeluz, house.X) : 4], at, new(64, 60), local ? ValdeluzTimber : Colors.White);
		// Public buildings carry their sign over the door and, near enough, their name.
		if (building == null || !PublicBuilding(building.Kind)) return;
		DrawBuildingSign(foot - new Vector2(0, 20 * Zoom), building.Kind, building.Active);
		if (Zoom >= .7f) Text(foot + new Vector2(-24, 14), BuildingName(building.Kind), Gold, 10);
	}

	void DrawConstructionSite(ConstructionView site)
	{
		// Bare posts and a beam on a footing: nothing of the finished building is shown yet.
		Vector2 at = ToScreen(new Vector2(site.X, site.Y));
		DrawFooting(at, 36);
		// Two posts stand at -15 and 12 pixels from the foot, each 30 tall, under a beam 34 wide.
		foreach (int x in new[] { -15, 12 }) DrawRect(new Rect2(at + new Vector2(x, -30) * Zoom, new Vector2(3, 30) * Zoom), Wood);
		DrawRect(new Rect2(at + new Vector2(-17, -32) * Zoom, new Vector2(34, 3) * Zoom), WoodLight);
		if (Zoom >= .7f) Text(at + new Vector2(-28, 14), "Obra · " + Readable(site.Kind), Gold, 10);
	}

	void DrawWorkshop(WorkshopView station)
	{
		Vector2 at = new(station.X, station.Y);
		// A station shows the world prop its kind names, greyed while out of service; a kind with no
		// prop gets a plain bench.
		Color tint = station.Operational ? Colors.White : new Color(.6f, .6f, .6f);
		// A kind with no world prop falls back to a bench, darker wood when out of service.
		if (worldProps.TryGetValue(station.Kind, out var prop)) Sprite(prop.Texture, at, prop.Size, tint);
		else DrawRect(new Rect2(ToScreen(at) - new Vector2(10, 8) * Zoom, new Vector2(20, 8) * Zoom), station.Operational ? Wood : DeepWood);
		if (Zoom >= .7f) Text(ToScreen(at) + new Vector2(-20, 14), Readable(station.Kind), Paper, 9);
	}

	void DrawFooting(Vector2 screen, float width)
	{
		// A flat stone slab centred under the foot: lit top, face and a dark lower edge.
		Vector2 size = new Vector2(width, 8) * Zoom, corner = screen - size / 2;
		DrawRect(new Rect2(corner, size), StoneFace);
		DrawRect(new Rect2(corner, new Vector2(size.X, 3 * Zoom)), StoneTop);
		// The dark edge is one zoomed pixel tall along the slab's bottom.
		DrawRect(new Rect2(corner + new Vector2(0, size.Y - Zoom), new Vector2(size.X, Zoom)), StoneDark);
	}

	void DrawWaterSource(Vector2 screen, bool onRiver)
	{
		// On the river the channel already shows the water, so only ripples mark the source;
		// elsewhere they sit on a small pool in the channel's colour.
		if (!onRiver) DrawRect(new Rect2(screen - new Vector2(12, 5) * Zoom, new Vector2(24, 10) * Zoom), new Color("315a5b"));
		// Two short ripple strokes, the second shifted 3 right and 4 down.
		for (int i = 0; i < 2; i++) DrawLine(screen + new Vector2(i * 3 - 6, i * 4 - 2) * Zoom, screen + new Vector2(i * 3 + 3, i * 4 - 2) * Zoom, new Color("487676"), 1);
	}

	void DrawWorldProp(string id, Vector2 world) => Sprite(worldProps[id].Texture, world, worldProps[id].Size);

	void DrawNatural(string kind, string id, Vector2 world, bool alive)
	{
		// Only catalogued art is drawn, greyed when dead. Resources and unknown species get a plain
		// mark, never a stand-in animal.
		if (naturalArtwork.TryGetValue((kind, id), out var art)) Sprite(art.texture, world, art.anchor, alive ? Colors.White : new Color(.65f, .65f, .65f));
		else DrawCircle(ToScreen(world) - new Vector2(0, 3 * Zoom), 4 * Zoom, Muted);
	}

	void DrawRegionalContent()
	{
		// Flora comes from the natural catalogue. Dungeon mouths and vessels have no artwork, so
		// they are plain shapes: a dark opening in stone, and a hull with a mast.
		foreach (var plant in Frame.Flora) DrawNatural("flora", plant.Species, new(plant.X, plant.Y), true);
		foreach (var dungeon in Frame.Dungeons) { Vector2 at = ToScreen(new Vector2(dungeon.X, dungeon.Y)); DrawRect(new Rect2(at - new Vector2(10, 14) * Zoom, new Vector2(20, 14) * Zoom), StoneDark); DrawRect(new Rect2(at - new Vector2(5, 10) * Zoom, new Vector2(10, 10) * Zoom), Ink); }
		foreach (var vessel in Frame.Vessels) { Vector2 at = ToScreen(new Vector2(vessel.X, vessel.Y)); DrawRect(new Rect2(at - new Vector2(12, 5) * Zoom, new Vector2(24, 5) * Zoom), Wood); DrawLine(at - new Vector2(0, 5 * Zoom), at - new Vector2(0, 20 * Zoom), WoodLight, 1); }
	}

	void DrawObservedBubbles()
	{
		// Ticks are converted to seconds to compare with each bubble's Until.
		double now = Time.GetTicksMsec() / 1000d;
		// This holds, per person, how much height their already-placed bubbles take up, so later
		// ones stack above.
		var lifted = new Dictionary<long, float>();
		// The newest bubble sits just above the head and its activity sign, and older ones of the
		// same person stack above it. Speech is ink on paper, captions gold on the label shade.
		// Expired bubbles are skipped until the next frame removes them.
		foreach (var bubble in observedBubbles.AsEnumerable().Reverse())
		{
			if (bubble.Until < now || Frame.People.Find(p => p.Id == bubble.Person) is not { } person) continue;
			Vector2 foot = ToScreen(VisualPosition(person));
			if (!SceneArea.HasPoint(foot)) continue;
			var lines = SplitTextToWidth(bubble.Text, 300, 9).ToList();
			// Each line adds 12 pixels plus 4 of padding, and width is the widest line plus 8. Two
			// lines make a box 28 high, lifting that person's next bubble by 30.
			float width = lines.Max(line => TextWidth(line, 9)) + 8, height = lines.Count * 12 + 4, lift = lifted.GetValueOrDefault(person.Id);
			lifted[person.Id] = lift + height + 2;
			// X is clamped to keep the box within 2 to 638 pixels. Y places it 22 pixels above the
			// figure's scaled height, raised by earlier bubbles.
			var box = new Rect2(Math.Clamp(foot.X - width / 2, 2, 638 - width), foot.Y - PersonArtwork(person).Size.Y * BodyScale(person) * Zoom - 22 - lift - height, width, height);
			DrawRect(box, bubble.Speech ? Paper : new Color(.04f, .05f, .07f, .80f)); DrawRect(box, bubble.Speech ? Ink : Muted, false);
			for (int i = 0; i < lines.Count; i++) Text(box.Position + new Vector2(4, 11 + i * 12), lines[i], bubble.Speech ? Ink : Gold, 9);
		}
	}

	void DrawMap(Rect2 rect, bool full)
	{
		DrawRect(rect, new Color("263b36"));
		if (Frame == null) { DrawRect(rect, Muted, false); return; }
		var size = new Vector2(Frame.Region.Width, Frame.Region.Height);
		// At maps world coordinates proportionally onto the map rectangle.
		Vector2 At(float x, float y) => rect.Position+new Vector2(x,y)/size*rect.Size;
		foreach (var terrain in Frame.Territories)
		{
			var a = At(terrain.X,terrain.Y); var b = At(terrain.X+terrain.Width,terrain.Y+terrain.Height);
			// Unlisted biomes get the default green.
			Color color = terrain.Biome switch { "bosque_templado" => new Color("385544"), "colinas"=>new Color("635a43"), "humedal"=>new Color("36575a"), _=>new Color("506447")};
			DrawRect(new Rect2(a,b-a),color); if(full)DrawRect(new Rect2(a,b-a),new Color(1,1,1,.12f),false);
		}
		float river = At(Frame.Region.RiverX,0).X;
		DrawLine(new Vector2(river,rect.Position.Y),new Vector2(river,rect.End.Y),new Color("42869a"),full?5:2);
		Vector2 bridge = At(Frame.Region.RiverX,Frame.Region.BridgeY);
		// The bridge is a short gold tick across the river line, wider on the full map.
		DrawLine(bridge-new Vector2(full?5:2,0),bridge+new Vector2(full?5:2,0),Gold,2);
		foreach (var town in Frame.Summary.Settlements)
		{
			Vector2 p = At(town.X,town.Y);
			DrawRect(new Rect2(p-Vector2.One*2,Vector2.One*4), Gold);
			if (full)
			{
				Vector2 textAt = p + new Vector2(8, -4);
				// Only the part after the last " - " of the town name is shown.
				string[] parts = town.Name.Split(" - ");
				Text(textAt, parts[^1], Paper, 12);
				Text(p + new Vector2(8, 11), $"{town.Population} habitantes", Muted, 10);
			}
		}
		foreach (var person in Frame.People.Where(p => p.Alive && p.Present))
		{
			Vector2 p = At((float)person.X,(float)person.Y);
			DrawCircle(p,full?2:1,person.Id==Selected?Paper:new Color("83b8ac"));
		}
		foreach (var project in Frame.Projects.Where(p => p.EndMinute == null))
		{
			Vector2 p = At(project.X,project.Y);
			DrawCircle(p,full?3:1.5f,new Color("c38a60"));
		}
		// The extent is half the scene (320 by 125 pixels) in world units; at zoom 1 that is 10 by
		// about 3.9 tiles. The camera box is clamped to the region.
		Vector2 extent = new Vector2(320,125)/(32*Zoom), minimum=(Camera-extent).Clamp(Vector2.Zero,size), maximum=(Camera+extent).Clamp(Vector2.Zero,size);
		DrawRect(new Rect2(At(minimum.X,minimum.Y),(maximum-minimum)/size*rect.Size),new Color(1,1,1,.65f), false);
		DrawRect(rect,Muted,false);
		if (full)
		{
			Panel(new Rect2(rect.Position+new Vector2(4,4),new Vector2(284,18)));
			Text(rect.Position+new Vector2(9,17),"MAPA DEL TERRITORIO · clic para mover la cámara",Paper,10);
		}
	}

	void DrawInterface()
	{
		// Play mode has its own interface and skips all of the spectator bar.
		if (Playing) { DrawPlayerInterface(); return; }
		DrawRect(new Rect2(0,0,640,32),Ink); DrawLine(new Vector2(0,31),new Vector2(640,31),Gold);
		Text(new Vector2(12,14),"ZENVORIX",Gold,14);
		Text(new Vector2(13,26),Frame?.Summary.TestWorld==true ? "2D / MUNDO DE PRUEBA" : "2D  /  ESPECTADOR",Muted,9);
		DrawAccountBadge();
		if (Frame != null)
		{
			long minute = Frame.Summary.Minute;
			// Day 1 starts at minute 0, so minute 1530 reads "Día 2 01:30".
			Text(new Vector2(180,15),$"Día {minute/1440+1}   {minute%1440/60:00}:{minute%60:00}",Paper,12);
			Vector2 weather = new Vector2(180,27);
			Text(weather,$"{(Frame.Summary.Weather.Raining?"Lluvia":"Despejado")} · {Frame.Summary.Weather.TemperatureC:0} °C",Muted,9);
		}
		bool live = IsLive; DrawCircle(new Vector2(471,12),3,live?new Color("8bc4a4"):new Color("e2a66e"));
		// A replay reads "GRABADO" whatever the connection state; the dot still follows live.
		Text(new Vector2(481,16),naturalVisualReplay?"GRABADO":live?"EN DIRECTO":"SIN CONEXIÓN",live?Paper:Gold,10);
		Text(new Vector2(618,20),"?",Gold,15);
		Panel(new Rect2(6,284,628,45));
		if (!live)
		{
			// While offline, a connected session with a frame is told the clock is waiting, and
			// otherwise the connection state is shown.
			Text(new Vector2(15,300),connected && Frame != null ? "El reloj confirmado no avanza. Esperando al servidor…" : ConnectionState,Gold,11);
			Text(new Vector2(15,319),Frame == null ? "El mundo necesita su servidor. No se crea una partida local." : $"Última imagen confirmada · hace {Math.Max(0d,SnapshotAge):0} s. El servidor conserva la autoridad.",Muted,10);
		}
		else
		{
			var person = SelectedPerson();
			if (person != null)
			{
				// Ages under a year are shown in months: 0.5 gives 6 meses.
				string age = person.Age < 1 ? $"{Math.Max(0,(int)(person.Age*12))} meses" : $"{person.Age:0} años";
				// Death is checked first, then health, then mood, so an injured person never shows
				// a mood word.
				string state = !person.Alive ? "Ha fallecido" : person.Health < 45 ? "Malherido" : person.Health < 80 ? "Se recupera" : person.Mood < 35 ? "Desanimado" : person.Mood > 75 ? "De buen ánimo" : "Tranquilo";
				Text(new Vector2(15,299),$"{person.Name} · {person.Race} · {age}   /   {state}",Paper,11);
				Text(new Vector2(579,299),"Vida [I]",Muted,9);
				Text(new Vector2(15,318),person.Alive ? ActivityText(person)+(person.Systems.InsideHouseId is not null?" · En casa":"")+(Following?" · Siguiendo":"") : "Su historia permanece. Causa: "+Readable(person.DeathCause ?? "desconocida")+".",Gold,11);
			}
			else
			{
				Text(new Vector2(15,300),"Un mundo que sigue su curso.",Paper,12);
				Text(new Vector2(15,319),"Elige un habitante para conocer su día.  WASD: cámara · rueda: acercar",Muted,10);
			}
		}
		string[] buttons = { "Habitantes [Tab]", Following ? "Dejar de seguir [F]" : "Seguir [F]", "Mapa [M]", "Crónica [C]" };
		// The four buttons sit 158 pixels apart, and each index maps to the panel or follow state
		// that highlights it.
		for (int i=0;i<4;i++) { bool on = i switch { 0=>ResidentsOpen, 1=>Following, 2=>MapOpen, _=>ChronicleOpen }; var r = new Rect2(6+i*158,333,154,22); DrawRect(r,on?new Color("33453e"):Ink); DrawRect(r,on?Gold:Muted,false); Text(r.Position+new Vector2(7,15),buttons[i],on?Gold:Paper,10); }
	}

	void DrawResidents()
	{
		Panel(new Rect2(10,39,246,239));
		var residents = Residents();
		Text(new Vector2(20,58),$"Habitantes · {residents.Count}",Gold,13);
		// Up to 11 rows are shown from residentOffset, stopping at the end of the list.
		for (int i = 0; i < 11 && i + residentOffset < residents.Count; i++)
		{
			var person = residents[i + residentOffset]; float y = 106 + i * 15;
			Text(new Vector2(20,y),Short(person.Name,18),person.Id==Selected?Gold:Paper,11); Text(new Vector2(165,y),Short(ActivityText(person),12),Muted,9);
		}
		if (residents.Count == 0) Text(new Vector2(20,113),"No hay coincidencias.",Muted,11);
		// The range is 1-based and starts at 0 when empty: offset 11 with 15 residents reads
		// "12–15".
		Text(new Vector2(20,271),$"< Anteriores   {(residentOffset + (residents.Count>0?1:0))}–{Math.Min(residentOffset + 11, residents.Count)}   Siguientes >", Muted, 10);
	}

	void DrawChronicle()
	{
		Panel(new Rect2(10,39,620,239)); Text(new Vector2(22,59),"Crónica de la región",Gold,14);
		var events = RecentEvents();
		for (int i = 0; i < events.Count; i++)
		{
			// Events with no matching person, or with no frame, are attributed to "La región".
			var e = events[i]; string actor = Frame?.People.FirstOrDefault(p => p.Id == e.Actor)?.Name ?? "La región";
			Text(new Vector2(22,88+20*i),$"D{e.Minute/1440+1} {e.Minute%1440/60:00}:{e.Minute%60:00}",Muted,10); Text(new Vector2(110,88+20*i),Short($"{actor} · {EventText(e)}",69),Paper,10);
		}
		if (events.Count == 0) Text(new Vector2(22,91),"Todavía no hay acontecimientos en esta ventana.",Muted,11);
		Text(new Vector2(22,270),"Rueda: consultar · clic: observar a la persona · C/Esc: cerrar",Muted,10);
	}

	void DrawHelp()
	{
		Panel(new Rect2(102,52,436,208)); Text(new Vector2(119,76),"UNA VENTANA AL MUNDO",Gold,17);
		string[] lines = { "WASD / flechas       Mover la cámara", "Ratón derecho       Arrastrar la vista", "Rueda / + y -       Acercar y alejar", "Clic / N            Elegir / siguiente habitante", "F / I               Seguir / consultar su vida", "1 / 2 / 3           Ver las primeras comarcas", "Tab / M / C         Habitantes / mapa / crónica", "Esc / H             Cerrar / ayuda", "Observar no pausa el tiempo ni da órdenes." };
		// The last line, on observing without pausing, is highlighted in gold.
		for (int i=0;i<lines.Length;i++) Text(new Vector2(119,98+i*17),lines[i],i==lines.Length-1?Gold:Paper,11);
	}
}

/*
 * Provides two parts of the spectator client: a self-check of the age-stage body artwork, and the
 * keyboard-driven agency panels for birth selection, cosmetics, trades and building. The artwork
 * check reads sprite metadata, renders each body with and without an appearance, and reports every
 * expectation through the supplied callback. Agency input flows from AgencyKey into AgencySelect,
 * which edits shared panel state (agencyPanel, agencyPage, the birth filter indexes,
 * tradeGive/tradeReceive, the build fields) or sends a SendPlayer command. Catalog data comes from
 * playerAccount's agencyCatalog, with fixed fallbacks when no account or catalog is present.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Zenvorix.Transport;
using Zenvorix.Transport.Fixed;

namespace Zenvorix.Spectator;

public partial class Spectator
{
	/// <summary>
	/// Runs every assertion through check with a label, so one failure does not stop the rest.
	/// Cells come from both metadata files, and ids are expected to contain a colon.
	/// </summary>
	private void VerifyAgeArtwork(Action<bool,string> check)
	{
		check(ageArtwork.Count==18,"catalogo_de_18_cuerpos_por_edad_y_raza");
		// A fixed dressed appearance used as the painted case, so recoloured output can be
		// compared with the untouched source.
		var clothed=new CharacterAppearance{Skin="ab765a",HairColour="493426",Eyes="4e9cda",Clothing="895ea8",Dressed=true};
		using var source=JsonDocument.Parse(FileAccess.GetFileAsString("res://assets/age-sprites-v2.json"));
		using var infancy=JsonDocument.Parse(FileAccess.GetFileAsString("res://assets/infant-sprites.json"));
		foreach(var cell in source.RootElement.GetProperty("cells").EnumerateArray().Concat(infancy.RootElement.GetProperty("cells").EnumerateArray()))
		{
			var id=cell.GetProperty("id").GetString();
			// stage holds the text after the first colon, so for "adulto:troll" it is "troll". An
			// id without a colon throws here.
			var stage=id.Split(':')[1];
			// Ids starting with "bebe:" are built through PersonArtwork using that text as the
			// race. Every other id must be a key of ageArtwork.
			var artwork=id.StartsWith("bebe:",StringComparison.Ordinal)?PersonArtwork(new Inhabitant{Race=stage,ApparentStage="bebe"}):ageArtwork[id];
			// Converting to Rgba8 makes every pixel four bytes with alpha at offset 3, which the
			// byte arithmetic below relies on. before keeps the source bytes for comparison.
			using var source8=artwork.Texture.GetImage();source8.Convert(Image.Format.Rgba8);var before=source8.GetData();
			check(Math.Abs(artwork.Size.X/artwork.Size.Y-(float)source8.GetWidth()/source8.GetHeight())<0.0001f,"proporcion_del_dibujo_conservada_"+id);
			using var image=AppearanceTexture(artwork.Texture,stage,null,artwork.PaletteKey).GetImage();
			image.Convert(Image.Format.Rgba8);var data=image.GetData();
			// With a null appearance, every alpha must be exactly 0 or 255, so there are no soft
			// edges, and at least one pixel must be opaque.
			check(data.Where((_,index)=>index%4==3).All(a=>a==0||a==255)&&data.Where((_,index)=>index%4==3).Any(a=>a==255),"alfa_sin_halos_"+id);
			// Compares only the colour bytes. This also fails if the rendered image and the source
			// differ in size.
			check(data.Where((_,index)=>index%4!=3).SequenceEqual(before.Where((_,index)=>index%4!=3)),"colores_originales_sin_genetica_inventada_"+id);
			using var paintedImage=AppearanceTexture(artwork.Texture,stage,clothed,artwork.PaletteKey).GetImage();paintedImage.Convert(Image.Format.Rgba8);var painted=paintedImage.GetData();
			// Offsets into painted use the source width, which assumes the painted image keeps the
			// source dimensions.
			var allIrisPixels=true;var sourceWidth=source8.GetWidth();
			// Each eye area is read as [x0, y0, x1, y1]. The loops inset it by three columns and
			// two rows, so [10,20,30,28] scans x 13–27 and y 22–26.
			foreach(var area in cell.GetProperty("eyes").EnumerateArray().Select(a=>a.EnumerateArray().Select(v=>v.GetInt32()).ToArray()))
			{
				var changed=false;
				for(var y=area[1]+2;y<area[3]-1;y++)
					for(var x=area[0]+3;x<area[2]-2;x++)
					{
						var offset=(y*sourceWidth+x)*4;
						// A pixel counts only if it is opaque in the source, blue dominates after
						// painting, and its blue byte actually changed.
						if(before[offset+3]>0&&painted[offset+2]>painted[offset]&&painted[offset+2]>painted[offset+1]&&painted[offset+2]!=before[offset+2])
							changed=true;
					}
				// The &= makes a single eye area with no changed pixel fail the whole check.
				allIrisPixels&=changed;
			}
			check(allIrisPixels,"dos_iris_heredados_visibles_en_el_recurso_"+id);
			// Two calls with identical inputs must return the same object, so the painted texture
			// is reused rather than rebuilt.
			check(AppearanceTexture(artwork.Texture,stage,clothed,artwork.PaletteKey)==AppearanceTexture(artwork.Texture,stage,clothed,artwork.PaletteKey),"paleta_reutilizada_"+id);
			// Only these three troll ids have a known foot pixel. Every other id gets -1 and skips
			// the foot check.
			var feet=id switch{"adulto:troll"=>(x:100,y:474),"infancia:troll"=>(x:60,y:265),"vejez:troll"=>(x:185,y:274),_=>(x:-1,y:-1)};
			// The foot must be opaque and have red > green > blue after painting.
			if(feet.x>=0){var foot=(feet.y*sourceWidth+feet.x)*4;check(painted[foot+3]>0&&painted[foot]>painted[foot+1]&&painted[foot+1]>painted[foot+2],"piel_heredada_tambien_en_pies_"+id);}
			// An infant crop must form exactly one significant component in the source pixels.
			if(id.StartsWith("bebe:",StringComparison.Ordinal))check(SignificantComponents(before,source8.GetWidth(),source8.GetHeight())==1,"recorte_infantil_sin_fragmentos_de_otra_fila_"+stage);
		}
		// This is a negative control: the older sheet's region must show more than one component,
		// which proves the counter can detect a fragment at all.
		using (var previous=GD.Load<Texture2D>("res://assets/life-stages-v1.png").GetImage())
		using (var previousAge=previous.GetRegion(new Rect2I(1516,28,176,258)))
		{
			previousAge.Convert(Image.Format.Rgba8);
			check(SignificantComponents(previousAge.GetData(),176,258)>1,"control_negativo_reproduce_fragmento_en_recorte_anterior");
		}
		// For every race, PaletteKey must follow ApparentStage and ApparentElder. Age is left at 0
		// throughout.
		foreach(var race in new[]{"humano","enano","elfo","orco","goblin","troll"})
		{
			var test=new Inhabitant{Race=race,ApparentStage="infancia",Age=0};
			check(PersonArtwork(test).PaletteKey=="infancia_v2","infancia_no_depende_de_edad_privada_"+race);
			test.ApparentStage="adulto";test.ApparentElder=true;check(PersonArtwork(test).PaletteKey=="vejez_v2","vejez_observable_sin_revelar_edad_"+race);
			test.ApparentElder=false;check(PersonArtwork(test).PaletteKey=="adulto_v2","contrato_anterior_conserva_aspecto_adulto_"+race);
			test.ApparentStage="vejez";check(PersonArtwork(test).PaletteKey=="vejez_v2"&&BodyScale(test)==1f,"contrato_r5_no_miniaturiza_ancianos_de_edad_oculta_"+race);
		}
	}
	/// <summary>
	/// Counts 4-connected groups of pixels with alpha of at least 128, keeping only groups of 16 or
	/// more pixels.
	/// </summary>
	private static int SignificantComponents(byte[] rgba,int width,int height)
	{
		// Some raster views can contain real detached pixels. The contract is
		// that the inhabitant itself is a single significant component; a second
		// component proves that the crop still borrows another row or neighbor.
		var seen=new bool[width*height];var count=0;
		bool Opaque(int index)=>rgba[index*4+3]>=128;

		// Any opaque pixel not yet reached starts a new breadth-first fill. Pixels are marked seen
		// when queued, so each one is queued at most once.
		for(var start=0;start<seen.Length;start++)
		{
			if(seen[start]||!Opaque(start))continue;
			var pending=new Queue<int>();
			void Add(int next){if(!seen[next]&&Opaque(next)){seen[next]=true;pending.Enqueue(next);}}
			pending.Enqueue(start);seen[start]=true;var pixels=0;
			while(pending.Count>0)
			{
				var index=pending.Dequeue();var x=index%width;var y=index/width;pixels++;
				// The x and y bounds stop index±1 from wrapping onto the neighbouring row.
				if(x>0)Add(index-1);
				if(x+1<width)Add(index+1);
				if(y>0)Add(index-width);
				if(y+1<height)Add(index+width);
			}
			// A one-pixel crossing between two natural rules is not another
			// inhabitant, but a detached row fragment is.
			if(pixels>=16)count++;
		}
		// For example, a 15-pixel speck next to a 400-pixel body returns 1.
		return count;
	}
	/// <summary>
	/// Yields the default element when there is no account or no catalog. Callers test for
	/// ValueKind Object before reading it.
	/// </summary>
	private JsonElement AgencyCatalog=>HasAccount&&playerAccount.TryGetProperty("agencyCatalog",out var catalog)?catalog:default;
	/// <summary>
	/// Without a catalog the list is just "natural", so the modulo in CosmeticDraft still has a
	/// divisor.
	/// </summary>
	private string[] HairStyles=>AgencyCatalog.ValueKind is JsonValueKind.Object?AgencyCatalog.GetProperty("hairstyles").EnumerateArray().Select(v=>v.GetString()!).ToArray():new[]{"natural"};
	private string[] ClothingColours=>AgencyCatalog.ValueKind is JsonValueKind.Object?AgencyCatalog.GetProperty("colours").EnumerateArray().Select(v=>v.GetString()!).ToArray():new[]{"natural"};
	/// <summary>
	/// The counters wrap by modulo: cosmeticHair 5 with three styles picks index 2.
	/// </summary>
	private object CosmeticDraft()=>new{hairstyle=HairStyles[cosmeticHair%HairStyles.Length],clothing=ClothingColours[cosmeticClothing%ClothingColours.Length]};
	private static object FreezeAgency(object value)=>PlayerWire.Freeze(value);
	/// <summary>
	/// Returns true only when it requests an adjacent server-side page of birth offers.
	/// </summary>
	private bool ChangeBirthPage(int direction)
	{
		// Paging is refused while one of the shown offers is reserved by this player.
		if(!AccountOpen||Playing||!HasAccount||!playerAccount.TryGetProperty("birthSelection",out var result)||Offers().Any(o=>o.GetProperty("reservedByMe").GetBoolean())) return false;
		var current=result.GetProperty("filter").GetProperty("page").GetInt32(); var total=result.GetProperty("count").GetInt32();var shown=(int)result.GetProperty("rowsPerPage").GetDouble();
		// Offers are shown four to a local page, and local pages are used first. With 9 offers the
		// last local page is (9-1)/4=2, so moving forward from page 1 returns false.
		if(direction>0&&playerPage<Math.Max(0,(Offers().Length-1)/4)||direction<0&&playerPage>0)return false;
		// Server bounds: with current 2, 10 rows per page and 30 offers, (2+1)*10>=30 stops paging
		// forward.
		if(direction>0&&(current+1)*shown>=total||direction<0&&current==0)return false;
		// Copies the server's filter so every other key is kept and only the page changes.
		var filter=JsonSerializer.Deserialize<Dictionary<string,object>>(result.GetProperty("filter").GetRawText())!;filter["page"]=current+direction;
		SendPlayer("filtrar_nacimientos",0,0,0,"","desaparecer",false,0,null,"torso",0,null,null,filter);playerPage=0;return true;
	}
	private void SetupAgency()
	{
		agencyQuantity=new LineEdit{Position=new Vector2(386,231),Size=new Vector2(140,22),Text="1",MaxLength=12,Visible=false,PlaceholderText="Cantidad"};
		agencyCoins=new LineEdit{Position=new Vector2(386,258),Size=new Vector2(140,22),Text="0",MaxLength=12,Visible=false,PlaceholderText="Monedas"};
		// Submitting either field commits the coin text, including submits from the quantity
		// field.
		foreach (var field in new[]{agencyQuantity,agencyCoins}){field.AddThemeFontSizeOverride("font_size",11);AddChild(field);field.TextSubmitted+=_=>{field.ReleaseFocus();CommitTradeCoins();};}
	}
	/// <summary>
	/// The null check lets this run before SetupAgency has created the fields.
	/// </summary>
	private void CloseAgency(){agencyPanel=null;buildAiming=false;if(agencyQuantity!=null){agencyQuantity.Visible=agencyCoins.Visible=false;agencyQuantity.ReleaseFocus();agencyCoins.ReleaseFocus();}}
	/// <summary>
	/// Opening any panel resets the page and the target, offer and revision ids, then initialises
	/// the state for that panel.
	/// </summary>
	private void OpenAgency(string panel,long target=0,long offer=0,long revision=0)
	{
		ClosePanels();journalOpen=glyphOpen=actionsOpen=false;playerName.ReleaseFocus();playerName.Visible=false;agencyPanel=panel;agencyPage=0;agencyTarget=target;agencyOffer=offer;agencyRevision=revision;
		if(panel=="filtros")SyncBirthFilters();
		if(panel=="trueque"){tradeGive=new ClientTradeBundle();tradeReceive=new ClientTradeBundle();tradeGiving=true;agencyQuantity.Text="1";agencyCoins.Text="0";}
		// buildOperation indexes buildOperations: 0 when no house is targeted, 2 otherwise.
		if(panel=="obra"){buildHouse=target;buildOperation=target==0?0:2;buildAt=new Vector2I(1,2);}
	}
	private bool OpenAgencyOption(string action)
	{
		// Accepts "panel:<name>:<id>" or "trueque:aceptar:<offer>:<revision>". Anything else
		// returns false.
		var parts=action.Split(':');
		if(parts.Length==3&&parts[0]=="panel"&&long.TryParse(parts[2],out var panelId)){OpenAgency(parts[1],panelId,0,0);return true;}
		if(parts.Length==4&&parts[0]=="trueque"&&parts[1]=="aceptar"&&long.TryParse(parts[2],out var offerId)&&long.TryParse(parts[3],out var offerRevision)){OpenAgency("oferta",0,offerId,offerRevision);return true;}
		return false;
	}
	private JsonElement[] BirthRegions=>AgencyCatalog.ValueKind is JsonValueKind.Object?AgencyCatalog.GetProperty("regions").EnumerateArray().ToArray():Array.Empty<JsonElement>();
	private string[] BirthRaces=>AgencyCatalog.ValueKind is JsonValueKind.Object?AgencyCatalog.GetProperty("races").EnumerateArray().Select(v=>v.GetString()!).ToArray():Array.Empty<string>();
	/// <summary>
	/// In each birth index, 0 means "any" and n selects catalog entry n-1, so birthRace 2 sends
	/// BirthRaces[1]. birthHome indexes the three home options directly.
	/// </summary>
	private void ApplyBirthFilters(int page=0)
	{
		SendPlayer("filtrar_nacimientos",0,0,0,"","desaparecer",false,0,null,"torso",0,null,null,new
		{race=birthRace==0?"":BirthRaces[(birthRace-1)%BirthRaces.Length],region=birthRegion==0?"":BirthRegions[(birthRegion-1)%BirthRegions.Length].GetProperty("id").GetString(),home=new[]{"cualquiera","con_hogar","sin_hogar"}[birthHome],care=birthCare==0?"cualquiera":"presentes",page});
		playerPage=0;
	}
	/// <summary>
	/// Inverse of ApplyBirthFilters: IndexOf gives -1 for an unknown value, so an unknown race or
	/// region becomes 0 ("any").
	/// </summary>
	private void SyncBirthFilters()
	{
		if(!HasAccount||!playerAccount.TryGetProperty("birthSelection",out var result))return;
		var filter=result.GetProperty("filter");birthRace=Array.IndexOf(BirthRaces,filter.GetProperty("race").GetString())+1;
		birthRegion=Array.FindIndex(BirthRegions,r=>r.GetProperty("id").GetString()==filter.GetProperty("region").GetString())+1;
		birthHome=Array.IndexOf(new[]{"cualquiera","con_hogar","sin_hogar"},filter.GetProperty("home").GetString());birthCare=filter.GetProperty("care").GetString()=="presentes"?1:0;
	}
	/// <summary>
	/// Returns true when the key is consumed. Only fresh presses count, and echoes are ignored.
	/// </summary>
	private bool AgencyKey(InputEvent input)
	{
		if(input is not InputEventKey key||!key.Pressed||key.Echo)return false;
		// While aiming a building, every key is swallowed and only Escape acts.
		if(buildAiming){if(key.Keycode==Key.Escape)CloseAgency();return true;}
		if(agencyPanel==null)
		{
			if(AccountOpen&&!Playing&&HasAccount&&key.Keycode==Key.F){OpenAgency("filtros");return true;}
			if(AccountOpen&&!Playing&&HasAccount&&key.Keycode==Key.P){OpenAgency("nacer");return true;}
			return false;
		}
		if(key.Keycode==Key.Escape){if(agencyPanel=="detalle_trueque"){agencyPanel=agencyDetailReturn;agencyPage=0;}else CloseAgency();return true;}
		// Keys pass through while a text field has focus, so typing reaches the field.
		if(agencyQuantity.HasFocus()||agencyCoins.HasFocus())return false;
		if(key.Keycode==Key.Q){agencyPage=Math.Max(0,agencyPage-1);return true;}
		if(key.Keycode==Key.R){agencyPage++;return true;}
		if((agencyPanel=="oferta"||agencyPanel=="revisar_trueque")&&key.Keycode==Key.Tab){agencyDetailReturn=agencyPanel;agencyPanel="detalle_trueque";agencyPage=0;return true;}
		// Switching sides needs valid coin text first. The field then shows the other bundle's
		// coins.
		if(agencyPanel=="trueque"&&key.Keycode==Key.Tab){if(!CommitTradeCoins())return true;tradeGiving=!tradeGiving;agencyCoins.Text=(tradeGiving?tradeGive.Coins:tradeReceive.Coins).Format(CurrencyAtomsPerCoin,"0.######");agencyPage=0;return true;}
		// Enter triggers each panel's default option index, for example 3 on "nacer", which is the
		// birth request.
		if(key.Keycode==Key.Enter){if(agencyPanel=="filtros"){ApplyBirthFilters(0);CloseAgency();}else if(agencyPanel=="trueque"){if(!CommitTradeCoins())return true;agencyPanel="revisar_trueque";}else AgencySelect(agencyPanel=="nacer"?3:agencyPanel is "familia"or"confirmar_familia"or"relevo_familiar"or"oferta"?0:agencyPanel=="obra"?3:1);return true;}
		// Keys 1–4 map to options 0–3. Any other key is still consumed.
		int index=key.Keycode switch{Key.Key1=>0,Key.Key2=>1,Key.Key3=>2,Key.Key4=>3,_=>-1};if(index>=0)AgencySelect(index);return true;
	}
	private void AgencySelect(int index){
		switch(agencyPanel){
			case "familia":SelectFamilyRow(index);break;
			case "confirmar_familia":ConfirmFamilyChoice(index);break;
			case "relevo_familiar":ContinueFamilyChoice(index);break;
			case "filtros":
				// Each cycle includes 0 ("any"), so with six races birthRace runs 0 to 6 and back
				// to 0.
				if(index==0)birthRace=(birthRace+1)%(BirthRaces.Length+1);
				if(index==1)birthRegion=(birthRegion+1)%(BirthRegions.Length+1);
				if(index==2)birthHome=(birthHome+1)%3;
				if(index==3)birthCare=1-birthCare;
				ApplyBirthFilters(0);break;
			// Option 3 requests a birth only when an offer reserved by this player exists, and it
			// sends the cosmetic draft with that request.
			case "nacer":if(index==0)cosmeticHair=(cosmeticHair+1)%HairStyles.Length;if(index==1)cosmeticClothing=(cosmeticClothing+1)%ClothingColours.Length;if(index==2)CloseAgency();if(index==3){var offer=Offers().FirstOrDefault(o=>o.GetProperty("reservedByMe").GetBoolean());if(offer.ValueKind==JsonValueKind.Object){SendPlayer("nacer",offer.GetProperty("id").GetInt64(),0,0,"","desaparecer",false,0,null,"torso",0,null,CosmeticDraft(),null,null,null);CloseAgency();}}break;
			case "detalle_trueque":agencyPanel=agencyDetailReturn;agencyPage=0;break;
			case "trueque":
				// Rows are numbered across pages, four per page.
				ToggleTradeRow(agencyPage*4+index);break;
			case "revisar_trueque":
				if(index==0)agencyPanel="trueque";
				if(index==1){SendPlayer("trueque_ofrecer",0,0,0,"","desaparecer",false,0,null,"torso",0,null,null,null,new{target=agencyTarget,offer=agencyOffer,revision=agencyRevision,give=tradeGive,receive=tradeReceive});CloseAgency();}
				if(index==2&&agencyOffer!=0){SendPlayer("trueque_retirar",agencyOffer,0,0,"","desaparecer",false,agencyRevision,null,"torso",0,null,null,null,null);CloseAgency();}
				if(index==3)CloseAgency();break;
			case "oferta":ReviewOfferChoice(index);break;
			case "obra":
				// Without a target house, the operation is forced back to index 0.
				if(index==0){buildOperation=(buildOperation+1)%buildOperations.Length;if(buildHouse==0)buildOperation=0;}
				// Sizes run from 2 up to the catalog maximum, then wrap back to 2.
				if(index==1)buildWidth=buildWidth>=BuildMaximum("maximumWidth")?2:buildWidth+1;
				if(index==2)buildHeight=buildHeight>=BuildMaximum("maximumHeight")?2:buildHeight+1;
				// The "nueva" operation waits for a map click. Every other operation is submitted
				// immediately.
				if(index==3){if(buildOperations[buildOperation]=="nueva"){buildAiming=true;agencyPanel=null;playerMessage="Clic en el lugar de la vivienda. Esc: cancelar.";}else SubmitBuild();}
				break;
		}
	}
	/// <summary>
	/// Falls back to 12 when no catalog is present.
	/// </summary>
	private int BuildMaximum(string key)=>AgencyCatalog.ValueKind is JsonValueKind.Object?(int)AgencyCatalog.GetProperty("building").GetProperty(key).GetDouble():12;
	private void SubmitBuild()=>SendPlayer("construccion",0,0,0,"","desaparecer",false,0,null,"torso",0,null,null,null,null,new{operation=buildOperations[buildOperation],house=buildOperations[buildOperation]=="nueva"?0:buildHouse,x=buildAt.X,y=buildAt.Y,width=buildWidth,height=buildHeight});
	/// <summary>
	/// The giving side lists this character's inventory. The receiving side lists known goods
	/// capped at 1000 each, plus items from the current offer.
	/// </summary>
	private List<TradeRow> TradeRows(){
		if(!HasAccount)return new List<TradeRow>();
		if(tradeGiving&&playerAccount.TryGetProperty("tradeInventory",out var rows))return rows.EnumerateArray().Select(v=>new TradeRow(v.GetProperty("kind").GetString()!,v.GetProperty("key").GetString()!,v.GetProperty("id").GetInt64(),v.GetProperty("label").GetString()+" · "+v.GetProperty("quality").GetString(),v.GetProperty("kind").GetString()=="material"?ClientMaterialQuantity.Parse(v.GetProperty("quantity")):null)).ToList();
		var result=playerAccount.TryGetProperty("knownTradeGoods",out var known)?known.EnumerateArray().Select(v=>new TradeRow("material",v.GetString()!,0,v.GetString()!,MaterialLimit(v.GetString()!,"1000"))).ToList():new List<TradeRow>();
		// The offer's side is chosen by its sender: if this character sent the offer, it reads
		// "receive", otherwise "give".
		var offer=CurrentTradeOffer();if(offer.ValueKind==JsonValueKind.Object){var from=offer.GetProperty("fromId").GetInt64();var bundle=offer.GetProperty(from==Number("characterId")?"receive":"give");foreach(var (kind,field) in new[]{("equipo","equipment"),("obra","works"),("pergamino","sheets")})foreach(var id in bundle.GetProperty(field).EnumerateArray())result.Add(new TradeRow(kind,"",id.GetInt64(),kind+" ofrecido #"+id.GetInt64(),null));}
		return result;
	}
	/// <summary>
	/// Returns false on invalid text, which blocks the Tab and Enter steps that depend on it.
	/// </summary>
	private bool CommitTradeCoins()
	{
		var bundle=tradeGiving?tradeGive:tradeReceive;
		// Unchanged formatted text skips reparsing, so the stored atoms stay exactly as they were.
		if(agencyCoins.Text==bundle.Coins.Format(CurrencyAtomsPerCoin,"0.######"))return true;
		if(!TryCoinInput(agencyCoins.Text,out var coins)){playerMessage="Escribe una cantidad de monedas válida.";return false;}
		bundle.Coins=coins;return true;
	}
	/// <summary>
	/// A material row toggles off if present. It is added only with a positive quantity no larger
	/// than the row's quantity, so rows without a quantity are never added.
	/// </summary>
	private void ToggleTradeRow(int index){var rows=TradeRows();if(index>=rows.Count)return;var row=rows[index];var bundle=tradeGiving?tradeGive:tradeReceive;
		if(row.Kind=="material"){if(bundle.Materials.ContainsKey(row.Key))bundle.Materials.Remove(row.Key);else if(TryMaterialInput(row.Key,agencyQuantity.Text,out var quantity)&&row.Quantity!=null&&quantity.Atoms<=row.Quantity.Atoms)bundle.Materials[row.Key]=quantity;return;}
		// Non-material ids toggle in their list: a failed Remove means the id was absent, so it is
		// added.
		var list=row.Kind=="equipo"?bundle.Equipment:row.Kind=="obra"?bundle.Works:bundle.Sheets;if(!list.Remove(row.Id))list.Add(row.Id);
	}
	/// <summary>
	/// Coins travel as integer atoms. A million atoms to the coin keeps every atom visible in the
	/// six-decimal edit format, so an edited amount round-trips exactly.
	/// </summary>
	private const long CurrencyAtomsPerCoin=1_000_000;
	private static bool TryCoinInput(string text,out FixedAmount coins)=>FixedAmount.TryParse(text,CurrencyAtomsPerCoin,out coins);
	/// <summary>Every material uses the same scale; a typed quantity must be above zero.</summary>
	private static bool TryMaterialInput(string materialKey,string text,out ClientMaterialQuantity quantity){quantity=FixedAmount.TryParse(text,ClientMaterialQuantity.AtomsPerUnit,out var amount)&&amount.Atoms>0?new(){Atoms=amount.Atoms}:null;return quantity!=null;}
	/// <summary>
	/// An invalid amount yields an empty quantity instead of null.
	/// </summary>
	private ClientMaterialQuantity MaterialLimit(string materialKey,string amount)=>TryMaterialInput(materialKey,amount,out var limit)?limit:new();
	private static string MaterialText(JsonElement quantity)=>ClientMaterialQuantity.Parse(quantity).ToString("0.##",System.Globalization.CultureInfo.InvariantCulture);
	/// <summary>
	/// Display text shows two decimals, while editing uses six.
	/// </summary>
	private static string MoneyText(JsonElement money)=>money.Deserialize<FixedAmount>().Format(CurrencyAtomsPerCoin,"0.##");
}

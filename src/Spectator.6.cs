/*
 * Extends the Spectator node with face-appearance tools, the family reservation and succession
 * panels, infant and age sprite loading, life-stage labels, mobility hints and several offline
 * verification runs. The sprite catalogues register eye geometry with CharacterPalette before
 * their atlas regions are used. AppearanceTexture recolours a source once per key and caches the
 * result, and both the face gallery and its checks draw on that cache. The family panels share
 * agencyPanel, agencyPage, familySelection and familyPresentedRows: drawing fixes the rows on
 * screen, selecting checks against them, and confirming sends the order. The verification runs
 * take their inputs from user command-line arguments, drive the same methods the interface uses,
 * write their results to files, and quit with code 0 on success or 1 after an exception.
 */
using Godot; using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; using System.Text.Json; using System.Text.RegularExpressions;
namespace Zenvorix.Spectator {
public partial class Spectator : Node2D {
 /// <summary>
 /// The JSON file path is the text after the 16-character "--faces-samples=" prefix of the first
 /// matching user argument. Property names inside each appearance are matched case-insensitively,
 /// but race keys must match FaceRaces exactly. Only races present in both replace their
 /// faceSamples slot; the rest keep their earlier appearance, and without the argument nothing is
 /// loaded. The 0.6 s timer lets the redraw appear before the checks and captures.
 /// </summary>
 async void StartFaceGallery(){try{string? path=OS.GetCmdlineUserArgs().FirstOrDefault(a=>a.StartsWith("--faces-samples=",StringComparison.Ordinal))?[16..]; if(path!=null){var loaded=JsonSerializer.Deserialize<Dictionary<string,CharacterAppearance>>(File.ReadAllText(path),new JsonSerializerOptions{PropertyNameCaseInsensitive=true}); for(var i=0;i<FaceRaces.Length;i++)if(loaded.TryGetValue(FaceRaces[i],out var appearance))faceSamples[i]=appearance;}QueueRedraw(); await ToSignal(GetTree().CreateTimer(.6),SceneTreeTimer.SignalName.Timeout);
 // Builds two square RGBA cells of ValdeluzTilePixels per side. Each is transparent black except
 // for red 100 and alpha 255 in the chosen pixels. The index (cell*W+pixel)*4 treats cell as the
 // row and pixel as the column. The small case therefore sets only pixel (0,0), and the large case
 // sets a 16 by 16 block in the top-left corner that touches two edges. After CleanCharacterCell,
 // the lone pixel must end with alpha 0 everywhere, while the block must come back byte for byte.
 // Otherwise the run ends in the catch below.
 var checks=new List<string>(); foreach(bool large in new[]{false,true}){var bytes=new byte[ValdeluzTilePixels*ValdeluzTilePixels*4]; for(var cell=0;cell<(large?16:1);cell++)for(var pixel=0;pixel<(large?16:1);pixel++){var i=(cell*ValdeluzTilePixels+pixel)*4; bytes[i]=100;bytes[i+3]=255;} using var image=Image.CreateFromData(ValdeluzTilePixels,ValdeluzTilePixels,false,Image.Format.Rgba8,bytes); using var texture=ImageTexture.CreateFromImage(image); using var cleaned=CleanCharacterCell(texture).GetImage(); cleaned.Convert(Image.Format.Rgba8); var after=cleaned.GetData(); if(!(large?bytes.SequenceEqual(after):after.Where((_,i)=>i%4==3).All(a=>a==0)))throw new InvalidDataException("Sprite edge cleanup altered a large silhouette or retained a border speck"); checks.Add(large?"large edge-connected body preserved":"isolated border speck removed");}
 // This runs for every race in both stages. The palette texture must keep the atlas size and every
 // alpha value. Originally dark pixels outside the irises must stay dark, and the eye windows must show
 // the inherited colour. A second call must return the same instance, so the texture is cached and
 // not rebuilt each frame.
 foreach(var stage in new[]{"adulto","bebe"})for(var i=0;i<6;i++){var atlas=stage=="bebe"?infantSprites[FaceRaces[i]]:props[i+8];var palette=AppearanceTexture(atlas,FaceRaces[i],faceSamples[i],stage);using var originalImage=atlas.GetImage();originalImage.Convert(Image.Format.Rgba8);using var paletteImage=palette.GetImage();paletteImage.Convert(Image.Format.Rgba8);var originalBytes=originalImage.GetData();var paletteBytes=paletteImage.GetData();Require(originalImage.GetSize()==paletteImage.GetSize(),"original dimensions preserved",checks);var cutout=CharacterPalette.Cutout(FaceRaces[i],stage);Require(Enumerable.Range(0,originalBytes.Length/4).All(p=>originalBytes[p*4+3]==paletteBytes[p*4+3]),cutout?"authored silhouette uses documented hard alpha cutout":"entire original alpha silhouette preserved",checks);var width=originalImage.GetWidth();var height=originalImage.GetHeight();Require(Enumerable.Range(0,originalBytes.Length/4).Where(p=>originalBytes[p*4+3]>0&&originalBytes[p*4]<60&&originalBytes[p*4+1]<55&&originalBytes[p*4+2]<50&&!CharacterPalette.Iris(FaceRaces[i],p%width,p/width,width,height,originalBytes[p*4],originalBytes[p*4+1],originalBytes[p*4+2],stage)).All(p=>paletteBytes[p*4]<60&&paletteBytes[p*4+1]<55&&paletteBytes[p*4+2]<50),"dark authored outlines preserved outside original irises",checks);Require(Enumerable.Range(0,originalBytes.Length/4).Where(p=>p%width>=width*118/256&&p%width<=width*137/256&&p/width>=height*76/144&&p/width<=height*92/144).Any(p=>paletteBytes[p*4+2]>paletteBytes[p*4]),"inherited eye colour applied inside authored pupils",checks);Require(new[]{false,true}.All(side=>Enumerable.Range(0,originalBytes.Length/4).Any(p=>(p%width<width/2)==side&&p%width>=Math.Clamp((int)(width*(side?.535:.465)),0,width-1)&&p%width<=Math.Clamp((int)(width*(side?.555:.445)),0,width-1)&&p/width>=height*76/144&&p/width<=height*92/144&&paletteBytes[p*4+1]>paletteBytes[p*4])),"both original eyes retain inherited colour",checks);Require(ReferenceEquals(palette,AppearanceTexture(atlas,FaceRaces[i],faceSamples[i],stage)),"palette texture reused without per-frame pixel edits",checks);}
 // The output directory is created before waiting for FramePostDraw, so the viewport read on the
 // next line holds a fully drawn frame of the adult gallery.
 Directory.CreateDirectory(faceGalleryOutput); await ToSignal(RenderingServer.Singleton,RenderingServer.SignalName.FramePostDraw);
 // The first capture shows the adult comparison. Setting faceGalleryInfants switches
 // DrawFaceGallery's bottom row and captions to the infant sprites. The short timer plus a second
 // FramePostDraw wait make sure the redrawn frame is the one saved as infants.png. A failed save
 // of either image throws and ends in error.txt.
 using (var capture=GetViewport().GetTexture().GetImage()){var error=capture.SavePng(Path.Combine(faceGalleryOutput,"comparison.png"));if(error!=Error.Ok)throw new IOException("Gallery capture failed: "+error);faceGalleryInfants=true;QueueRedraw();await ToSignal(GetTree().CreateTimer(.15),SceneTreeTimer.SignalName.Timeout);await ToSignal(RenderingServer.Singleton,RenderingServer.SignalName.FramePostDraw);using var infantCapture=GetViewport().GetTexture().GetImage();if(infantCapture.SavePng(Path.Combine(faceGalleryOutput,"infants.png"))!=Error.Ok)throw new IOException("Infant gallery capture failed");}
 // Reached only when every check and both captures succeeded: verification.json records the check
 // names and the loaded faceSamples, and the process exits with 0. Any exception instead writes
 // its full text to error.txt, creating the directory if needed, and exits with 1.
 File.WriteAllText(Path.Combine(faceGalleryOutput,"verification.json"),JsonSerializer.Serialize(new{status="PASS_FACE_RENDER_CONTROLS_ONLY",checks,realFile=false,httpGame=false,headless=false,faceSamples},new JsonSerializerOptions{WriteIndented=true}));GetTree().Quit(0);}catch(Exception e){Directory.CreateDirectory(faceGalleryOutput);File.WriteAllText(Path.Combine(faceGalleryOutput,"error.txt"),e.ToString());GetTree().Quit(1);}}
 /// <summary>
 /// Draws a 640 by 360 board with six columns 104 units apart from x=20, so the last 64-wide sprite
 /// ends at 604. The top row shows the untouched adult sprite from props[i+8]. Flat blocks are
 /// painted over its face at double scale around the centre (x+32, 86): a 20 by 20 skin square, a
 /// 20 by 4 hair strip just above it and two 4 by 4 eye squares. Each colour is the appearance's
 /// hex string prefixed with '#'.
 /// </summary>
 void DrawFaceGallery(){DrawRect(new Rect2(0,0,640,360),Ink);Text(new Vector2(10,22),"ROSTROS · MISMA TEXTURA, SIN TAPAR EL DIBUJO",Paper,14);Text(new Vector2(10,40),faceGalleryInfants?"Antes: mismo adulto reducido":"Antes: bloques superpuestos",Muted,10);Text(new Vector2(10,192),faceGalleryInfants?"Después: bebés de las seis razas":"Después: contorno, rasgos y sombreado del sprite",Gold,10);for(var i=0;i<6;i++){var x=20+i*104f;var texture=props[i+8];var appearance=faceSamples[i];DrawTextureRect(texture,new Rect2(x,48,64,96),false);var center=new Vector2(x+32,86);const float scale=2f;DrawRect(new Rect2(center+new Vector2(-5,-8)*scale,new Vector2(10,10)*scale),new Color("#"+appearance.Skin));DrawRect(new Rect2(center+new Vector2(-5,-10)*scale,new Vector2(10,2)*scale),new Color("#"+appearance.HairColour));DrawRect(new Rect2(center+new Vector2(-3,-4)*scale,new Vector2(2,2)*scale),new Color("#"+appearance.Eyes));DrawRect(new Rect2(center+new Vector2(2,-4)*scale,new Vector2(2,2)*scale),new Color("#"+appearance.Eyes));
  // The bottom row draws the recoloured texture instead. It takes the infant sprite with the
  // "bebe" key while faceGalleryInfants is set, and otherwise the same adult texture with
  // "adulto". These match the sources and appearances used in the checks, so redraws hit the
  // AppearanceTexture cache.
  var renderedTexture=faceGalleryInfants?infantSprites[FaceRaces[i]]:texture;DrawTextureRect(AppearanceTexture(renderedTexture,FaceRaces[i],appearance,faceGalleryInfants?"bebe":"adulto"),new Rect2(x,204,64,96),false);
  Text(new Vector2(x,320),FaceRaces[i],Paper,10);}Text(new Vector2(10,347),"Comparación visual de desarrollo · sin cambiar personajes, reglas o servidor",Muted,10);}
 /// <summary>
 /// Yields the account's "family" object, or a default JsonElement with ValueKind Undefined when
 /// there is no account or no such property. Callers test ValueKind, or CanContinueFamily, before
 /// reading from it.
 /// </summary>
 private JsonElement FamilyAccount=>HasAccount&&playerAccount.TryGetProperty("family",out var family)?family:default;
 /// <summary>
 /// True only for the JSON literal true; a missing, false, string or numeric canContinue counts as
 /// false.
 /// </summary>
 private bool CanContinueFamily=>FamilyAccount.ValueKind==JsonValueKind.Object&&FamilyAccount.TryGetProperty("canContinue",out var can)&&can.ValueKind==JsonValueKind.True;

 /// <summary>
 /// Builds the rows in a fixed order: one reservation row per child, one row per pregnancy, then a
 /// single cancel row with id 0, added only while status is "reservada" or "intencion". For
 /// example, two children, one pregnancy and a reserved status give four rows with the cancel row
 /// at index 3. Once a family object exists, a missing children, pregnancies or status property
 /// makes GetProperty throw.
 /// </summary>
 FamilyRow[]FamilyRows(){if(FamilyAccount.ValueKind!=JsonValueKind.Object)return Array.Empty<FamilyRow>();var rows=FamilyAccount.GetProperty("children").EnumerateArray().Select(c=>new FamilyRow("hijo",c.GetProperty("id").GetInt64(),"Reservar a "+c.GetProperty("name").GetString())).ToList();rows.AddRange(FamilyAccount.GetProperty("pregnancies").EnumerateArray().Select(c=>new FamilyRow("embarazo",c.GetProperty("id").GetInt64(),"Destinar próximo hijo a NPC")));if(FamilyAccount.GetProperty("status").GetString()is "reservada"or"intencion")rows.Add(new("cancelar",0,"Cancelar reserva familiar"));return rows.ToArray();}
 /// <summary>
 /// Maps an on-screen slot to a row through the page, so slot 2 on page 1 is row 6. The choice is
 /// accepted only if that row matches what DrawFamilyPanel last stored in familyPresentedRows for
 /// that slot. A list that changed or was never shown only sets a message and leaves the panel as
 /// it is.
 /// </summary>
 void SelectFamilyRow(int index){int option=agencyPage*4+index;var rows=FamilyRows();if(option<0||option>=rows.Length||index>=familyPresentedRows.Length||rows[option]!=familyPresentedRows[index]){playerMessage="La familia ha cambiado. Revisa y vuelve a elegir.";return;}familySelection=rows[option];agencyPanel="confirmar_familia";}
 /// <summary>
 /// Index 0 is "Confirmar" and any other index is "Volver", matching the label order drawn for this
 /// panel. Going back drops the selection without sending anything. A confirmed cancel row sends
 /// "cancelar_familia" with id 0, and other rows send "reservar_familia" with the child or
 /// pregnancy id and the row kind. Either way, the list is shown again and the selection is
 /// cleared.
 /// </summary>
 void ConfirmFamilyChoice(int index){if(index!=0){agencyPanel="familia";familySelection=null;return;}var row=familySelection;if(row==null)return;SendPlayer(row.Kind=="cancelar"?"cancelar_familia":"reservar_familia",row.Id,0,0,row.Kind);agencyPanel="familia";familySelection=null;}
 /// <summary>
 /// Index 0 is "Continuar con mi hijo"; anything else closes the panel without sending an order.
 /// CanContinueFamily is rechecked, so a stale panel does nothing, and childId is read only after
 /// that check. The session is renewed before "continuar_familia" is sent.
 /// </summary>
 void ContinueFamilyChoice(int index){if(index!=0){CloseAgency();return;}if(!CanContinueFamily)return;var childId=FamilyAccount.GetProperty("childId").GetInt64();playerConnection?.RenewSession();SendPlayer("continuar_familia",childId,0,0);CloseAgency();}
 void DrawFamilyPanel(List<string>labels){
  // Clamps the page to the last one holding rows: nine rows give pages 0 to 2, and an empty list
  // still gives page 0 because (0-1)/4 truncates to 0. The up to four visible rows become
  // familyPresentedRows, the snapshot SelectFamilyRow compares against, and their labels become
  // the selectable options.
  if(agencyPanel=="familia"){var rows=FamilyRows();agencyPage=Math.Clamp(agencyPage,0,Math.Max(0,(rows.Length-1)/4));var visible=rows.Skip(agencyPage*4).Take(4).ToArray();familyPresentedRows=visible;labels.AddRange(visible.Select(r=>r.Label));
   Text(new Vector2(82,236),rows.Length==0?"Todavía no hay hijos NPC disponibles.":"Q/R: páginas · el hijo conserva sus riesgos.",Muted,10);Text(new Vector2(82,254),"Al morir: relevo sin espera si el hijo sigue vivo.",Paper,10);Text(new Vector2(82,272),"Hogar y bienes siguen las reglas de herencia.",Muted,10);}
  // Each panel adds its labels in the order the choice handlers read by index: 0 confirms or
  // continues, and 1 goes back. Without a selection, the confirm panel shows a review prompt in
  // place of a row label.
  if(agencyPanel=="confirmar_familia"){labels.AddRange(new[]{"Confirmar","Volver"});Text(new Vector2(82,236),FitText(familySelection?.Label??"Revisa la selección",470,11),Paper,11);Text(new Vector2(82,256),"La reserva no protege ni realiza la crianza.",Muted,10);} if(agencyPanel=="relevo_familiar"){labels.AddRange(new[]{"Continuar con mi hijo","Volver"});Text(new Vector2(82,236),"Conserva su edad, salud, historia y lugar actuales.",Paper,10);Text(new Vector2(82,256),"Tu progenitor permanece muerto.",Muted,10);}}
 /// <summary>
 /// Reads the fixture path after the 16-character "--verify-family=" prefix and scripts a pass
 /// through the family panels. The fixture must be a test world whose id starts with "test-". Each
 /// account is cloned so it stays valid after the JsonDocument is disposed. The steps check that a
 /// live parent's reservation cannot continue, and that the cancel row sits on the first page.
 /// Confirmation must come first, "Volver" must change nothing, and an empty presented list must
 /// block selection. A dead parent may continue, declining must send nothing, and the continued
 /// account must carry the child's id.
 /// </summary>
 async void StartFamilyVerification(){var input=OS.GetCmdlineUserArgs().First(a=>a.StartsWith("--verify-family=")).Substring(16);var checks=new List<string>();string? error=null;var captures=new List<string>();try{using var fixture=JsonDocument.Parse(File.ReadAllText(input));var root=fixture.RootElement;Require(root.GetProperty("testWorld").GetBoolean()&&root.GetProperty("worldId").GetString()!.StartsWith("test-",StringComparison.Ordinal),"mundo_mecanico_aislado",checks);playerAccount=root.GetProperty("parent").GetProperty("account").Clone();Playing=true;AccountOpen=false;Receive(ObserverFrame.Parse(root.GetProperty("parent").GetProperty("frame").GetRawText()),Time.GetTicksMsec()/1000d);Selected=Number("characterId");OpenAgency("familia");await ShowCheck("family-reservation");Require(FamilyAccount.GetProperty("status").GetString()=="reservada"&&!CanContinueFamily,"reserva_real_no_releva_progenitor_vivo",checks);var cancelIndex=Array.FindIndex(FamilyRows(),r=>r.Kind=="cancelar");Require(cancelIndex>=0&&cancelIndex<4,"cancelacion_disponible",checks);AgencySelect(cancelIndex);Require(agencyPanel=="confirmar_familia","confirmacion_previa",checks);AgencySelect(1);Require(agencyPanel=="familia"&&FamilyAccount.GetProperty("status").GetString()=="reservada","volver_no_cancela",checks);familyPresentedRows=Array.Empty<FamilyRow>();SelectFamilyRow(0);Require(agencyPanel=="familia","lista_no_presentada_no_ejecuta",checks);playerAccount=root.GetProperty("dead").GetProperty("account").Clone();Require(CanContinueFamily,"muerte_confirmada_habilita_relevo",checks);OpenAgency("relevo_familiar");await ShowCheck("family-succession");AgencySelect(1);Require(agencyPanel==null,"rechazar_relevo_no_envia_orden",checks);playerAccount=root.GetProperty("continued").GetProperty("account").Clone();Require(Number("characterId")==root.GetProperty("childId").GetInt64()&&!CanContinueFamily,"relevo_consumido_con_identidad_real",checks);Receive(ObserverFrame.Parse(root.GetProperty("continued").GetProperty("frame").GetRawText()),Time.GetTicksMsec()/1000d);Selected=Number("characterId");CloseAgency();await ShowCheck("family-continued");}
 catch(Exception e){error=e.ToString();GD.PrintErr(error);}
 // The result file is written next to the fixture even after a failure. realFile is true only when
 // at least one ShowCheck screenshot was saved, and the exit code is 0 only without an exception.
 File.WriteAllText(Path.Combine(Path.GetDirectoryName(input)!,"family-client.json"),JsonSerializer.Serialize(new{status=error==null?"PASS_REAL_GODOT_FAMILY_CONTROLS":"FAIL",checks,error,captures,realFile=captures.Count>0,httpGame=false,headless=false},new JsonSerializerOptions{WriteIndented=true}));GetTree().Quit(error==null?0:1);
 // Redraws, waits for the drawn frame and saves it next to the input; only a saved file counts as a capture.
 async System.Threading.Tasks.Task ShowCheck(string name){QueueRedraw();await ToSignal(RenderingServer.Singleton,RenderingServer.SignalName.FramePostDraw);var png=Path.Combine(Path.GetDirectoryName(input)!,name+".png");if(GetViewport().GetTexture().GetImage().SavePng(png)==Error.Ok)captures.Add(png);}}
 private void LoadInfantAssets(){using var document=JsonDocument.Parse(Godot.FileAccess.GetFileAsString("res://assets/infant-sprites.json"));infantReferenceHeight=document.RootElement.GetProperty("pixelReferenceHeight").GetSingle();if(infantReferenceHeight<=0f)throw new InvalidDataException("Infant reference height");var source=GD.Load<Texture2D>("res://assets/"+document.RootElement.GetProperty("source").GetString())??throw new InvalidDataException("Infant artwork missing");foreach(var cell in document.RootElement.GetProperty("cells").EnumerateArray()){var values=cell.GetProperty("rect").EnumerateArray().Select(v=>v.GetInt32()).ToArray();var id=cell.GetProperty("id").GetString()!;var infantRace=id[5..];CharacterPalette.RegisterGeometry(infantRace,"bebe",values[2],values[3],cell.GetProperty("eyes").EnumerateArray().Select(e=>e.EnumerateArray().Select(n=>n.GetInt32()).ToArray()).ToArray(),cell.GetProperty("cutout").GetBoolean());infantSprites[infantRace]=new AtlasTexture{Atlas=source,Region=new Rect2(values[0],values[1],values[2],values[3]),FilterClip=true};}}
 /// <summary>
 /// Same cell format as the infant catalogue; the id is "stage:race" and the palette key "stage_v2".
 /// Sizes map pixelReferenceHeight to 48 units, like the pose catalogues.
 /// </summary>
 private void LoadAgeArtwork(){using var document=JsonDocument.Parse(Godot.FileAccess.GetFileAsString("res://assets/age-sprites-v2.json"));var scale=48f/document.RootElement.GetProperty("pixelReferenceHeight").GetSingle();var source=GD.Load<Texture2D>("res://assets/"+document.RootElement.GetProperty("source").GetString())??throw new InvalidDataException("Age artwork missing");foreach(var cell in document.RootElement.GetProperty("cells").EnumerateArray()){var values=cell.GetProperty("rect").EnumerateArray().Select(v=>v.GetInt32()).ToArray();var id=cell.GetProperty("id").GetString()!;var parts=id.Split(':');var palette=parts[0]+"_v2";CharacterPalette.RegisterGeometry(parts[1],palette,values[2],values[3],cell.GetProperty("eyes").EnumerateArray().Select(e=>e.EnumerateArray().Select(n=>n.GetInt32()).ToArray()).ToArray(),cell.GetProperty("cutout").GetBoolean());ageArtwork[id]=(new AtlasTexture{Atlas=source,Region=new Rect2(values[0],values[1],values[2],values[3]),FilterClip=true},palette,new Vector2(values[2],values[3])*scale);}}
 /// <summary>
 /// Each source is decoded once and each result cached, so the same source, race, palette and
 /// appearance colours give the same instance. A null appearance keeps every colour byte and only
 /// applies the palette's alpha cutout.
 /// </summary>
 Texture2D AppearanceTexture(Texture2D source,string race,CharacterAppearance appearance,string paletteKey){var id=source.GetInstanceId();var key=$"{id}:{race}:{paletteKey}:"+(appearance==null?"null":$"{appearance.Skin}:{appearance.HairColour}:{appearance.Eyes}:{appearance.Clothing}:{appearance.Dressed}");if(appearanceSprites.TryGetValue(key,out var cached))return cached;if(!appearanceSources.TryGetValue(id,out var pixels)){using var image=source.GetImage();image.Convert(Image.Format.Rgba8);appearanceSources[id]=pixels=(image.GetWidth(),image.GetHeight(),image.GetData());}using var painted=Image.CreateFromData(pixels.Width,pixels.Height,false,Image.Format.Rgba8,CharacterPalette.Recolour(pixels.Rgba,pixels.Width,pixels.Height,race,appearance,paletteKey));return appearanceSprites[key]=ImageTexture.CreateFromImage(painted);}
 /// <summary>
 /// Infant falls back to an age under one year only when no apparent stage is given. LifeLabel
 /// tests infant, then "infancia", then elder, then plain years. For example, an infant of age 0.5
 /// reads "Bebé · 6 meses".
 /// </summary>
 static bool Infant(Inhabitant p)=>p.ApparentStage=="bebe"||(string.IsNullOrEmpty(p.ApparentStage)&&p.Age<1);static string LifeLabel(Inhabitant p)=>Infant(p)?$"Bebé · {p.Age*12:0.#} meses":p.ApparentStage=="infancia"?$"Infancia · {p.Age:0.#} años":p.ApparentElder||p.ApparentStage=="vejez"?$"Vejez · {p.Age:0.#} años":$"{p.Age:0.#} años";
 string MobilityHint()=>nurseryOverview?"Cámara libre: WASD o flechas · V: volver a tu personaje":NurseryCameraAvailable?"Aún no puedes caminar. E: actividades · V: explorar el mundo":"Ahora no puedes caminar. I: consulta tu situación";
 /// <summary>
 /// Sets the notice deadline three seconds ahead whenever a movement key is held while the
 /// character cannot walk, outside combat and the overview. Holding the key keeps pushing the
 /// deadline forward.
 /// </summary>
 void ObserveUnavailableMovement(double now){if(!CameraInputAvailable||nurseryOverview||Flag("canWalk")||Flag("inCombat"))return;if(Input.IsPhysicalKeyPressed(Key.W)||Input.IsPhysicalKeyPressed(Key.A)||Input.IsPhysicalKeyPressed(Key.S)||Input.IsPhysicalKeyPressed(Key.D)||Input.IsPhysicalKeyPressed(Key.Up)||Input.IsPhysicalKeyPressed(Key.Left)||Input.IsPhysicalKeyPressed(Key.Down)||Input.IsPhysicalKeyPressed(Key.Right))mobilityNoticeUntil=now+3;}
 /// <summary>
 /// Reads the fixture path after the 18-character "--verify-interior=" prefix and checks the
 /// interior contract in two passes. The player frame must come from a test world and describe an
 /// interior with walls and doors. It must hold exactly one person and no outdoor nodes, animals or
 /// ecology, and the camera must end inside the room. Frame is cleared before the observer frame
 /// arrives. Following the same character must then give the same interior, with two people
 /// standing exactly on their room coordinates.
 /// </summary>
 async void StartInteriorVerification(){var input=OS.GetCmdlineUserArgs().First(a=>a.StartsWith("--verify-interior=")).Substring(18);var checks=new List<string>();string? error=null;try{using var fixture=JsonDocument.Parse(File.ReadAllText(input));var root=fixture.RootElement;var player=ObserverFrame.Parse(root.GetProperty("player").GetRawText());Require(player.Summary.TestWorld&&player.Summary.WorldId.StartsWith("test-",StringComparison.Ordinal),"fixture_aislado_producido_por_servidor",checks);Require(player.Interior!=null&&player.Region.Id.StartsWith("interior:",StringComparison.Ordinal),"contrato_de_interior_deserializado",checks);Require(player.People.Count==1,"actor_tras_pared_no_llega_al_cliente",checks);Require(player.Nodes.Count==0&&player.Animals.Count==0&&player.WorldSystems.Ecology.Count==0,"sin_objetos_exteriores_en_interior",checks);Require(player.Interior.Walls.Count>0&&player.Interior.Doors.Count>0,"paredes_y_puertas_representables",checks);Selected=root.GetProperty("characterId").GetInt64();Following=true;Receive(player,Time.GetTicksMsec()/1000d);Require(Camera.X<player.Region.Width&&Camera.Y<player.Region.Height,"camara_local",checks);Frame=null;Selected=root.GetProperty("characterId").GetInt64();Following=true;var observer=ObserverFrame.Parse(root.GetProperty("observer").GetRawText());Receive(observer,Time.GetTicksMsec()/1000d);Require(Frame?.Interior?.Id==player.Interior.Id&&Frame.People.Count==2,"seguimiento_espectador_entra_al_edificio",checks);Require(Frame.People.All(p=>p.X==p.Systems.RoomX&&p.Y==p.Systems.RoomY),"sin_interpolacion_desde_fachada",checks);Require(props.All(t=>t!=null)&&terrain.All(t=>t!=null),"atlas_existentes_cargados",checks);QueueRedraw();await ToSignal(GetTree().CreateTimer(.2),SceneTreeTimer.SignalName.Timeout);}
 catch(Exception e){error=e.ToString();GD.PrintErr(error);}
 // The result is written beside the fixture whether or not a check threw, with exit code 1 after
 // any exception.
 File.WriteAllText(Path.Combine(Path.GetDirectoryName(input)!,"interior-client.json"),JsonSerializer.Serialize(new{status=error==null?"PASS_CLIENT_SCENE_CONTRACT":"FAIL",note="Godot real, contratos y escena aislada; headless no acredita imagen renderizada, controles humanos ni HTTP",checks,error},new JsonSerializerOptions{WriteIndented=true}));GetTree().Quit(error==null?0:1);}
 /// <summary>
 /// Passes the result and check name to oc by reference, with the caller's check list packed into a
 /// dc value.
 /// </summary>
 static void Require(bool ok,string name,List<string>checks){var closure=new dc{checks=checks};oc(ok,name,ref closure);}
 /// <summary>
 /// The argument names a recorded reply; only its account is used, offline. On the receiving side
 /// of the trade panel every material row must be offered at the limit for 1000.
 /// </summary>
 void StartAgencyVerification(){var input=Arg("--verify-agency=");var harness=new TradeHarness{checks=new List<string>(),root=this};string error=null;try{using var fixture=JsonDocument.Parse(File.ReadAllText(input));playerAccount=fixture.RootElement.GetProperty("account").Clone();OpenAgency("trueque");tradeGiving=false;harness.verify(TradeRows().All(harness.withinLimit),"materiales_pedidos_hasta_el_limite");}
 catch(Exception e){error=e.ToString();GD.PrintErr(error);}
 // Runs after the try/catch, so agency-client.json beside the fixture and the status object go to
 // pd even when the fixture fails to load. The exit code is 1 after any exception.
 pd(Path.Combine(Path.GetDirectoryName(input)!,"agency-client.json"),new{status=error==null?"PASS":"FAIL",harness.checks,error});GetTree().Quit(error==null?0:1);}
 /// <summary>
 /// The argument names a recorded reply {account, frame, scenery}, played offline. V opens the world
 /// view and V again returns to the own character; each check is named by the hint shown then.
 /// </summary>
 async void StartNurseryVerification(){var input=Arg("--verify-nursery=");var harness=new StochasticHarness{root=this,checks=new List<string>()};string error=null;try{using var fixture=JsonDocument.Parse(File.ReadAllText(input));var reply=fixture.RootElement;playerAccount=reply.GetProperty("account").Clone();Playing=true;AccountOpen=false;ReceivePlayerViews(ObserverFrame.Parse(reply.GetProperty("frame").GetRawText()),reply,Time.GetTicksMsec()/1000d);harness.verify(NurseryCameraAvailable,MobilityHint());await harness.key(Key.V);harness.verify(nurseryOverview,MobilityHint());await harness.key(Key.V);harness.verify(!nurseryOverview,MobilityHint());}
 catch(Exception e){error=e.ToString();GD.PrintErr(error);}
 // Reports the same way into nursery-client.json. An exception during an earlier key press means
 // the later checks are never recorded.
 pd(Path.Combine(Path.GetDirectoryName(input)!,"nursery-client.json"),new{status=error==null?"PASS":"FAIL",harness.checks,error});GetTree().Quit(error==null?0:1);}
 /// <summary>
 /// Ceiling division by four options per page, with at least one page: nine options give (9+3)/4 =
 /// 3 pages, and zero options still give 1. Group choices are counted while no group is open, and
 /// the open group's menu options otherwise. With the actions closed or no account, there is a
 /// single page.
 /// </summary>
 int ActionPageCount=>actionsOpen&&HasAccount?Math.Max(1,((playerGroup==null?RpgGroups().Length:RpgMenuOptions().Length)+3)/4):1;
 /// <summary>
 /// Keeps playerPage between 0 and the last page, so stepping past either end stays put.
 /// </summary>
 void ChangeActionPage(int delta)=>playerPage=Math.Clamp(playerPage+delta,0,ActionPageCount-1);
 }}

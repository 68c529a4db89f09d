// Frame element views the observer frame carries, and the ground kinds of the exterior.
using System.Collections.Generic;

namespace Zenvorix.Spectator;

/// <summary>A biome rectangle in tiles: "bosque_templado", "colinas", "humedal"; anything else is meadow.</summary>
public sealed class TerritoryView{public int X{get;set;}public int Y{get;set;}public int Width{get;set;}public int Height{get;set;}public string Biome{get;set;}="";}
/// <summary>A building's interior; Id is the house id, as in PersonView.InsideHouseId.</summary>
public sealed class InteriorView{public long Id{get;set;}public List<TileView> Walls{get;set;}=new();public List<DoorView> Doors{get;set;}=new();}
public class TileView{public int X{get;set;}public int Y{get;set;}}
public sealed class DoorView:TileView{public bool Open{get;set;}}
public sealed class DungeonView{public int X{get;set;}public int Y{get;set;}}
public sealed class VesselView{public float X{get;set;}public float Y{get;set;}}
public sealed class FloraView{public string Species{get;set;}="";public float X{get;set;}public float Y{get;set;}}
/// <summary>Indexes the exterior ground textures and colours, so the order is fixed.</summary>
public enum Ground{Meadow,Woodland,Hill,Marsh}

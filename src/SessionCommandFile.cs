/*
 * Reads a whole text file while leaving other processes free to keep it open for reading, writing
 * or deletion. When opening fails with certain listed error codes, it waits briefly and tries
 * again.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Zenvorix.Spectator;

/// <summary>
/// Shares a command sequence with the text observer without requiring an exclusive editor lock.
/// </summary>
internal static class SessionCommandFile {
    internal static async Task<string> ReadAsync(string path,int attempts=40) {
        for(int attempt=0;;attempt++){
            try {
                using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);
                using var reader=new StreamReader(stream);
                return reader.ReadToEnd();
            } catch(IOException ex)when ((ex.HResult&0xFFFF)is 32 or 33&&attempt+1<attempts){await Task.Delay(25);}
            catch(UnauthorizedAccessException ex)when ((ex.HResult&0xFFFF)==5&&attempt+1<attempts){await Task.Delay(25);}
        }
    }
}
/// <summary>
/// When their keys are absent, the colour defaults are six-digit hex strings and so pass
/// ObserverFrame.Hex.
/// </summary>
public sealed class CharacterAppearance { public string Skin{get;set;}="d9aa82"; public string HairColour{get;set;}="684631"; public string Eyes{get;set;}="698e95"; public string Hair{get;set;}="natural"; public string Clothing{get;set;}="b8a78e"; public bool Dressed{get;set;} }
public sealed class BuildingView { public long HouseId{get;set;} public string Kind{get;set;}="vivienda"; public DoorView Entrance{get;set;} public bool Active{get;set;}=true; }
public sealed class ConstructionView { public int X{get;set;} public int Y{get;set;} public string Kind{get;set;}=""; public long? HouseId{get;set;} }

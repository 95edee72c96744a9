/*
 * Loads the embedded pose catalog, tracks whether a seat is occupied, and coordinates a one-time
 * creator notice with another mod. PoseCatalog deserializes its entries from an embedded JSON
 * resource and rejects the whole catalog if any entry breaks its rules. OccupancyTracker is fed
 * timestamped seated flags and reports each transition once. CreatorNotice keeps its flags in
 * AppDomain data, so separately loaded mods in the same process see the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Reflection;

namespace QuavaFen;
/// <summary>
/// Holds one authored catalog entry; it counts as a two-person layout exactly when PairSeats is
/// set.
/// </summary>
public sealed class PoseEntry
{
    public string Name{get;set;}public string Key{get;set;}public string Label{get;set;}public string Category{get;set;}public string Barcode{get;set;}
    public bool LongLegs{get;set;} public float Height{get;set;}public float[] Tilt{get;set;}
    public NordaVan.PoseFile Pose{get;set;}public NordaVan.PoseFile[] PairSeats{get;set;}
    public NordaVan.TransformData PartnerLocal{get;set;}public bool IsPair=>PairSeats!=null;
}
public sealed class PoseCatalog
{
    public IReadOnlyList<PoseEntry> Entries{get;}public IEnumerable<PoseEntry> MenuEntries=>Entries.Where(p=>!p.LongLegs);
    public PoseCatalog(PoseEntry[] entries)
    {
        if(entries==null||entries.Length==0)throw new InvalidDataException("Expected at least one authored pose crate.");
        var keys=new HashSet<(string,bool)>();var barcodes=new HashSet<string>();
        // The barcode must be the fixed prefix plus Name and unique, LongLegs must be false, the
        // key must be unique, and Tilt must be four finite values forming a unit quaternion within
        // 0.001 in squared length.
        foreach(PoseEntry p in entries)if(p==null||string.IsNullOrWhiteSpace(p.Key)||string.IsNullOrWhiteSpace(p.Label)||p.Barcode!="Mellafen.Nordavan.Spawnable."+p.Name||!barcodes.Add(p.Barcode)||p.LongLegs||!keys.Add((p.Key,p.LongLegs))||!float.IsFinite(p.Height)||p.Tilt?.Length!=4||p.Tilt.Any(v=>!float.IsFinite(v))||Math.Abs(p.Tilt.Sum(x=>(double)x*x)-1d)>.001||!new[]{"Sit/Floor","Sit/Ledge","Lay","Other","TwoPlayer"}.Contains(p.Category))throw new InvalidDataException("Invalid pose catalog entry.");
        else{if(p.IsPair){if(p.PairSeats.Length!=2||p.Category!="TwoPlayer"||p.PartnerLocal==null)throw new InvalidDataException("Invalid paired layout.");foreach(var seat in p.PairSeats)seat.Validate();p.PartnerLocal.Validate();}else if(p.Category=="TwoPlayer")throw new InvalidDataException("Missing paired layout.");p.Pose?.Validate();if(p.Pose==null)throw new InvalidDataException("Missing authored pose.");}
        Entries=entries;
    }
    /// <summary>
    /// Returns the first entry with a matching key and throws instead of returning null.
    /// </summary>
    public PoseEntry Resolve(string key,bool tall=false)=>Entries.FirstOrDefault(p=>p.Key==key)??throw new InvalidDataException("Pose is not in the catalog: "+key);
    public static PoseCatalog Load()
    {
        using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("QuavaFen.Catalog.json")??throw new InvalidDataException("Pose catalog resource missing.");
        return new PoseCatalog(JsonSerializer.Deserialize<PoseEntry[]>(stream));
    }
}
/// <summary>Occupancy state machine for a seat's entry and exit.</summary>
public sealed class OccupancyTracker
{
    /// <summary>
    /// _missingSince is NaN while the occupant is present and holds the time they were first seen
    /// missing.
    /// </summary>
    private readonly double _started;private bool _entered,_finished;private double _missingSince=double.NaN;
    public OccupancyTracker(double started)=>_started=started;
    public OccupancyChange Observe(double now,bool seated)
    {
        if(_finished)return OccupancyChange.None;
        // Entered is reported only on the first seated observation; a later seat only clears the
        // absence timer.
        if(seated){_missingSince=double.NaN;if(!_entered){_entered=true;return OccupancyChange.Entered;}}
        else
        {
            if(_entered)
            {
                if(double.IsNaN(_missingSince))_missingSince=now;
                // Leaving needs at least 0.2 s of continuous absence: seated at 1.0, missing from
                // 3.0, still None at 3.1, and Left at 3.25.
                if(now-_missingSince>=.2){_finished=true;return OccupancyChange.Left;}
            }
            else if(now-_started>=8){_finished=true;return OccupancyChange.EntryTimedOut;}
        }
        return OccupancyChange.None;
    }
}
/// <summary>Creator notice shared with Reacty through AppDomain data.</summary>
internal static class CreatorNotice
{
    internal const string Name="DranoNor";
    internal const string Username="LanbeZo";
    internal const string SimplePosesKey="DranoNor.CreatorNotice.SimplePoses.v1";
    internal const string ReactyKey="DranoNor.CreatorNotice.Reacty.v1";
    internal const string ShownKey="DranoNor.CreatorNotice.Shown.v1";
    internal const string ReactyPresence="Reacty.Presence";

    /// <summary>
    /// Anything other than a stored true, including a missing key, counts as unregistered.
    /// </summary>
    internal static bool IsRegistered(string key)=>AppDomain.CurrentDomain.GetData(key) is bool registered&&registered;
    internal static void Register(string key,bool active)=>AppDomain.CurrentDomain.SetData(key,active);
    internal static bool TryShow(string mod,Func<string,float,bool> notify)
    {
        // The notice appears once per process; the companion mod stands aside whenever this mod
        // has registered.
        if(IsRegistered(ShownKey)||(mod=="Reacty"&&IsRegistered(SimplePosesKey)))return false;
        string supported=IsRegistered(SimplePosesKey)&&IsRegistered(ReactyKey)?"SimplePoses and Reacty":mod;
        // If notify returns false, nothing is marked as shown, so a later call can try again.
        if(!notify($"The creator of {supported}, {Name}, is in the server with you!",12f))return false;
        Register(ShownKey,true);return true;
    }
}

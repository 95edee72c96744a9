/*
 * Loads an embedded JSON array of authored interactions, validates every entry and its embedded
 * pose, and looks entries up by key and long-legs flag. Lookup falls back to the regular variant.
 * OccupancyTracker is a separate one-shot state machine, fed a timestamp and a seated flag on each
 * observation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
namespace QuavaFen
{
    /// <summary>One selectable interaction. The barcode is recomputable from Name and must also remain unique.</summary>
    public sealed class PoseEntry
    {
        public string Name { get; set; }
        public string Key { get; set; }
        public string Label { get; set; }
        public string Category { get; set; }
        public bool LongLegs { get; set; }
        public string Barcode { get; set; }      // recomputable: Mellafen.Nordavan.Spawnable.{Name}
        public float Height { get; set; }
        /// <summary>
        /// Must be unit length to within 0.001 of squared length.
        /// </summary>
        public float[] Tilt { get; set; }        // x,y,z,w rotation
        public NordaVan.PoseFile Pose { get; set; }
    }
    /// <summary>The immutable list of authored interactions bundled with the mod.</summary>
    public sealed class PoseCatalog
    {
        public IReadOnlyList<PoseEntry> Entries { get; }
        /// <summary>Entries without the long-leg variants.</summary>
        public IEnumerable<PoseEntry> MenuEntries => Entries.Where(p=>!p.LongLegs);
        public PoseCatalog(PoseEntry[] entries)
        {
            if(entries==null||entries.Length==0)throw new InvalidDataException("Expected at least one authored pose crate.");
            // The pair makes a key unique per variant, so each key may have one regular entry and
            // one long-legs entry.
            var labels=new HashSet<(string,bool)>();var barcodes=new HashSet<string>();
            foreach(var entry in entries)
            {
                if(entry==null||string.IsNullOrWhiteSpace(entry.Key)||string.IsNullOrWhiteSpace(entry.Label)||entry.Barcode!="Mellafen.Nordavan.Spawnable."+entry.Name||!barcodes.Add(entry.Barcode)||!labels.Add((entry.Key,entry.LongLegs))||!float.IsFinite(entry.Height)||entry.Tilt?.Length!=4||entry.Tilt.Any(v=>!float.IsFinite(v))||Math.Abs(entry.Tilt.Sum(x=>(double)x*x)-1)>.001||!new[]{"Sit/Floor","Sit/Ledge","Lay","Other"}.Contains(entry.Category))throw new InvalidDataException("Invalid pose catalog entry.");
                // The pose is validated before the null check, and a null pose then fails on the
                // next statement.
                entry.Pose?.Validate();if(entry.Pose==null)throw new InvalidDataException("Missing authored pose.");
            }
            // This runs after the whole loop, so a long-legs entry may appear before its regular
            // variant.
            foreach(var child in entries.Where(p=>p.LongLegs))if(!labels.Contains((child.Key,false)))throw new InvalidDataException("LongLegs pose needs a regular variant.");
            Entries=entries;
        }
        /// <summary>
        /// With tall set and no long-legs entry for the key, the regular entry is returned. An
        /// unknown key throws.
        /// </summary>
        public PoseEntry Resolve(string key,bool tall)=>Entries.FirstOrDefault(p=>p.Key==key&&p.LongLegs==tall)??Entries.FirstOrDefault(p=>p.Key==key&&!p.LongLegs)??throw new InvalidDataException("Pose is not in the catalog: "+key);
        public static PoseCatalog Load()
        {using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("QuavaFen.Catalog.json")??throw new InvalidDataException("Pose catalog resource missing.");return new PoseCatalog(JsonSerializer.Deserialize<PoseEntry[]>(stream));}
    }
    /// <summary>Reports each occupant event at most once.</summary>
    public sealed class OccupancyTracker
    {
        private readonly double _started;private bool _entered,_finished;private double _missingSince=double.NaN;
        public OccupancyTracker(double started)=>_started=started;
        /// <summary>
        /// After entry, "Left" needs at least 0.2 time units of continuous absence, and any seated
        /// observation resets that timer. Without entry, 8 units after start gives EntryTimedOut.
        /// Once finished, it returns None for good.
        /// </summary>
        public OccupancyChange Observe(double now,bool seated)
        {if(_finished)return OccupancyChange.None;if(seated){_missingSince=double.NaN;if(!_entered){_entered=true;return OccupancyChange.Entered;}}else if(_entered){if(double.IsNaN(_missingSince))_missingSince=now;if(now-_missingSince>=.2){_finished=true;return OccupancyChange.Left;}}else if(now-_started>=8){_finished=true;return OccupancyChange.EntryTimedOut;}return OccupancyChange.None;}
    }
}

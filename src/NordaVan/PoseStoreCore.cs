/*
 * Stores poses as indented JSON files in one directory, each named by its ID in 32-hex-digit GUID
 * form, and validates them on both save and load. TransformData and PoseFile check the shape and
 * ranges of the data, and PoseStore handles file I/O. Names are kept unique, case-insensitively,
 * by loading every readable file through List. SaveNamed overwrites the one pose with a matching
 * name or creates a new ID. Clone and Rename refuse names that another pose already holds.
 */
using System; using System.IO; using System.Linq; using System.Text.Json; namespace NordaVan { public sealed class TransformData{public float[] Position{get;set;}=new float[3];public float[] Rotation{get;set;}=new float[]{0,0,0,1};public float[] Scale{get;set;}=new float[]{1,1,1};
 /// <summary>
 /// The rotation's squared length must lie in [0.9, 1.1], so the default (0,0,0,1) gives 1 and
 /// passes. Every scale component must be strictly positive.
 /// </summary>
 public void Validate(){Check(Position,3);Check(Rotation,4);Check(Scale,3);double s=Rotation.Sum(v=>(double)v*v);if(s<.9||s>1.1||Scale.Any(v=>v<=0))throw new InvalidDataException("Invalid rotation or scale.");}
 /// <summary>
 /// Rejects null, the wrong length, NaN and infinities.
 /// </summary>
 static void Check(float[] a,int length){if(a==null||a.Length!=length||a.Any(v=>!float.IsFinite(v)))throw new InvalidDataException("Invalid transform numbers.");}}
public sealed class PoseFile{public int Version{get;set;}public string Id{get;set;}public string Name{get;set;}public string SeatBarcode{get;set;}public string MapBarcode{get;set;}public string AvatarName{get;set;}public string SavedUtc{get;set;}
 public int RotationSnap{get;set;}public bool Frozen{get;set;}public bool Visible{get;set;} public float? FloorHeight{get;set;} public int FloorHeightMeasurementVersion{get;set;}public TransformData LastWorldSeat{get;set;}public TransformData SeatAnchorLocal{get;set;}public TransformData LeftFootLocal{get;set;}public TransformData RightFootLocal{get;set;}public TransformData LeftTargetLocal{get;set;}public TransformData RightTargetLocal{get;set;}public float[] SpineLimits{get;set;}public float[] MinimumSeatBounds{get;set;}public float[] MaximumSeatBounds{get;set;}
 /// <summary>
 /// The ID must be a GUID in "N" form, and the name must be non-blank and at most 80 characters.
 /// All six transforms are required, and the snap must be one of the listed intervals.
 /// </summary>
 public void Validate(){if(Version!=1||!Guid.TryParseExact(Id,"N",out _)||string.IsNullOrWhiteSpace(Name)||Name.Length>80)throw new InvalidDataException("Unsupported pose format or invalid name/ID.");if(SeatBarcode!="Doctor.BodyMallAndMore.Spawnable.PoseableSeat")throw new InvalidDataException("Unsupported seat crate.");foreach(var x in new[]{LastWorldSeat,SeatAnchorLocal,LeftFootLocal,RightFootLocal,LeftTargetLocal,RightTargetLocal}){if(x==null)throw new InvalidDataException("Missing transform.");x.Validate();}if(!new[]{5,15,30,45,90}.Contains(RotationSnap))throw new InvalidDataException("Invalid snap interval.");
 // A null FloorHeight is allowed; a present one must be finite. Spine limits need 4 non-negative
 // values, and each seat bound needs 3.
 if(FloorHeight.HasValue&&!float.IsFinite(FloorHeight.Value))throw new InvalidDataException("Invalid saved floor height.");if(FloorHeightMeasurementVersion<0||FloorHeightMeasurementVersion>1)throw new InvalidDataException("Unsupported floor height measurement version.");CheckLimits(SpineLimits,4);CheckLimits(MinimumSeatBounds,3);CheckLimits(MaximumSeatBounds,3);}
 static void CheckLimits(float[] values,int count){if(values==null||values.Length!=count||values.Any(v=>!float.IsFinite(v)||v<0))throw new InvalidDataException("Invalid seat limits.");}}
public sealed class PoseStore{public static readonly JsonSerializerOptions Json=new JsonSerializerOptions{WriteIndented=true};public string DirectoryPath{get;}public PoseStore(string directory){DirectoryPath=directory;Directory.CreateDirectory(directory);}
 /// <summary>
 /// The "N" format allows only hex digits, so an accepted ID cannot contain path separators.
 /// </summary>
 string PathFor(string id){if(!Guid.TryParseExact(id,"N",out _))throw new InvalidDataException("Invalid pose ID.");return Path.Combine(DirectoryPath,id+".json");}
 /// <summary>
 /// The write goes to a .tmp file first and is then moved over the target, so a failed write leaves
 /// any existing file in place. The caller's object gets its SavedUtc stamped.
 /// </summary>
 public string Save(PoseFile pose){pose.Validate();pose.SavedUtc=DateTime.UtcNow.ToString("O");string path=PathFor(pose.Id),temp=path+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(pose,Json));File.Move(temp,path,true);return path;}
 static string CheckedName(string name)
 {
  name=name?.Trim();
  // The name is checked after trimming; null, empty, over-long or control-character names are
  // rejected.
  if(string.IsNullOrEmpty(name)||name.Length>80||name.Any(char.IsControl))throw new InvalidDataException("Enter a pose name between 1 and 80 characters.");
  return name;
 }
 System.Collections.Generic.List<PoseFile> Named(string name)
 {
  // Unreadable files are skipped without warning, because List gets no callback. Stored names are
  // trimmed before the case-insensitive comparison.
  return List(null).Where(p=>string.Equals(p.Name.Trim(),name,StringComparison.OrdinalIgnoreCase)).ToList();
 }
 public string SaveNamed(PoseFile draft)
 {
  draft.Validate();
  var name=CheckedName(draft.Name);
  var existing=Named(name);
  // The overwrite target would be ambiguous, so nothing is written.
  if(existing.Count>1)throw new InvalidDataException("Multiple saved poses have that name. Rename duplicates in Saved poses first.");
  // A copy is saved so that the draft changes only after Save succeeds.
  var pose=Copy(draft);
  // A single match keeps its ID and stored spelling, so the save overwrites that file instead of
  // adding a near-duplicate.
  pose.Id=existing.Count==1?existing[0].Id:Guid.NewGuid().ToString("N");
  pose.Name=existing.Count==1?existing[0].Name:name;
  var path=Save(pose);
  draft.Id=pose.Id;
  draft.Name=pose.Name;
  draft.SavedUtc=pose.SavedUtc;
  return path;
 }
 public PoseFile Clone(string id,string name)
 {
  name=CheckedName(name);
  // Any existing match fails, including the source pose's own name.
  if(Named(name).Count!=0)throw new InvalidDataException("Choose a new name for the clone; that name is already saved.");
  var clone=Copy(Load(id));
  clone.Id=Guid.NewGuid().ToString("N");
  clone.Name=name;
  clone.SavedUtc="";
  Save(clone);
  return clone;
 }
 /// <summary>
 /// A name match with the same ID is allowed, so a pose can be renamed to a different case of its
 /// own name.
 /// </summary>
 public void Rename(string id,string name){name=CheckedName(name);if(Named(name).Any(p=>p.Id!=id))throw new InvalidDataException("Another pose already has that name. Choose a different name.");var pose=Load(id);pose.Name=name;Save(pose);}
 /// <summary>
 /// The size is checked before reading; a missing file throws from FileInfo.Length. The
 /// deserialized ID must equal the filename's, so a copied or renamed file is rejected.
 /// </summary>
 public PoseFile Load(string id){var f=new FileInfo(PathFor(id));if(f.Length>256_000)throw new InvalidDataException("Pose file is too large.");var pose=JsonSerializer.Deserialize<PoseFile>(File.ReadAllText(f.FullName));if(pose==null||pose.Id!=id)throw new InvalidDataException("Pose ID does not match its filename.");pose.Validate();return pose;}
 /// <summary>
 /// Each file stem is passed to Load as the ID. Failures go to the optional callback with the file
 /// name and are skipped. The results are sorted case-insensitively by name.
 /// </summary>
 public System.Collections.Generic.List<PoseFile> List(Action<string> warning){var result=new System.Collections.Generic.List<PoseFile>();foreach(var path in Directory.EnumerateFiles(DirectoryPath,"*.json")){try{result.Add(Load(Path.GetFileNameWithoutExtension(path)));}catch(Exception ex){warning?.Invoke(Path.GetFileName(path)+": "+ex.Message);}}return result.OrderBy(p=>p.Name,StringComparer.OrdinalIgnoreCase).ToList();}
 /// <summary>
 /// Copy makes a deep copy by a JSON round trip. Resuming requires a non-blank map equal to the
 /// saved one.
 /// </summary>
 public void Delete(string id){File.Delete(PathFor(id));} public static PoseFile Copy(PoseFile pose)=>JsonSerializer.Deserialize<PoseFile>(JsonSerializer.Serialize(pose,Json))!; public static bool CanResumeHere(PoseFile p,string map)=>!string.IsNullOrWhiteSpace(map)&&map==p.MapBarcode;}
}

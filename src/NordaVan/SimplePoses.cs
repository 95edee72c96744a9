/*
 * Checks, stores and reloads seat-relative poses, and recovers an avatar clone's head placement.
 * PoseStore turns a PoseFile into one GUID-named JSON file. Every write goes through
 * PoseFile.Validate, and every read is validated again, so nothing invalid is kept on disk or
 * handed back. Name rules compare trimmed names without regard to case, and they are enforced by
 * scanning all loaded files on each save, clone or rename. PoseMath holds stateless helpers for
 * altitude, ray-to-segment distance, snapping, angle unwrapping, button edges and editor stage
 * steps.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
namespace NordaVan;
/// <summary>Shared avatar head knowledge.</summary>
internal static class CloneHeadPose
{
    /// <summary>Recovers the clone's authored head object from its bindposes.</summary>
    public static void Restore(Il2CppSLZ.VRMK.Avatar avatar, System.Collections.Generic.Dictionary<int, Transform> copies)
    {
        Animator animator=avatar.animator;
        if(!animator||!animator.isHuman)return;
        // The copies dictionary is keyed by original instance IDs, so the head's own ID finds its
        // clone; with no human head or no clone, the method returns silently.
        Transform head=animator.GetBoneTransform(HumanBodyBones.Head),copy;
        if(!head||!copies.TryGetValue(head.GetInstanceID(),out copy))return;
        foreach(SkinnedMeshRenderer skin in avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if(!skin.sharedMesh)continue;Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform> bones=skin.bones;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Matrix4x4> bindposes=skin.sharedMesh.bindposes;
            Transform[] skinBones=new Transform[bones.Length];for(int i=0;i<skinBones.Length;i++)skinBones[i]=bones[i];
            // Only skins whose bone list contains the head can supply its bind pose; the others
            // are skipped.
            int boneIndex=System.Array.FindIndex(skinBones,bone=>bone&&bone.GetInstanceID()==head.GetInstanceID());
            if(boneIndex<0||boneIndex>=bindposes.Length)continue;
            // headToAvatar accumulates the current local TRS of each parent walked so far that is
            // not skinned, from the head's parent upward.
            Transform parent=head.parent;Matrix4x4 headToAvatar=Matrix4x4.identity;
            while(parent)
            {
                int ancestorIndex=System.Array.FindIndex(skinBones,bone=>bone&&bone.GetInstanceID()==parent.GetInstanceID());
                // A bind pose is the inverse of a bone's bind matrix, so
                // bindposes[ancestor]*bindposes[head].inverse gives the head relative to the
                // nearest skinned ancestor. Removing the accumulated unskinned parents with
                // headToAvatar.inverse leaves the head relative to its direct parent. Only
                // position and scale are copied; rotation is left unchanged. Non-finite or
                // non-positive results abandon this skin and move on to the next.
                if(ancestorIndex>=0&&ancestorIndex<bindposes.Length){Matrix4x4 local=headToAvatar.inverse*bindposes[ancestorIndex]*bindposes[boneIndex].inverse;Vector3 position=(Vector3)local.GetColumn(3),scale=local.lossyScale;if(!Finite(position)||!Finite(scale)||scale.x<=0f||scale.y<=0f||scale.z<=0f)break;
                    copy.localPosition=position;copy.localScale=scale;
                    return;}
                // Left-multiplying keeps the chain ordered from the ancestor down to the head's
                // parent.
                headToAvatar=Matrix4x4.TRS(parent.localPosition,parent.localRotation,parent.localScale)*headToAvatar;parent=parent.parent;
            }
        }
        // Reached only when no skin yields a usable pair of head and ancestor, including when
        // every candidate was rejected by the finite or positive checks.
        throw new System.InvalidOperationException("The avatar's authored head pose could not be recovered from its skin bindings.");
    }
    private static bool Finite(Vector3 value)=>float.IsFinite(value.x)&&float.IsFinite(value.y)&&float.IsFinite(value.z);
}
/// <summary>
/// Holds a transform as plain float arrays so it serializes to JSON; the defaults are the identity
/// (zero position, quaternion 0,0,0,1, unit scale).
/// </summary>
public sealed class TransformData
{
    public float[] Position{get;set;}=new float[3];public float[] Rotation{get;set;}=new float[]{0,0,0,1};public float[] Scale{get;set;}=new float[]{1,1,1};
    public void Validate(){Check(Position,3);Check(Rotation,4);Check(Scale,3);
        // The squared quaternion length must lie within 0.9 to 1.1 (the default 0,0,0,1 gives 1),
        // and every scale component must be strictly positive.
        var q=Rotation.Sum(v=>(double)v*v);if(q<.9||q>1.1||Scale.Any(v=>v<=0))throw new System.IO.InvalidDataException("Invalid rotation or scale.");}
    private static void Check(float[] a,int length){if(a==null||a.Length!=length||a.Any(v=>!float.IsFinite(v)))throw new System.IO.InvalidDataException("Invalid transform numbers.");}
}
/// <summary>On-disk seat-relative pose. Paths are never serialized.</summary>
public sealed class PoseFile
{
    public int Version{get;set;}
    public string Id{get;set;}public string Name{get;set;}public string SeatBarcode{get;set;}public string MapBarcode{get;set;}public string AvatarName{get;set;}public string SavedUtc{get;set;}
    public int RotationSnap{get;set;}
    public bool Frozen{get;set;}public bool Visible{get;set;}
    public float? FloorHeight{get;set;}
    public int FloorHeightMeasurementVersion{get;set;}
    public TransformData LastWorldSeat{get;set;}public TransformData SeatAnchorLocal{get;set;}public TransformData LeftFootLocal{get;set;}public TransformData RightFootLocal{get;set;}public TransformData LeftTargetLocal{get;set;}public TransformData RightTargetLocal{get;set;}
    public float[] SpineLimits{get;set;}public float[] MinimumSeatBounds{get;set;}public float[] MaximumSeatBounds{get;set;}
    public void Validate()
    {
        // Id must be 32 hex digits, the GUID "N" form, which is also what PoseStore uses as the
        // file name.
        if(Version!=1||!System.Guid.TryParseExact(Id,"N",out _)||string.IsNullOrWhiteSpace(Name)||Name.Length>80)throw new System.IO.InvalidDataException("Unsupported pose format or invalid name/ID.");
        if(SeatBarcode!="Doctor.BodyMallAndMore.Spawnable.PoseableSeat")throw new System.IO.InvalidDataException("Unsupported seat crate.");
        foreach(var t in new[]{LastWorldSeat,SeatAnchorLocal,LeftFootLocal,RightFootLocal,LeftTargetLocal,RightTargetLocal}){if(t==null)throw new System.IO.InvalidDataException("Missing transform.");t.Validate();}
        // Any interval other than these five is rejected, including 0.
        if(!new[]{5,15,30,45,90}.Contains(RotationSnap))throw new System.IO.InvalidDataException("Invalid snap interval.");
        if(FloorHeight.HasValue&&!float.IsFinite(FloorHeight.Value))throw new System.IO.InvalidDataException("Invalid saved floor height.");
        // Only measurement versions 0 and 1 are accepted.
        if(FloorHeightMeasurementVersion<0||FloorHeightMeasurementVersion>1)throw new System.IO.InvalidDataException("Unsupported floor height measurement version.");
        // Spine limits need exactly 4 values and each bound needs 3; all must be finite and zero
        // or greater.
        CheckLimits(SpineLimits,4);CheckLimits(MinimumSeatBounds,3);CheckLimits(MaximumSeatBounds,3);
    }
    private static void CheckLimits(float[] values,int count){if(values==null||values.Length!=count||values.Any(v=>!float.IsFinite(v)||v<0))throw new System.IO.InvalidDataException("Invalid seat limits.");}
}
/// <summary>
/// Stores each pose as "&lt;id&gt;.json" in one directory that is created on construction.
/// </summary>
public sealed class PoseStore
{
    public static readonly JsonSerializerOptions Json=new(){WriteIndented=true};
    public string DirectoryPath{get;}
    public PoseStore(string directory){DirectoryPath=directory;Directory.CreateDirectory(directory);}
    /// <summary>
    /// Restricting ids to the GUID "N" form means the file name is always 32 hex digits plus
    /// ".json" directly inside DirectoryPath.
    /// </summary>
    private string PathFor(string id){if(!System.Guid.TryParseExact(id,"N",out _))throw new System.IO.InvalidDataException("Invalid pose ID.");return System.IO.Path.Combine(DirectoryPath,id+".json");}
    /// <summary>
    /// The stamp is written onto the caller's object. The file is written to "&lt;id&gt;.json.tmp"
    /// and then moved over the target, so a failed write leaves the previous file intact, and
    /// List's "*.json" pattern does not match the temporary name.
    /// </summary>
    public string Save(PoseFile pose){pose.Validate();pose.SavedUtc=System.DateTime.UtcNow.ToString("O");string path=PathFor(pose.Id),tmp=path+".tmp";File.WriteAllText(tmp,JsonSerializer.Serialize(pose,Json));File.Move(tmp,path,true);return path;}
    private static string CheckedName(string name){name=name?.Trim();if(string.IsNullOrEmpty(name)||name.Length>80||name.Any(char.IsControl))throw new System.IO.InvalidDataException("Enter a pose name between 1 and 80 characters.");return name;}
    /// <summary>
    /// Loads every pose on each call; files that fail to load are dropped without a warning and so
    /// never count as name clashes.
    /// </summary>
    private System.Collections.Generic.List<PoseFile> Named(string name)=>List(null).Where(p=>string.Equals(p.Name.Trim(),name,System.StringComparison.OrdinalIgnoreCase)).ToList();
    public string SaveNamed(PoseFile draft)
    {
        // One existing pose with the same name means overwrite it; two or more means the choice is
        // ambiguous, so the save is refused.
        draft.Validate();string name=CheckedName(draft.Name);var existing=Named(name);if(existing.Count>1)throw new System.IO.InvalidDataException("Multiple saved poses have that name. Rename duplicates in Saved poses first.");
        // An overwrite keeps the stored pose's Id and its original name casing. Saving a copy
        // keeps the draft's arrays from being shared with the written object.
        var saved=Copy(draft);saved.Id=existing.Count==1?existing[0].Id:System.Guid.NewGuid().ToString("N");saved.Name=existing.Count==1?existing[0].Name:name;
        // Only the identity and timestamp flow back into the draft, so the caller can save the
        // same draft again and hit the same file.
        string path=Save(saved);draft.Id=saved.Id;draft.Name=saved.Name;draft.SavedUtc=saved.SavedUtc;return path;
    }
    /// <summary>
    /// Save stamps SavedUtc, so the returned clone carries the new save time rather than the
    /// cleared value.
    /// </summary>
    public PoseFile Clone(string id,string name){name=CheckedName(name);if(Named(name).Count!=0)throw new System.IO.InvalidDataException("Choose a new name for the clone; that name is already saved.");var copy=Copy(Load(id));copy.Id=System.Guid.NewGuid().ToString("N");copy.Name=name;copy.SavedUtc="";Save(copy);return copy;}
    /// <summary>
    /// A name clash with the pose itself is allowed, so changing only the casing of a name
    /// succeeds.
    /// </summary>
    public void Rename(string id,string name){name=CheckedName(name);if(Named(name).Any(p=>p.Id!=id))throw new System.IO.InvalidDataException("Another pose already has that name. Choose a different name.");var pose=Load(id);pose.Name=name;Save(pose);}
    public PoseFile Load(string id)
    {
        // Files over 256,000 bytes are refused before they are read. A missing id fails here
        // through FileInfo.Length.
        var fi=new FileInfo(PathFor(id));if(fi.Length>256000)throw new System.IO.InvalidDataException("Pose file is too large.");
        // Requiring the stored Id to equal the file name rejects a file that was copied or renamed
        // by hand.
        var pose=JsonSerializer.Deserialize<PoseFile>(File.ReadAllText(fi.FullName));if(pose==null||pose.Id!=id)throw new System.IO.InvalidDataException("Pose ID does not match its filename.");pose.Validate();return pose;
    }
    public System.Collections.Generic.List<PoseFile> List(System.Action<string> warning)
    {
        // Each unreadable or invalid file is reported once as "file: message" and skipped, so one
        // bad file does not block the others.
        var list=new System.Collections.Generic.List<PoseFile>();foreach(string f in Directory.EnumerateFiles(DirectoryPath,"*.json")){try{string id=System.IO.Path.GetFileNameWithoutExtension(f);list.Add(Load(id));}catch(System.Exception ex){warning?.Invoke(System.IO.Path.GetFileName(f)+": "+ex.Message);}}
        return list.OrderBy(p=>p.Name,System.StringComparer.OrdinalIgnoreCase).ToList();
    }
    public void Delete(string id)=>File.Delete(PathFor(id));
    /// <summary>Independent value copy; pose consumers must never share mutable transform arrays.</summary>
    public static PoseFile Copy(PoseFile pose)=>JsonSerializer.Deserialize<PoseFile>(JsonSerializer.Serialize(pose,Json));
    /// <summary>Resume/select is valid only in the pose's authored map.</summary>
    public static bool CanResumeHere(PoseFile p,string map)=>!string.IsNullOrWhiteSpace(map)&&map==p.MapBarcode;
}
/// <summary>Pure placement math.</summary>
public static class PoseMath
{
    /// <summary>
    /// A saved floor height replaces the default offset: a surface at 2 with no saved height and an
    /// offset of 0.5 gives 2.5, while a saved height of 0.1 gives 2.1.
    /// </summary>
    public static float PlacementAltitude(float surfaceY,float? floorHeight,float newPoseOffset)=>surfaceY+floorHeight.GetValueOrDefault(newPoseOffset);
    /// <summary>
    /// Treats dot as the cosine between two unit directions and returns the parameter along a
    /// segment of the given length and the distance along the ray. For example, dot 0.5, axisOffset
    /// 1, rayOffset 0 and length 2 give segment 1.333 and ray 0.667.
    /// </summary>
    public static void RaySegmentParameters(double dot,double axisOffset,double rayOffset,double length,out double segment,out double ray)
    {
        if(!AxisParameter(dot,axisOffset,rayOffset,out segment))
            segment=axisOffset;
        segment=System.Math.Clamp(segment,0,length);ray=segment*dot-rayOffset;
        // A closest point behind the ray origin is pinned to the origin, and the segment parameter
        // is then recomputed from axisOffset. With dot 0, axisOffset 0.3 and rayOffset 0.2, ray
        // becomes -0.2, so it is set to 0 and segment stays 0.3.
        if(ray<0){ray=0;segment=System.Math.Clamp(axisOffset,0,length);}
    }
    /// <summary>
    /// Reports one press per hold. The button must be seen released (which arms it) before a held
    /// frame returns true, and that press disarms it again.
    /// </summary>
    public static bool ConfirmPressed(bool blocked,bool held,ref bool armed)
    {
        // While blocked the state is disarmed, so a button held through the block must be released
        // before it can fire.
        if(blocked){armed=false;return false;}
        if(!held){armed=true;return false;}
        if(!armed)return false;
        armed=false;return true;
    }
    /// <summary>
    /// Halves round away from zero: 22.5 with a step of 15 gives 30, and -22.5 gives -30.
    /// </summary>
    public static double Snap(double degrees,int step)=>System.Math.Round(degrees/step,System.MidpointRounding.AwayFromZero)*step;
    /// <summary>
    /// Returns the shortest signed change in degrees, within -180 to 180: from 350 to 10 the
    /// remainder is -340, which becomes 20; from 10 to 350 the remainder is 340, which becomes -20.
    /// </summary>
    public static double Unwrap(double previous,double current){double d=(current- previous)%360d;if(d>180)d-=360;if(d<-180)d+=360;return d;}
    public static bool AxisParameter(double dot,double axisOffset,double rayOffset,out double parameter)
    {
        // Below 0.0025, meaning |dot| is above about 0.99875, the lines are treated as parallel
        // and false is returned with the parameter at 0.
        double denominator=1-dot*dot;parameter=0;if(denominator<.0025)return false;
        parameter=(axisOffset-dot*rayOffset)/denominator;return double.IsFinite(parameter);
    }
    /// <summary>
    /// Steps back one editing stage (Feet to Adjust, Adjust to Place); any other stage is returned
    /// unchanged.
    /// </summary>
    public static EditorStage Previous(EditorStage stage)=>stage switch
    {EditorStage.Adjust=>EditorStage.Place,EditorStage.Feet=>EditorStage.Adjust,_=>stage};
}

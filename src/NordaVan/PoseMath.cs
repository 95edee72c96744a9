/*
 * Provides small numeric and state helpers for placing and rotating poses. RaySegmentParameters
 * relies on AxisParameter, and the other helpers stand alone. ConfirmPressed keeps its state in
 * the caller's ref flag between calls.
 */
using System; using System.IO; namespace NordaVan{public static class PoseMath{public static float PlacementAltitude(float surfaceY,float? floorHeight,float newPoseOffset)=>surfaceY+floorHeight.GetValueOrDefault(newPoseOffset);
/// <summary>
/// Falls back to axisOffset when the axes are near-parallel, then clamps to [0,length]. If the ray
/// parameter comes out negative, it is pinned to 0 and the segment parameter is recomputed from
/// axisOffset alone.
/// </summary>
public static void RaySegmentParameters(double dot,double axisOffset,double rayOffset,double length,out double segment,out double ray){if(!AxisParameter(dot,axisOffset,rayOffset,out segment))segment=axisOffset;segment=Math.Clamp(segment,0,length);ray=segment*dot-rayOffset;if(ray<0){ray=0;segment=Math.Clamp(axisOffset,0,length);}}
/// <summary>
/// Returns true once per press, and only after the button has been seen released; blocking disarms
/// it.
/// </summary>
public static bool ConfirmPressed(bool blocked,bool held,ref bool armed){if(blocked){armed=false;return false;}if(!held){armed=true;return false;}if(!armed)return false;armed=false;return true;}
/// <summary>
/// Midpoints round away from zero: 22.5 with step 15 gives 1.5, which rounds to 2, so 30; -22.5
/// gives -30.
/// </summary>
public static double Snap(double degrees,int step)=>Math.Round(degrees/step,MidpointRounding.AwayFromZero)*step;
/// <summary>
/// C# % keeps the dividend's sign, so 350 to 10 gives -340, adjusted to +20.
/// </summary>
public static double Unwrap(double previous,double current){double delta=(current-previous)%360;if(delta>180)delta-=360;if(delta<-180)delta+=360;return delta;}
/// <summary>
/// 0.0025 rejects near-parallel axes, where |dot| exceeds about 0.99875.
/// </summary>
public static bool AxisParameter(double dot,double axisOffset,double rayOffset,out double parameter){double perpendicular=1-dot*dot;parameter=0;if(perpendicular<0.0025)return false;parameter=(axisOffset-dot*rayOffset)/perpendicular;return double.IsFinite(parameter);}
public static EditorStage Previous(EditorStage stage)=>stage==EditorStage.Adjust?EditorStage.Place:stage==EditorStage.Feet?EditorStage.Adjust:stage; }
}

/*
 * Declares the editor stages and which pose part an edit targets.
 */
namespace NordaVan;

public enum EditorStage { Idle, Loading, Place, Adjust, Spawning, Feet, RemovingSeat }
public enum PoseEditTarget { NativeGrips, Seat, LeftFoot, RightFoot }

/*
 * Declares the byte-sized pair and fit message kinds and the occupancy transitions. Explicit
 * values keep each kind's byte fixed.
 */
using System.Text.Json;
using Il2CppCysharp.Threading.Tasks;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;
using LabFusion.Entities;
using LabFusion.Extensions;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.RPC;
using BoneLib;
using LabFusion.SDK;

namespace QuavaFen;

public enum PairMessageKind : byte { Discover = 0, Announce = 1, Request = 2, Grant = 3, Deny = 4, Release = 5, Hold = 6 }
public enum FitMessageKind : byte { Request = 0, Grant = 1, Deny = 2 }
public enum OccupancyChange { None, Entered, Left, EntryTimedOut }

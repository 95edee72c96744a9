/*
 * Declares the byte-sized pair and fit message kinds and the occupancy transitions. Explicit
 * values keep each kind's byte fixed.
 */

namespace QuavaFen;

public enum PairMessageKind : byte { Discover = 0, Announce = 1, Request = 2, Grant = 3, Deny = 4, Release = 5, Hold = 6 }
public enum FitMessageKind : byte { Request = 0, Grant = 1, Deny = 2 }
public enum OccupancyChange { None, Entered, Left, EntryTimedOut }

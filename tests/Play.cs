using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppSLZ.Marrow;
using QuavaFen;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test starts the stand-in game and loads the mod through the loader, as example/ does, and
/// unloads it at the end. The mod's once-per-process notices are reset first.
/// </summary>
public abstract class Play : IDisposable
{
    protected Play()
    {
        Log.Echo = false;
        typeof(PosesTestMod).GetField("_welcomeShown", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        foreach (var name in new[] { "_notifiedNearbyAccounts", "_presenceReceiptNotices" })
            ((HashSet<string>)typeof(PosesTestMod).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        CreatorNotice.Register(CreatorNotice.ShownKey, false);
        Host.Start();
    }

    public void Dispose() => World.Loader?.Unload();

    protected static void Run(params string[] lines) { foreach (var line in lines) Host.Run(line); }
    protected static bool Saw(string text) => Log.Lines.Any(l => l.Contains(text));
    protected static int Count(string text) => Log.Lines.Count(l => l.Contains(text));
    protected static GameObject Root(string name, bool active = true)
        => Resources.FindObjectsOfTypeAll<GameObject>().LastOrDefault(g => !g.transform.parent && g.name == name && g.activeSelf == active);
    protected static Seat Seated => World.Rig.activeSeat;
    protected static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < .005f, $"{expected} vs {actual}");
}

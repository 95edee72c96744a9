/*
 * Exercises the pose store, pose and transform validation, and the static PoseMath helpers against
 * a real folder. Each test instance gets a fresh temporary folder wrapped by a PoseStore, and
 * Dispose deletes the folder with everything in it. Store tests save poses built by Pose, then
 * check the results through Load, List and the raw JSON files, which are named by pose id. The
 * math tests feed fixed numbers to PoseMath and compare the results.
 */
using System;
using System.IO;
using System.Linq;
using NordaVan;
using Xunit;

public class StoreTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance, and xUnit builds one instance per test, so every test starts on its
    /// own empty folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "poses-" + Guid.NewGuid().ToString("N"));
    private readonly PoseStore _store;

    public StoreTests() => _store = new PoseStore(_dir);
    /// <summary>
    /// Recursive delete; both this and the empty-folder check in AnInvalidPoseIsNeverWritten need
    /// the folder to exist after construction even when nothing was saved.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Builds a pose that passes Validate: an id in the 32-hex-digit N format, snap 15, four spine
    /// limits, and bounds of zeros and ones. PoseValidateRefuses breaks one field of it at a time.
    /// </summary>
    internal static PoseFile Pose(string name = "Relax") => new PoseFile
    {
        Version = 1, Id = Guid.NewGuid().ToString("N"), Name = name,
        SeatBarcode = "Doctor.BodyMallAndMore.Spawnable.PoseableSeat", RotationSnap = 15,
        LastWorldSeat = new TransformData(), SeatAnchorLocal = new TransformData(),
        LeftFootLocal = new TransformData(), RightFootLocal = new TransformData(),
        LeftTargetLocal = new TransformData(), RightTargetLocal = new TransformData(),
        SpineLimits = new float[] { 0, 1, 2, 3 }, MinimumSeatBounds = new float[3], MaximumSeatBounds = new float[] { 1, 1, 1 },
    };

    /// <summary>
    /// Uses Save, which the duplicate-name test shows does not check names, and returns the new id
    /// that also names the file.
    /// </summary>
    private string Saved(string name) { var p = Pose(name); _store.Save(p); return p.Id; }

    [Fact]
    public void SaveNamedCreatesThenOverwritesKeepingIdAndStoredCasing()
    {
        // The padded name is stored trimmed as Relax, and RELAX then matches it ignoring case, so
        // the second save overwrites instead of adding a file.
        var first = Pose(" Relax ");
        _store.SaveNamed(first);
        var again = Pose("RELAX");
        again.RotationSnap = 45;
        _store.SaveNamed(again);
        // SaveNamed writes the existing id and the stored name back into the object passed in.
        Assert.Equal((first.Id, "Relax"), (again.Id, again.Name));
        var only = Assert.Single(_store.List(null));
        Assert.Equal(("Relax", 45), (only.Name, only.RotationSnap));
    }

    [Fact]
    public void SaveNamedRefusesANameHeldByTwoFiles()
    {
        // Two names equal but for case; SaveNamed cannot pick which one to overwrite, so it throws
        // and adds nothing.
        Saved("Dup"); Saved("dup");
        Assert.Throws<InvalidDataException>(() => _store.SaveNamed(Pose("DUP")));
        Assert.Equal(2, _store.List(null).Count);
    }

    [Fact]
    public void CloneRefusesATakenNameAndOtherwiseSavesACopyWithANewId()
    {
        string a = Saved("Alpha"); Saved("Beta");
        // The leading space and lower case still collide with Beta.
        Assert.Throws<InvalidDataException>(() => _store.Clone(a, " beta"));
        var copy = _store.Clone(a, "Gamma");
        Assert.NotEqual(a, copy.Id);
        Assert.Equal("Gamma", _store.Load(copy.Id).Name);
        Assert.Equal("Alpha", _store.Load(a).Name);
    }

    [Fact]
    public void RenameAllowsACaseChangeButRefusesAnotherPosesName()
    {
        string a = Saved("Alpha"); Saved("Beta");
        // A name that matches only this pose's own current name is allowed.
        _store.Rename(a, "ALPHA");
        Assert.Equal("ALPHA", _store.Load(a).Name);
        Assert.Throws<InvalidDataException>(() => _store.Rename(a, "beta"));
        Assert.Equal("ALPHA", _store.Load(a).Name);
    }

    [Fact]
    public void LoadRefusesAFileWhoseIdIsNotItsName()
    {
        string other = Guid.NewGuid().ToString("N");
        // The copy holds the first pose's id under a different file name.
        File.Copy(Path.Combine(_dir, Saved("A") + ".json"), Path.Combine(_dir, other + ".json"));
        Assert.Throws<InvalidDataException>(() => _store.Load(other));
    }

    [Fact]
    public void LoadRefusesAFileOver256000Bytes()
    {
        string id = Saved("A"), path = Path.Combine(_dir, id + ".json");
        // Trailing spaces keep the JSON valid; 256000 characters of this ASCII text are 256000
        // bytes, which still loads, and one more space makes 256001, which is refused.
        File.WriteAllText(path, File.ReadAllText(path).PadRight(256000));
        Assert.Equal("A", _store.Load(id).Name);
        File.AppendAllText(path, " ");
        Assert.Throws<InvalidDataException>(() => _store.Load(id));
    }

    [Fact]
    public void ListSortsByNameAndSkipsAndReportsABadFile()
    {
        Saved("charlie"); Saved("alpha"); Saved("Bravo");
        string bad = Guid.NewGuid().ToString("N") + ".json";
        File.WriteAllText(Path.Combine(_dir, bad), "{");
        var warnings = new System.Collections.Generic.List<string>();
        var names = _store.List(warnings.Add).Select(p => p.Name);
        // Ordinal order would put Bravo first, so the sort ignores case.
        Assert.Equal(new[] { "alpha", "Bravo", "charlie" }, names);
        // The broken file is skipped and reported once, prefixed with its file name and a colon.
        Assert.StartsWith(bad + ": ", Assert.Single(warnings));
    }

    [Fact]
    public void AnInvalidPoseIsNeverWritten()
    {
        var pose = Pose();
        pose.RotationSnap = 0;
        Assert.Throws<InvalidDataException>(() => _store.Save(pose));
        Assert.Throws<InvalidDataException>(() => _store.SaveNamed(pose));
        Assert.Empty(Directory.EnumerateFiles(_dir));
    }

    [Fact]
    public void DeleteRemovesThePose()
    {
        string id = Saved("A");
        _store.Delete(id);
        Assert.Empty(_store.List(null));
        Assert.Throws<FileNotFoundException>(() => _store.Load(id));
    }

    [Theory]
    [InlineData("Map.A", "Map.A", true)]
    [InlineData("Map.A", "Map.B", false)]
    [InlineData(" ", " ", false)]
    public void CanResumeOnlyInTheAuthoredMap(string saved, string map, bool expected)
    {
        var pose = Pose();
        pose.MapBarcode = saved;
        Assert.Equal(expected, PoseStore.CanResumeHere(pose, map));
    }

    [Theory]
    [InlineData("version")]
    [InlineData("id")]
    [InlineData("name")]
    [InlineData("long name")]
    [InlineData("seat")]
    [InlineData("transform")]
    [InlineData("bad transform")]
    [InlineData("snap")]
    [InlineData("floor")]
    [InlineData("measurement")]
    [InlineData("spine count")]
    [InlineData("negative bound")]
    [InlineData("infinite bound")]
    public void PoseValidateRefuses(string broken)
    {
        var pose = Pose();
        // The floor fields are set so the untouched pose passes Validate first; each case then
        // fails for its single change alone.
        pose.FloorHeight = 0.5f;
        pose.FloorHeightMeasurementVersion = 1;
        pose.Validate();
        // The default arm covers infinite bound.
        Action<PoseFile> breakIt = broken switch
        {
            "version" => p => p.Version = 2,
            "id" => p => p.Id = Guid.NewGuid().ToString("D"),
            "name" => p => p.Name = " ",
            "long name" => p => p.Name = new string('a', 81),
            "seat" => p => p.SeatBarcode = "Other.Seat",
            "transform" => p => p.RightTargetLocal = null,
            "bad transform" => p => p.LeftFootLocal.Scale = new float[] { 1, 0, 1 },
            "snap" => p => p.RotationSnap = 10,
            "floor" => p => p.FloorHeight = float.NaN,
            "measurement" => p => p.FloorHeightMeasurementVersion = 2,
            "spine count" => p => p.SpineLimits = new float[3],
            "negative bound" => p => p.MinimumSeatBounds = new float[] { 0, -0.1f, 0 },
            _ => p => p.MaximumSeatBounds = new float[] { 1, float.PositiveInfinity, 1 },
        };
        breakIt(pose);
        Assert.Throws<InvalidDataException>(pose.Validate);
    }

    /// <summary>
    /// Rows: a two-element position, a NaN rotation component, rotation lengths 0.94 and 1.05, and
    /// a zero scale component.
    /// </summary>
    [Theory]
    [InlineData(new float[] { 0, 0 }, new float[] { 0, 0, 0, 1 }, new float[] { 1, 1, 1 })]
    [InlineData(new float[] { 0, 0, 0 }, new float[] { 0, float.NaN, 0, 1 }, new float[] { 1, 1, 1 })]
    [InlineData(new float[] { 0, 0, 0 }, new float[] { 0, 0, 0, 0.94f }, new float[] { 1, 1, 1 })]
    [InlineData(new float[] { 0, 0, 0 }, new float[] { 0, 0, 0, 1.05f }, new float[] { 1, 1, 1 })]
    [InlineData(new float[] { 0, 0, 0 }, new float[] { 0, 0, 0, 1 }, new float[] { 1, 1, 0 })]
    public void TransformValidateRefuses(float[] position, float[] rotation, float[] scale)
    {
        var t = new TransformData { Position = position, Rotation = rotation, Scale = scale };
        Assert.Throws<InvalidDataException>(t.Validate);
    }

    [Fact]
    public void TransformValidateAcceptsNearUnitRotations()
    {
        // A rotation of (0,0,0,w) has length w, so 0.95 and 1.04 pass while 0.94 and 1.05 fail;
        // unset position and scale also pass.
        new TransformData { Rotation = new float[] { 0, 0, 0, 0.95f } }.Validate();
        new TransformData { Rotation = new float[] { 0, 0, 0, 1.04f } }.Validate();
    }

    /// <summary>
    /// Row one expects axis/(1−dot²) = 1/0.75 = 4/3 and dot·axis/(1−dot²) = 2/3. Row two clamps the
    /// segment value to length 2, then expects 0.5·2 = 1. Row three pins the ray value at 0 and the
    /// segment value becomes axis 0.2. Row four, with dot 1, expects axis for both.
    /// </summary>
    [Theory]
    [InlineData(0.5, 1, 0, 2, 4 / 3d, 2 / 3d)]
    [InlineData(0.5, 5, 0, 2, 2, 1)]
    [InlineData(0.5, 0.2, 1, 2, 0.2, 0)]
    [InlineData(1, 0.7, 0, 2, 0.7, 0.7)]
    public void RaySegmentParametersClampAndPinBehindTheOrigin(double dot, double axis, double ray, double length, double segment, double along)
    {
        PoseMath.RaySegmentParameters(dot, axis, ray, length, out double s, out double r);
        Assert.Equal(segment, s, 9);
        Assert.Equal(along, r, 9);
    }

    /// <summary>
    /// The cut lies between 0.9987 and 0.9988 in size, whatever the sign; the found case expects
    /// 1/(1−0.9987²), about 385.
    /// </summary>
    [Theory]
    [InlineData(0.9988, false, 0)]
    [InlineData(-0.9987, true, 1 / (1 - 0.9987 * 0.9987))]
    public void AxisParameterTreatsNearParallelLinesAsParallel(double dot, bool found, double expected)
    {
        Assert.Equal(found, PoseMath.AxisParameter(dot, 1, 0, out double p));
        Assert.Equal(expected, p, 6);
    }

    /// <summary>
    /// Banker's rounding would give 0 and −30 here, since 0.5 and −2.5 steps round to even.
    /// </summary>
    [Theory]
    [InlineData(7.5, 15)]
    [InlineData(-37.5, -45)]
    public void SnapRoundsHalvesAwayFromZero(double degrees, double expected)
        => Assert.Equal(expected, PoseMath.Snap(degrees, 15));

    /// <summary>
    /// A change of exactly 180 comes out positive.
    /// </summary>
    [Theory]
    [InlineData(350, 10, 20)]
    [InlineData(10, 350, -20)]
    [InlineData(0, 180, 180)]
    public void UnwrapGivesTheShortestChange(double previous, double current, double expected)
        => Assert.Equal(expected, PoseMath.Unwrap(previous, current));

    /// <summary>
    /// Argument order is blocked, pressed. A press held from the start does not fire; release arms
    /// it, the next press fires once, and a blocked frame disarms, so the following press does not
    /// fire.
    /// </summary>
    [Fact]
    public void ConfirmPressedFiresOncePerHoldAndBlockingDisarms()
    {
        bool armed = false;
        Assert.False(PoseMath.ConfirmPressed(false, true, ref armed));
        Assert.False(PoseMath.ConfirmPressed(false, false, ref armed));
        Assert.True(PoseMath.ConfirmPressed(false, true, ref armed));
        Assert.False(PoseMath.ConfirmPressed(false, true, ref armed));
        Assert.False(PoseMath.ConfirmPressed(false, false, ref armed));
        Assert.False(PoseMath.ConfirmPressed(true, false, ref armed));
        Assert.False(armed);
        Assert.False(PoseMath.ConfirmPressed(false, true, ref armed));
    }

    /// <summary>
    /// Place is the floor and stays Place.
    /// </summary>
    [Theory]
    [InlineData(EditorStage.Feet, EditorStage.Adjust)]
    [InlineData(EditorStage.Adjust, EditorStage.Place)]
    [InlineData(EditorStage.Place, EditorStage.Place)]
    public void PreviousStepsBackOneStage(EditorStage stage, EditorStage expected)
        => Assert.Equal(expected, PoseMath.Previous(stage));
}

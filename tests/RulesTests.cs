/*
 * Exercises the mod's rule classes directly, without the game: catalog validation, occupancy
 * timing, the creator notice, pair leases and cleanup, announcement and lease acceptance, fit
 * scale, presence checks, nearby notices and the error-guarding wrapper. The time-based rules take
 * the current time as an argument, so tests step to each threshold exactly. CreatorNotice and
 * PairSafety keep state between calls, so those tests reset it or use a fresh context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NordaVan;
using QuavaFen;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// Builds a valid one-seat entry whose barcode comes from its name; the tilt (0, 0, 0, 1)
    /// passes validation.
    /// </summary>
    private static PoseEntry Entry(string name, string key, string category = "Lay") => new PoseEntry
    {
        Name = name, Key = key, Label = name, Category = category, Barcode = "Mellafen.Nordavan.Spawnable." + name,
        Height = 0.1f, Tilt = new float[] { 0, 0, 0, 1 }, Pose = StoreTests.Pose(name),
    };

    /// <summary>
    /// Two valid Lay entries plus a TwoPlayer entry with exactly two seat poses and a partner
    /// transform.
    /// </summary>
    private static PoseEntry[] Catalog()
    {
        var pair = Entry("Bench", "pair-bench", "TwoPlayer");
        pair.PairSeats = new[] { StoreTests.Pose("A"), StoreTests.Pose("B") };
        pair.PartnerLocal = new TransformData();
        return new[] { Entry("Back", "lay-back"), Entry("Side", "lay-side"), pair };
    }

    [Theory]
    [InlineData("duplicate barcode")]
    [InlineData("duplicate key")]
    [InlineData("long legs")]
    [InlineData("tilt")]
    [InlineData("one seat")]
    [InlineData("three seats")]
    [InlineData("no pair")]
    public void CatalogRefusesABrokenEntry(string broken)
    {
        Assert.Equal(3, new PoseCatalog(Catalog()).Entries.Count);
        var entries = Catalog();
        var seats = entries[2].PairSeats;
        // Each case breaks one thing: a barcode shared with entry 0, a shared key, long legs on a
        // Lay entry, a tilt ending in 0.9, one or three pair seats, or no pair seats.
        Action breakIt = broken switch
        {
            "duplicate barcode" => () => { entries[1].Name = "Back"; entries[1].Barcode = entries[0].Barcode; },
            "duplicate key" => () => entries[1].Key = "lay-back",
            "long legs" => () => entries[1].LongLegs = true,
            "tilt" => () => entries[1].Tilt = new float[] { 0, 0, 0, 0.9f },
            "one seat" => () => entries[2].PairSeats = new[] { seats[0] },
            "three seats" => () => entries[2].PairSeats = new[] { seats[0], seats[1], StoreTests.Pose("C") },
            _ => () => entries[2].PairSeats = null,
        };
        breakIt();
        Assert.Throws<InvalidDataException>(() => new PoseCatalog(entries));
    }

    [Fact]
    public void EmbeddedCatalogLoadsWithEveryCategory()
    {
        var categories = PoseCatalog.Load().Entries.Select(e => e.Category).Distinct().OrderBy(c => c, StringComparer.Ordinal);
        Assert.Equal(new[] { "Lay", "Other", "Sit/Floor", "Sit/Ledge", "TwoPlayer" }, categories);
    }

    [Fact]
    public void OccupancyReportsEntryOnceAndLeavesAfterAFifthOfASecondAway()
    {
        // Entered is reported on first presence, a gap under 0.2 s is ignored (absent at 3.0, back
        // at 3.1), Left comes once absent for 0.2 s (3.15 to 3.35), and later presence is not
        // reported again.
        var t = new OccupancyTracker(0);
        Assert.Equal(OccupancyChange.Entered, t.Observe(1, true));
        Assert.Equal(OccupancyChange.None, t.Observe(1.5, true));
        Assert.Equal(OccupancyChange.None, t.Observe(3.0, false));
        Assert.Equal(OccupancyChange.None, t.Observe(3.1, true));
        Assert.Equal(OccupancyChange.None, t.Observe(3.15, false));
        Assert.Equal(OccupancyChange.None, t.Observe(3.3, false));
        Assert.Equal(OccupancyChange.Left, t.Observe(3.35, false));
        Assert.Equal(OccupancyChange.None, t.Observe(4, true));
    }

    [Fact]
    public void OccupancyTimesOutWhenNobodyEntersWithinEightSeconds()
    {
        // Started at 10, entry times out at 18, eight seconds later, and presence after that
        // reports nothing.
        var t = new OccupancyTracker(10);
        Assert.Equal(OccupancyChange.None, t.Observe(17.9, false));
        Assert.Equal(OccupancyChange.EntryTimedOut, t.Observe(18, false));
        Assert.Equal(OccupancyChange.None, t.Observe(18.5, true));
    }

    /// <summary>
    /// Clears the static registrations before and after the test so other tests start from the same
    /// state.
    /// </summary>
    private static void ResetNotice()
    {
        CreatorNotice.Register(CreatorNotice.SimplePosesKey, false);
        CreatorNotice.Register(CreatorNotice.ReactyKey, false);
        CreatorNotice.Register(CreatorNotice.ShownKey, false);
    }

    [Fact]
    public void CreatorNoticeShowsOnceAndReactyStandsAside()
    {
        ResetNotice();
        try
        {
            var shown = new List<string>();
            CreatorNotice.Register(CreatorNotice.SimplePosesKey, true);
            // With only the SimplePoses key registered, the call for the other mod shows nothing
            // and its callback never adds a message, as the single entry later proves.
            Assert.False(CreatorNotice.TryShow("Reacty", (m, _) => { shown.Add(m); return true; }));
            // A callback returning false doesn't count as shown, so the later call can still
            // succeed.
            Assert.False(CreatorNotice.TryShow("SimplePoses", (m, _) => false));
            CreatorNotice.Register(CreatorNotice.ReactyKey, true);
            // Once both keys are registered, one message naming both is shown, and any later call
            // returns false.
            Assert.True(CreatorNotice.TryShow("SimplePoses", (m, _) => { shown.Add(m); return true; }));
            Assert.False(CreatorNotice.TryShow("SimplePoses", (m, _) => { shown.Add(m); return true; }));
            Assert.Contains("SimplePoses and Reacty", Assert.Single(shown));
        }
        finally { ResetNotice(); }
    }

    [Fact]
    public void PairClaimHoldsOneSeatPerActorForEightSeconds()
    {
        // Claim takes seat, actor, token, time, occupied, alive. Repeating the claim at 5 succeeds
        // without extending the lease, since actor 2 gets seat 0 at 8, eight seconds after the
        // first claim; before that a new token, another actor or a second seat is refused.
        var r = new PairRules(0);
        Assert.True(r.Claim(0, 1, 10, 0, false, true));
        Assert.True(r.Claim(0, 1, 10, 5, false, true));
        Assert.False(r.Claim(0, 1, 11, 5, false, true));
        Assert.False(r.Claim(0, 2, 20, 7.9, false, true));
        Assert.False(r.Claim(1, 1, 10, 5, false, true));
        Assert.True(r.Claim(0, 2, 20, 8, false, true));
        Assert.True(r.Claim(1, 1, 10, 8, false, true));
    }

    [Theory]
    [InlineData(2, 1ul, 10ul, false, true)]
    [InlineData(0, 0ul, 10ul, false, true)]
    [InlineData(0, 1ul, 0ul, false, true)]
    [InlineData(0, 1ul, 10ul, true, true)]
    [InlineData(0, 1ul, 10ul, false, false)]
    public void PairClaimRefusesBadInputsAndOccupiedOrOrphanedSeats(int seat, ulong actor, ulong token, bool occupied, bool alive)
        => Assert.False(new PairRules(0).Claim(seat, actor, token, 0, occupied, alive));

    [Fact]
    public void PairReleaseOnlyByTheHolder()
    {
        // Release with the wrong actor or the wrong token is ignored; only the matching pair frees
        // the seat, which another actor can then claim at once.
        var r = new PairRules(0);
        r.Claim(0, 1, 10, 0, false, true);
        r.Release(0, 2, 10);
        r.Release(0, 1, 11);
        Assert.True(r.Reserved(0, 1));
        r.Release(0, 1, 10);
        Assert.False(r.Reserved(0, 1));
        Assert.True(r.Claim(0, 2, 20, 1, false, true));
    }

    [Fact]
    public void PairCleanupIsDueTwoSecondsAfterAUsedPoseEmpties()
    {
        // The pose is occupied at 1, empty from 10 and due at 12, two seconds after emptying.
        var r = new PairRules(0);
        Assert.False(r.CleanupDue(1, true, false));
        Assert.False(r.CleanupDue(10, false, false));
        Assert.False(r.CleanupDue(11.9, false, false));
        Assert.True(r.CleanupDue(12, false, false));
    }

    [Fact]
    public void PairCleanupOfAnUnusedPoseWaitsSixtySecondsAndSendsThreeRemovals()
    {
        // An unused pose is due at 60; each RemovalSent blocks joining and makes the next removal
        // due 3 s later, and after the third nothing is due.
        var r = new PairRules(0);
        Assert.False(r.CleanupDue(59.9, false, false));
        Assert.True(r.CleanupDue(60, false, false));
        Assert.True(r.CanJoin);
        r.RemovalSent(60);
        Assert.False(r.CanJoin);
        Assert.False(r.Claim(0, 1, 10, 60, false, true));
        Assert.False(r.CleanupDue(62.9, false, false));
        Assert.True(r.CleanupDue(63, false, false));
        r.RemovalSent(63);
        Assert.True(r.CleanupDue(66, false, false));
        r.RemovalSent(66);
        Assert.False(r.CleanupDue(100, false, false));
    }

    [Theory]
    [InlineData(5ul, 0ul, 5ul, 5ul, 9ul, true)]
    [InlineData(5ul, 9ul, 5ul, 5ul, 9ul, true)]
    [InlineData(5ul, 9ul, 5ul, 5ul, 8ul, false)]
    [InlineData(5ul, 0ul, 6ul, 5ul, 9ul, false)]
    [InlineData(5ul, 0ul, 5ul, 6ul, 9ul, false)]
    [InlineData(0ul, 0ul, 0ul, 0ul, 9ul, false)]
    [InlineData(5ul, 0ul, 5ul, 5ul, 0ul, false)]
    public void AnnouncementNeedsTheCreatorAndOneNonce(ulong creator, ulong current, ulong sender, ulong stated, ulong nonce, bool expected)
        => Assert.Equal(expected, PairRules.AcceptAnnouncement(creator, current, sender, stated, nonce));

    [Theory]
    [InlineData(1ul, 2ul, 1ul, 2ul, true)]
    [InlineData(0ul, 2ul, 0ul, 2ul, false)]
    [InlineData(1ul, 0ul, 1ul, 0ul, false)]
    [InlineData(1ul, 2ul, 3ul, 2ul, false)]
    [InlineData(1ul, 2ul, 1ul, 3ul, false)]
    public void LeaseNeedsTheKnownCreatorAndNonce(ulong creator, ulong nonce, ulong stated, ulong statedNonce, bool expected)
        => Assert.Equal(expected, PairRules.AcceptLease(creator, nonce, stated, statedNonce));

    [Theory]
    [InlineData(1.76f, 1f)]
    [InlineData(0.88f, 0.5f)]
    public void FitScaleIsHeightOverReference(float height, float scale)
        => Assert.Equal(scale, FitRules.FromHeight(height), 5);

    [Theory]
    [InlineData(0f)]
    [InlineData(-1f)]
    [InlineData(float.NaN)]
    [InlineData(float.PositiveInfinity)]
    public void FitRefusesUnusableHeights(float height)
    {
        Assert.False(FitRules.Valid(height));
        Assert.Throws<InvalidOperationException>(() => FitRules.FromHeight(height));
    }

    [Theory]
    [InlineData(false, false, true, true)]
    [InlineData(true, true, false, true)]
    [InlineData(true, true, true, false)]
    [InlineData(true, false, false, false)]
    [InlineData(false, true, false, false)]
    public void FitRepeatNeedsTheRecordedSettingAndNoLongLegs(bool enabled, bool recorded, bool longLegs, bool expected)
        => Assert.Equal(expected, FitRules.RepeatAllowed(enabled, recorded, longLegs));

    [Fact]
    public void DeveloperNoticeIsDueTenSecondsAfterReadyOnce()
    {
        // Not due before Ready; the second Ready(7) doesn't move the start, since 15 = 5 + 10 is
        // when it turns due. A false second or true third argument blocks it, Loading clears the
        // start, and after MarkDeveloperShown it isn't due even at 40.
        var p = new PresenceRules();
        Assert.False(p.DeveloperDue(100, true, false));
        p.Ready(5);
        p.Ready(7);
        Assert.False(p.DeveloperDue(14.9, true, false));
        Assert.True(p.DeveloperDue(15, true, false));
        Assert.False(p.DeveloperDue(15, false, false));
        Assert.False(p.DeveloperDue(15, true, true));
        p.Loading();
        Assert.False(p.DeveloperDue(15, true, false));
        p.Ready(20);
        p.MarkDeveloperShown();
        Assert.False(p.DeveloperDue(40, true, false));
    }

    [Theory]
    [InlineData(" posemaker ", true)]
    [InlineData("PoseMakers", false)]
    [InlineData(null, false)]
    public void DeveloperIsMatchedByTrimmedNameIgnoringCase(string name, bool expected)
        => Assert.Equal(expected, PresenceRules.IsDeveloper(name));

    [Theory]
    [InlineData("1|2.0", true)]
    [InlineData("2|2.0", false)]
    [InlineData("1|abc", false)]
    [InlineData(null, false)]
    public void CompatibleNeedsFormatOneAndAVersion(string value, bool expected)
        => Assert.Equal(expected, PresenceRules.Compatible(value));

    [Fact]
    public void NearbyNoticeIsDueWithinThreeUntilShown()
    {
        // Due at a distance of 3 or less but not at 3.01, and once shown it isn't due even at
        // distance 1.
        var n = new NearbyNotice();
        Assert.True(n.Due(0, 3f));
        Assert.False(n.Due(0, 3.01f));
        n.Shown(0);
        Assert.False(n.Due(1, 1f));
    }

    [Fact]
    public void SafetyReportsEachContextOnceAndSwallowsReporterFailures()
    {
        // A fresh GUID keeps this context unseen by earlier runs, since failures are remembered
        // per context.
        string context = "rules test " + Guid.NewGuid();
        var reports = new List<string>();
        bool ran = false;
        // Exceptions are caught, and only the first failure for a context is reported, prefixed
        // with the mod name and context and including the exception message.
        PairSafety.Run(context, () => ran = true, reports.Add);
        PairSafety.Run(context, () => throw new InvalidOperationException("boom"), reports.Add);
        PairSafety.Run(context, () => throw new InvalidOperationException("again"), reports.Add);
        Assert.True(ran);
        Assert.StartsWith("SimplePoses " + context + ": ", Assert.Single(reports));
        Assert.Contains("boom", reports[0]);
        // A reporter that throws is swallowed as well.
        PairSafety.Run(context + " 2", () => throw new Exception(), _ => throw new Exception());
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void SafetyAllowsTheOriginalUnlessSuppressed(bool suppress, bool expected)
        => Assert.Equal(expected, PairSafety.AllowOriginal(() => suppress, null));

    /// <summary>
    /// When the suppress check throws, the original is allowed to run.
    /// </summary>
    [Fact]
    public void SafetyLetsTheOriginalRunWhenTheCheckThrows()
        => Assert.True(PairSafety.AllowOriginal(() => throw new Exception(), _ => { }));
}

/*
 * Runs single-player scenarios through Play's scripted commands and checks what the mod visibly
 * does: menu contents, notices, spawned and despawned crates, which seat the rig sits in, fitted
 * scales and cloned avatars. Placement is menu selection, a wait for the preview, aiming and a
 * trigger. Positions are compared with Near, which allows 5 mm of error.
 */
using System.Linq;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using StandIn;
using UnityEngine;
using Xunit;

public class PoseJobTests : Play
{
    /// <summary>
    /// Expected fit scale, 1.58 / 1.76 ≈ 0.898, the ratio FitRules.FromHeight takes over its 1.76
    /// reference.
    /// </summary>
    private const float Scale = 1.58f / 1.76f;
    private const string CrossLegged = "menu SimplePoses > Select pose (1 player) > Sit > Floor > Cross-legged";

    /// <summary>
    /// Aims at (0, 0, 2) and triggers; the 2 s wait lets the crate spawn and seat the player.
    /// </summary>
    private static void Place(string menu = CrossLegged) => Run(menu, "wait 0.5", "aim 0 0 2", "trigger", "wait 2");

    [Fact]
    public void LoadBuildsTheMenuAndGreetsOnce()
    {
        // Seven crates and this exact menu order are expected right after loading.
        Assert.True(Saw("[SimplePoses] Loaded 7 prebuilt pose crates."));
        var page = Page.Root.Elements.OfType<PageLinkElement>().Single(e => e.ElementName == "SimplePoses").Page;
        Assert.Equal(new[] { "Mode: 1 player (switch)", "Select pose (1 player)", "Repeat last pose (same location)", "Clone editor",
            "Cancel posing / leave seat (X)", "Make everyone download the mod", "Controls" }, page.Elements.Select(e => e.ElementName));
        Run("menu SimplePoses > Controls", "menu SimplePoses > Clone editor", "wait 0.1");
        // Opening pages after loading must not repeat the greeting, and the Controls page shows
        // its own notice.
        Assert.Equal(1, Count("[notify] SimplePoses loaded - made by DranoNor"));
        Assert.True(Saw("[notify] Point with right hand."));
    }

    [Fact]
    public void OnePersonPoseIsPreviewedPlacedFittedAndSat()
    {
        Run(CrossLegged, "wait 0.5", "aim 0 0 2", "y");
        Assert.True(Saw("[notify] Orientation: left-hand yaw"));
        // The hologram sits at pose height 0.12 shifted by 0.12 × (scale − 1), i.e. 0.12 × 0.898 ≈
        // 0.108, while the crate itself spawns at 0.12.
        Near(new Vector3(0f, .12f + .12f * (Scale - 1f), 2f), Root("SimplePoses - local preview").transform.Find("Hologram").position);
        Run("trigger", "wait 2");
        Assert.True(Saw("[game] spawned Mellafen.Nordavan.Spawnable.SitFloorCrossLegged at (0.00, 0.12, 2.00)"));
        var crate = Root("SitFloorCrossLegged").transform;
        Near(Vector3.one * Scale, crate.Find("__SimplePosesFit/Seat0/Driver").localScale);
        // Placement seats the player in the crate's Seat and removes the preview.
        Assert.Equal(crate.Find("Seat").GetComponent<Seat>(), Seated);
        Assert.Null(Root("SimplePoses - local preview"));
    }

    [Fact]
    public void PointerNeedsASurfaceAndSeesThroughThePlayersOwnBody()
    {
        // Aiming at (0, 30, 2) finds no surface within 25 m, so the trigger only shows a notice
        // and spawns nothing.
        Run(CrossLegged, "wait 0.5", "aim 0 30 2", "trigger", "wait 0.5");
        Assert.True(Saw("[notify] Point at a surface within 25 metres."));
        // Aiming at the origin, where the player stands, still hits the floor, so the pointer ray
        // passes through the player's body.
        Run("aim 0 0 0", "wait 0.1");
        Near(new Vector3(0f, .12f + .12f * (Scale - 1f), 0f), Root("SimplePoses - local preview").transform.Find("Hologram").position);
        Assert.False(Saw("[game] spawned"));
    }

    [Fact]
    public void LeavingWithXDespawnsTheSeat()
    {
        Place();
        Run("x", "wait 1");
        Assert.Null(Seated);
        Assert.True(Saw("[game] despawned Mellafen.Nordavan.Spawnable.SitFloorCrossLegged"));
        Assert.Null(Root("SitFloorCrossLegged"));
    }

    [Fact]
    public void StandingUpRemovesTheSeat()
    {
        Place();
        // Walking 3 m away from the seat counts as standing up and despawns the crate.
        Run("walk 3 0", "wait 1");
        Assert.True(Saw("[game] despawned Mellafen.Nordavan.Spawnable.SitFloorCrossLegged"));
    }

    [Fact]
    public void ChoosingAnotherPoseWhileSeatedRemovesTheFirstAndPreviewsTheNext()
    {
        Place();
        // Choosing a new pose while seated unseats the player, despawns the old crate and starts a
        // preview.
        Run("menu SimplePoses > Select pose (1 player) > Other > Kneel", "wait 1");
        Assert.Null(Seated);
        Assert.Null(Root("SitFloorCrossLegged"));
        Assert.NotNull(Root("SimplePoses - local preview"));
    }

    [Fact]
    public void RepeatRespawnsTheLastPoseAtTheSameSpot()
    {
        Run("menu SimplePoses > Repeat last pose (same location)", "wait 0.1");
        Assert.True(Saw("[notify] Place a pose first. Repeat uses its exact location and variant."));
        Place();
        Run("x", "wait 1");
        // The log is cleared so the spawn line asserted next comes from Repeat.
        Log.Lines.Clear();
        Run("menu SimplePoses > Repeat last pose (same location)", "wait 3");
        // Repeat reuses the exact spot and reseats the player.
        Assert.True(Saw("[game] spawned Mellafen.Nordavan.Spawnable.SitFloorCrossLegged at (0.00, 0.12, 2.00)"));
        Assert.Equal(Root("SitFloorCrossLegged").transform.Find("Seat").GetComponent<Seat>(), Seated);
    }

    [Fact]
    public void ModeSwitchListsTheTwoPlayerPoses()
    {
        Run("menu SimplePoses > Mode: 1 player (switch)", "wait 0.1", "menu SimplePoses > Select pose (2 players)");
        Assert.True(Saw("[menu] Select pose (2 players): Side by side | Face to face"));
    }

    [Fact]
    public void OfflinePairSeatsThePlayerAtARingAndGoesWhenEmpty()
    {
        Run("menu SimplePoses > Mode: 1 player (switch)", "wait 0.1");
        Place("menu SimplePoses > Select pose (2 players) > Side by side");
        var pair = Root("PairBench");
        Assert.True(Root("SimplePoses paired indicators").activeSelf);
        Assert.True(Root("SimplePoses join pointer").activeSelf);
        // Aiming 0.8 m to the side at seat height picks SeatB, which is fitted under Seat1.
        Run("aim 0.8 0.74 2", "wait 0.1", "trigger", "wait 1");
        Assert.Equal(pair.transform.Find("SeatB/SeatBAnchor").GetComponent<Seat>(), Seated);
        Near(Vector3.one * Scale, pair.transform.Find("__SimplePosesFit/Seat1/Driver").localScale);
        // After X the empty pair survives 1.5 s and is gone by 2.5 s, matching PairRules'
        // two-second cleanup after a used pose empties.
        Run("x", "wait 1.5");
        Assert.Null(Seated);
        Assert.True(pair.activeSelf);
        Run("wait 1");
        Assert.False(pair.activeSelf);
    }

    [Fact]
    public void WalkingIntoAPairedSeatDoesNotSeatThePlayerButASingleSeatDoes()
    {
        Pallet.Spawn(Pallet.Prefix + "PairBench", new Vector3(0f, .12f, 2f), Quaternion.identity);
        Pallet.Spawn(Pallet.Prefix + "OtherKneel", new Vector3(3f, .25f, 3f), Quaternion.identity);
        // Walking into a pair seat leaves the player unseated, while walking into the kneel crate
        // seats them.
        Run("walk 0.8 2", "wait 0.2");
        Assert.Null(Seated);
        Run("walk 3 3", "wait 0.2");
        Assert.Equal(Root("OtherKneel").transform.Find("Seat").GetComponent<Seat>(), Seated);
    }

    [Fact]
    public void CloneIsAFrozenCopyWithTheHeldItemAndTheAuthoredHead()
    {
        var head = World.Avatar.animator.GetBoneTransform(HumanBodyBones.Head);
        // Shrinking the live head to 0.01 checks that the clone's head comes out at scale 1.
        head.localScale = Vector3.one * .01f;
        // The capture fires after 3 s: no clone at 2.9 s, one by 3.1 s.
        Run("grab", "menu SimplePoses > Clone editor > Capture my pose in 3 seconds", "wait 2.9");
        Assert.Null(Root("SimplePoses - local clone"));
        Run("wait 0.2");
        var clone = Root("SimplePoses - local clone").transform;
        var copy = clone.Find("Avatar/Hips/Spine/Chest/Neck/Head");
        Near(Vector3.one, copy.localScale);
        Assert.NotNull(copy.Find("Glasses").GetComponent<MeshRenderer>());
        var skin = clone.Find("Avatar/Body").GetComponent<SkinnedMeshRenderer>();
        // The copied skin is rebound to the copied bones and keeps its blend shape weights; the
        // held item is copied too.
        Assert.Equal(copy, skin.bones[4]);
        Assert.Equal(60f, skin.GetBlendShapeWeight(1));
        Assert.NotNull(clone.Find("Held item - Prop"));
        // The selection arrow floats 0.35 m above the head.
        Near(World.Head.position + Vector3.up * .35f, Root("SimplePoses - selected local clone").transform.position);
    }

    [Fact]
    public void ClonesAreCancelledCycledToggledAndRemoved()
    {
        const string Editor = "menu SimplePoses > Clone editor > ";
        Run(Editor + "Capture my pose in 3 seconds", "wait 1", Editor + "Cancel pending capture", "wait 3");
        Assert.Null(Root("SimplePoses - local clone"));
        // The second capture is taken after walking to x = 2; the arrow at height 1.9 marks it,
        // 0.35 above a head at 1.55.
        Run(Editor + "Capture my pose in 3 seconds", "wait 3.1", "walk 2 0", Editor + "Capture my pose in 3 seconds", "wait 3.1");
        var arrow = Root("SimplePoses - selected local clone").transform;
        Near(new Vector3(2f, 1.9f, 0f), arrow.position);
        // Next clone goes from the second clone back to the first one, at the origin.
        Run(Editor + "Next clone", "wait 0.1");
        Near(new Vector3(0f, 1.9f, 0f), arrow.position);
        // Pressing the selection entry turns the arrow off.
        Run(Editor + "Selected clone: 1 / 2 (arrow on)", "wait 0.1");
        Assert.False(arrow.gameObject.activeSelf);
        // Removing the selected first clone leaves the one at x = 2, and the arrow stays off.
        Run(Editor + "Remove selected clone", "wait 0.1", "menu SimplePoses > Clone editor");
        Assert.True(Saw("Selected clone: 1 / 1 (arrow off)"));
        Near(new Vector3(2f, 0f, 0f), Root("SimplePoses - local clone").transform.Find("Avatar").position);
        Run(Editor + "Remove all local clones", "wait 0.1");
        Assert.Null(Root("SimplePoses - local clone"));
    }

    [Fact]
    public void CaptureNeedsAnAvatarAndKeepsTheCloneWhenAHeldItemFails()
    {
        // A held object with only a Rigidbody can't be copied, yet the clone is still kept.
        World.RightHand.AttachedObject = World.Make("Bare handle", null, Vector3.zero);
        World.RightHand.AttachedObject.AddComponent<Rigidbody>();
        Run("menu SimplePoses > Clone editor > Capture my pose in 3 seconds", "wait 3.1");
        Assert.True(Saw("[notify] Clone captured, but a held item couldn't be copied."));
        Assert.NotNull(Root("SimplePoses - local clone"));
        // Without an avatar the capture is refused at once.
        Object.Destroy(World.Avatar.gameObject);
        Run("menu SimplePoses > Clone editor > Capture my pose in 3 seconds", "wait 0.1");
        Assert.True(Saw("[notify] Load into a level before capturing a clone."));
    }

    [Fact]
    public void DyingWhileSeatedLeavesAndRemovesTheSeat()
    {
        Place();
        // Death unseats the player and despawns the crate; after respawning, a new placement seats
        // the player again.
        Run("die", "wait 1");
        Assert.Null(Seated);
        Assert.True(Saw("[game] despawned Mellafen.Nordavan.Spawnable.SitFloorCrossLegged"));
        Run("respawn");
        Place("menu SimplePoses > Select pose (1 player) > Other > Kneel");
        Assert.Equal("Seat", Seated.name);
    }

    [Fact]
    public void LevelLoadAndQuitClearEverythingTheModMade()
    {
        Place();
        // A level load removes the clones and the selection arrow, and placing still works
        // afterwards.
        Run("menu SimplePoses > Clone editor > Capture my pose in 3 seconds", "wait 3.1", "level", "wait 0.1");
        Assert.Null(Root("SimplePoses - local clone"));
        Assert.Null(Root("SimplePoses - selected local clone"));
        Place("menu SimplePoses > Select pose (1 player) > Other > Kneel");
        Assert.Equal("Seat", Seated.name);
        // Quit despawns the occupied crate, removes clones and removes the mod's menu page.
        Run("menu SimplePoses > Clone editor > Capture my pose in 3 seconds", "wait 3.1", "quit");
        Assert.Null(Root("SimplePoses - local clone"));
        Assert.True(Saw("[game] despawned Mellafen.Nordavan.Spawnable.OtherKneel"));
        Assert.DoesNotContain(Page.Root.Elements, e => e.ElementName == "SimplePoses");
    }
}

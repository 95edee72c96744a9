/*
 * Drives the game through Play's scripted commands while the Fusion helper delivers
 * SimplePosesPairMessage and SimplePosesFitMessage packets and records what each peer received.
 * The tests cover the creator's side of a pair (announce, grants, holds, denials, fit requests,
 * rediscovery) and the joiner's side (discovery, fit request, cleanup after the creator leaves).
 * They also cover dropped malformed input, Harmony patching, download cylinders, presence and
 * developer metadata, and teardown on leaving.
 */
using System.Linq;
using LabFusion.Network;
using LabFusion.Player;
using QuavaFen;
using StandIn;
using UnityEngine;
using Xunit;

public class LobbyJobTests : Play
{
    private const string Pair = "menu SimplePoses > Select pose (2 players) > Side by side";
    private static ulong Key(PlayerID id) => PairIdentity.Key(id.PlatformID);
    private static PairPacket[] Pairs(PlayerID to, PairMessageKind kind) => Fusion.Received<SimplePosesPairMessage, PairPacket>(to).Where(p => p.Kind == (byte)kind).ToArray();
    private static FitPacket[] Fits(PlayerID to, FitMessageKind kind) => Fusion.Received<SimplePosesFitMessage, FitPacket>(to).Where(p => p.Kind == (byte)kind).ToArray();
    /// <summary>
    /// Copies Entity, Nonce and Creator from the announcement, so a request differs only in kind,
    /// actor, seat and token; tests change one field of the result to build a malformed packet.
    /// </summary>
    private static PairPacket Ask(PairPacket announce, PlayerID who, PairMessageKind kind, byte seat, ulong token)
        => new() { Kind = (byte)kind, Entity = announce.Entity, Nonce = announce.Nonce, Creator = announce.Creator, Actor = Key(who), Seat = seat, Token = token };

    /// <summary>The local player places a pair in the lobby; returns its announcement as a peer read it.</summary>
    private static PairPacket PlacePair(PlayerID reader)
    {
        // Switches to two-player mode, aims at the floor point (0, 0, 2) and triggers; the 2.1 s
        // wait gives the spawn and its announcement time to reach the peer.
        Run("menu SimplePoses > Mode: 1 player (switch)", "wait 0.1", Pair, "wait 0.5", "aim 0 0 2", "trigger", "wait 2.1");
        return Pairs(reader, PairMessageKind.Announce).Last();
    }

    [Fact]
    public void CreatorSpawnsAnnouncesJoinsAndLeasesItsPair()
    {
        Run("lobby");
        var bob = Fusion.AddPeer("Bob", 3f, -1f);
        var cat = Fusion.AddPeer("Cat", -3f, -1f);
        var announce = PlacePair(bob);
        // The bench becomes Fusion entity 1 owned by the local player, and the announcement names
        // the local player's key as creator.
        Assert.True(Saw("[fusion] entity 1 (Mellafen.Nordavan.Spawnable.PairBench) owned by Player"));
        Assert.Equal(PairIdentity.Key(PlayerIDManager.LocalID.PlatformID), announce.Creator);
        // Aiming at seat height 0.74 picks SeatA; its fit scale 0.90 is 1.58 / 1.76 ≈ 0.898
        // rounded, the same ratio PoseJobTests uses as Scale.
        Run("aim 0 0.74 2", "wait 0.1", "trigger", "wait 1");
        Assert.Equal("SeatA", Seated.name);
        Assert.True(Saw("[fusion] PairBench/__SimplePosesFit/Seat0/Scale = (0.90, 0.90, 0.90)"));

        // Both peers ask at once: one for the free seat 1 with token 11, the other for seat 0,
        // which the local player already sits in.
        Fusion.Deliver<SimplePosesPairMessage>(bob, Ask(announce, bob, PairMessageKind.Request, 1, 11));
        Fusion.Deliver<SimplePosesPairMessage>(cat, Ask(announce, cat, PairMessageKind.Request, 0, 22));
        Run("wait 1");
        // Seat 1 goes to its requester; the creator tells the other peer about that lease with a
        // Hold carrying token 11, and denies token 22 because seat 0 is occupied.
        Assert.Contains(Pairs(bob, PairMessageKind.Grant), p => p.Token == 11 && p.Actor == Key(bob) && p.Seat == 1);
        Assert.Contains(Pairs(cat, PairMessageKind.Hold), p => p.Token == 11 && p.Actor == Key(bob));
        Assert.Contains(Pairs(cat, PairMessageKind.Deny), p => p.Token == 22);
        // With seat 0 occupied and seat 1 leased, a second request for seat 1 is denied as well.
        Fusion.Deliver<SimplePosesPairMessage>(cat, Ask(announce, cat, PairMessageKind.Request, 1, 33));
        Run("wait 0.5");
        Assert.Contains(Pairs(cat, PairMessageKind.Deny), p => p.Token == 33);
        // Releasing the lease frees seat 1, so the following fit request for it is granted, the
        // Grant echoes scale 0.95 and the creator applies it to Seat1.
        Fusion.Deliver<SimplePosesPairMessage>(bob, Ask(announce, bob, PairMessageKind.Release, 1, 11));
        Fusion.Deliver<SimplePosesFitMessage>(cat, new FitPacket { Kind = (byte)FitMessageKind.Request, Entity = announce.Entity, Nonce = announce.Nonce, Creator = announce.Creator, Actor = Key(cat), Seat = 1, Token = 44, Scale = .95f });
        Run("wait 1");
        Assert.Contains(Fits(cat, FitMessageKind.Grant), p => p.Token == 44 && p.Scale == .95f);
        Assert.True(Saw("[fusion] PairBench/__SimplePosesFit/Seat1/Scale = (0.95, 0.95, 0.95)"));

        Fusion.Inboxes[cat].Clear();
        // A Discover carries only its kind and actor; the creator answers within 0.05 s by
        // re-announcing with the same nonce.
        Fusion.Deliver<SimplePosesPairMessage>(cat, new PairPacket { Kind = (byte)PairMessageKind.Discover, Actor = Key(cat) });
        Run("wait 0.05");
        Assert.Contains(Pairs(cat, PairMessageKind.Announce), p => p.Nonce == announce.Nonce);
    }

    [Fact]
    public void MalformedMessagesAreDropped()
    {
        Run("lobby");
        var bob = Fusion.AddPeer("Bob", 3f, -1f);
        var announce = PlacePair(bob);
        // Three pair requests that are each wrong in one way: an unsupported version, kind 7, and
        // a nonce one off from the announced one.
        var wrongVersion = Ask(announce, bob, PairMessageKind.Request, 0, 1); wrongVersion.Version = 2;
        var unknownKind = Ask(announce, bob, (PairMessageKind)7, 0, 2);
        var wrongNonce = Ask(announce, bob, PairMessageKind.Request, 0, 3); wrongNonce.Nonce++;
        foreach (var packet in new[] { wrongVersion, unknownKind, wrongNonce }) Fusion.Deliver<SimplePosesPairMessage>(bob, packet);
        // Fit packets whose scale is 0 or NaN, neither a usable fit value.
        foreach (var scale in new[] { 0f, float.NaN })
            Fusion.Deliver<SimplePosesFitMessage>(bob, new FitPacket { Kind = 0, Entity = announce.Entity, Nonce = announce.Nonce, Creator = announce.Creator, Actor = Key(bob), Seat = 0, Token = 4, Scale = scale });
        Run("wait 1");
        Assert.Empty(Pairs(bob, PairMessageKind.Grant).Concat(Pairs(bob, PairMessageKind.Deny)));
        Assert.Empty(Fusion.Received<SimplePosesFitMessage, FitPacket>(bob));
        // A valid request afterwards still draws exactly one Grant, so the dropped packets
        // reserved nothing and left the handler working.
        Fusion.Deliver<SimplePosesPairMessage>(bob, Ask(announce, bob, PairMessageKind.Request, 0, 5));
        Run("wait 1");
        Assert.Single(Pairs(bob, PairMessageKind.Grant));
    }

    [Fact]
    public void JoinerLearnsTheNonceJoinsThroughFitMessagesAndCleansUpAfterTheCreatorLeft()
    {
        Run("lobby");
        var bob = Fusion.AddPeer("Bob", 3f, -1f);
        // Here the peer is the creator: it spawns the bench itself at floor height 0.12, and the
        // local client has to discover it.
        var (poolee, entity) = Fusion.SpawnEntity(bob, Pallet.Prefix + "PairBench", new Vector3(0f, .12f, 2f), Quaternion.identity);
        Run("wait 0.3");
        Assert.Single(Fusion.Received<SimplePosesPairMessage, PairPacket>(bob), p => p.Kind == (byte)PairMessageKind.Discover);
        // Creator, Actor and sender are all the peer, as AcceptAnnouncement requires, and 777
        // becomes the nonce the joiner must carry.
        var announce = new PairPacket { Kind = (byte)PairMessageKind.Announce, Entity = entity.ID, Nonce = 777, Creator = Key(bob), Actor = Key(bob) };
        Fusion.Deliver<SimplePosesPairMessage>(bob, announce);
        // Triggering on SeatA makes the joiner send a Fit request to the creator rather than a
        // pair request.
        Run("wait 1.5", "aim 0 0.74 2", "wait 0.1", "trigger", "wait 0.3");
        var request = Fits(bob, FitMessageKind.Request).Single();
        Assert.Equal(777UL, request.Nonce);
        // Bob, the creator, fits the seat for the requested scale; Fusion brings the values here.
        var fit = poolee.transform.Find("__SimplePosesFit/Seat0");
        fit.Find("Scale").GetComponent<LabFusion.Marrow.Integration.RPCVector3>().ReceiveValue(Vector3.one * request.Scale);
        // The seat offset −0.12 + 0.12 × scale is zero at scale 1 and lowers the seat as the scale
        // shrinks, about −0.012 at scale 0.898.
        fit.Find("Position").GetComponent<LabFusion.Marrow.Integration.RPCVector3>().ReceiveValue(new Vector3(0f, -.12f + .12f * request.Scale, 0f));
        Assert.Null(Seated);
        // The Grant echoes the request's actor, seat, token and scale under nonce 777; only then
        // is the joiner seated.
        Fusion.Deliver<SimplePosesFitMessage>(bob, new FitPacket { Kind = (byte)FitMessageKind.Grant, Entity = entity.ID, Nonce = 777, Creator = Key(bob), Actor = request.Actor, Seat = request.Seat, Token = request.Token, Scale = request.Scale });
        Run("wait 0.5");
        Assert.Equal("SeatA", Seated.name);
        // After the creator leaves and X empties the seat, the joiner itself deactivates the bench
        // and unregisters the entity within 3 s.
        Fusion.RemovePeer(bob);
        Run("x", "wait 3");
        Assert.Null(Seated);
        Assert.False(poolee.gameObject.activeSelf);
        Assert.False(entity.IsRegistered);
    }

    [Fact]
    public void PatchesApplyThroughTheLoader()
    {
        // One postfix and one prefix show the loader applied each patch exactly once.
        var spawn = HarmonyLib.Harmony.GetPatchInfo(typeof(SpawnResponseMessage).GetMethod("OnSpawnFinished"));
        Assert.Single(spawn.Postfixes);
        Assert.Single(HarmonyLib.Harmony.GetPatchInfo(typeof(Il2CppSLZ.Marrow.Seat).GetMethod("OnTriggerStay")).Prefixes);
    }
    [Fact]
    public void DyingInAPairedSeatReleasesTheLease()
    {
        Run("lobby");
        var bob = Fusion.AddPeer("Bob", 3f, -1f);
        var announce = PlacePair(bob);
        Run("aim 0 0.74 2", "wait 0.1", "trigger", "wait 1", "die", "wait 0.5");
        Assert.Null(Seated);
        // A peer's request for seat 0 is granted after the local player died in it, so death
        // released the lease.
        Fusion.Deliver<SimplePosesPairMessage>(bob, Ask(announce, bob, PairMessageKind.Request, 0, 11));
        Run("wait 1");
        Assert.Contains(Pairs(bob, PairMessageKind.Grant), p => p.Token == 11);
    }

    [Fact]
    public void DownloadCylindersSpawnOnRequestOnLobbyAndLevelAndForJoiners()
    {
        const string Download = "menu SimplePoses > Make everyone download the mod";
        const string Cylinder = "[game] spawned Mellafen.Nordavan.Spawnable.DownloadCylinder at ";
        Run(Download, "wait 0.1");
        Assert.True(Saw("[notify] Join a Fusion lobby before requesting the mod download."));
        // The 5.1 s waits let the spawns after the lobby join and after the level load happen;
        // across both, each far spot gets two cylinders.
        Run("lobby", "wait 5.1", "level", "wait 5.1");
        Assert.Equal(2, Count(Cylinder + "(2000.00, 200.00, 2000.00)"));
        Assert.Equal(2, Count(Cylinder + "(2003.00, 200.00, 2000.00)"));
        Run(Download, "wait 0.1");
        Assert.True(Saw(Cylinder + "(0.00, 1.25, 2.00)"));
        Assert.True(Saw("[notify] Download cylinders requested through Fusion."));
        // For a peer joining later, the cylinder appears between 14 and 16 s afterwards, and no
        // cylinder is despawned until the following 10.5 s wait.
        Fusion.AddPeer("Bob", 5f, 5f);
        Run("wait 14");
        Assert.False(Saw(Cylinder + "(50.00, 21.25, 52.00)"));
        Run("wait 2");
        Assert.True(Saw(Cylinder + "(50.00, 21.25, 52.00)"));
        Assert.False(Saw("[game] despawned Mellafen.Nordavan.Spawnable.DownloadCylinder"));
        Run("wait 10.5");
        Assert.True(Saw("[game] despawned Mellafen.Nordavan.Spawnable.DownloadCylinder"));
    }

    [Fact]
    public void PresenceIsPublishedAndEachNearbyPlayerIsAnnouncedOnce()
    {
        Run("lobby", "wait 0.6");
        // Presence is published as format 1, a bar and the mod version, the form
        // PresenceRules.Compatible accepts.
        Assert.True(Saw("[fusion] Player metadata SimplePoses.Presence = 1|1.5.2"));
        // One peer is far away and the other about 1.41 m (√2) away, so only the near one is
        // announced.
        Fusion.AddPeer("Far", 8f, 8f);
        Fusion.AddPeer("Ann", 1f, 1f);
        Run("wait 1");
        Assert.True(Saw("[notify] Player Ann right next to you has SimplePoses installed!"));
        Assert.False(Saw("Player Far right next"));
        // At (8, 7) the far peer is 1 m away and gets its notice; walking back beside the first
        // peer does not repeat that peer's notice.
        Run("walk 8 7", "wait 11", "walk 1 0", "wait 11");
        Assert.True(Saw("[notify] Player Far right next to you has SimplePoses installed!"));
        Assert.Equal(1, Count("[notify] Player Ann right next to you"));
    }

    [Fact]
    public void CreatorNoticeComesAfterTenSecondsAndWritesTheReceipt()
    {
        Run("lobby");
        var dev = Fusion.AddPeer("Dev", 8f, 8f, "PoseMaker");
        var challenge = "1|" + System.Guid.NewGuid().ToString("N");
        dev.Metadata.Metadata.TrySetMetadata("SimplePoses.DeveloperChallenge", challenge);
        // The developer notice waits about 10 s, so it is absent at 9 s and shown exactly once by
        // 11 s.
        Run("wait 9");
        Assert.False(Saw("The creator of SimplePoses"));
        Run("wait 2");
        Assert.Equal(1, Count("[notify] The creator of SimplePoses, DranoNor, is in the server with you!"));
        // Showing the notice copies the peer's challenge into the local receipt metadata.
        Assert.Equal(challenge, LocalPlayer.Metadata.Metadata.GetMetadata("SimplePoses.DeveloperReceipt"));
    }

    [Fact]
    public void PoseMakerAccountListsPlayersAndSeesReceipts()
    {
        // Here the local account is the developer's: it publishes its own challenge, and a peer
        // echoing it as a receipt is reported as notified.
        Run("account PoseMaker", "lobby");
        var ann = Fusion.AddPeer("Ann", 8f, 8f);
        Run("wait 1.1");
        var challenge = LocalPlayer.Metadata.Metadata.GetMetadata("SimplePoses.DeveloperChallenge");
        ann.Metadata.Metadata.TrySetMetadata("SimplePoses.DeveloperReceipt", challenge);
        Run("menu SimplePoses > Players with SimplePoses", "wait 1");
        Assert.True(Saw("[menu] Players with SimplePoses: Refresh list | Detected users: 2 | PoseMaker (you) · 1.5.2 | Ann · 1.5.2"));
        Assert.True(Saw("[notify] Ann has been notified of your presence!"));
        // Switching to another account removes the developer-only list from the menu.
        Run("account Someone", "wait 1.1");
        var page = BoneLib.BoneMenu.Page.Root.Elements.OfType<BoneLib.BoneMenu.PageLinkElement>().Single(e => e.ElementName == "SimplePoses").Page;
        Assert.DoesNotContain(page.Elements, e => e.ElementName == "Players with SimplePoses");
    }

    [Fact]
    public void LeavingTheLobbyResetsAndQuitRemovesTheMetadata()
    {
        Run("lobby");
        var bob = Fusion.AddPeer("Bob", 3f, -1f);
        PlacePair(bob);
        Run("aim 0 0.74 2", "wait 0.1", "trigger", "wait 1", "menu SimplePoses > Clone editor > Capture my pose in 3 seconds", "wait 3.1");
        Assert.NotNull(Root("SimplePoses - local clone"));
        // Clearing the log makes the spawn check below cover only what happens after leaving.
        Log.Lines.Clear();
        Run("leave-lobby", "wait 12");
        Assert.Null(Seated);
        Assert.Null(Root("SimplePoses - local clone"));
        Assert.Null(Root("SimplePoses paired indicators"));
        Assert.False(Saw("[game] spawned"));
        // Rejoining republishes presence, and quitting removes that metadata entry.
        Run("lobby", "wait 0.6", "quit");
        Assert.True(Saw("[fusion] Player metadata SimplePoses.Presence removed"));
    }
}

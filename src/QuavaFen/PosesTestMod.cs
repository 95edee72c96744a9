/*
 * Runs pose placement and seating for the local player from one per-frame update. Menu buttons and
 * callbacks only enqueue actions. OnUpdate runs one queued action per frame, then ticks presence,
 * clone capture, download requests and paired seats, and finally advances the single-seat stage
 * machine. A one-person pose moves Idle → Preview → Spawning → Initializing → Entering/Seated →
 * Leaving → Removing and back to Idle, and generation and epoch counters discard callbacks that
 * arrive after a cancel or reset. Two-person poses are tracked as PairInstance objects whose seats
 * are leased by the spawning player (the creator) through reliable module messages carrying random
 * tokens and a nonce. Level loads, disconnects and unloading all end in Reset.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.BoneMenu.UI;
using BoneLib.Notifications;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Scene;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;
using MelonLoader;
using NordaVan;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

[assembly: MelonInfo(typeof(QuavaFen.PosesTestMod), "SimplePoses", QuavaFen.PosesTestMod.ModVersion, "DranoNor")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace QuavaFen;

public sealed class PosesTestMod : MelonMod
{
    /// <summary>
    /// Metadata key under which every peer publishes PresenceValue. Peers read it to decide
    /// compatibility, fit support and what the developer list shows.
    /// </summary>
    private const string PresenceKey = "SimplePoses.Presence";
    internal const string ModVersion = "1.5.2";
    /// <summary>
    /// The published value is "1|" followed by the version, so readers strip the first two
    /// characters with [2..]; for example "1|1.5.2" gives "1.5.2".
    /// </summary>
    private const string PresenceValue = "1|" + ModVersion;
    private const string DeveloperChallengeKey = "SimplePoses.DeveloperChallenge";
    private const string DeveloperReceiptKey = "SimplePoses.DeveloperReceipt";
    private static readonly Color Accent = new(.30f, .90f, 1f);
    private static readonly Color PrimaryColor = new(0f, .85f, 1f);
    private static readonly Color PoseSelectColor = new(1f, .72f, 0f);
    private static readonly Color UtilityColor = new(.60f, .64f, .68f);
    /// <summary>
    /// Barcode of the spawnable used for download requests. This code only checks that its crate
    /// resolves locally and asks Fusion to spawn it.
    /// </summary>
    private const string DownloadCylinderBarcode = "Mellafen.Nordavan.Spawnable.DownloadCylinder";
    /// <summary>
    /// Set while a death cleanup is queued, so repeated death events before the queue runs add only
    /// one cleanup.
    /// </summary>
    private bool _deathCleanupQueued;
    /// <summary>
    /// Bumped by Reset; a queued death cleanup that captured an older value does nothing.
    /// </summary>
    private int _deathEpoch;
    private FunctionElement _developerPresenceButton;
    private Page _developerPresencePage;
    private string _developerPresenceSignature;
    private float _developerPresenceTick;
    /// <summary>
    /// _placementAdjust and _placementScale describe fitting for the pose being previewed. Spawns
    /// copy them into locals, so a spawn already in flight keeps its own values.
    /// </summary>
    private bool _placementAdjust;
    private FitOperation _singleFit;
    private readonly bool _adjustAvatars = true;
    private float _placementScale = 1f;
    /// <summary>
    /// Peers that joined after the local player and are waiting for a temporary download cylinder,
    /// each with a 600 s expiry.
    /// </summary>
    private readonly List<JoinDownload> _joinDownloads = new();
    /// <summary>
    /// Cylinders spawned for joiners; each is despawned once its DeleteAt time passes.
    /// </summary>
    private readonly List<TemporaryCylinder> _temporaryCylinders = new();
    private readonly List<LocalPoseClone> _clones = new();
    /// <summary>
    /// Index into _clones, or -1 when there are no clones.
    /// </summary>
    private int _selectedClone = -1;
    /// <summary>
    /// Unscaled time at which a pending clone capture fires, or -1 when none is pending.
    /// </summary>
    private float _captureAt = -1f;
    private FunctionElement _cloneSelection;
    private UnityEngine.GameObject _cloneArrow;
    private Material _cloneArrowMaterial;
    private bool _cloneArrowVisible = true;
    private float _nextJoinCheck;
    /// <summary>
    /// Bumped by CancelJoinDownloads, so spawn callbacks from an earlier session delete their
    /// cylinder instead of tracking it.
    /// </summary>
    private int _joinGeneration;
    /// <summary>
    /// Lobby-wide download request state: pending flag, manual flag, count already spawned in this
    /// request, next attempt time and give-up time.
    /// </summary>
    private bool _downloadPending;
    private bool _manualDownload;
    /// <summary>
    /// Counts cylinders already spawned in the current request, so a retry continues where the
    /// previous attempt stopped instead of spawning duplicates.
    /// </summary>
    private int _downloadQueued;
    private float _downloadAt;
    private float _downloadDeadline;
    /// <summary>
    /// True when the current join goes through fit messages rather than the plain lease request.
    /// </summary>
    private bool _joinUsesFit;
    private bool _joinFitApproved;
    private float _joinFitReadyAt;
    private SeatFitting _joinFitRig;
    private FitOperation _offlineJoinFit;
    /// <summary>
    /// Entity events are only queued here and processed later from UpdatePairs, at most 16 per
    /// queue per call. Each queue is capped at 256 entries, and events beyond that are dropped.
    /// </summary>
    private readonly ConcurrentQueue<NetworkEntity> _pairRegistrations = new();
    private readonly ConcurrentQueue<NetworkEntity> _pairRemovals = new();
    private readonly ConcurrentQueue<SpawnObservation> _pairSpawnObservations = new();
    /// <summary>
    /// Fit jobs the local player runs as a pair's creator on behalf of a joiner, at most one per
    /// pair, slot, actor and token.
    /// </summary>
    private readonly List<PendingSeatFit> _pendingSeatFits = new();
    private float _joinFitScale = 1f;
    /// <summary>
    /// Static handle to the loaded instance, so the static IsPairedSeat and PairWarning can reach
    /// instance state. It is cleared on unload.
    /// </summary>
    internal static PosesTestMod PairOwner;
    private readonly List<PairInstance> _pairs = new();
    private readonly List<PairCandidate> _pairCandidates = new();
    /// <summary>
    /// Instance IDs of every tracked pair's seats, used for quick IsPairedSeat lookups.
    /// </summary>
    private readonly HashSet<int> _pairedSeats = new();
    /// <summary>
    /// Barcodes of catalog entries marked IsPair. A spawned object is treated as a paired pose only
    /// if its crate barcode is in this set.
    /// </summary>
    private readonly HashSet<string> _pairBarcodes = new();
    private bool _pairedMode;
    private bool _joinArmed;
    private bool _pairSpawnPending;
    private float _pairTick;
    private float _pairSpawnUntil;
    private float _nextDiscovery;
    /// <summary>
    /// Bumped on reset, cancel or spawn timeout. Paired-spawn callbacks and spawn observations
    /// stamped with an older value are ignored.
    /// </summary>
    private int _pairEpoch;
    private Page _poseMenu;
    private FunctionElement _playerMode;
    /// <summary>
    /// The one paired seat the local player is trying to join. _joinToken identifies the lease and
    /// _joinUntil is its 8 s deadline, after which the request is released.
    /// </summary>
    private PairInstance _joinPair;
    private int _joinSeat;
    private ulong _joinToken;
    private float _joinUntil;
    private PairLaser _pairLaser;
    private bool _laserFailed;
    /// <summary>
    /// The method-group-to-delegate conversion for these per-frame calls is done once and cached,
    /// instead of every frame.
    /// </summary>
    private Action _presenceUpdateAction;
    private Action _presenceMenuUpdateAction;
    private Action _pairedUpdateAction;
    private PoseCatalog _catalog;
    private MelonPreferences_Category _preferences;
    private Page _menu;
    /// <summary>
    /// Work enqueued by menu buttons, network handlers and spawn callbacks; OnUpdate runs one entry
    /// per frame.
    /// </summary>
    private readonly ConcurrentQueue<Action> _actions = new();
    private static bool _welcomeShown;
    /// <summary>
    /// Cache of PairIdentity.Key results per platform ID; ResetPairs clears it.
    /// </summary>
    private static readonly Dictionary<string,ulong> _identityKeys = new(StringComparer.Ordinal);
    private PoseEntry _entry;
    private PoseEntry _pending;
    private PlacementVisuals _visual;
    private SpawnedSeat _seat;
    private OccupancyTracker _occupancy;
    private Stage _stage;
    private bool _validSurface;
    private bool _triggerArmed;
    private bool _cancelSpawn;
    private bool _shownControls;
    private bool _bodyYaw = true;
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private Quaternion _heading = Quaternion.identity;
    /// <summary>
    /// Incremented whenever a single-seat spawn starts or is abandoned. A spawn callback from an
    /// older generation despawns its result instead of using it.
    /// </summary>
    private int _generation;
    private int _removalAttempts;
    private float _inputAfter;
    private float _nextTick;
    private float _deadline;
    private float _readyAt;
    private string _lastNotification;
    private float _lastNotificationAt;
    private PlayerID _presenceLocal;
    private float _presenceTick;
    private float _presencePublishAt;
    private float _presencePopupAt;
    /// <summary>
    /// Compatible peers that may still get a "nearby" popup. Entries are pruned when their presence
    /// metadata stops matching.
    /// </summary>
    private readonly Dictionary<PlayerID, NearbyNotice> _nearbyNotices = new();
    private readonly List<PlayerID> _stalePresence = new();
    /// <summary>
    /// Static and never cleared here, so a platform account is announced as nearby at most once per
    /// game session, across lobbies.
    /// </summary>
    private static readonly HashSet<string> _notifiedNearbyAccounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Random value for this session, published only by a developer account. A peer that copies it
    /// into its receipt key shows it read this session's value.
    /// </summary>
    private static readonly string DeveloperChallenge = "1|" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Platform IDs whose receipt notice has already been shown to the developer in this session.
    /// </summary>
    private static readonly HashSet<string> _presenceReceiptNotices = new(StringComparer.Ordinal);
    private PlayerID _receiptDeveloper;
    private string _receiptValue;
    private int _receiptAttempts;
    private float _receiptRetryAt;
    private PresenceRules _presenceRules = new();
    private PlacedPose _lastPlaced;
    private bool _repeatPending;

    /// <summary>
    /// True only when a rig, its health component and its alive flag all exist.
    /// </summary>
    internal static bool LocalPosePlayerAlive()
    {
        return Player.RigManager && Player.RigManager.health && Player.RigManager.health.alive;
    }

    private void InitializeDeathCleanup()
    {
        Hooking.OnPlayerDeath += PlayerDied;
    }

    private void DisposeDeathCleanup()
    {
        Hooking.OnPlayerDeath -= PlayerDied;
    }

    private void ResetDeathCleanup()
    {
        _deathEpoch++;
        _deathCleanupQueued = false;
    }

    /// <summary>
    /// Reacts only to the local rig's death, and only once until the queued cleanup runs. The
    /// cleanup itself runs later from OnUpdate. The captured epoch and generation turn it into a
    /// no-op if a reset or a new single-seat spawn happened in between.
    /// </summary>
    private void PlayerDied(RigManager rig)
    {
        PairSafety.Run("seat death event", () =>
        {
            if (!rig || rig != Player.RigManager || rig.health && rig.health.alive || _deathCleanupQueued) return;
            var active = rig.activeSeat;
            var epoch = _deathEpoch;
            var generation = _generation;
            _deathCleanupQueued = true;
            Queue(() => PairSafety.Run("seat death cleanup", () =>
            {
                if (epoch != _deathEpoch) return;
                _deathCleanupQueued = false;
                if (rig != Player.RigManager || generation != _generation) return;
                _captureAt = -1f;
                _pending = null;
                _repeatPending = false;
                _pendingSeatFits.RemoveAll(job => job.Actor == Me);
                // Forces an exit only from a seat this code owns: the current single seat or a
                // paired seat.
                if (active && active.rigManager == rig && (_seat?.Seat == active || IsPairedSeat(active)))
                    PairSafety.Run("death seat exit", () => active.EgressRig(true), PairWarning);
                foreach (var pair in _pairs) PairSafety.Run("death pair lookup", () =>
                {
                    if (!pair.Valid) return;
                    // For each of the pair's two slots, any lease the local player still holds is
                    // released and the creator is told. If the dead rig sits in that slot, cleanup
                    // timing is advanced and the rig is ejected.
                    for (var i = 0; i < 2; i++)
                    {
                        var token = pair.Rules.Token[i];
                        if (pair.Rules.Holder[i] == Me && token != 0)
                        {
                            pair.Rules.Release(i, Me, token);
                            if (pair.Entity != null)
                                PairSafety.Run("death reservation message", () => SendPair(Packet(pair, PairMessageKind.Release, pair.Indices[i], token), pair.Creator), PairWarning);
                        }
                        var seat = pair.Seats[i];
                        if (!seat || seat != active && seat.rigManager != rig) continue;
                        pair.Rules.CleanupDue(UnityEngine.Time.unscaledTime, i == 0, i == 1);
                        if (seat.rigManager == rig)
                            PairSafety.Run("death paired seat exit", () => seat.EgressRig(true), PairWarning);
                    }
                }, PairWarning);
                PairSafety.Run("death reservation release", LeavePairSeat, PairWarning);
                // A paired spawn in flight is abandoned by bumping the epoch, which makes its
                // callback despawn the object when it arrives.
                if (_pairSpawnPending)
                {
                    _pairEpoch++;
                    _pairSpawnPending = false;
                }
                PairSafety.Run("death preview disposal", () => _visual?.Dispose(), PairWarning);
                _visual = null;
                // Single-seat teardown follows the same rules as Stop. A spawn in flight is
                // flagged for cancellation. A missing or removed seat finishes at once. Otherwise
                // leaving starts, unless the seat is already leaving or being removed.
                if (_stage == Stage.Spawning) _cancelSpawn = true;
                else if (_seat == null || _seat.Removed) FinishRemoval();
                else if (_stage is not (Stage.Leaving or Stage.Removing)) BeginLeaving();
            }, PairWarning));
        }, PairWarning);
    }

    /// <summary>
    /// The player list is shown only to accounts that PresenceRules.IsDeveloper accepts.
    /// </summary>
    private static bool CanViewPresenceList()
    {
        return LocalPlayer.Metadata.IsValid && PresenceRules.IsDeveloper(LocalPlayer.Metadata.Username.GetValueOrEmpty());
    }

    /// <summary>
    /// Runs at most once per second. It adds the list button when viewing is allowed and removes
    /// both button and page when it is not, and it refreshes the page only while that page is open.
    /// </summary>
    private void UpdateDeveloperPresenceMenu()
    {
        var now = UnityEngine.Time.unscaledTime;
        if (now < _developerPresenceTick) return;
        _developerPresenceTick = now + 1f;
        if (_menu == null) return;
        if (!CanViewPresenceList())
        {
            DisposeDeveloperPresenceMenu();
            return;
        }
        _developerPresenceButton ??= _menu.CreateFunction(
            "Players with SimplePoses", UtilityColor, () => Queue(OpenDeveloperPresenceList));
        if (_developerPresencePage != null && Menu.CurrentPage == _developerPresencePage)
            RefreshDeveloperPresenceList();
    }

    private void OpenDeveloperPresenceList()
    {
        if (!CanViewPresenceList()) return;
        _developerPresencePage ??= _menu.CreatePage("Players with SimplePoses", UtilityColor, 0, false);
        _developerPresenceSignature = null;
        RefreshDeveloperPresenceList();
        Menu.OpenPage(_developerPresencePage);
    }

    /// <summary>
    /// Builds one row per valid peer with a compatible presence value, sorted by SmallID. The page
    /// is rebuilt only when a signature of the server flag and all rows changes, so the
    /// once-per-second refresh leaves an unchanged list alone.
    /// </summary>
    private void RefreshDeveloperPresenceList()
    {
        if (!CanViewPresenceList() || _developerPresencePage == null) return;
        var rows = new List<(byte Id, string Text)>();
        if (NetworkInfo.HasServer)
            foreach (var id in PlayerIDManager.PlayerIDs)
            {
                if (id == null || !id.IsValid || !id.Metadata.IsValid) continue;
                var version = id.IsMe ? PresenceValue : id.Metadata.Metadata.GetMetadata(PresenceKey);
                if (!PresenceRules.Compatible(version)) continue;
                var name = id.Metadata.Nickname.GetValueOrEmpty();
                if (string.IsNullOrWhiteSpace(name)) name = id.Metadata.Username.GetValueOrEmpty();
                if (string.IsNullOrWhiteSpace(name)) name = "Player";
                // Angle brackets are replaced with parentheses and names longer than 64 characters
                // are cut. The same cleanup is used for every displayed name below.
                name = name.Replace('<', '(').Replace('>', ')');
                if (name.Length > 64) name = name[..64];
                // The local row uses PresenceValue directly instead of metadata; version[2..]
                // drops the "1|" prefix.
                rows.Add((id.SmallID, name + (id.IsMe ? " (you)" : "") + " · " + version[2..]));
            }
        rows.Sort((a, b) => a.Id.CompareTo(b.Id));
        var signature = NetworkInfo.HasServer + "|" + string.Join("\n",
            rows.Select(r => r.Id + ":" + r.Text));
        if (signature == _developerPresenceSignature) return;
        _developerPresenceSignature = signature;
        _developerPresencePage.RemoveAll();
        _developerPresencePage.CreateFunction("Refresh list", UtilityColor,
            () => Queue(() => { _developerPresenceSignature = null; RefreshDeveloperPresenceList(); }));
        _developerPresencePage.CreateFunction(
            NetworkInfo.HasServer ? $"Detected users: {rows.Count}" : "Join a Fusion lobby to view players",
            UtilityColor, () => { });
        foreach (var row in rows)
            _developerPresencePage.CreateFunction(row.Text, UtilityColor, () => { });
        if (NetworkInfo.HasServer && rows.Count == 0)
            _developerPresencePage.CreateFunction("No compatible users detected", UtilityColor, () => { });
    }

    /// <summary>
    /// Every step checks for null first, so calling this when nothing was created does nothing. If
    /// the page is open, the menu returns to the root page before the page is destroyed.
    /// </summary>
    private void DisposeDeveloperPresenceMenu()
    {
        if (_developerPresenceButton != null)
        {
            _menu?.Remove(_developerPresenceButton);
            _developerPresenceButton = null;
        }
        if (_developerPresencePage != null)
        {
            if (Menu.CurrentPage == _developerPresencePage) Menu.OpenPage(_menu);
            _developerPresencePage.RemoveAll();
            Menu.DestroyPage(_developerPresencePage);
            _developerPresencePage = null;
        }
        _developerPresenceSignature = null;
    }

    /// <summary>
    /// The rig root position; automatic requests add a large offset to it.
    /// </summary>
    private static Vector3 DownloadOrigin()
    {
        return Player.RigManager.transform.position;
    }

    /// <summary>
    /// Returns two metres ahead of the chest (or pelvis, or rig root) along the head's horizontal
    /// facing. For example, head forward (0, .99, .1) flattens to (0, 0, .1); its squared length
    /// .01 is at least .001, so it normalises to (0, 0, 1). A head looking almost straight up or
    /// down falls back to world forward.
    /// </summary>
    private static Vector3 ManualDownloadOrigin()
    {
        var rig = Player.RigManager;
        var source = rig.ControllerRig != null && rig.ControllerRig.m_head != null
            ? rig.ControllerRig.m_head.transform
            : rig.transform;
        var forward = source.forward;
        forward.y = 0f;
        forward = forward.sqrMagnitude < .001f ? Vector3.forward : forward.normalized;
        return (rig.physicsRig != null && rig.physicsRig.m_chest != null
            ? rig.physicsRig.m_chest.transform.position
            : rig.physicsRig != null && rig.physicsRig.m_pelvis != null
                ? rig.physicsRig.m_pelvis.transform.position
                : rig.transform.position) + forward * 2f;
    }

    /// <summary>
    /// Resolving the crate reference shows whether the cylinder's pallet is installed locally. Any
    /// exception counts as not installed.
    /// </summary>
    private static bool IsDownloadCylinderLoaded()
    {
        try
        {
            var reference = new SpawnableCrateReference
            {
                _barcode = new Barcode { ID = DownloadCylinderBarcode },
            };
            return reference.Crate != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false without spawning when offline or when Fusion is not syncing the level. True
    /// means only that the request was handed to NetworkAssetSpawner; the optional callback
    /// receives the spawned object later.
    /// </summary>
    private bool TrySpawnDownloadCylinder(Vector3 position, Action<UnityEngine.GameObject> callback = null)
    {
        if (!NetworkInfo.HasServer || !NetworkSceneManager.IsLevelNetworked)
        {
            return false;
        }

        try
        {
            var crateReference = new SpawnableCrateReference
            {
                _barcode = new Barcode { ID = DownloadCylinderBarcode },
            };
            NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
            {
                Spawnable = new Spawnable { crateRef = crateReference },
                Position = position,
                Rotation = Quaternion.identity,
                SpawnEffect = false,
                SpawnCallback = callback == null ? null : new Action<NetworkAssetSpawner.SpawnCallbackInfo>(info => callback(info.Spawned)),
            });
            return true;
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("Download-cylinder request: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Avatar fit scale from FitRules.FromHeight; NaN is passed when there is no avatar.
    /// </summary>
    private float CurrentFitScale()
    {
        return FitRules.FromHeight(Player.Avatar ? Player.Avatar.height : float.NaN);
    }

    private void InitializeJoinDownloads()
    {
        MultiplayerHooking.OnPlayerJoined += NewDownloadPlayer;
    }

    private void DisposeJoinDownloads()
    {
        MultiplayerHooking.OnPlayerJoined -= NewDownloadPlayer;
    }

    /// <summary>
    /// Each joining peer is tracked once, for 600 seconds. The local player and duplicates are
    /// ignored.
    /// </summary>
    private void NewDownloadPlayer(PlayerID id)
    {
        if (id == null || id.IsMe || !NetworkInfo.HasServer) return;
        foreach (var item in _joinDownloads)
        {
            if (item.Player == id) return;
        }
        _joinDownloads.Add(new JoinDownload { Player = id, Expires = UnityEngine.Time.unscaledTime + 600f });
    }

    /// <summary>
    /// Despawns through the pool only while the object is active; errors are ignored.
    /// </summary>
    private static void QuietDeleteCylinder(UnityEngine.GameObject root)
    {
        try
        {
            if (root && root.activeInHierarchy) root.GetComponent<Poolee>()?.Despawn();
        }
        catch { }
    }

    /// <summary>
    /// Bumping the generation makes spawn callbacks still in flight delete their cylinder instead
    /// of tracking it.
    /// </summary>
    private void CancelJoinDownloads()
    {
        _joinGeneration++;
        _joinDownloads.Clear();
        foreach (var item in _temporaryCylinders)
        {
            if (item.Root && item.Root.GetInstanceID() == item.Id) QuietDeleteCylinder(item.Root);
        }
        _temporaryCylinders.Clear();
    }

    /// <summary>
    /// Runs every 0.5 s while there is work, and cancels everything when offline. Expired cylinders
    /// are removed first. A joiner must be valid, finished loading and have a rig in a networked
    /// level that is not loading; while that holds, a 15 s countdown runs. When it elapses, one
    /// cylinder is spawned 50 m sideways and 20 m above the manual origin and kept for 10 s.
    /// </summary>
    private void ProcessJoinDownloads()
    {
        if (_joinDownloads.Count == 0 && _temporaryCylinders.Count == 0) return;
        var now = UnityEngine.Time.unscaledTime;
        if (now < _nextJoinCheck) return;
        _nextJoinCheck = now + .5f;
        if (!NetworkInfo.HasServer)
        {
            CancelJoinDownloads();
            return;
        }

        for (var i = _temporaryCylinders.Count - 1; i >= 0; i--)
        {
            var item = _temporaryCylinders[i];
            if (now >= item.DeleteAt)
            {
                if (item.Root && item.Root.GetInstanceID() == item.Id) QuietDeleteCylinder(item.Root);
                _temporaryCylinders.RemoveAt(i);
            }
        }

        // crateChecked and available cache the crate check, so it runs at most once per pass.
        var networked = NetworkSceneManager.IsLevelNetworked && !FusionSceneManager.IsLoading();
        var crateChecked = false;
        var available = false;
        for (var i = _joinDownloads.Count - 1; i >= 0; i--)
        {
            var item = _joinDownloads[i];
            var id = item.Player;
            if (!id.IsValid || now > item.Expires)
            {
                _joinDownloads.RemoveAt(i);
                continue;
            }
            if (!networked || !id.Metadata.IsValid || id.Metadata.Loading.GetValue()
                || !NetworkPlayerManager.TryGetPlayer(id.SmallID, out var peer) || !peer.HasRig)
            {
                item.ReadyAt = float.NaN;
                continue;
            }
            // Any lapse resets the countdown through NaN. For example, a peer ready at t=100 gets
            // ReadyAt 115; if it starts loading at 110, ReadyAt becomes NaN and restarts at 15 s
            // once the peer is ready again.
            if (float.IsNaN(item.ReadyAt)) item.ReadyAt = now + 15f;
            else if (now >= item.ReadyAt && Player.RigManager != null)
            {
                if (!crateChecked)
                {
                    available = IsDownloadCylinderLoaded();
                    crateChecked = true;
                }
                if (!available) continue;

                var generation = _joinGeneration;
                if (TrySpawnDownloadCylinder(ManualDownloadOrigin() + new Vector3(50f, 20f, 50f), root => Queue(() =>
                {
                    if (!root) return;
                    if (generation != _joinGeneration || !NetworkInfo.HasServer)
                    {
                        QuietDeleteCylinder(root);
                        return;
                    }
                    _temporaryCylinders.Add(new TemporaryCylinder
                    {
                        Root = root,
                        Id = root.GetInstanceID(),
                        DeleteAt = UnityEngine.Time.unscaledTime + 10f,
                    });
                })))
                {
                    // The joiner is removed only when the spawn request was accepted; otherwise it
                    // is retried on the next pass.
                    _joinDownloads.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Schedules an automatic request when a server starts, when a lobby is joined and on each
    /// level load, plus once now.
    /// </summary>
    private void InitializeDownloads()
    {
        MultiplayerHooking.OnStartedServer += ScheduleDownloads;
        MultiplayerHooking.OnJoinedServer += ScheduleDownloads;
        Hooking.OnLevelLoaded += DownloadLevelLoaded;
        InitializeJoinDownloads();
        ScheduleDownloads();
    }

    private void DisposeDownloads()
    {
        MultiplayerHooking.OnStartedServer -= ScheduleDownloads;
        MultiplayerHooking.OnJoinedServer -= ScheduleDownloads;
        Hooking.OnLevelLoaded -= DownloadLevelLoaded;
        DisposeJoinDownloads();
        CancelDownloads();
    }

    private void DownloadLevelLoaded(LevelInfo _)
    {
        ScheduleDownloads();
    }

    /// <summary>
    /// Ignored when offline or when a request is already pending. The first attempt comes 5 s
    /// later, and attempts stop 60 s after that.
    /// </summary>
    private void ScheduleDownloads()
    {
        if (!NetworkInfo.HasServer || _downloadPending) return;
        _downloadPending = true;
        _downloadQueued = 0;
        _downloadAt = UnityEngine.Time.unscaledTime + 5f;
        _downloadDeadline = _downloadAt + 60f;
    }

    /// <summary>
    /// Manual request from the menu. It starts at once, spawns one cylinder in front of the player
    /// and reports success or timeout with a notice. It also takes over an automatic request that
    /// is still pending, resetting its progress.
    /// </summary>
    private void RequestDownloads()
    {
        if (!NetworkInfo.HasServer)
        {
            Notify("Join a Fusion lobby before requesting the mod download.", 2f);
            return;
        }
        _downloadPending = true;
        _downloadQueued = 0;
        _manualDownload = true;
        _downloadAt = UnityEngine.Time.unscaledTime;
        _downloadDeadline = _downloadAt + 60f;
    }

    private void CancelDownloads()
    {
        _downloadPending = false;
        _manualDownload = false;
        _downloadQueued = 0;
        CancelJoinDownloads();
    }

    /// <summary>
    /// Attempts at most once a second between _downloadAt and _downloadDeadline. Each attempt waits
    /// for a networked level, a rig and the installed crate, then spawns until the count is
    /// reached. A failed spawn returns early, and the next attempt resumes from _downloadQueued.
    /// For example, with the rig at the origin, automatic cylinders go to (2000, 200, 2000) and
    /// (2003, 200, 2000).
    /// </summary>
    private void ProcessDownloads()
    {
        ProcessJoinDownloads();
        if (!_downloadPending || UnityEngine.Time.unscaledTime < _downloadAt) return;
        if (!NetworkInfo.HasServer)
        {
            CancelDownloads();
            return;
        }
        if (UnityEngine.Time.unscaledTime >= _downloadDeadline)
        {
            var manual = _manualDownload;
            _downloadPending = false;
            _manualDownload = false;
            _downloadQueued = 0;
            LoggerInstance.Warning("Pose-pallet download preload timed out waiting for Fusion, the rig or the DownloadCylinder crate.");
            if (manual) Notify("Download cylinders could not be requested. Check that the updated poses pallet is installed.", 4f);
            return;
        }
        _downloadAt = UnityEngine.Time.unscaledTime + 1f;
        if (!NetworkSceneManager.IsLevelNetworked || Player.RigManager == null || !IsDownloadCylinderLoaded()) return;

        var origin = _manualDownload ? ManualDownloadOrigin()
            : DownloadOrigin() + new Vector3(2000f, 200f, 2000f);
        var count = _manualDownload ? 1 : 2;
        while (_downloadQueued < count)
        {
            if (!TrySpawnDownloadCylinder(origin + new Vector3(_downloadQueued * (_manualDownload ? 1.5f : 3f), 0f, 0f))) return;
            _downloadQueued++;
        }
        var manualComplete = _manualDownload;
        _downloadPending = false;
        _manualDownload = false;
        _downloadQueued = 0;
        if (manualComplete) Notify("Download cylinders requested through Fusion.", 2f);
    }

    /// <summary>
    /// Every clone button only enqueues its work, so captures and removals run inside OnUpdate.
    /// </summary>
    private void InitializeClones()
    {
        var page = _menu.CreatePage("Clone editor", Accent, 0, true);
        page.CreateFunction("Capture my pose in 3 seconds", PrimaryColor,
            () => Queue(StartCloneCapture));
        page.CreateFunction("Cancel pending capture", UtilityColor,
            () => Queue(() => _captureAt = -1f));
        _cloneSelection = page.CreateFunction("Selected clone: none", UtilityColor,
            () => Queue(ToggleCloneArrow));
        page.CreateFunction("Previous clone", Accent, () => Queue(() => CycleClone(-1)));
        page.CreateFunction("Next clone", Accent, () => Queue(() => CycleClone(1)));
        page.CreateFunction("Remove selected clone", UtilityColor,
            () => Queue(RemoveSelectedClone));
        page.CreateFunction("Remove all local clones", UtilityColor,
            () => Queue(ClearClones));
    }

    /// <summary>
    /// Ignored while a capture is pending; UpdateClones performs the capture 3 s later.
    /// </summary>
    private void StartCloneCapture()
    {
        if (Player.RigManager == null || !Player.Avatar)
        {
            Notify("Load into a level before capturing a clone.", 2f);
            return;
        }
        if (_captureAt >= 0f) return;
        _captureAt = UnityEngine.Time.unscaledTime + 3f;
        Notify("Pose now: capture in 3 seconds. Only you can see your clones.", 3f);
    }

    /// <summary>
    /// The new clone becomes the selection and the arrow moves to it. A clone whose held items
    /// could not be copied reports ItemWarning but is still kept.
    /// </summary>
    private void UpdateClones()
    {
        if (_captureAt < 0f || UnityEngine.Time.unscaledTime < _captureAt) return;
        _captureAt = -1f;
        try
        {
            var clone = new LocalPoseClone();
            _clones.Add(clone);
            _selectedClone = _clones.Count - 1;
            RefreshCloneSelection();
            if (clone.ItemWarning != null)
            {
                LoggerInstance.Warning("Clone items: " + clone.ItemWarning);
                Notify("Clone captured, but a held item couldn't be copied. Only you can see clones.", 4f);
            }
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("Local clone: " + ex);
            Notify("Could not capture the avatar: " + ex.Message, 4f);
        }
    }

    /// <summary>
    /// Wraps in both directions. With 3 clones, selection 0 and direction -1, the result is (0 - 1
    /// + 3) % 3 = 2.
    /// </summary>
    private void CycleClone(int direction)
    {
        if (_clones.Count == 0) return;
        _selectedClone = (_selectedClone + direction + _clones.Count) % _clones.Count;
        RefreshCloneSelection();
    }

    private void ToggleCloneArrow()
    {
        if (_clones.Count == 0) return;
        _cloneArrowVisible = !_cloneArrowVisible;
        RefreshCloneSelection();
    }

    /// <summary>
    /// Updates the label, then hides the arrow when there are no clones or it is toggled off.
    /// Otherwise the arrow is created if needed and moved to the selected clone's MarkerPosition.
    /// Its five local points draw a vertical shaft with two barbs meeting at the origin, so the tip
    /// points down at the marker.
    /// </summary>
    private void RefreshCloneSelection()
    {
        if (_cloneSelection != null)
            _cloneSelection.ElementName = _clones.Count == 0 ? "Selected clone: none"
                : $"Selected clone: {_selectedClone + 1} / {_clones.Count} (arrow {(_cloneArrowVisible ? "on" : "off")})";
        if (_clones.Count == 0 || !_cloneArrowVisible)
        {
            if (_cloneArrow) _cloneArrow.SetActive(false);
            return;
        }
        try
        {
            if (!_cloneArrow)
            {
                _cloneArrow = new UnityEngine.GameObject("SimplePoses - selected local clone")
                {
                    hideFlags = UnityEngine.HideFlags.DontSave,
                    layer = 0,
                };
                _cloneArrowMaterial = PairIndicators.MakeMaterial(Color.white);
                var line = PairIndicators.MakeLine(_cloneArrow.transform, _cloneArrowMaterial, .012f, 5);
                line.useWorldSpace = false;
                line.SetPosition(0, new Vector3(0f, .30f, 0f));
                line.SetPosition(1, Vector3.zero);
                line.SetPosition(2, new Vector3(-.10f, .12f, 0f));
                line.SetPosition(3, Vector3.zero);
                line.SetPosition(4, new Vector3(.10f, .12f, 0f));
            }
            _cloneArrow.transform.position = _clones[_selectedClone].MarkerPosition;
            _cloneArrow.SetActive(true);
        }
        catch (Exception ex)
        {
            // On failure both the object and its material are destroyed, so the next refresh
            // rebuilds them from scratch.
            if (_cloneArrow) UnityEngine.Object.Destroy(_cloneArrow);
            _cloneArrow = null;
            if (_cloneArrowMaterial) UnityEngine.Object.Destroy(_cloneArrowMaterial);
            _cloneArrowMaterial = null;
            LoggerInstance.Warning("Clone selection arrow: " + ex.Message);
        }
    }

    /// <summary>
    /// Keeps the selection at the same position where possible. With 3 clones and index 2 removed,
    /// the index becomes min(2, 1) = 1; removing the last clone gives -1.
    /// </summary>
    private void RemoveSelectedClone()
    {
        if (_selectedClone < 0 || _selectedClone >= _clones.Count) return;
        _clones[_selectedClone].Dispose();
        _clones.RemoveAt(_selectedClone);
        _selectedClone = _clones.Count == 0 ? -1 : Math.Min(_selectedClone, _clones.Count - 1);
        RefreshCloneSelection();
    }

    /// <summary>
    /// Also cancels a pending capture and destroys the arrow and its material.
    /// </summary>
    private void ClearClones()
    {
        _captureAt = -1f;
        foreach (var clone in _clones) clone.Dispose();
        _clones.Clear();
        _selectedClone = -1;
        if (_cloneArrow) UnityEngine.Object.Destroy(_cloneArrow);
        _cloneArrow = null;
        if (_cloneArrowMaterial) UnityEngine.Object.Destroy(_cloneArrowMaterial);
        _cloneArrowMaterial = null;
        RefreshCloneSelection();
    }

    /// <summary>
    /// Logs through the loaded instance; does nothing after unload.
    /// </summary>
    internal static void PairWarning(string text)
    {
        PairOwner?.LoggerInstance.Warning(text);
    }

    /// <summary>
    /// Only enqueues; DrainPairRegistrations does the work later.
    /// </summary>
    private void PairEntityRegistered(NetworkEntity entity)
    {
        PairSafety.Run("entity registered", () =>
        {
            if (_pairRegistrations.Count < 256) _pairRegistrations.Enqueue(entity);
        }, PairWarning);
    }

    private void PairEntityUnregistered(NetworkEntity entity)
    {
        PairSafety.Run("entity unregistered", () =>
        {
            if (_pairRemovals.Count < 256) _pairRemovals.Enqueue(entity);
        }, PairWarning);
    }

    /// <summary>
    /// Drains up to 16 removals, then 16 registrations, then 16 spawn observations per call.
    /// Removals go first, so pairs whose entity went away are forgotten before new entities are
    /// considered.
    /// </summary>
    private void DrainPairRegistrations()
    {
        for (var i = 0; i < 16 && _pairRemovals.TryDequeue(out var removed); i++)
        {
            PairSafety.Run("deferred unregistration", () =>
            {
                for (var p = _pairs.Count - 1; p >= 0; p--)
                    if (_pairs[p].Entity == removed) ForgetPair(p);
            }, PairWarning);
        }
        for (var i = 0; i < 16 && _pairRegistrations.TryDequeue(out var entity); i++)
            PairSafety.Run("deferred discovery", () => ConsiderPair(entity, 0), PairWarning);
        for (var i = 0; i < 16 && _pairSpawnObservations.TryDequeue(out var spawn); i++)
            PairSafety.Run("deferred spawn discovery", () => ResolvePairSpawn(spawn), PairWarning);
    }

    /// <summary>
    /// Candidates are retried on each pair tick until TrackPair accepts them or their 5 s window
    /// ends. A candidate is dropped early if its entity unregisters; one with no poolee component
    /// is kept until the window ends.
    /// </summary>
    private void ResolvePairCandidates(float now)
    {
        for (var i = _pairCandidates.Count - 1; i >= 0; i--)
        {
            var candidate = _pairCandidates[i];
            var keep = false;
            PairSafety.Run("pair candidate", () =>
            {
                if (candidate.Entity == null || !candidate.Entity.IsRegistered || now > candidate.Until) return;
                var pool = candidate.Entity.GetExtender<PooleeExtender>()?.Component;
                keep = !pool || TrackPair(pool.gameObject, candidate.Entity, candidate.Creator) == null;
            }, PairWarning);
            if (!keep) _pairCandidates.RemoveAt(i);
        }
    }

    /// <summary>
    /// Only registered entities whose crate barcode is a paired pose become candidates; a repeat
    /// replaces the older entry. A creator of 0 means unknown, and the entity owner's identity is
    /// used instead.
    /// </summary>
    private void ConsiderPair(NetworkEntity entity, ulong creator)
    {
        if (entity == null || !entity.IsRegistered) return;
        var pool = entity.GetExtender<PooleeExtender>()?.Component;
        var barcode = pool ? pool.SpawnableCrate?.Barcode?.ID : null;
        if (barcode == null || !_pairBarcodes.Contains(barcode)) return;
        for (var i = _pairCandidates.Count - 1; i >= 0; i--)
            if (_pairCandidates[i].Entity == entity) _pairCandidates.RemoveAt(i);
        if (_pairCandidates.Count < 256)
            _pairCandidates.Add(new PairCandidate
            {
                Entity = entity,
                Creator = creator == 0 ? Identity(entity.OwnerID) : creator,
                Until = UnityEngine.Time.unscaledTime + 5f,
            });
    }

    /// <summary>
    /// Stamps the observation with the current epoch, so a reset in between makes ResolvePairSpawn
    /// ignore it.
    /// </summary>
    internal void ObservePairSpawn(Poolee pool, byte creator, ushort entityID)
    {
        if (_pairSpawnObservations.Count < 256)
            _pairSpawnObservations.Enqueue(new SpawnObservation(pool, creator, entityID, _pairEpoch));
    }

    /// <summary>
    /// The spawn's creator is trusted only while the pooled object's entity still carries the
    /// observed entity ID.
    /// </summary>
    private void ResolvePairSpawn(SpawnObservation spawn)
    {
        if (spawn.Epoch != _pairEpoch || !spawn.Pool) return;
        var barcode = spawn.Pool.SpawnableCrate?.Barcode?.ID;
        if (barcode == null || !_pairBarcodes.Contains(barcode)) return;
        var creator = Identity(PlayerIDManager.GetPlayerID(spawn.Creator));
        var entity = PooleeExtender.Cache.Get(spawn.Pool);
        if (creator != 0 && entity != null && entity.ID == spawn.EntityID)
            ConsiderPair(entity, creator);
    }

    /// <summary>
    /// Requires compatible presence metadata with a version of at least 1.4.0. For example,
    /// "1|1.5.2" parses as 1.5.2 and passes, while "1|1.3.9" fails.
    /// </summary>
    private static bool FitCapable(PlayerID id)
    {
        return id?.Metadata.IsValid == true && PresenceRules.Compatible(id.Metadata.Metadata.GetMetadata(PresenceKey))
            && System.Version.TryParse(id.Metadata.Metadata.GetMetadata(PresenceKey)[2..], out var version) && version >= new System.Version(1, 4, 0);
    }

    /// <summary>
    /// Only the creator, or anyone for an offline pair without an entity, runs the initial fit of
    /// both seats to scale 1. This happens only if the prefab supports fitting and both seats are
    /// empty. A failure sets FitFailed, which makes Available reject both seats.
    /// </summary>
    private void InitializePairFitting(PairInstance p)
    {
        if (p.Creator != Me && p.Entity != null) return;
        if (!SeatFitting.Supported(p.Root, 0) || p.Seats.Any(s => s.rigManager != null)) return;
        try
        {
            p.InitialFits = new[]
            {
                new FitOperation(new SeatFitting(p.Root, 0), 1f, UnityEngine.Time.unscaledTime),
                new FitOperation(new SeatFitting(p.Root, 1), 1f, UnityEngine.Time.unscaledTime),
            };
        }
        catch (Exception ex)
        {
            p.FitFailed = true;
            LoggerInstance.Warning("Pair fitting initialization: " + ex.Message);
        }
    }

    private FitPacket FitPacketFor(PairInstance p, FitMessageKind kind, int slot, ulong actor, ulong token, float scale)
    {
        // Seat carries the network seat index for the slot, not the slot number itself.
        return new FitPacket { Kind = (byte)kind, Entity = p.Entity.ID, Nonce = p.Nonce, Creator = p.Creator, Actor = actor, Token = token, Seat = p.Indices[slot], Scale = scale };
    }

    /// <summary>
    /// A packet aimed at the local player is handled directly with the local SmallID, so a creator
    /// joining its own pair follows the same path as a peer.
    /// </summary>
    private void SendFit(FitPacket packet, ulong target)
    {
        if (!NetworkInfo.HasServer) return;
        if (target == Me) { HandleFitPacket(packet, PlayerIDManager.LocalSmallID); return; }
        var id = FindPeer(target);
        if (id == null || !id.IsValid) return;
        MessageRelay.RelayModule<SimplePosesFitMessage, FitPacket>(packet, new MessageRoute(id.SmallID, NetworkChannel.Reliable));
    }

    internal void EnqueueFitMessage(FitPacket packet, byte sender)
    {
        Queue(() => PairSafety.Run("fit message handling", () => HandleFitPacket(packet, sender), PairWarning));
    }

    /// <summary>
    /// Fit messages are accepted only for a valid tracked pair whose creator and nonce pass
    /// AcceptLease, and whose seat index matches one of its two seats. The creator handles a
    /// Request only when it comes from the actor itself. The joiner accepts Grant or Deny only from
    /// the creator, for its current join with matching token, slot and deadline.
    /// </summary>
    private void HandleFitPacket(FitPacket m, byte sender)
    {
        var id = PlayerIDManager.GetPlayerID(sender);
        if (id == null || !id.IsValid || m.Token == 0 || !FitRules.Valid(m.Scale)) return;
        var identity = Identity(id);
        var p = _pairs.FirstOrDefault(p => p.Entity != null && p.Entity.ID == m.Entity && p.Valid);
        if (p == null || !PairRules.AcceptLease(p.Creator, p.Nonce, m.Creator, m.Nonce)) return;
        var slot = Array.IndexOf(p.Indices, m.Seat); if (slot < 0) return;
        var kind = (FitMessageKind)m.Kind;
        if (kind == FitMessageKind.Request && p.Creator == Me && m.Actor == identity)
        {
            if (!SeatFitting.Supported(p.Root, slot)) { SendFit(FitPacketFor(p, FitMessageKind.Deny, slot, identity, m.Token, m.Scale), identity); return; }
            ScheduleSeatFit(p, slot, identity, m.Token, m.Scale, false);
        }
        else if (identity == p.Creator && m.Actor == Me && _joinUsesFit && _joinPair == p && _joinSeat == slot && _joinToken == m.Token && UnityEngine.Time.unscaledTime < _joinUntil)
        {
            if (kind == FitMessageKind.Deny) { _joinPair = null; _joinFitApproved = false; Notify("Seat fitting failed or the seat became unavailable. Check the updated mod and pallet.", 5f); }
            else if (kind == FitMessageKind.Grant && Math.Abs(m.Scale - _joinFitScale) < .00001f) { _joinFitApproved = true; _joinFitReadyAt = UnityEngine.Time.unscaledTime + .1f; p.Participants.Add(Me); }
        }
    }

    /// <summary>
    /// Duplicate requests are dropped. The actor must not already sit; for a remote actor this is
    /// read from its networked rig. The claim needs a valid pair with no failed or unfinished
    /// initial fit, ReadyAt passed and a successful slot claim. A FitOperation then starts, and a
    /// broadcast Hold tells other clients about the reservation; otherwise the reply is Deny.
    /// </summary>
    private void ScheduleSeatFit(PairInstance p, int slot, ulong actor, ulong token, float scale, bool legacy)
    {
        if (_pendingSeatFits.Any(j => j.Pair == p && j.Slot == slot && j.Actor == actor && j.Token == token)) return;
        var peer = FindPeer(actor);
        var actorUnseated = actor == Me ? Player.RigManager != null && Player.RigManager.activeSeat == null : peer != null && NetworkPlayerManager.TryGetPlayer(peer.SmallID, out var rig) && rig.HasRig && rig.RigRefs.RigManager.activeSeat == null;
        var job = new PendingSeatFit { Pair = p, Slot = slot, Actor = actor, Token = token, Scale = scale, Legacy = legacy };
        if (actorUnseated && p.Valid && !p.FitFailed && p.InitialFits == null && UnityEngine.Time.unscaledTime >= p.ReadyAt && p.Rules.Claim(slot, actor, token, UnityEngine.Time.unscaledTime, p.Seats[slot].rigManager != null, true))
        {
            try { job.Operation = new FitOperation(new SeatFitting(p.Root, slot), scale, UnityEngine.Time.unscaledTime); }
            catch { p.Rules.Release(slot, actor, token); FitReply(job, false); return; }
            _pendingSeatFits.Add(job); p.Participants.Add(actor);
            SendPair(Packet(p, PairMessageKind.Hold, p.Indices[slot], token, actor));
        }
        else FitReply(job, false);
    }

    /// <summary>
    /// Legacy jobs come from plain pair Requests and answer with pair Grant/Deny; the others answer
    /// with fit packets carrying the scale.
    /// </summary>
    private void FitReply(PendingSeatFit job, bool grant)
    {
        if (job.Legacy)
            SendPair(Packet(job.Pair, grant ? PairMessageKind.Grant : PairMessageKind.Deny, job.Pair.Indices[job.Slot], job.Token, job.Actor), job.Actor);
        else
            SendFit(FitPacketFor(job.Pair, grant ? FitMessageKind.Grant : FitMessageKind.Deny, job.Slot, job.Actor, job.Token, job.Scale), job.Actor);
    }

    /// <summary>
    /// Called every 0.2 s. Initial fits of new pairs are ticked until all finish. Creator-side jobs
    /// are cancelled and released once the pair, peer, reservation, holder, token or empty seat no
    /// longer hold, and granted when their fit finishes. The local joiner's approved fit enters the
    /// seat once the fitted seat matches the requested scale, the seat is still empty, and
    /// _joinUntil has not passed.
    /// </summary>
    private void TickPairFitting(float now)
    {
        foreach (var p in _pairs) if (p.InitialFits != null)
        {
            try
            {
                if (!p.Valid) { p.InitialFits = null; continue; }
                var complete = true;
                // Every fit is ticked on each pass without short-circuiting, and the pair counts
                // as finished only when all report true.
                foreach (var fit in p.InitialFits) if (!fit.Tick(now)) complete = false;
                if (complete) p.InitialFits = null;
            }
            catch (Exception ex) { p.FitFailed = true; p.InitialFits = null; LoggerInstance.Warning("Paired fitting: " + ex.Message); Notify("Paired seat fitting could not initialize. Check the updated pallet and ownership.", 5f); }
        }
        for (var i = _pendingSeatFits.Count - 1; i >= 0; i--)
        {
            var job = _pendingSeatFits[i]; var p = job.Pair; var remove = false;
            try
            {
                var peerAlive = FindPeer(job.Actor) is { IsValid: true };
                if (!p.Valid || p.Creator != Me || !peerAlive || !p.Rules.Reserved(job.Slot, now) || p.Rules.Holder[job.Slot] != job.Actor || p.Rules.Token[job.Slot] != job.Token || p.Seats[job.Slot].rigManager != null)
                {
                    p.Rules.Release(job.Slot, job.Actor, job.Token);
                    remove = true;
                }
                else if (job.Operation.Tick(now)) { remove = true; FitReply(job, true); }
            }
            catch (Exception ex)
            {
                remove = true; p.Rules.Release(job.Slot, job.Actor, job.Token);
                LoggerInstance.Warning("Seat fitting request: " + ex.Message);
                try { FitReply(job, false); } catch (Exception replyError) { LoggerInstance.Warning("Seat fitting response: " + replyError.Message); }
            }
            if (remove) _pendingSeatFits.RemoveAt(i);
        }
        if (_joinPair != null && _joinUsesFit)
        {
            if (_joinFitApproved && now >= _joinFitReadyAt && now < _joinUntil)
            {
                var p = _joinPair;
                if (p.Valid && LocalPosePlayerAlive() && Player.RigManager.activeSeat == null && p.Seats[_joinSeat].rigManager == null
                    && (_offlineJoinFit == null || _offlineJoinFit.Tick(now)) && _joinFitRig != null && _joinFitRig.Matches(_joinFitScale))
                {
                    _joinFitApproved = false; p.Seats[_joinSeat].IngressRig(Player.RigManager);
                }
            }
        }
    }

    /// <summary>
    /// Eight random bytes with the lowest bit forced on, so a token is never 0, which this code
    /// uses to mean "no token".
    /// </summary>
    private static ulong NewPairToken()
    {
        return BitConverter.ToUInt64(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)) | 1UL;
    }

    /// <summary>
    /// Maps a player to a 64-bit key from PairIdentity.Key on their platform ID, cached per
    /// platform. A player without a platform ID gets 0, except the local player, who gets 1.
    /// </summary>
    private static ulong Identity(PlayerID player)
    {
        if (player == null) return 0;
        var platform = player.PlatformID;
        if (string.IsNullOrEmpty(platform)) return player.IsMe ? 1UL : 0UL;
        if (!_identityKeys.TryGetValue(platform, out var key))
        {
            key = PairIdentity.Key(platform);
            _identityKeys.Add(platform, key);
        }
        return key;
    }

    /// <summary>
    /// Never 0; falls back to 1 so the local player always has a usable identity.
    /// </summary>
    private static ulong Me => Identity(PlayerIDManager.LocalID) == 0 ? 1UL : Identity(PlayerIDManager.LocalID);

    /// <summary>
    /// Linear search over current players; null when no valid player has the key.
    /// </summary>
    private static PlayerID FindPeer(ulong key)
    {
        foreach (var id in PlayerIDManager.PlayerIDs)
            if (id.IsValid && Identity(id) == key) return id;
        return null;
    }

    /// <summary>
    /// In paired mode, pair entries are listed flat. Otherwise single entries are grouped under
    /// Sit/Floor, Sit/Ledge, Lay and Other. Every single entry's Category must be one of those four
    /// keys, or the dictionary lookup throws.
    /// </summary>
    private void BuildPoseMenu()
    {
        _poseMenu.RemoveAll();
        _poseMenu.Name = _pairedMode ? "Select pose (2 players)" : "Select pose (1 player)";
        if (_pairedMode)
        {
            foreach (var entry in _catalog.MenuEntries.Where(p => p.IsPair))
            {
                var key = entry.Key;
                _poseMenu.CreateFunction(entry.Label, Accent, () => Queue(() => Choose(key)));
            }
            return;
        }

        var sit = _poseMenu.CreatePage("Sit", Accent, 0, true);
        var pages = new Dictionary<string, Page>
        {
            ["Sit/Floor"] = sit.CreatePage("Floor", Accent, 0, true),
            ["Sit/Ledge"] = sit.CreatePage("Ledge", Accent, 0, true),
            ["Lay"] = _poseMenu.CreatePage("Lay", Accent, 0, true),
            ["Other"] = _poseMenu.CreatePage("Other", Accent, 0, true),
        };
        foreach (var entry in _catalog.MenuEntries.Where(p => !p.IsPair))
        {
            var key = entry.Key;
            pages[entry.Category].CreateFunction(entry.Label, Accent, () => Queue(() => Choose(key)));
        }
    }

    /// <summary>
    /// Flips the mode, renames its button and rebuilds the pose page for the new mode.
    /// </summary>
    private void TogglePlayerMode()
    {
        _pairedMode = !_pairedMode;
        if (_playerMode != null) _playerMode.ElementName = _pairedMode
            ? "Mode: 2 players (switch)" : "Mode: 1 player (switch)";
        BuildPoseMenu();
    }

    /// <summary>
    /// Registers both module message handlers unless they already exist and subscribes to entity
    /// events. Every entity registered before load goes through the same queue, so pairs already in
    /// the level are found.
    /// </summary>
    private void InitializePairs()
    {
        PairOwner = this;
        foreach (var e in _catalog.Entries) if (e.IsPair) _pairBarcodes.Add(e.Barcode);
        if (ModuleMessageManager.GetHandlerByType(typeof(SimplePosesPairMessage)) == null) ModuleMessageManager.RegisterHandler<SimplePosesPairMessage>();
        if (ModuleMessageManager.GetHandlerByType(typeof(SimplePosesFitMessage)) == null) ModuleMessageManager.RegisterHandler<SimplePosesFitMessage>();
        NetworkEntityManager.IDManager.OnEntityRegistered += PairEntityRegistered;
        NetworkEntityManager.IDManager.OnEntityUnregistered += PairEntityUnregistered;
        foreach (var entity in NetworkEntityManager.IDManager.RegisteredEntities.IDEntityLookup.Values) PairEntityRegistered(entity);
    }

    private void DisposePairs()
    {
        NetworkEntityManager.IDManager.OnEntityRegistered -= PairEntityRegistered;
        NetworkEntityManager.IDManager.OnEntityUnregistered -= PairEntityUnregistered;
        ResetPairs();
        if (PairOwner == this) PairOwner = null;
    }

    /// <summary>
    /// True for tracked seats, and for any seat under a poolee whose barcode is a paired pose, even
    /// before that pair is tracked.
    /// </summary>
    internal static bool IsPairedSeat(Seat seat)
    {
        if (PairOwner == null || !seat) return false;
        if (PairOwner._pairedSeats.Contains(seat.GetInstanceID())) return true;
        var barcode = seat.GetComponentInParent<Poolee>()?.SpawnableCrate?.Barcode?.ID;
        return barcode != null && PairOwner._pairBarcodes.Contains(barcode);
    }

    /// <summary>
    /// For a root and entity already tracked, a newly known creator resets nonce, rules,
    /// participants and fits. A new pair needs a paired barcode and child seats at SeatA and
    /// SeatB/SeatBAnchor. When networked, both seats must have SeatExtender indices, because
    /// messages carry those indices. A new pair waits 1.3 s before it can be joined.
    /// </summary>
    private PairInstance TrackPair(UnityEngine.GameObject root, NetworkEntity entity, ulong creator)
    {
        foreach (var existing in _pairs)
            if (existing.Root == root && existing.Entity == entity)
            {
                if (creator != 0 && existing.Creator != creator)
                {
                    existing.Creator = creator;
                    // Only the creator, or any player for an offline pair, makes a nonce; other
                    // players keep 0 until an Announce supplies it.
                    existing.Nonce = creator == Me || entity == null ? NewPairToken() : 0;
                    existing.Rules = new PairRules(UnityEngine.Time.unscaledTime);
                    existing.Participants.Clear();
                    existing.InitialFits = null; existing.FitFailed = false;
                    InitializePairFitting(existing);
                }
                return existing;
            }
        var barcode = root.GetComponent<Poolee>()?.SpawnableCrate?.Barcode?.ID;
        if (!_pairBarcodes.Contains(barcode)) return null;
        var seatA = root.transform.Find("SeatA")?.GetComponent<Seat>();
        var seatB = root.transform.Find("SeatB/SeatBAnchor")?.GetComponent<Seat>();
        if (!seatA || !seatB) return null;
        var extender = entity?.GetExtender<SeatExtender>();
        if (entity != null && (extender == null || extender.GetIndex(seatA) == null || extender.GetIndex(seatB) == null))
            return null;
        var pair = new PairInstance
        {
            Root = root, RootID = root.GetInstanceID(), Entity = entity, Creator = creator,
            Nonce = creator == Me || entity == null ? NewPairToken() : 0,
            Rules = new PairRules(UnityEngine.Time.unscaledTime), ReadyAt = UnityEngine.Time.unscaledTime + 1.3f,
        };
        pair.Seats[0] = seatA; pair.Seats[1] = seatB; pair.Indices[0] = (byte)(extender?.GetIndex(seatA) ?? 0); pair.Indices[1] = (byte)(extender?.GetIndex(seatB) ?? 1);
        foreach (var seat in pair.Seats) _pairedSeats.Add(seat.GetInstanceID());
        _pairs.Add(pair);
        InitializePairFitting(pair);
        // A non-creator asks the creator with Discover, so the creator's Announce tells it the
        // nonce.
        if (entity != null && creator != Me && creator != 0) SendPair(new PairPacket { Kind = (byte)PairMessageKind.Discover, Actor = Me }, creator);
        return pair;
    }

    /// <summary>
    /// Drops the pair's resend state, pending fits, seat IDs and any join aimed at it. The laser is
    /// disposed together with the last pair.
    /// </summary>
    private void ForgetPair(int i)
    {
        FitResends.RemoveRoot(_pairs[i].Root);
        var pair = _pairs[i];
        _pendingSeatFits.RemoveAll(j => j.Pair == pair); pair.InitialFits = null;
        foreach (var seat in pair.Seats) if (seat) _pairedSeats.Remove(seat.GetInstanceID());
        if (_joinPair == pair) { _joinPair = null; _joinToken = 0; _joinFitRig = null; _offlineJoinFit = null; _joinFitApproved = false; }
        pair.Dispose();
        _pairs.RemoveAt(i);
        if (_pairs.Count == 0) { _pairLaser?.Dispose(); _pairLaser = null; }
    }

    /// <summary>
    /// Snapshots placement and spawns the pair prefab. The callback is queued and then checks that
    /// the object is still live: same instance, active, same poolee and same entity. An epoch
    /// mismatch despawns a live result. The preview is cleared at once, so the player can point at
    /// the new seats.
    /// </summary>
    private void BeginPairSpawn()
    {
        if (_pairSpawnPending) { Notify("Wait for the paired pose to finish spawning.", 2f); return; }
        _pairSpawnPending = true;
        _pairSpawnUntil = UnityEngine.Time.unscaledTime + 30f;
        var epoch = _pairEpoch;
        var placedEntry = _entry;
        var placedPosition = _position;
        var placedRotation = _rotation;
        var placedAdjust = _placementAdjust;
        var placedScale = _placementScale;
        try
        {
            SpawnedSeat.Spawn(_entry.Barcode, _position, _rotation, root =>
            {
                var pool = root ? root.GetComponent<Poolee>() : null;
                var capturedEntity = pool ? PooleeExtender.Cache.Get(pool) : null;
                var id = root ? root.GetInstanceID() : 0;
                Queue(() =>
                {
                    var live = root && root.GetInstanceID() == id && root.activeInHierarchy
                        && root.GetComponent<Poolee>() == pool && capturedEntity == (pool ? PooleeExtender.Cache.Get(pool) : null);
                    if (epoch != _pairEpoch)
                    {
                        if (live) SpawnedSeat.Despawn(root);
                        return;
                    }
                    _pairSpawnPending = false;
                    if (!live)
                    {
                        Notify("Paired seat spawning failed.", 4f);
                        return;
                    }
                    if (TrackPair(root, capturedEntity, Me) == null)
                    {
                        SpawnedSeat.Despawn(root);
                        Notify("Paired seat registration failed.", 4f);
                        return;
                    }
                    RememberPlacement(placedEntry, placedPosition, placedRotation,
                        placedAdjust, placedScale);
                    Notify("Point at Seat A or B and press trigger to sit.", 5f);
                });
            });
        }
        catch { _pairSpawnPending = false; throw; }
        _visual?.Dispose();
        _visual = null;
        _entry = null;
        Status(Stage.Idle);
        _joinArmed = false;
        // DrawPairInteraction treats input as blocked for 0.5 s after placement.
        _inputAfter = UnityEngine.Time.unscaledTime + .5f;
    }

    /// <summary>
    /// Entity 0 is used for an offline pair, and Actor defaults to the local identity.
    /// </summary>
    private PairPacket Packet(PairInstance p, PairMessageKind kind, int seat = 0, ulong token = 0, ulong actor = 0)
    {
        return new PairPacket
        {
            Kind = (byte)kind,
            Entity = p.Entity?.ID ?? 0,
            Nonce = p.Nonce,
            Creator = p.Creator,
            Actor = actor == 0 ? Me : actor,
            Seat = (byte)seat,
            Token = token,
        };
    }

    /// <summary>
    /// With no target, the packet is broadcast to other clients. A target equal to Me is handled
    /// locally, and an unknown target is dropped.
    /// </summary>
    private void SendPair(PairPacket packet, ulong? target = null)
    {
        if (!NetworkInfo.HasServer) return;
        if (target == Me)
        {
            HandlePairPacket(packet, PlayerIDManager.LocalSmallID);
            return;
        }
        if (target.HasValue)
        {
            var id = FindPeer(target.Value);
            if (id == null || !id.IsValid) return;
            MessageRelay.RelayModule<SimplePosesPairMessage, PairPacket>(packet,
                new MessageRoute(id.SmallID, NetworkChannel.Reliable));
        }
        else
        {
            MessageRelay.RelayModule<SimplePosesPairMessage, PairPacket>(packet,
                CommonMessageRoutes.ReliableToOtherClients);
        }
    }

    internal void EnqueuePairMessage(PairPacket packet, byte sender)
    {
        Queue(() => PairSafety.Run("paired message handling", () => HandlePairPacket(packet, sender), PairWarning));
    }

    /// <summary>
    /// Discover is answered at most once per second in total, with an Announce of every owned pair.
    /// Other kinds need a tracked valid pair with the same creator. An Announce updates the nonce
    /// if PairRules.AcceptAnnouncement allows it; everything else must pass AcceptLease and name
    /// one of the pair's seats.
    /// </summary>
    private void HandlePairPacket(PairPacket m, byte sender)
    {
        var id = PlayerIDManager.GetPlayerID(sender);
        if (id == null || !id.IsValid) return;
        var identity = Identity(id); var now = UnityEngine.Time.unscaledTime;
        var kind = (PairMessageKind)m.Kind;
        if (kind == PairMessageKind.Discover)
        {
            if (now < _nextDiscovery) return;
            _nextDiscovery = now + 1f;
            foreach (var owned in _pairs)
                if (owned.Valid && owned.Creator == Me && owned.Nonce != 0)
                    SendPair(Packet(owned, PairMessageKind.Announce, actor: 0), identity);
            return;
        }
        var p = _pairs.FirstOrDefault(p => p.Entity != null && p.Entity.ID == m.Entity && p.Valid);
        if (p == null || m.Creator != p.Creator) return;
        if (kind == PairMessageKind.Announce)
        {
            if (!PairRules.AcceptAnnouncement(p.Creator, p.Nonce, identity, m.Creator, m.Nonce)) return;
            p.Nonce = m.Nonce; return;
        }
        if (!PairRules.AcceptLease(p.Creator, p.Nonce, m.Creator, m.Nonce)) return;
        var slot = Array.IndexOf(p.Indices, m.Seat); if (slot < 0) return;
        if (kind == PairMessageKind.Request && p.Creator == Me && m.Actor == identity)
        {
            // Prefabs that support fitting route even plain requests through ScheduleSeatFit at
            // scale 1, so the seat is fitted before the grant.
            if (SeatFitting.Supported(p.Root, slot)) { ScheduleSeatFit(p, slot, identity, m.Token, 1f, true); return; }
            var localUnseated = Player.RigManager != null && Player.RigManager.activeSeat == null;
            // Without fitting, a grant needs a requester not already seated, ReadyAt passed and a
            // successful claim. A grant is followed by a broadcast Hold, so other clients mark the
            // slot reserved.
            var granted = (identity == Me ? localUnseated : NetworkPlayerManager.TryGetPlayer(sender, out var rig) && rig.HasRig && rig.RigRefs.RigManager.activeSeat == null) && now >= p.ReadyAt && p.Rules.Claim(slot, identity, m.Token, now, p.Seats[slot].rigManager != null, true);
            SendPair(Packet(p, granted ? PairMessageKind.Grant : PairMessageKind.Deny, m.Seat, m.Token, identity), identity);
            if (granted)
            {
                p.Participants.Add(identity);
                SendPair(Packet(p, PairMessageKind.Hold, m.Seat, m.Token, identity));
            }
        }
        else if (kind == PairMessageKind.Hold && identity == p.Creator && m.Actor != 0)
        {
            p.Rules.ObserveHold(slot, m.Actor, m.Token, now);
            p.Participants.Add(m.Actor);
        }
        else if (kind == PairMessageKind.Release && p.Creator == Me && m.Actor == identity)
            p.Rules.Release(slot, identity, m.Token);
        else if ((kind == PairMessageKind.Grant || kind == PairMessageKind.Deny)
                 && identity == p.Creator && m.Actor == Me
                 && _joinPair == p && _joinToken == m.Token && _joinSeat == slot && now < _joinUntil)
        {
            // Fit-based joins ignore pair Grant/Deny and wait for fit messages instead.
            if (_joinUsesFit) return;
            if (kind == PairMessageKind.Deny) { _joinPair = null; Notify("That seat is no longer available.", 2f); }
            else
            {
                p.Participants.Add(Me);
                // If the seat filled, the player died or is already seated, the granted lease is
                // released at once instead of entering.
                if (p.Seats[slot].rigManager != null || !LocalPosePlayerAlive() || Player.RigManager.activeSeat != null)
                {
                    SendPair(Packet(p, PairMessageKind.Release, m.Seat, m.Token), p.Creator);
                    _joinPair = null;
                }
                else
                {
                    p.Seats[slot].IngressRig(Player.RigManager);
                }
            }
        }
    }

    /// <summary>
    /// Only one join runs at a time. With avatar adjustment on, the join is refused unless the
    /// prefab supports fitting and the creator's version is fit-capable. Offline pairs fit locally
    /// and enter after 0.1 s. Networked pairs send a fit Request or a plain Request to the creator
    /// with a new token and an 8 s deadline.
    /// </summary>
    private void RequestPairSeat(PairInstance p, int slot)
    {
        if (!LocalPosePlayerAlive())
        {
            Notify("Respawn before joining a pose.", 4f);
            return;
        }
        if (Player.RigManager == null || Player.RigManager.activeSeat != null || _joinPair != null) return;
        if (p.Nonce == 0 || !p.Rules.CanJoin || p.Seats[slot].rigManager != null) return;
        var supported = SeatFitting.Supported(p.Root, slot);

        var id = p.Entity == null ? null : FindPeer(p.Creator);
        var peerSupports = p.Entity == null || p.Creator == Me || FitCapable(id);
        if (_adjustAvatars && (!supported || !peerSupports)) { Notify("This paired pose needs the updated pallet and a compatible creator's SimplePoses version.", 6f); return; }
        _joinFitScale = CurrentFitScale();
        _joinFitApproved = false;
        _joinUsesFit = supported && peerSupports;
        _joinPair = p;
        _joinSeat = slot;
        _joinToken = NewPairToken();
        _joinUntil = UnityEngine.Time.unscaledTime + 8f;
        _joinFitRig = _joinUsesFit ? new SeatFitting(p.Root, slot) : null;
        if (p.Entity == null)
        {
            if (_joinUsesFit) { _offlineJoinFit = new FitOperation(_joinFitRig, _joinFitScale, UnityEngine.Time.unscaledTime); _joinFitApproved = true; _joinFitReadyAt = UnityEngine.Time.unscaledTime + .1f; }
            else { p.Seats[slot].IngressRig(Player.RigManager); p.Participants.Add(Me); }
            return;
        }
        if (id == null || !id.IsValid) { _joinPair = null; return; }
        if (_joinUsesFit) SendFit(FitPacketFor(p, FitMessageKind.Request, slot, Me, _joinToken, _joinFitScale), p.Creator);
        else SendPair(Packet(p, PairMessageKind.Request, p.Indices[slot], _joinToken), p.Creator);
    }

    /// <summary>
    /// The epoch bump makes paired spawn callbacks still in flight despawn their result. Queues and
    /// pair state are cleared, the local player leaves any paired seat, and the identity cache is
    /// emptied.
    /// </summary>
    private void ResetPairs()
    {
        _pendingSeatFits.Clear(); _joinFitRig = null; _offlineJoinFit = null; _joinUsesFit = false; _joinFitApproved = false;
        _pairEpoch++;
        _pairSpawnPending = false;
        _pairCandidates.Clear(); _pairRegistrations.Clear(); _pairRemovals.Clear(); _pairSpawnObservations.Clear();
        PairSafety.Run("paired exit on reset", () =>
        {
            if (Player.RigManager != null && IsPairedSeat(Player.RigManager.activeSeat)) Player.RigManager.activeSeat.EgressRig(true);
        }, PairWarning);
        foreach (var p in _pairs) PairSafety.Run("paired visual cleanup", p.Dispose, PairWarning);
        _pairs.Clear();
        _pairedSeats.Clear();
        _joinPair = null;
        _identityKeys.Clear();
        _pairLaser?.Dispose();
        _pairLaser = null;
        _laserFailed = false;
        _joinArmed = false;
    }

    /// <summary>
    /// Drains entity queues on every call and returns early when there is nothing to track. Pair
    /// logic runs every 0.2 s, and the interaction pointer is drawn every frame.
    /// </summary>
    private void UpdatePairs()
    {
        DrainPairRegistrations();
        if (_pairs.Count == 0 && _pairCandidates.Count == 0 && !_pairSpawnPending) return;
        var now = UnityEngine.Time.unscaledTime;
        if (_pairSpawnPending && now > _pairSpawnUntil)
        {
            _pairEpoch++;
            _pairSpawnPending = false;
            Notify("Paired pose spawn timed out.", 4f);
        }
        if (now >= _pairTick)
        {
            _pairTick = now + .2f;
            ResolvePairCandidates(now);
            TickPairFitting(now);
            for (var i = _pairs.Count - 1; i >= 0; i--)
            {
                var p = _pairs[i];
                if (!p.Valid) { ForgetPair(i); continue; }
                // A creator whose pair was tracked before its creator was known gets a nonce here.
                if (p.Creator == Me && p.Nonce == 0) p.Nonce = NewPairToken();
                // Announces every 2 s, so peers that tracked the pair late still learn the nonce.
                if (p.Creator == Me && p.Entity != null && now >= p.NextAnnouncement)
                {
                    p.NextAnnouncement = now + 2f;
                    SendPair(Packet(p, PairMessageKind.Announce, actor: 0));
                }
                var occupiedA = p.Seats[0].rigManager != null; var occupiedB = p.Seats[1].rigManager != null;
                var cleaner = p.Creator == Me || p.Entity == null;
                // If the creator has left and the local player took part, the participant with the
                // smallest identity still in the lobby cleans up. For example, with participants 7
                // and 42 present and Me = 7, this client despawns the empty pair.
                if (!cleaner && FindPeer(p.Creator)?.IsValid != true && p.Participants.Contains(Me))
                {
                    ulong winner = ulong.MaxValue;
                    foreach (var participant in p.Participants)
                        if (FindPeer(participant) != null && participant < winner) winner = participant;
                    cleaner = winner == Me;
                }
                if (p.Rules.CleanupDue(now, occupiedA, occupiedB) && cleaner)
                {
                    p.Rules.RemovalSent(now);
                    try { SpawnedSeat.Despawn(p.Root); } catch (Exception ex) { LoggerInstance.Warning("Paired cleanup request: " + ex.Message); }
                }
                // Once three removal attempts have failed and the retry time has passed, one
                // notice is shown for a pair that is still valid.
                if (p.Rules.RemovalAttempts == 3 && now >= p.Rules.RetryAt && p.Valid && !p.FailureNotified)
                {
                    p.FailureNotified = true;
                    Notify("The empty paired seat could not be despawned. Other poses remain usable.", 4f);
                }
            }
            if (_joinPair != null)
            {
                // The join ends when the local player sits in the target seat or the pair
                // disappears. Otherwise, at _joinUntil the lease is released and the player is
                // told to retry.
                if (!_joinPair.Valid || (Player.RigManager != null && Player.RigManager.activeSeat == _joinPair.Seats[_joinSeat])) _joinPair = null;
                else if (now >= _joinUntil)
                {
                    SendPair(Packet(_joinPair, PairMessageKind.Release, _joinPair.Indices[_joinSeat], _joinToken), _joinPair.Creator);
                    _joinPair = null;
                    Notify("Seat request timed out. Please try again.", 3f);
                }
            }
            if (_joinPair == null)
            {
                _joinFitRig = null; _offlineJoinFit = null; _joinFitApproved = false;
            }
        }
        DrawPairInteraction();
    }

    /// <summary>
    /// Within 3 m of the seat; 9 is 3 squared.
    /// </summary>
    private static bool NearSeat(PairInstance p, int slot)
    {
        return Player.Head && (Player.Head.position - p.Seats[slot].transform.position).sqrMagnitude <= 9f;
    }

    private bool CreatorAvailable(PairInstance p)
    {
        return p.Entity == null || FindPeer(p.Creator)?.IsValid == true;
    }

    /// <summary>
    /// A seat can be joined only when the pair is valid, fitted without failure, past ReadyAt,
    /// holding a nonce, joinable by its rules, its creator present, and the slot empty and not
    /// reserved.
    /// </summary>
    private bool Available(PairInstance p, int slot)
    {
        return p.Valid && !p.FitFailed && p.InitialFits == null && UnityEngine.Time.unscaledTime >= p.ReadyAt && p.Nonce != 0 && p.Rules.CanJoin && CreatorAvailable(p)
               && p.Seats[slot].rigManager == null
               && !p.Rules.Reserved(slot, UnityEngine.Time.unscaledTime);
    }

    /// <summary>
    /// Releases any networked lease, clears all join state and ejects the local player from a
    /// paired seat.
    /// </summary>
    private void LeavePairSeat()
    {
        if (_joinPair != null && _joinPair.Valid && _joinPair.Entity != null)
            SendPair(Packet(_joinPair, PairMessageKind.Release, _joinPair.Indices[_joinSeat], _joinToken), _joinPair.Creator);
        _joinPair = null;
        _joinArmed = false;
        _joinFitApproved = false; _joinFitRig = null; _offlineJoinFit = null;
        var active = Player.RigManager?.activeSeat;
        if (IsPairedSeat(active)) active.EgressRig(true);
    }

    /// <summary>
    /// Left A leaves a paired seat. Otherwise a pad 0.62 m above each nearby available seat is
    /// hit-tested against the right-hand ray, up to 3 m and within 0.23 m of the ray. The nearest
    /// pad wins: a pad 2 m along the ray becomes the target and shrinks max to 2, so only closer
    /// pads can replace it.
    /// </summary>
    private void DrawPairInteraction()
    {
        var blocked = UnityEngine.Time.unscaledTime < _inputAfter || _stage != Stage.Idle || _pairSpawnPending ||
                      (GUIMenu.Instance && GUIMenu.Instance.gameObject.activeInHierarchy);
        var rig = Player.RigManager;
        if (!blocked && rig != null && IsPairedSeat(rig.activeSeat) && (Player.LeftController?.GetAButtonDown() ?? false))
        {
            LeavePairSeat();
            return;
        }
        if (_pairs.Count == 0 || Player.RightHand == null || Player.Head == null)
        {
            _joinArmed = false; _pairLaser?.Draw(false, default, 0f);
            return;
        }
        var hand = Player.RightHand.transform;
        var ray = new Ray(hand.position + hand.forward * .08f, hand.forward.normalized);
        var wallChecked = false;
        var wallHit = false;
        var wallDistance = 0f;
        // The wall raycast runs at most once per frame, and only when a pad or the laser needs it.
        bool CheckWall()
        {
            if (!wallChecked)
            {
                wallChecked = true;
                wallHit = Surface(ray, out var point);
                if (wallHit) wallDistance = Vector3.Distance(ray.origin, point);
            }
            return wallHit;
        }
        PairInstance target = null;
        var targetSlot = -1;
        var max = 3f;
        var canChoose = !blocked && rig != null && rig.activeSeat == null
            && _joinPair == null;
        if (canChoose)
        {
            foreach (var p in _pairs)
            {
                if (!p.Valid) continue;
                for (var i = 0; i < 2; i++)
                {
                    if (!NearSeat(p, i) || !Available(p, i)) continue;
                    var pad = p.Seats[i].transform.position + Vector3.up * .62f;
                    var distance = Vector3.Dot(pad - ray.origin, ray.direction);
                    if (distance < 0f || distance > max
                        || Vector3.Distance(ray.GetPoint(distance), pad) > .23f)
                        continue;
                    // A surface more than 0.15 m in front of the pad blocks it. For example, a
                    // wall at 1.2 m hides a pad at 1.5 m, because 1.35 < 1.5.
                    if (CheckWall() && wallDistance + .15f < distance) continue;
                    max = distance;
                    target = p;
                    targetSlot = i;
                }
            }
        }
        var anyActive = false;
        foreach (var p in _pairs)
        {
            if (!p.Valid) continue;
            // Indicators are drawn only for pairs with a seat within 3 m, and availability is
            // checked only for seats that are near.
            var nearSeats = new[] { NearSeat(p, 0), NearSeat(p, 1) };
            var near = nearSeats[0] || nearSeats[1];
            if (!near)
            {
                p.Visual?.Hide();
                continue;
            }
            var availA = nearSeats[0] && Available(p, 0);
            var availB = nearSeats[1] && Available(p, 1);
            var active = near && canChoose && (availA || availB);
            if (active)
            {
                anyActive = true;
                if (p.Visual == null && !p.VisualFailed)
                    try { p.Visual = new PairIndicators(); }
                    catch (Exception ex)
                    {
                        p.VisualFailed = true;
                        LoggerInstance.Warning("Paired indicators unavailable: " + ex.Message);
                    }
            }
            p.Visual?.Draw(active, p.Seats[0].transform.position, p.Seats[1].transform.position,
                availA, availB, target == p ? targetSlot : -1, Player.Head);
        }
        if (anyActive && _pairLaser == null && !_laserFailed)
        {
            try { _pairLaser = new PairLaser(); }
            catch (Exception ex)
            {
                _laserFailed = true;
                LoggerInstance.Warning("Join pointer unavailable: " + ex.Message);
            }
        }
        // With nothing targeted, the laser is cut short at the wall.
        if (anyActive && canChoose && target == null && CheckWall())
            max = Mathf.Min(max, wallDistance);
        _pairLaser?.Draw(anyActive && canChoose, ray, max);
        var fire = canChoose && Player.RightHand.GetIndexButton();
        // A join request is fired through PoseMath.ConfirmPressed, which reads and updates
        // _joinArmed.
        if (PoseMath.ConfirmPressed(!canChoose, fire, ref _joinArmed) && target != null)
            RequestPairSeat(target, targetSlot);
    }

    /// <summary>
    /// Builds the menu and wires hooks. Pose, clone, repeat, cancel and download buttons only
    /// enqueue work. Everything runs inside one try block, so an exception logs and skips the rest
    /// of setup.
    /// </summary>
    public override void OnLateInitializeMelon()
    {
        try
        {
            _preferences = MelonPreferences.CreateCategory("NordaVanTest", "SimplePoses");
            _catalog = PoseCatalog.Load();
            _menu = Page.Root.CreatePage("SimplePoses", Accent);
            _playerMode = _menu.CreateFunction("Mode: 1 player (switch)", PrimaryColor,
                () => Queue(TogglePlayerMode));
            _poseMenu = _menu.CreatePage("Select pose (1 player)", PoseSelectColor);
            BuildPoseMenu();
            _menu.CreateFunction("Repeat last pose (same location)", PrimaryColor,
                () => Queue(RepeatLastPose));
            InitializeClones();
            InitializePairs();
            InitializeDeathCleanup();
            _menu.CreateFunction("Cancel posing / leave seat (X)", UtilityColor,
                () => Queue(() => Stop(false)));
            _menu.CreateFunction("Make everyone download the mod", UtilityColor,
                () => Queue(RequestDownloads));
            _menu.CreateFunction("Controls", UtilityColor,
                () => Notify("Point with right hand. Y: body/left-hand yaw. Right trigger: place and sit. X: cancel or leave. Avatar size is adjusted automatically.", 12f));
            Hooking.OnLevelLoading += LevelLoading;
            MultiplayerHooking.OnDisconnected += Disconnected;
            InitializeDownloads();
            CreatorNotice.Register(CreatorNotice.SimplePosesKey, true);
            // The welcome notice appears once per session, the first time this menu or a page
            // under it opens.
            if (!_welcomeShown) Menu.OnPageOpened += FirstMenuOpened;
            LoggerInstance.Msg($"Loaded {_catalog.Entries.Count} prebuilt pose crates. Install the packed Phase's poses Unity pallet. No Doctor seat mod is required by this player.");
        }
        catch (Exception ex) { LoggerInstance.Error(ex.ToString()); }
    }

    private void Queue(Action action) => _actions.Enqueue(action);
    private void Status(Stage stage) => _stage = stage;

    /// <summary>
    /// The same text within 3 s is dropped and returns false. It returns true only when the popup
    /// was sent, and ObservePresenceReceipt relies on that value.
    /// </summary>
    private bool Notify(string text, float seconds = 2f)
    {
        if (text == _lastNotification && UnityEngine.Time.unscaledTime - _lastNotificationAt < 3f) return false;
        _lastNotification = text;
        _lastNotificationAt = UnityEngine.Time.unscaledTime;
        LoggerInstance.Msg(text);
        try
        {
            Notifier.Send(new Notification
            {
                Title = "SimplePoses",
                Message = text,
                ShowTitleOnPopup = true,
                PopupLength = seconds,
                Type = NotificationType.Information,
            });
            return true;
        }
        catch (Exception ex) { LoggerInstance.Warning("Notification: " + ex.Message); return false; }
    }

    /// <summary>
    /// Invalid states throw. Since Choose runs from a queued action inside OnUpdate, Fail shows the
    /// exception message. From Idle or Preview the preview starts at once; otherwise the entry
    /// waits in _pending while Stop tears down, and FinishRemoval starts it.
    /// </summary>
    private void Choose(string key)
    {
        if (Player.RigManager == null) throw new InvalidOperationException("Load into a level first.");
        if (!LocalPosePlayerAlive()) throw new InvalidOperationException("Respawn before using a pose.");
        if (IsPairedSeat(Player.RigManager.activeSeat))
            throw new InvalidOperationException("Leave your paired seat with X before placing another pose.");
        _repeatPending = false;
        var entry = _catalog.Resolve(key, false);
        if (_stage is Stage.Idle or Stage.Preview) StartPreview(entry);
        else { _pending = entry; Stop(true); }
    }

    /// <summary>
    /// Refuses while a seat still exists. Single poses use the avatar's fit scale and pairs use 1.
    /// Input is blocked for 0.3 s, so the menu press does not place the pose.
    /// </summary>
    private void StartPreview(PoseEntry entry)
    {
        if (_seat != null) throw new InvalidOperationException("Wait for the previous seat to be removed.");
        _visual?.Dispose(); _visual = null;
        _entry = entry; _validSurface = false; _triggerArmed = false;
        _placementAdjust = _adjustAvatars;
        _placementScale = entry.IsPair ? 1f : CurrentFitScale();
        _visual = new PlacementVisuals(entry);
        _inputAfter = UnityEngine.Time.unscaledTime + .3f;
        Status(Stage.Preview);
        if (!_shownControls)
        {
            _shownControls = true;
            Notify("Point: right hand. Y: body/left-hand yaw. Right trigger: place and sit. X: cancel or leave.", 12f);
        }
    }

    /// <summary>
    /// One queued action per frame, then the background updates. Preview runs every frame, while
    /// the other seat stages tick every 0.1 s. Any exception goes to Fail, which notifies and tears
    /// down the seat.
    /// </summary>
    public override void OnUpdate()
    {
        try
        {
            if (_actions.TryDequeue(out var action)) action();
            FitResends.Tick(UnityEngine.Time.unscaledTime);
            PairSafety.Run("presence update", _presenceUpdateAction ??= UpdatePresence, PairWarning);
            PairSafety.Run("developer presence menu", _presenceMenuUpdateAction ??= UpdateDeveloperPresenceMenu, PairWarning);
            UpdateClones();
            ProcessDownloads();
            PairSafety.Run("paired update", _pairedUpdateAction ??= UpdatePairs, PairWarning);
            if (_stage == Stage.Idle) return;
            var blocked = GUIMenu.Instance && GUIMenu.Instance.gameObject.activeInHierarchy ||
                          UnityEngine.Time.unscaledTime < _inputAfter;
            var left = Player.LeftController;
            // Left A cancels in any non-idle stage unless input is blocked.
            if (!blocked && left != null && left.GetAButtonDown()) { Stop(false); return; }
            if (_stage == Stage.Preview) { UpdatePreview(blocked); return; }
            if (UnityEngine.Time.unscaledTime < _nextTick) return;
            _nextTick = UnityEngine.Time.unscaledTime + .1f;
            TickSeat();
        }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// Left B toggles whether heading follows the pelvis or the left hand. The ray starts slightly
    /// above and ahead of the right hand. Position is the surface point raised by the entry's
    /// Height, and rotation is heading times the entry's tilt.
    /// </summary>
    private void UpdatePreview(bool blocked)
    {
        if (Player.RightHand == null || Player.LeftHand == null || Player.LeftController == null) { _triggerArmed = false; return; }
        var hand = Player.RightHand.transform;
        var ray = new Ray(hand.position + hand.up * .04f + hand.forward * .08f, hand.forward.normalized);
        if (!blocked && Player.LeftController.GetBButtonDown())
        {
            _bodyYaw = !_bodyYaw;
            Notify(_bodyYaw ? "Orientation: body yaw" : "Orientation: left-hand yaw", .65f);
        }
        _validSurface = Surface(ray, out var point);
        var headingSource = _bodyYaw ? Player.PhysicsRig?.m_pelvis : Player.LeftHand.transform;
        var flat = headingSource ? headingSource.forward : Player.LeftHand.transform.forward;
        flat.y = 0f;
        // The previous heading is kept when the source points almost straight up or down.
        if (flat.sqrMagnitude > .001f) _heading = Quaternion.LookRotation(flat.normalized, Vector3.up);
        if (_validSurface) _position = new Vector3(point.x, point.y + _entry.Height, point.z);
        _rotation = _heading * PlacementVisuals.ToQuaternion(_entry.Tilt);
        _visual.Update(_validSurface, _position, _rotation, _heading, ray, point, _placementScale);
        var fire = !blocked && Player.RightHand.GetIndexButton();
        if (PoseMath.ConfirmPressed(blocked, fire, ref _triggerArmed))
        {
            if (!_validSurface) { Notify("Point at a surface within 25 metres."); return; }
            BeginSpawn();
        }
    }

    /// <summary>
    /// Casts up to 12 times within 25 m total, skipping colliders belonging to the local rig. For
    /// example, hitting the player's own hand at 0.3 m advances 0.32 m, leaving 24.68 m. Each step
    /// moves at least 5 cm, so the loop cannot stall.
    /// </summary>
    private static bool Surface(Ray ray, out Vector3 point)
    {
        point = default;
        var owner = Player.RigManager?.transform;
        var origin = ray.origin;
        var remaining = 25f;
        for (var pass = 0; pass < 12 && remaining > 0f; pass++)
        {
            // Mask ~4 includes every layer except layer 2, and trigger colliders are ignored.
            if (!Physics.Raycast(origin, ray.direction, out var hit, remaining, ~4, QueryTriggerInteraction.Ignore)) return false;
            var collider = hit.collider;
            if (!collider) return false;
            if (!owner || !collider.transform.IsChildOf(owner)) { point = hit.point; return true; }
            var advance = Mathf.Max(.05f, hit.distance + .02f);
            remaining -= advance;
            origin += ray.direction * advance;
        }
        return false;
    }

    /// <summary>
    /// Pair entries branch to BeginPairSpawn. Otherwise placement is snapshotted, the generation is
    /// bumped and a 30 s deadline set. The queued callback rejects recycled or stale roots and
    /// wraps the root in a SpawnedSeat, despawning the root if that fails. It then starts fitting
    /// and moves to Initializing; exceptions thrown there reach Fail.
    /// </summary>
    private void BeginSpawn()
    {
        if (!LocalPosePlayerAlive()) throw new InvalidOperationException("Respawn before using a pose.");
        if (_entry.IsPair) { BeginPairSpawn(); return; }
        var placedEntry = _entry;
        var placedPosition = _position;
        var placedRotation = _rotation;
        var placedAdjust = _placementAdjust;
        var placedScale = _placementScale;
        _cancelSpawn = false; _pending = null; var generation = ++_generation; _deadline = UnityEngine.Time.unscaledTime + 30f;
        Status(Stage.Spawning);
        SpawnedSeat.Spawn(_entry.Barcode, _position, _rotation, root =>
        {
            var pool = root ? root.GetComponent<Poolee>() : null;
            var spawnedEntity = pool ? PooleeExtender.Cache.Get(pool) : null;
            Queue(() =>
            {
                // A root that went inactive or changed entity is an error only for the current
                // generation; otherwise it is ignored.
                if (root && (!root.activeInHierarchy
                    || spawnedEntity != (pool ? PooleeExtender.Cache.Get(pool) : null)))
                {
                    if (generation == _generation) throw new InvalidOperationException("Seat was recycled before initialization.");
                    return;
                }
                if (generation != _generation) { if (root) SpawnedSeat.Despawn(root); return; }
                if (!root) throw new InvalidOperationException("Seat spawning failed.");
                try { _seat = new SpawnedSeat(root); }
                catch { SpawnedSeat.Despawn(root); throw; }
                if (_cancelSpawn) { BeginLeaving(); return; }
                // Fits at the snapshot scale when supported. When the prefab lacks fitting but
                // adjustment was requested, the spawn fails with an install hint.
                if (SeatFitting.Supported(root, 0))
                {
                    _singleFit = new FitOperation(new SeatFitting(root, 0), placedScale, UnityEngine.Time.unscaledTime);
                }
                else if (placedAdjust)
                {
                    throw new InvalidOperationException("Install the updated SimplePoses pallet to use avatar fitting.");
                }
                RememberPlacement(placedEntry, placedPosition, placedRotation,
                    placedAdjust, placedScale);
                // Waits 1.3 s after spawn before initializing.
                _readyAt = UnityEngine.Time.unscaledTime + 1.3f; Status(Stage.Initializing);
            });
        });
        _visual?.Dispose(); _visual = null;
    }

    /// <summary>
    /// Ticked every 0.1 s for every stage except Preview.
    /// </summary>
    private void TickSeat()
    {
        var now = UnityEngine.Time.unscaledTime;
        // On spawn timeout the generation is bumped, so a late callback despawns its result.
        if (_stage == Stage.Spawning) { if (now > _deadline) { _generation++; FinishRemoval(); Notify("Seat spawn timed out. Any late result will be removed; check the pallet installation.", 4f); } return; }
        if (_seat == null || _seat.Removed) { FinishRemoval(); return; }
        switch (_stage)
        {
            case Stage.Initializing:
                if (now > _deadline) throw new InvalidOperationException("Seat initialization/Fusion registration timed out.");
                if (now < _readyAt || !_seat.Ready) return;
                // Once the fit finishes, another 0.1 s passes before Sit is called.
                if (_singleFit != null)
                {
                    if (!_singleFit.Tick(now)) return;
                    _singleFit = null;
                    _readyAt = now + .1f;
                    return;
                }
                _seat.Sit();
                _occupancy = new OccupancyTracker(now);
                Status(Stage.Entering);
                break;
            case Stage.Entering: case Stage.Seated:
                // OccupancyTracker turns each frame's "rig is in this seat" reading into Entered,
                // Left or EntryTimedOut.
                var change = _occupancy.Observe(now, Player.RigManager != null && Player.RigManager.activeSeat == _seat.Seat);
                if (change == OccupancyChange.Entered) Status(Stage.Seated);
                else if (change == OccupancyChange.Left) BeginLeaving();
                else if (change == OccupancyChange.EntryTimedOut) { Notify("Native seat entry did not complete; removing the unused seat.", 4f); BeginLeaving(); }
                break;
            case Stage.Leaving:
                // Waits the 0.35 s set by BeginLeaving, tries to leave once more, then requests
                // removal.
                if (now < _readyAt) return; LeaveSafely(); RequestRemoval(); break;
            case Stage.Removing:
                // Each removal attempt waits 3 s and three are made before giving up. For example,
                // attempts at t, t+3 and t+6, then abandonment at t+9.
                if (now > _deadline) { if (_removalAttempts < 3) RequestRemoval(); else AbandonRemoval(); }
                break;
        }
    }

    /// <summary>
    /// Cancels repeat and paired state first. With keepPending, a chosen pose survives for
    /// FinishRemoval to start.
    /// </summary>
    private void Stop(bool keepPending)
    {
        _repeatPending = false;
        LeavePairSeat();
        if (_pairSpawnPending)
        {
            _pairEpoch++;
            _pairSpawnPending = false;
        }
        if (!keepPending) _pending = null;
        _visual?.Dispose(); _visual = null;
        if (_stage == Stage.Spawning) { _cancelSpawn = true; return; }
        if (_seat == null || _seat.Removed) { FinishRemoval(); return; }
        // Stopping again while removing restarts the attempt count.
        if (_stage == Stage.Removing) { _removalAttempts = 0; RequestRemoval(); return; }
        BeginLeaving();
    }

    private void BeginLeaving()
    {
        LeaveSafely(); _visual?.Dispose(); _visual = null;
        _readyAt = UnityEngine.Time.unscaledTime + .35f;
        _removalAttempts = 0;
        Status(Stage.Leaving);
    }

    private void RequestRemoval()
    {
        _removalAttempts++;
        _deadline = UnityEngine.Time.unscaledTime + 3f;
        Status(Stage.Removing);
        try { _seat.Remove(); } catch (Exception ex) { LoggerInstance.Warning("Removal request: " + ex.Message); }
    }

    private void LeaveSafely()
    {
        try { _seat?.Leave(); } catch (Exception ex) { LoggerInstance.Warning("Seat exit: " + ex.Message); }
    }

    /// <summary>
    /// Logs and notifies, drops pending and repeat work, then leaves a live seat or bumps the
    /// generation and finishes. Cleanup errors are only logged, so Fail never throws.
    /// </summary>
    private void Fail(Exception ex)
    {
        LoggerInstance.Error(ex.ToString());
        Notify(ex.Message, 4f);
        _pending = null;
        _repeatPending = false;
        try
        {
            if (_seat != null && !_seat.Removed) BeginLeaving();
            else { _generation++; FinishRemoval(); }
        }
        catch (Exception cleanup) { LoggerInstance.Error("Seat cleanup: " + cleanup); }
    }

    /// <summary>
    /// A level load keeps lobby presence but marks it loading; a disconnect resets presence
    /// entirely.
    /// </summary>
    private void LevelLoading(LevelInfo _)
    {
        _presenceRules.Loading();
        CancelDownloads();
        Reset();
    }
    private void Disconnected()
    {
        ResetPresence();
        CancelDownloads();
        Reset();
    }

    /// <summary>
    /// The death epoch is bumped first, so a queued death cleanup is dropped. The seat is asked to
    /// leave and be removed, and is disposed even if that throws.
    /// </summary>
    private void Reset()
    {
        ResetDeathCleanup();
        FitResends.Clear();
        ClearClones();
        _singleFit = null;
        _lastPlaced = null;
        _repeatPending = false;
        ResetPairs();
        _generation++;
        _pending = null; _visual?.Dispose(); _visual = null;
        if (_seat != null)
        {
            try { _seat.Leave(); _seat.Remove(); }
            catch (Exception ex) { LoggerInstance.Warning("Scene cleanup: " + ex.Message); }
            _seat.Dispose(); _seat = null;
        }
        _occupancy = null; _entry = null; Status(Stage.Idle);
    }

    /// <summary>
    /// Unsubscribes hooks, removes published metadata and disposes pairs and downloads before the
    /// final Reset.
    /// </summary>
    public override void OnDeinitializeMelon()
    {
        DisposeDeathCleanup();
        Menu.OnPageOpened -= FirstMenuOpened;
        Hooking.OnLevelLoading -= LevelLoading;
        MultiplayerHooking.OnDisconnected -= Disconnected;
        DisposeDeveloperPresenceMenu();
        RemovePresence();
        DisposePairs();
        DisposeDownloads();
        Reset();
        if (_menu != null) Menu.DestroyPage(_menu);
    }

    /// <summary>
    /// Runs every 0.5 s in a lobby. It publishes presence, sends the developer challenge and
    /// receipt, and prunes peers that are no longer compatible. It also finds a developer with a
    /// rig, and shows nearby notices one at a time with at least 10 s between popups.
    /// </summary>
    private void UpdatePresence()
    {
        var now = UnityEngine.Time.unscaledTime;
        if (now < _presenceTick) return;
        _presenceTick = now + .5f;
        if (!NetworkInfo.HasServer)
        {
            if (_presenceLocal != null) ResetPresence();
            return;
        }

        var local = PlayerIDManager.LocalID;
        if (local == null || !local.IsValid) return;
        // A new local PlayerID means a new session, so all presence state starts over.
        if (!ReferenceEquals(local, _presenceLocal))
        {
            ResetPresence();
            _presenceLocal = local;
        }

        var localReady = NetworkSceneManager.IsLevelNetworked
            && !FusionSceneManager.IsLoading()
            && Player.RigManager != null
            && Player.Head
            && local.Metadata.IsValid
            && !local.Metadata.Loading.GetValue();
        if (!localReady)
        {
            _presenceRules.Loading();
            return;
        }

        _presenceRules.Ready(now);
        // Metadata is republished at most every 5 s, and presence is written only when it differs.
        if (now >= _presencePublishAt)
        {
            _presencePublishAt = now + 5f;
            if (LocalPlayer.Metadata.IsValid
                && local.Metadata.Metadata.GetMetadata(PresenceKey) != PresenceValue)
            {
                LocalPlayer.Metadata.Metadata.TrySetMetadata(PresenceKey, PresenceValue);
            }
            PublishDeveloperChallenge();
        }
        UpdatePendingPresenceReceipt(now);

        _stalePresence.Clear();
        foreach (var entry in _nearbyNotices.Keys)
        {
            if (!entry.IsValid || !entry.Metadata.IsValid
                || !PresenceRules.Compatible(entry.Metadata.Metadata.GetMetadata(PresenceKey)))
            {
                _stalePresence.Add(entry);
            }
        }
        foreach (var entry in _stalePresence) _nearbyNotices.Remove(entry);

        PlayerID developer = null;
        foreach (var id in PlayerIDManager.PlayerIDs)
        {
            PairSafety.Run("presence peer", () =>
            {
                if (id == null || id.IsMe || !id.IsValid || !id.Metadata.IsValid) return;
                var metadata = id.Metadata.Metadata;
                var current = PresenceRules.Compatible(metadata.GetMetadata(PresenceKey));
                // Peers carrying only the second presence key still count for the developer and
                // receipt checks, but they get no nearby notice.
                if (!current && !PresenceRules.Compatible(metadata.GetMetadata(CreatorNotice.ReactyPresence))) return;
                if (current && !_nearbyNotices.ContainsKey(id)) _nearbyNotices.Add(id, new NearbyNotice());
                if (id.Metadata.Loading.GetValue() || !NetworkPlayerManager.TryGetPlayer(id.SmallID, out var peer) || !peer.HasRig) return;
                ObservePresenceReceipt(id);
                if (PresenceRules.IsDeveloper(id.Metadata.Username.GetValueOrEmpty())) developer = id;
            }, PairWarning);
        }

        // Once the developer notice is shown, other popups are held back for 12 s and a receipt is
        // prepared for that developer.
        if (_presenceRules.DeveloperDue(now, developer != null, PresenceRules.IsDeveloper(local.Metadata.Username.GetValueOrEmpty()))
            && CreatorNotice.TryShow("SimplePoses", Notify))
        {
            _presenceRules.MarkDeveloperShown();
            _presencePopupAt = now + 12f;
            PreparePresenceReceipt(developer, now);
        }

        foreach (var notice in _nearbyNotices)
        {
            PairSafety.Run("presence proximity", () =>
            {
                var id = notice.Key;
                var platform = id.PlatformID;
                if (string.IsNullOrEmpty(platform) || _notifiedNearbyAccounts.Contains(platform)) return;
                if (!id.IsValid || !id.Metadata.IsValid || id.Metadata.Loading.GetValue()
                    || !NetworkPlayerManager.TryGetPlayer(id.SmallID, out var peer) || !peer.HasRig) return;
                var pelvis = peer.RigRefs.RigManager.physicsRig.m_pelvis;
                if (!pelvis) return;
                var distance = Vector3.Distance(Player.Head.position, pelvis.position);
                // NearbyNotice.Due decides from time and distance; the global popup spacing must
                // also have passed.
                if (!notice.Value.Due(now, distance) || now < _presencePopupAt) return;

                var name = id.Metadata.Nickname.GetValueOrEmpty();
                if (string.IsNullOrWhiteSpace(name)) name = id.Metadata.Username.GetValueOrEmpty();
                if (string.IsNullOrWhiteSpace(name)) name = "Player";
                name = name.Replace('<', '(').Replace('>', ')');
                if (name.Length > 64) name = name[..64];
                _notifiedNearbyAccounts.Add(platform);
                notice.Value.Shown(now);
                _presencePopupAt = now + 10f;
                Notify("Player " + name + " right next to you has SimplePoses installed!", 10f);
            }, PairWarning);
        }
    }

    /// <summary>
    /// Clears receipt, notices and timers; the static once-per-session sets are kept.
    /// </summary>
    private void ResetPresence()
    {
        ClearPendingPresenceReceipt();
        _nearbyNotices.Clear();
        _stalePresence.Clear();
        _presenceLocal = null;
        _presenceRules = new PresenceRules();
        _presencePublishAt = 0f;
        _presencePopupAt = 0f;
    }

    /// <summary>
    /// Removes all three metadata keys, then clears local presence state.
    /// </summary>
    private void RemovePresence()
    {
        CreatorNotice.Register(CreatorNotice.SimplePosesKey, false);
        PairSafety.Run("presence unload", () =>
        {
            if (LocalPlayer.Metadata.IsValid)
            {
                LocalPlayer.Metadata.Metadata.TryRemoveMetadata(PresenceKey);
                LocalPlayer.Metadata.Metadata.TryRemoveMetadata(DeveloperChallengeKey);
                LocalPlayer.Metadata.Metadata.TryRemoveMetadata(DeveloperReceiptKey);
            }
        }, PairWarning);
        ResetPresence();
    }

    /// <summary>
    /// Only developer accounts publish the challenge; any other account removes a leftover one.
    /// </summary>
    private void PublishDeveloperChallenge()
    {
        if (!LocalPlayer.Metadata.IsValid) return;
        var metadata = LocalPlayer.Metadata.Metadata;
        if (PresenceRules.IsDeveloper(LocalPlayer.Metadata.Username.GetValueOrEmpty()))
        {
            if (metadata.GetMetadata(DeveloperChallengeKey) != DeveloperChallenge)
                metadata.TrySetMetadata(DeveloperChallengeKey, DeveloperChallenge);
        }
        else if (metadata.GetMetadata(DeveloperChallengeKey) != null)
        {
            metadata.TryRemoveMetadata(DeveloperChallengeKey);
        }
    }

    /// <summary>
    /// Accepts only "1|" followed by a 32-character N-format GUID, 34 characters in total, the same
    /// shape as DeveloperChallenge.
    /// </summary>
    private void PreparePresenceReceipt(PlayerID developer, float now)
    {
        var value = developer?.Metadata.Metadata.GetMetadata(DeveloperChallengeKey);
        if (value == null || value.Length != 34 || !value.StartsWith("1|", StringComparison.Ordinal)
            || !Guid.TryParseExact(value[2..], "N", out _))
        {
            return;
        }
        _receiptDeveloper = developer;
        _receiptValue = value;
        _receiptAttempts = 0;
        _receiptRetryAt = now;
        UpdatePendingPresenceReceipt(now);
    }

    /// <summary>
    /// Up to three writes, 2 s apart. The receipt is dropped when the developer leaves, changes
    /// challenge or stops qualifying. It is cleared as soon as the local receipt holds the value.
    /// </summary>
    private void UpdatePendingPresenceReceipt(float now)
    {
        if (_receiptValue == null || now < _receiptRetryAt) return;
        var developer = _receiptDeveloper;
        if (!NetworkInfo.HasServer || developer == null || !developer.IsValid
            || !developer.Metadata.IsValid
            || !PresenceRules.IsDeveloper(developer.Metadata.Username.GetValueOrEmpty())
            || developer.Metadata.Metadata.GetMetadata(DeveloperChallengeKey) != _receiptValue
            || !LocalPlayer.Metadata.IsValid || _receiptAttempts >= 3)
        {
            ClearPendingPresenceReceipt();
            return;
        }
        _receiptAttempts++;
        _receiptRetryAt = now + 2f;
        if (LocalPlayer.Metadata.Metadata.GetMetadata(DeveloperReceiptKey) == _receiptValue
            || LocalPlayer.Metadata.Metadata.TrySetMetadata(DeveloperReceiptKey, _receiptValue))
        {
            ClearPendingPresenceReceipt();
        }
    }

    /// <summary>
    /// Runs only on a developer account. Each platform ID is recorded only when Notify actually
    /// showed the popup, so a notice suppressed as a duplicate is retried on a later pass.
    /// </summary>
    private void ObservePresenceReceipt(PlayerID id)
    {
        if (!PresenceRules.IsDeveloper(LocalPlayer.Metadata.Username.GetValueOrEmpty())) return;
        var platform = id.PlatformID;
        if (string.IsNullOrEmpty(platform) || _presenceReceiptNotices.Contains(platform)
            || id.Metadata.Metadata.GetMetadata(DeveloperReceiptKey) != DeveloperChallenge)
        {
            return;
        }
        var name = id.Metadata.Nickname.GetValueOrEmpty();
        if (string.IsNullOrWhiteSpace(name)) name = id.Metadata.Username.GetValueOrEmpty();
        if (string.IsNullOrWhiteSpace(name)) name = "Player";
        name = name.Replace('<', '(').Replace('>', ')');
        if (name.Length > 64) name = name[..64];
        if (Notify(name + " has been notified of your presence!", 6f)) _presenceReceiptNotices.Add(platform);
    }

    private void ClearPendingPresenceReceipt()
    {
        _receiptDeveloper = null;
        _receiptValue = null;
        _receiptAttempts = 0;
        _receiptRetryAt = 0f;
    }

    /// <summary>
    /// Walks up parent pages, so opening any page inside this menu counts. The handler unsubscribes
    /// itself on the first match.
    /// </summary>
    private void FirstMenuOpened(Page page)
    {
        for (var current = page; current != null; current = current.Parent)
        {
            if (current != _menu) continue;
            Menu.OnPageOpened -= FirstMenuOpened;
            if (!_welcomeShown)
            {
                _welcomeShown = true;
                Queue(() => Notify("SimplePoses loaded - made by DranoNor", 7f));
            }
            return;
        }
    }

    private void RememberPlacement(PoseEntry entry, Vector3 position, Quaternion rotation,
        bool adjust = false, float scale = 1f)
    {
        _lastPlaced = new PlacedPose(entry, position, rotation, adjust, scale);
    }

    /// <summary>
    /// Refuses while something is loading or the player sits in a paired seat. Otherwise it stops
    /// the current pose and flags the repeat. If already idle, the repeat starts now; otherwise
    /// FinishRemoval starts it after teardown.
    /// </summary>
    private void RepeatLastPose()
    {
        if (_lastPlaced == null)
        {
            Notify("Place a pose first. Repeat uses its exact location and variant.", 4f);
            return;
        }
        if (!FitRules.RepeatAllowed(_adjustAvatars, _lastPlaced.Adjust, _lastPlaced.Entry.LongLegs))
        {
            Notify("Fitting settings changed. Select a pose again before repeating it.", 4f);
            return;
        }
        if (Player.RigManager == null) return;
        if (_pairSpawnPending || _stage is Stage.Spawning or Stage.Initializing
            or Stage.Entering)
        {
            Notify("Wait for the current pose to finish loading.", 2f);
            return;
        }
        if (IsPairedSeat(Player.RigManager.activeSeat))
        {
            Notify("Leave your paired seat with X before repeating a pose.", 2f);
            return;
        }
        Stop(false);
        _repeatPending = true;
        if (_stage == Stage.Idle)
        {
            TryRepeatAfterRemoval();
        }
    }

    /// <summary>
    /// Consumes the flag before checking, so a refused repeat is not retried. The stored entry,
    /// position, rotation and fitting are restored unchanged, and BeginSpawn routes pair entries to
    /// BeginPairSpawn.
    /// </summary>
    private bool TryRepeatAfterRemoval()
    {
        if (!_repeatPending || _lastPlaced == null) return false;
        _repeatPending = false;
        if (!FitRules.RepeatAllowed(_adjustAvatars, _lastPlaced.Adjust, _lastPlaced.Entry.LongLegs))
            return false;
        _entry = _lastPlaced.Entry;
        _position = _lastPlaced.Position;
        _rotation = _lastPlaced.Rotation;
        _placementAdjust = _lastPlaced.Adjust;
        _placementScale = _lastPlaced.Scale;
        BeginSpawn();
        return true;
    }

    private void AbandonRemoval()
    {
        Notify("The seat could not be despawned and may still be in the lobby. You can keep using other poses.", 5f);
        FinishRemoval();
    }

    /// <summary>
    /// Clears all seat state back to Idle. A pending repeat takes precedence over a pending pose,
    /// which is dropped in that case.
    /// </summary>
    private void FinishRemoval()
    {
        if (_seat != null) FitResends.RemoveRoot(_seat.Root);
        _singleFit = null;
        _seat?.Dispose(); _seat = null; _occupancy = null; _entry = null; _cancelSpawn = false;
        _visual?.Dispose(); _visual = null; Status(Stage.Idle);
        if (TryRepeatAfterRemoval()) return;
        var next = _pending; _pending = null;
        if (next != null) StartPreview(next);
    }

    private sealed class JoinDownload
    {
        public PlayerID Player;
        public float Expires;
        /// <summary>
        /// NaN means the peer is not ready yet, so no countdown is running.
        /// </summary>
        public float ReadyAt = float.NaN;
    }

    private sealed class TemporaryCylinder
    {
        public UnityEngine.GameObject Root;
        public int Id;
        public float DeleteAt;
    }

    /// <summary>
    /// Carries the epoch current when the spawn was observed.
    /// </summary>
    private readonly record struct SpawnObservation(Poolee Pool, byte Creator, ushort EntityID, int Epoch);

    private sealed class PendingSeatFit
    {
        public PairInstance Pair;
        public int Slot;
        public ulong Actor;
        public ulong Token;
        public bool Legacy;
        public float Scale;
        public FitOperation Operation;
    }

    /// <summary>
    /// Seats[0] is SeatA and Seats[1] is SeatB; Indices holds their network seat indices, which
    /// messages carry.
    /// </summary>
    private sealed class PairInstance : IDisposable
    {
        public readonly Seat[] Seats = new Seat[2];
        public readonly byte[] Indices = new byte[2];
        public NetworkEntity Entity;
        public UnityEngine.GameObject Root;
        public int RootID;
        public ulong Creator, Nonce;
        public PairRules Rules;
        public PairIndicators Visual;
        public readonly System.Collections.Generic.HashSet<ulong> Participants = new();
        public float NextAnnouncement;
        public float ReadyAt;
        public bool FailureNotified;
        public bool VisualFailed;
        public bool FitFailed;
        public FitOperation[] InitialFits;
        /// <summary>
        /// The root must be the same live, active object. When networked, the entity must still be
        /// registered under its own ID.
        /// </summary>
        public bool Valid => Root && Root.GetInstanceID() == RootID && Root.activeInHierarchy &&
                             (Entity == null || (Entity.IsRegistered &&
                             NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(Entity.ID) == Entity));
        public void Dispose() => Visual?.Dispose();
    }

    private sealed class PairCandidate
    {
        public NetworkEntity Entity;
        public ulong Creator;
        public float Until;
    }

    /// <summary>
    /// Snapshot used by Repeat to respawn the same pose at the same spot with the same fitting.
    /// </summary>
    private sealed record PlacedPose(PoseEntry Entry, Vector3 Position, Quaternion Rotation, bool Adjust, float Scale);

    private enum Stage { Idle, Preview, Spawning, Initializing, Entering, Seated, Leaving, Removing }
}

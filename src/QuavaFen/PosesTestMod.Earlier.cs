/*
 * Lets the player pick a prebuilt pose from a BoneMenu page, aim a hologram with the right hand,
 * and spawn a seat crate on the chosen surface, which the player then enters. It also asks Fusion
 * to spawn short-lived "download cylinder" crates so that other lobby members fetch the pallet.
 * Menu clicks and spawn callbacks are queued and drained one per frame in OnUpdate, so all state
 * changes happen inside its try/catch. After the queue, download work runs, then the pose stage
 * machine advances from Idle through Preview, Spawning, Initializing, Entering, Seated, Leaving
 * and Removing back to Idle. Generation counters make late async spawn results despawn themselves
 * instead of touching current state.
 */
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using NordaVan;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Scene;
using LabFusion.RPC;
using LabFusion.Utilities;
using MelonLoader;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

#nullable disable
namespace QuavaFen
{
    public sealed class PosesTestMod : MelonMod
    {
        const string DownloadCylinderBarcode = "Mellafen.Nordavan.Spawnable.DownloadCylinder";
        /// <summary>
        /// Work posted from menu callbacks and spawn callbacks. OnUpdate runs at most one item per
        /// frame, so an exception thrown by a queued item reaches Fail.
        /// </summary>
        readonly ConcurrentQueue<Action> _actions = new ConcurrentQueue<Action>();
        /// <summary>
        /// Players who joined and are waiting for their delayed cylinder spawn. NewDownloadPlayer
        /// keeps at most one entry per player.
        /// </summary>
        readonly List<JoinDownload> _joinDownloads = new List<JoinDownload>();
        /// <summary>
        /// Cylinders spawned for joiners and despawned about 10 s later. Id holds the instance ID
        /// so a pooled object that was reused is not despawned by mistake.
        /// </summary>
        readonly List<TemporaryCylinder> _temporaryCylinders = new List<TemporaryCylinder>();
        float _nextJoinCheck;
        /// <summary>
        /// Bumped by CancelJoinDownloads, so spawn callbacks from earlier requests despawn their
        /// cylinder instead of tracking it.
        /// </summary>
        int _joinGeneration;
        bool _downloadPending;
        bool _manualDownload;
        /// <summary>
        /// Number of cylinders already requested in the current attempt. A failed request returns
        /// early and the next retry continues from this count.
        /// </summary>
        int _downloadQueued;
        /// <summary>
        /// _downloadAt is the next attempt time, and it is pushed 1 s ahead on every try.
        /// _downloadDeadline is 60 s after the first attempt.
        /// </summary>
        float _downloadAt, _downloadDeadline;
        static readonly Color Accent = new Color(0.30f, 0.90f, 1.00f);
        PoseCatalog _catalog;
        MelonPreferences_Category _preferences;
        MelonPreferences_Entry<bool> _tallPreference;
        BoneLib.BoneMenu.Page _menu;
        FunctionElement _status;
        PoseEntry _entry, _pending;
        PlacementVisuals _visual;
        SpawnedSeat _seat;
        OccupancyTracker _occupancy;
        Stage _stage = Stage.Idle;
        /// <summary>
        /// _cancelSpawn is set when Stop runs during Spawning, so the spawn callback leaves at
        /// once. _triggerArmed is passed by ref to PoseMath.ConfirmPressed and cleared whenever a
        /// preview starts.
        /// </summary>
        bool _tall, _bodyYaw = true, _validSurface, _triggerArmed, _cancelSpawn, _shownControls;
        Quaternion _rotation = Quaternion.identity, _heading = Quaternion.identity;
        Vector3 _position;
        /// <summary>
        /// _generation invalidates pending seat-spawn callbacks. _removalAttempts counts Remove
        /// requests, and after three it gives up.
        /// </summary>
        int _generation, _removalAttempts;
        /// <summary>
        /// _inputAfter blocks controller input for 0.3 s after a preview starts. _nextTick
        /// throttles TickSeat to ten runs a second. _deadline serves both as the 30 s spawn limit
        /// and as the 3 s removal-retry limit. _readyAt holds the 1.3 s sit delay or the 0.35 s
        /// leave delay.
        /// </summary>
        float _inputAfter, _nextTick, _deadline, _readyAt;
        /// <summary>
        /// Together with _lastNotificationAt, this drops a repeat of the same text within 3 s.
        /// </summary>
        string _lastNotification;
        float _lastNotificationAt;

        enum Stage { Idle, Preview, Spawning, Initializing, Entering, Seated, Leaving, Removing }


        /// <summary>
        /// Automatic downloads start from the rig root, and ProcessDownloads adds a large offset.
        /// </summary>
        static Vector3 DownloadOrigin() => BoneLib.Player.RigManager.transform.position;

        /// <summary>
        /// Returns a point 2 m ahead of the chest, falling back to the pelvis and then the rig
        /// root, along the head's horizontal facing. If the head looks almost straight up or down,
        /// the flattened vector is near zero and world forward is used. For example, (0,0.99,0.14)
        /// flattens to (0,0,0.14); its squared length of 0.0196 is above 0.001, so it normalizes to
        /// (0,0,1).
        /// </summary>
        static Vector3 ManualDownloadOrigin()
        {
            var rm = BoneLib.Player.RigManager; Vector3 f = rm.ControllerRig != null && rm.ControllerRig.m_head != null ? rm.ControllerRig.m_head.forward : rm.transform.forward; f.y = 0f; f = f.sqrMagnitude < 0.001f ? Vector3.forward : f.normalized;
            return (rm.physicsRig != null && rm.physicsRig.m_chest != null ? rm.physicsRig.m_chest.transform.position : rm.physicsRig != null && rm.physicsRig.m_pelvis != null ? rm.physicsRig.m_pelvis.transform.position : rm.transform.position) + f*2f;
        }

        /// <summary>
        /// True only when the barcode resolves to a crate in the local warehouse. Any exception
        /// during the lookup counts as not loaded.
        /// </summary>
        static bool IsDownloadCylinderLoaded()
        {
            try
            {
                var reference = new Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference();
                ((Il2CppSLZ.Marrow.Warehouse.ScannableReference)reference)._barcode = new Il2CppSLZ.Marrow.Warehouse.Barcode { ID = DownloadCylinderBarcode };
                return reference.Crate != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false without spawning when there is no server or the level is not networked.
        /// True only means NetworkAssetSpawner accepted the request; the callback, if given, later
        /// receives the spawned root.
        /// </summary>
        bool TrySpawnDownloadCylinder(Vector3 position, Action<GameObject> callback = null)
        {
            if (!NetworkInfo.HasServer || !NetworkSceneManager.IsLevelNetworked) return false;
            try
            {
                var reference = new Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference();
                ((Il2CppSLZ.Marrow.Warehouse.ScannableReference)reference)._barcode = new Il2CppSLZ.Marrow.Warehouse.Barcode { ID = DownloadCylinderBarcode };
                NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
                {
                    Spawnable = new Il2CppSLZ.Marrow.Data.Spawnable { crateRef = reference },
                    Position = position,
                    Rotation = Quaternion.identity,
                    SpawnEffect = false,
                    SpawnCallback = callback == null ? null : (Action<NetworkAssetSpawner.SpawnCallbackInfo>)(info => callback(info.Spawned))
                });
                return true;
            }
            catch (Exception ex) { LoggerInstance.Warning("Download-cylinder request: " + ex.Message); return false; }
        }

        void InitializeJoinDownloads() => MultiplayerHooking.OnPlayerJoined += NewDownloadPlayer;

        void DisposeJoinDownloads() => MultiplayerHooking.OnPlayerJoined -= NewDownloadPlayer;

        /// <summary>
        /// Ignores null IDs, the local player and calls made outside a server. The entry expires
        /// 600 s after the join.
        /// </summary>
        void NewDownloadPlayer(PlayerID id)
        {
            if (id == null || id.IsMe || !NetworkInfo.HasServer) return;
            foreach (var pending in _joinDownloads) if (pending.Player == id) return;
            _joinDownloads.Add(new JoinDownload { Player = id, Expires = Time.unscaledTime + 600f });
        }

        /// <summary>
        /// Despawns through Poolee only while the object is active. Exceptions are swallowed so
        /// that cleanup loops keep going.
        /// </summary>
        static void QuietDeleteCylinder(GameObject root)
        {
            try { if (root && root.activeInHierarchy) root.GetComponent<Il2CppSLZ.Marrow.Pool.Poolee>()?.Despawn(); }
            catch { }
        }

        /// <summary>
        /// The generation is bumped before clearing, so callbacks still in flight despawn their own
        /// cylinders. A tracked cylinder is deleted only if its instance ID still matches.
        /// </summary>
        void CancelJoinDownloads()
        {
            _joinGeneration++;
            _joinDownloads.Clear();
            foreach (var temporary in _temporaryCylinders) if (temporary.Root && temporary.Root.GetInstanceID() == temporary.Id) QuietDeleteCylinder(temporary.Root);
            _temporaryCylinders.Clear();
        }

        sealed class JoinDownload { public PlayerID Player; public float Expires, ReadyAt = float.NaN; }
        sealed class TemporaryCylinder { public GameObject Root; public int Id; public float DeleteAt; }

        /// <summary>
        /// Runs at most every 0.5 s, and only while something is tracked. Losing the server cancels
        /// everything.
        /// </summary>
        void ProcessJoinDownloads()
        {
            if (_joinDownloads.Count == 0 && _temporaryCylinders.Count == 0) return;
            float now = Time.unscaledTime;
            if (now < _nextJoinCheck) return;
            _nextJoinCheck = now + .5f;
            if (!NetworkInfo.HasServer) { CancelJoinDownloads(); return; }
            // Iterates backwards so that RemoveAt does not skip the next element.
            for (int i = _temporaryCylinders.Count - 1; i >= 0; i--)
            {
                var temporary = _temporaryCylinders[i];
                if (now >= temporary.DeleteAt)
                {
                    if (temporary.Root && temporary.Root.GetInstanceID() == temporary.Id) QuietDeleteCylinder(temporary.Root);
                    _temporaryCylinders.RemoveAt(i);
                }
            }
            bool levelReady = NetworkSceneManager.IsLevelNetworked && !FusionSceneManager.IsLoading();
            // The crate lookup runs lazily, at most once per pass, and is shared by all pending
            // joiners.
            bool cachedCylinder = false; bool hasCachedCylinder = false;
            for (int i = _joinDownloads.Count - 1; i >= 0; i--)
            {
                var pending = _joinDownloads[i]; var id = pending.Player;
                if (!id.IsValid || now > pending.Expires) { _joinDownloads.RemoveAt(i); continue; }
                // A joiner counts as ready when the level is networked and not loading, their
                // metadata is valid and not loading, and Fusion has a rig for them.
                bool rigReady = levelReady && id.Metadata.IsValid && !id.Metadata.Loading.GetValue() && NetworkPlayerManager.TryGetPlayer(id.SmallID, out var player) && player.HasRig;
                // Losing readiness clears ReadyAt, which restarts the 15 s settle wait.
                if (!rigReady) { pending.ReadyAt = float.NaN; continue; }
                // The first ready pass only starts a 15 s settle period. For example, if the
                // joiner is ready at t=100, ReadyAt becomes 115 and the spawn happens on the first
                // check at or after 115.
                if (float.IsNaN(pending.ReadyAt)) { pending.ReadyAt = now + 15f; continue; }
                if (now < pending.ReadyAt || BoneLib.Player.RigManager == null) continue;
                if (!hasCachedCylinder) { cachedCylinder = IsDownloadCylinderLoaded(); hasCachedCylinder = true; }
                // Without the crate installed, entries stay until their 600 s expiry.
                if (!cachedCylinder) continue;
                int generation = _joinGeneration;
                // Spawns 50 m sideways and 20 m above a point in front of the local player. The
                // entry is removed only if the request was accepted; otherwise it is retried on
                // the next pass.
                if (TrySpawnDownloadCylinder(ManualDownloadOrigin() + new Vector3(50f, 20f, 50f), root => Queue(() =>
                {
                    if (!root) return;
                    // A callback from a cancelled generation, or one arriving after leaving the
                    // server, despawns its cylinder immediately.
                    if (generation != _joinGeneration || !NetworkInfo.HasServer) { QuietDeleteCylinder(root); return; }
                    _temporaryCylinders.Add(new TemporaryCylinder { Root = root, Id = root.GetInstanceID(), DeleteAt = Time.unscaledTime + 10f });
                })))
                    _joinDownloads.RemoveAt(i);
            }
        }

        /// <summary>
        /// Also schedules right away, which covers a mod that loads while already in a server.
        /// </summary>
        void InitializeDownloads()
        {
            MultiplayerHooking.OnStartedServer += ScheduleDownloads;
            MultiplayerHooking.OnJoinedServer += ScheduleDownloads;
            BoneLib.Hooking.OnLevelLoaded += DownloadLevelLoaded;
            InitializeJoinDownloads();
            ScheduleDownloads();
        }

        void DisposeDownloads()
        {
            MultiplayerHooking.OnStartedServer -= ScheduleDownloads;
            MultiplayerHooking.OnJoinedServer -= ScheduleDownloads;
            BoneLib.Hooking.OnLevelLoaded -= DownloadLevelLoaded;
            DisposeJoinDownloads();
            CancelDownloads();
        }

        void DownloadLevelLoaded(LevelInfo _) => ScheduleDownloads();

        /// <summary>
        /// Does nothing while an attempt is pending, so repeated hooks do not push the timer back.
        /// The first try comes 5 s later, within a 60 s window.
        /// </summary>
        void ScheduleDownloads()
        {
            if (!NetworkInfo.HasServer || _downloadPending) return;
            _downloadPending = true; _downloadQueued = 0;
            _downloadAt = Time.unscaledTime + 5f; _downloadDeadline = _downloadAt + 60f;
        }

        /// <summary>
        /// Overrides any pending automatic attempt: it starts immediately and spawns a single
        /// cylinder in front of the player.
        /// </summary>
        void RequestDownloads()
        {
            if (!NetworkInfo.HasServer) { Notify("Join a Fusion lobby before requesting the mod download."); return; }
            _downloadPending = true; _downloadQueued = 0; _manualDownload = true;
            _downloadAt = Time.unscaledTime; _downloadDeadline = _downloadAt + 60f;
        }

        void CancelDownloads() { _downloadPending = false; _manualDownload = false; _downloadQueued = 0; CancelJoinDownloads(); }

        void ProcessDownloads()
        {
            ProcessJoinDownloads();
            // Join handling runs every frame, before the early return for the main attempt.
            if (!_downloadPending || Time.unscaledTime < _downloadAt) return;
            if (!NetworkInfo.HasServer) { CancelDownloads(); return; }
            if (Time.unscaledTime >= _downloadDeadline)
            {
                // Captured before the flags are cleared, so only a manual request gets a failure
                // popup.
                bool manual = _manualDownload;
                _downloadPending = false; _manualDownload = false; _downloadQueued = 0;
                LoggerInstance.Warning("Pose-pallet download preload timed out waiting for Fusion, the rig or the DownloadCylinder crate.");
                if (manual) Notify("Download cylinders could not be requested. Check that the updated poses pallet is installed.", 4f);
                return;
            }
            // Retries once per second while the level, the rig or the crate is not yet available.
            _downloadAt = Time.unscaledTime + 1f;
            if (!NetworkSceneManager.IsLevelNetworked || BoneLib.Player.RigManager == null || !IsDownloadCylinderLoaded()) return;
            // Automatic mode spawns two cylinders 3 m apart, far from the rig. With the rig at
            // (10,0,5) they land at (2010,200,2005) and (2013,200,2005). Manual mode spawns one
            // cylinder 2 m ahead.
            Vector3 origin = _manualDownload ? ManualDownloadOrigin() : DownloadOrigin() + new Vector3(2000f, 200f, 2000f);
            int target = _manualDownload ? 1 : 2;
            // A rejected request returns with the count kept, and the next retry resumes from it.
            while (_downloadQueued < target)
            {
                if (!TrySpawnDownloadCylinder(origin + new Vector3(_downloadQueued * (_manualDownload ? 1.5f : 3f), 0f, 0f))) return;
                _downloadQueued++;
            }
            bool manualSuccess = _manualDownload;
            _downloadPending = false; _manualDownload = false; _downloadQueued = 0;
            if (manualSuccess) Notify("Download cylinders requested through Fusion.", 2f);
        }

        /// <summary>
        /// Any exception is logged and stops the remaining setup, including the hook subscriptions.
        /// </summary>
        public override void OnLateInitializeMelon()
        {
            try
            {
                _preferences = MelonPreferences.CreateCategory("NordaVanTest", "SimplePoses");
                _tallPreference = _preferences.CreateEntry("SeatsForTallAvatars", false, "Seats for tall avatars");
                _tall = _tallPreference.Value;
                _catalog = PoseCatalog.Load();
                _menu = BoneLib.BoneMenu.Page.Root.CreatePage("SimplePoses", Accent);
                _status = _menu.CreateFunction("Idle", Color.gray, () => { });
                _menu.CreateBool("Seats for tall avatars", Accent, _tall, value => Queue(() => SetTall(value)));
                var sit = _menu.CreatePage("Sit", Accent);
                // Catalog categories must match these keys; an unknown category makes the indexer
                // throw, and the catch logs it.
                var sitPages = new Dictionary<string, BoneLib.BoneMenu.Page>
                {
                    { "Sit/Floor", sit.CreatePage("Floor", Accent) },
                    { "Sit/Ledge", sit.CreatePage("Ledge", Accent) },
                    { "Lay", _menu.CreatePage("Lay", Accent) },
                    { "Other", _menu.CreatePage("Other", Accent) }
                };
                foreach (var entry in _catalog.MenuEntries)
                {
                    string key = entry.Key;
                    // The lambda captures the entry's key and only queues Choose, so the choice
                    // runs inside OnUpdate.
                    sitPages[entry.Category].CreateFunction(entry.Label, Accent, () => Queue(() => Choose(key)));
                }
                _menu.CreateFunction("Cancel posing / leave seat (X)", Color.yellow, () => Queue(() => Stop(false)));
                _menu.CreateFunction("Make everyone download the mod", Accent, () => Queue(RequestDownloads));
                _menu.CreateFunction("Controls", Accent, () => Notify("Point with right hand. Y: body/left-hand yaw. Right trigger: place and sit. X: cancel or leave. Tall switch applies to the next pose or current hologram.", 12f));
                BoneLib.Hooking.OnLevelLoading += LevelLoading;
                MultiplayerHooking.OnDisconnected += Disconnected;
                InitializeDownloads();
                LoggerInstance.Msg($"Loaded {_catalog.Entries.Count} prebuilt pose crates. Install the packed Phase's poses Unity pallet. No Doctor seat mod is required by this player.");
            }
            catch (Exception ex) { LoggerInstance.Error(ex.ToString()); }
        }

        void Queue(Action action) => _actions.Enqueue(action);

        /// <summary>
        /// The label shows "Idle", or the pose label (or "Pose") followed by the stage name.
        /// </summary>
        void Status(Stage stage)
        {
            _stage = stage;
            if (_status != null) _status.ElementName = stage == Stage.Idle ? "Idle" : (_entry?.Label ?? "Pose") + ": " + stage;
        }

        /// <summary>
        /// A suppressed repeat also skips the log line. A failure to send the popup is logged and
        /// does not throw.
        /// </summary>
        void Notify(string text, float seconds = 2f)
        {
            if (text == _lastNotification && Time.unscaledTime - _lastNotificationAt < 3f) return;
            _lastNotification = text; _lastNotificationAt = Time.unscaledTime;
            LoggerInstance.Msg(text);
            try
            {
                Notifier.Send(new Notification { Title = "SimplePoses", Message = text, ShowTitleOnPopup = true, PopupLength = seconds, Type = NotificationType.Information });
            }
            catch (Exception ex) { LoggerInstance.Warning("Notification: " + ex.Message); }
        }

        /// <summary>
        /// Throws when no rig exists, and Fail reports the message. During a seat, the pose is
        /// stored as pending and the seat is stopped; FinishRemoval opens its preview later.
        /// </summary>
        void Choose(string key)
        {
            if (BoneLib.Player.RigManager == null) throw new InvalidOperationException("Load into a level first.");
            var selected = _catalog.Resolve(key, _tall);
            if (_stage == Stage.Idle || _stage == Stage.Preview) StartPreview(selected);
            else { _pending = selected; Stop(true); }
        }

        /// <summary>
        /// Saves to disk only when the value changed. An open hologram is re-resolved for the new
        /// height variant.
        /// </summary>
        void SetTall(bool value)
        {
            _tall = value;
            if (_tallPreference.Value != value)
            {
                _tallPreference.Value = value;
                try { _preferences.SaveToFile(false); }
                catch (Exception ex)
                {
                    LoggerInstance.Warning("Tall-avatar preference save: " + ex.Message);
                    Notify("Could not save the tall-avatar setting to disk.", 4f);
                }
            }
            if (_stage == Stage.Preview && _entry != null) StartPreview(_catalog.Resolve(_entry.Key, value));
        }

        /// <summary>
        /// Refuses to start while a seat object still exists. The controls hint is shown only on
        /// the first preview since the mod loaded.
        /// </summary>
        void StartPreview(PoseEntry entry)
        {
            if (_seat != null) throw new InvalidOperationException("Wait for the previous seat to be removed.");
            _visual?.Dispose();
            _visual = null;
            _entry = entry;
            _validSurface = false;
            _triggerArmed = false;
            _visual = new PlacementVisuals(entry);
            _inputAfter = Time.unscaledTime + 0.3f;
            Status(Stage.Preview);
            if (!_shownControls)
            {
                _shownControls = true;
                Notify("Point: right hand. Y: body/left-hand yaw. Right trigger: place and sit. X: cancel or leave.", 12f);
            }
        }

        /// <summary>
        /// The order is: one queued action, then downloads, then pose input. An Idle stage skips
        /// pose input entirely.
        /// </summary>
        public override void OnUpdate()
        {
            try
            {
                if (_actions.TryDequeue(out var action)) action();
                ProcessDownloads();
                if (_stage == Stage.Idle) return;
                // An open BoneMenu, or the time window right after a preview starts, counts as
                // blocked input.
                bool menu = BoneLib.BoneMenu.UI.GUIMenu.Instance && BoneLib.BoneMenu.UI.GUIMenu.Instance.gameObject.activeInHierarchy || Time.unscaledTime < _inputAfter;
                var left = BoneLib.Player.LeftController;
                // A left-controller A press cancels in any non-idle stage unless input is blocked.
                if (!menu && left != null && left.GetAButtonDown()) { Stop(false); return; }
                if (_stage == Stage.Preview) { UpdatePreview(menu); return; }
                // Preview runs every frame; later stages tick every 0.1 s.
                if (Time.unscaledTime < _nextTick) return;
                _nextTick = Time.unscaledTime + .1f;
                TickSeat();
            }
            catch (Exception ex) { Fail(ex); }
        }

        void UpdatePreview(bool blocked)
        {
            if (BoneLib.Player.RightHand == null || BoneLib.Player.LeftHand == null || BoneLib.Player.LeftController == null) { _triggerArmed = false; return; }
            var right = BoneLib.Player.RightHand.transform;
            // The ray starts 4 cm above and 8 cm ahead of the right hand and points along its
            // forward axis.
            var ray = new Ray(right.position + right.up * .04f + right.forward * .08f, right.forward.normalized);
            if (!blocked && BoneLib.Player.LeftController.GetBButtonDown())
            {
                _bodyYaw = !_bodyYaw;
                Notify(_bodyYaw ? "Orientation: body yaw" : "Orientation: left-hand yaw", .65f);
            }
            _validSurface = Surface(ray, out var point);
            // Heading comes from the pelvis, or from the left hand when left-hand yaw is on or the
            // pelvis is missing.
            var source = _bodyYaw ? BoneLib.Player.PhysicsRig?.m_pelvis : BoneLib.Player.LeftHand.transform;
            var forward = (source ? source.forward : BoneLib.Player.LeftHand.transform.forward);
            forward.y = 0f;
            // A source pointing almost straight up or down keeps the previous heading.
            if (forward.sqrMagnitude > .001f) _heading = Quaternion.LookRotation(forward.normalized, Vector3.up);
            // Without a valid hit, the last good position is kept. Height lifts the seat above the
            // surface point.
            if (_validSurface) _position = new Vector3(point.x, point.y + _entry.Height, point.z);
            // The pose's tilt is applied after the heading.
            _rotation = _heading * PlacementVisuals.Q(_entry.Tilt);
            _visual.Update(_validSurface, _position, _rotation, _heading, ray, point);
            bool pressed = !blocked && BoneLib.Player.RightHand.GetIndexButton();
            if (PoseMath.ConfirmPressed(blocked, pressed, ref _triggerArmed))
            {
                // An invalid surface only notifies, so the preview stays open.
                if (!_validSurface) { Notify("Point at a surface within 25 metres."); return; }
                BeginSpawn();
            }
        }

        /// <summary>
        /// Raycasts repeatedly, skipping colliders inside the player's rig, for at most 12 passes
        /// and 25 m in total. A hit on the player's own hand at 0.30 m advances 0.32 m, leaving
        /// 24.68 m. A zero-distance hit still advances 0.05 m, so the loop always moves forward.
        /// </summary>
        static bool Surface(Ray ray, out Vector3 point)
        {
            point = default;
            var rigRoot = BoneLib.Player.RigManager?.transform;
            Vector3 origin = ray.origin;
            float remaining = 25f;
            for (int pass = 0; pass < 12 && remaining > 0f; pass++)
            {
                if (!Physics.Raycast(origin, ray.direction, out var hit, remaining, -5, QueryTriggerInteraction.Ignore)) return false;
                var collider = hit.collider; if (!collider) return false;
                if (!rigRoot || !collider.transform.IsChildOf(rigRoot)) { point = hit.point; return true; }
                float advance = Mathf.Max(.05f, hit.distance + .02f);
                remaining -= advance;
                origin += ray.direction * advance;
            }
            return false;
        }

        /// <summary>
        /// Captures a fresh generation and starts a 30 s deadline. The hologram is disposed right
        /// after the request, so Spawning shows nothing.
        /// </summary>
        void BeginSpawn()
        {
            _cancelSpawn = false; _pending = null;
            int generation = ++_generation;
            _deadline = Time.unscaledTime + 30f;
            Status(Stage.Spawning);
            SpawnedSeat.Spawn(_entry.Barcode, _position, _rotation, root => Queue(() =>
            {
                // A stale result from a cancelled or timed-out spawn is despawned and ignored.
                if (generation != _generation) { if (root) SpawnedSeat.Despawn(root); return; }
                if (!root) throw new InvalidOperationException("Seat spawning failed.");
                // If wrapping the seat fails, the seat is despawned and the exception is rethrown
                // so Fail handles it.
                try { _seat = new SpawnedSeat(root); }
                catch { SpawnedSeat.Despawn(root); throw; }
                // Stop was called during Spawning, so the seat is left and removed at once.
                if (_cancelSpawn) { BeginLeaving(); return; }
                // The player must wait at least 1.3 s before sitting, and also until the seat
                // reports Ready.
                _readyAt = Time.unscaledTime + 1.30f;
                Status(Stage.Initializing);
            }));
            _visual?.Dispose();
            _visual = null;
        }

        void TickSeat()
        {
            float now = Time.unscaledTime;
            if (_stage == Stage.Spawning)
            {
                if (now > _deadline)
                {
                    // Bumping the generation makes a late spawn result despawn itself.
                    _generation++;
                    FinishRemoval();
                    Notify("Seat spawn timed out. Any late result will be removed; check the pallet installation.", 4f);
                }
                return;
            }
            // A seat removed by any other path ends the cycle and returns to Idle.
            if (_seat == null || _seat.Removed) { FinishRemoval(); return; }
            switch (_stage)
            {
                case Stage.Initializing:
                    // The 30 s deadline set by BeginSpawn is not reset, so spawning and
                    // initialization share one window.
                    if (now > _deadline) throw new InvalidOperationException("Seat initialization/Fusion registration timed out.");
                    if (now < _readyAt || !_seat.Ready) return;
                    _seat.Sit(); _occupancy = new OccupancyTracker(now); Status(Stage.Entering);
                    break;
                case Stage.Entering: case Stage.Seated:
                    // Occupancy is judged by whether the rig's active seat is the spawned seat.
                    bool current = BoneLib.Player.RigManager != null && BoneLib.Player.RigManager.activeSeat == _seat.Seat;
                    var change = _occupancy.Observe(now, current);
                    if (change == OccupancyChange.Entered) Status(Stage.Seated);
                    else if (change == OccupancyChange.Left) BeginLeaving();
                    else if (change == OccupancyChange.EntryTimedOut) { Notify("Native seat entry did not complete; removing the unused seat.", 4f); BeginLeaving(); }
                    break;
                case Stage.Leaving:
                    if (now < _readyAt) return;
                    // After the 0.35 s delay, the seat is left again and removal is requested.
                    LeaveSafely(); RequestRemoval(); break;
                case Stage.Removing:
                    // Each request gets 3 s. After the third deadline passes, the seat is
                    // abandoned; before that, a new request is made.
                    if (now > _deadline) { if (_removalAttempts < 3) RequestRemoval(); else AbandonRemoval(); }
                    break;
            }
        }

        /// <summary>
        /// keepPending is true only when Choose already stored a new pose to open after this one
        /// ends.
        /// </summary>
        void Stop(bool keepPending)
        {
            if (!keepPending) _pending = null;
            _visual?.Dispose(); _visual = null;
            // A spawn in flight cannot be touched yet; its callback checks the flag.
            if (_stage == Stage.Spawning) { _cancelSpawn = true; return; }
            if (_seat == null || _seat.Removed) { FinishRemoval(); return; }
            // A manual stop during Removing restarts the attempt count and requests removal again.
            if (_stage == Stage.Removing) { _removalAttempts = 0; RequestRemoval(); return; }
            BeginLeaving();
        }

        void BeginLeaving()
        {
            LeaveSafely(); _visual?.Dispose(); _visual = null;
            _readyAt = Time.unscaledTime + .35f; _removalAttempts = 0; Status(Stage.Leaving);
        }

        void RequestRemoval()
        {
            _removalAttempts++;
            _deadline = Time.unscaledTime + 3f;
            Status(Stage.Removing);
            try { _seat.Remove(); }
            catch (Exception ex) { LoggerInstance.Warning("Removal request: " + ex.Message); }
        }

        void LeaveSafely()
        {
            try { _seat?.Leave(); }
            catch (Exception ex) { LoggerInstance.Warning("Seat exit: " + ex.Message); }
        }

        /// <summary>
        /// Clears the pending pose so it is not opened after a failure. A live seat is left and
        /// removed; otherwise the generation is bumped and the state returns to Idle.
        /// </summary>
        void Fail(Exception ex)
        {
            LoggerInstance.Error(ex.ToString());
            Notify(ex.Message, 4f);
            _pending = null;
            try
            {
                if (_seat != null && !_seat.Removed) BeginLeaving();
                else { _generation++; FinishRemoval(); }
            }
            catch (Exception cleanup) { LoggerInstance.Error("Seat cleanup: " + cleanup); }
        }

        void LevelLoading(LevelInfo _) { CancelDownloads(); Reset(); }
        void Disconnected() { CancelDownloads(); Reset(); }

        /// <summary>
        /// Leave and Remove share one try, so if Leave throws, Remove is skipped; the seat is
        /// disposed either way. Unlike FinishRemoval, this never opens a pending pose.
        /// </summary>
        void Reset()
        {
            _generation++;
            _pending = null;
            _visual?.Dispose(); _visual = null;
            if (_seat != null)
            {
                try { _seat.Leave(); _seat.Remove(); }
                catch (Exception ex) { LoggerInstance.Warning("Scene cleanup: " + ex.Message); }
                _seat.Dispose(); _seat = null;
            }
            _occupancy = null; _entry = null;
            Status(Stage.Idle);
        }

        public override void OnDeinitializeMelon()
        {
            BoneLib.Hooking.OnLevelLoading -= LevelLoading;
            MultiplayerHooking.OnDisconnected -= Disconnected;
            DisposeDownloads();
            Reset();
            if (_menu != null) BoneLib.BoneMenu.Menu.DestroyPage(_menu);
        }

        /// <summary>
        /// Used after three unsuccessful removal requests; the state still returns to Idle.
        /// </summary>
        void AbandonRemoval()
        {
            Notify("The seat could not be despawned and may still be in the lobby. You can keep using other poses.", 5f);
            FinishRemoval();
        }

        /// <summary>
        /// Common exit to Idle. A pose chosen during a seat is opened here, once the old seat is
        /// gone.
        /// </summary>
        void FinishRemoval()
        {
            _seat?.Dispose(); _seat = null; _occupancy = null; _entry = null; _cancelSpawn = false;
            _visual?.Dispose(); _visual = null;
            Status(Stage.Idle);
            var next = _pending; _pending = null;
            if (next != null) StartPreview(next);
        }
    }
}

/*
 * Lets players build, upgrade, repair, move and remove fortress pieces over FishNet. The client
 * side reads keys and the mouse, aims a tinted ghost on a 3-unit grid and sends move, upgrade,
 * repair and remove requests as broadcasts; placement work goes through Construction. The server
 * side keeps the authoritative piece table in _serverPieces, checks and charges each request, and
 * broadcasts the resulting PieceState. Every client, the host included, changes its scene objects
 * only in OnPieceState, which fills _pieces, _states and _pieceIds; aiming, look cards and health
 * tags read those maps. Update registers the handlers on the current NetworkManager each frame
 * before reading input, and LateUpdate draws the HUD from the local state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BranoVo {
    /// <summary>
    /// One scene component that is both the local building client and, on a host, the keeper of the
    /// server piece table. Awake stores it in Instance, which the static properties Building and
    /// AimingAtPiece read.
    /// </summary>
    public class BuildSystem : MonoBehaviour {
        /// <summary>
        /// Edge length of a grid cell in world units. Placement floors a position to a cell index
        /// and centres at (index + 0.5) * Cell, so a surface x of 7.4 gives index 2 and a centre x
        /// of 7.5.
        /// </summary>
        public const float Cell = 3f;
        /// <summary>
        /// Ray length in build mode for the look lookup and the unfinished-site check. It is longer
        /// than PlaceReach, so a piece can be inspected farther away than a new one can be placed.
        /// </summary>
        const float Reach = 12f;
        /// <summary>
        /// Length of the placement ray. When that ray hits nothing, ComputePlacement drops a second
        /// ray from this distance ahead to find the ground.
        /// </summary>
        public const float PlaceReach = 7.5f;
        /// <summary>
        /// Shorter reach that WalkUp uses outside build mode, so the look card and key actions only
        /// appear when the player stands close to a piece.
        /// </summary>
        public const float InteractReach = 4.5f;
        public static ManualLogSource Log;
        public static ConfigEntry<Key> BuildKey;
        public static BuildSystem Instance;
        /// <summary>
        /// The NetworkManager the broadcast handlers were last registered on. EnsureRegistered
        /// compares against it so handlers are added once per manager and added again when a new
        /// manager appears.
        /// </summary>
        NetworkManager _registeredOn;
        /// <summary>
        /// _building is the build mode toggle. _flip adds 180 degrees to the yaw that
        /// ComputePlacement derives from the aim.
        /// </summary>
        bool _building, _flip;
        PieceType _type = PieceType.Wall;
        /// <summary>
        /// Quarter turns added to the yaw, kept in 0..3 by the mask in Update. Several snapping
        /// rules for walls and ramps only run while this is 0.
        /// </summary>
        int _turns;
        GameObject _ghost;
        bool _ghostValid;
        /// <summary>
        /// Id of the piece the look card shows. UpdateLookInfo clears it on every call, and
        /// UpdateMove and WalkUp clear it before looking again.
        /// </summary>
        int _lookId;
        /// <summary>
        /// Counts pieces created by ServerPlace. ServerRestorePieces sets it to the number of
        /// restored pieces.
        /// </summary>
        public int RoundBuilt;
        int _moveId; // piece being relocated, 0 when none
        /// <summary>
        /// Set when a move starts outside build mode, so EndMove leaves build mode again once the
        /// carry ends.
        /// </summary>
        bool _moveFromWalkUp;
        /// <summary>
        /// Set by EndMove and cleared once the left button is up, so a held click cannot also send
        /// construction work.
        /// </summary>
        bool _waitRelease;
        /// <summary>
        /// True when WalkUp found a piece within InteractReach this frame. LateUpdate shows the
        /// look card from it outside build mode.
        /// </summary>
        bool _walkUp;
        public const float RepairAllCooldown = 5f;
        /// <summary>
        /// Client-side end of the repair-all cooldown. The server keeps its own per-player cooldown
        /// in _repairAllNext.
        /// </summary>
        float _repairAllReady;
        /// <summary>
        /// Time before which held-button construction work is not sent again. Update sets it to
        /// 0.15 s after each send.
        /// </summary>
        float _nextWork;
        public const float RemoveTime = 0.6f;
        /// <summary>
        /// _removeId is the piece being sunk by an H hold. _debugHold is an id set by
        /// DebugRemoveHold that counts as holding H for one frame; Update and WalkUp reset it to 0
        /// after use.
        /// </summary>
        int _removeId, _debugHold;
        /// <summary>
        /// Seconds the current H hold has lasted. It is compared with RemoveTime to get the sink
        /// fraction.
        /// </summary>
        float _removeHold;
        Vector3 _removeHome; // where the piece stood before the hold started sinking it
        /// <summary>
        /// One material shared by the four cell edge quads. DrawCell recolours it each frame to the
        /// ghost tint.
        /// </summary>
        Material _cellMat;
        /// <summary>
        /// Shared materials, created on first use. _collarMat and _trimMat are made together, so
        /// checking one covers both.
        /// </summary>
        static Material _mendRimMat, _collarMat, _trimMat, _studMat;
        /// <summary>
        /// Number of lamp positions on a turret's rank ring. LampsLit never returns more than this.
        /// </summary>
        public const int Lamps = 17;
        /// <summary>
        /// Level at which lamp glow is fully white. The glow colour stages run from level 20 up to
        /// this.
        /// </summary>
        public const int LampsWhite = 25;
        /// <summary>
        /// Radius of the lamp ring around a turret's pivot. LampArc draws its band just outside it,
        /// at 1.04 to 1.14.
        /// </summary>
        const float LampRing = 1f;
        /// <summary>
        /// Bulb meshes cached by lit count: dim bulbs for the unlit positions and lit bulbs for the
        /// first positions, shared by every turret with that count.
        /// </summary>
        static readonly Dictionary<int, (Mesh dim, Mesh lit)> LampMeshes = new Dictionary<int, (Mesh, Mesh)>();
        /// <summary>
        /// Glow materials cached by glow stage, which is the level clamped to 20..LampsWhite.
        /// </summary>
        static readonly Dictionary<int, Material> LampGlows = new Dictionary<int, Material>();
        /// <summary>
        /// Arc band meshes cached by lit count.
        /// </summary>
        static readonly Dictionary<int, Mesh> LampArcs = new Dictionary<int, Mesh>();
        const float TAU = Mathf.PI * 2f;
        /// <summary>
        /// Socket and bezel meshes cover all Lamps positions and do not change with level, so one
        /// of each serves every turret.
        /// </summary>
        static Mesh _lampSockets, _lampBezels;
        // The card row, in order: building parts first, then turrets.
        public static readonly PieceType[] BarOrder = {
            PieceType.Wall, PieceType.Floor, PieceType.Ramp, PieceType.Spikes,
            PieceType.Gun, PieceType.Cannon, PieceType.Harpoon, PieceType.Mortar,
            PieceType.Tesla, PieceType.Flame, PieceType.Sniper,
            PieceType.Bubble, PieceType.Mender,
        };
        /// <summary>
        /// Parent of the card row. It also marks that EnsureBuildUi has built the HUD.
        /// </summary>
        RectTransform _cards;
        Image _warnBox, _infoBox, _infoPic, _infoLine, _lookBox, _lookPic;
        TextMeshProUGUI _warnText, _infoName, _infoPrice, _infoDesc, _infoStats, _infoKeysA, _infoKeysB;
        (PieceType t, int moving, int coins) _infoDrawn;
        TextMeshProUGUI _lookName, _lookLv, _lookHp, _lookUp, _lookKeys;
        Hud.Bar _lookBar;
        (int id, int lv, int br, int hp, int max, int coins) _lookDrawn;
        /// <summary>
        /// InfoH and LookH are box heights. LookText is the x at which the look card's text column
        /// starts.
        /// </summary>
        const float InfoH = 132f, LookH = 150f, LookText = 130f;
        /// <summary>
        /// Health tags beyond TagFar are not shown. Between TagFull and TagFar they fade from
        /// opaque to invisible.
        /// </summary>
        const float TagFar = 55f, TagFull = 35f;
        Image _toast, _toastPic;
        TextMeshProUGUI _toastText;
        CanvasGroup _toastGroup;
        /// <summary>
        /// Seconds an upgrade toast stays on screen.
        /// </summary>
        const float ToastFor = 2.4f;
        /// <summary>
        /// Limits hit sounds to one every 0.15 s when many pieces take damage at once.
        /// </summary>
        float _nextHitSound;

        /// <summary>
        /// Live view of the server table, filled only where the server side runs.
        /// </summary>
        public Dictionary<int, PieceState>.ValueCollection ServerPieces { get { return _serverPieces.Values; } }
        /// <summary>
        /// Returns the scene object for a piece id, or null for an unknown or removed id.
        /// </summary>
        public GameObject PieceObject(int id) { GameObject go; return _pieces.TryGetValue(id, out go) ? go : null; }
        public int PieceCount { get { return _pieces.Count; } }
        /// <summary>
        /// Authoritative piece table keyed by id. Every server-side change writes a copy back here
        /// and broadcasts it, because PieceState is a struct.
        /// </summary>
        readonly Dictionary<int, PieceState> _serverPieces = new Dictionary<int, PieceState>();
        /// <summary>
        /// Coins charged per piece id. OnRemoveRequest refunds half of this amount.
        /// </summary>
        readonly Dictionary<int, int> _spent = new Dictionary<int, int>();
        /// <summary>
        /// Ids start at 1 so that 0 can mean "no piece" in _lookId, _moveId and _removeId.
        /// </summary>
        int _nextId = 1;
        /// <summary>
        /// Client maps filled by OnPieceState: id to scene object, id to last received state, and
        /// object to id. The object map turns a ray hit into a piece id.
        /// </summary>
        readonly Dictionary<int, GameObject> _pieces = new Dictionary<int, GameObject>();
        readonly Dictionary<int, PieceState> _states = new Dictionary<int, PieceState>();
        readonly Dictionary<GameObject, int> _pieceIds = new Dictionary<GameObject, int>();
        public static bool Building { get { return Instance && Instance._building; } }
        /// <summary>
        /// Lowest set bit of the level layer mask, used as the layer for piece colliders. A mask of
        /// 64 gives layer 6; an empty mask gives 0.
        /// </summary>
        public static int PieceLayer {
            get { int m = GameInfo.LevelLayer.value; for (int i = 0; i < 32; i++) { if ((m & (1 << i)) != 0) return i; } return 0; }
        }

        /// <summary>
        /// 255 means no ghost has been built, so the next UpdateGhost creates one.
        /// </summary>
        PieceType _ghostType = (PieceType) 255;
        /// <summary>
        /// Empty means nothing blocks placement and no warning pill is shown.
        /// </summary>
        string _blockReason = "";
        /// <summary>
        /// Server-side repair-all cooldown per player ObjectId. Requests without a known player
        /// share key 0.
        /// </summary>
        readonly Dictionary<int, float> _repairAllNext = new Dictionary<int, float>();
        /// <summary>
        /// Four quads outlining the aimed cell, created on first use by DrawCell.
        /// </summary>
        readonly Transform[] _cellEdges = new Transform[4];
        readonly List<(Image card, Image marker, Image picture, TextMeshProUGUI name, TextMeshProUGUI price)> _card =
                new List<(Image, Image, Image, TextMeshProUGUI, TextMeshProUGUI)>();
        /// <summary>
        /// Pool of floating health tags that HpTags reuses from the front of the list each frame.
        /// </summary>
        readonly List<HpTag> _hpTags = new List<HpTag>();
        /// <summary>
        /// Time this client asked to upgrade each piece. A toast only shows if the new level
        /// arrives within 5 s.
        /// </summary>
        readonly Dictionary<int, float> _askedUp = new Dictionary<int, float>();
        /// <summary>
        /// Starts far enough in the past that the toast begins hidden.
        /// </summary>
        float _toastAt = -10f;
        /// <summary>
        /// Piece id to the ObjectId of the player who placed it; restored pieces get -1.
        /// </summary>
        readonly Dictionary<int, int> _owner = new Dictionary<int, int>();

        /// <summary>
        /// Registers FishNet serializers for the five message structs. Each reader consumes fields
        /// positionally, so its order must match its writer exactly. PieceType travels as one byte,
        /// so its values must fit 0..255.
        /// </summary>
        static BuildSystem() {
            GenericWriter<PiecePlaceRequest>.SetWrite((w, v) => {
                w.WriteByte((byte) v.Type);
                w.WriteVector3(v.Pos);
                w.WriteSingle(v.RotY);
            });
            GenericReader<PiecePlaceRequest>.SetRead(r => new PiecePlaceRequest { Type = (PieceType) r.ReadByte(), Pos = r.ReadVector3(), RotY = r.ReadSingle() });
            GenericWriter<PieceRemoveRequest>.SetWrite((w, v) => w.WriteInt32(v.Id));
            GenericReader<PieceRemoveRequest>.SetRead(r => new PieceRemoveRequest { Id = r.ReadInt32() });
            GenericWriter<PieceUpgradeRequest>.SetWrite((w, v) => {
                w.WriteInt32(v.Id);
                w.WriteInt32(v.Branch);
                w.WriteBoolean(v.Repair);
                w.WriteInt32(v.FromLevel);
                w.WriteBoolean(v.BranchOnly);
            });
            GenericReader<PieceUpgradeRequest>.SetRead(r => new PieceUpgradeRequest {
                Id = r.ReadInt32(), Branch = r.ReadInt32(), Repair = r.ReadBoolean(), FromLevel = r.ReadInt32(), BranchOnly = r.ReadBoolean()
            });
            GenericWriter<PieceMoveRequest>.SetWrite((w, v) => {
                w.WriteInt32(v.Id);
                w.WriteVector3(v.Pos);
                w.WriteSingle(v.RotY);
            });
            GenericReader<PieceMoveRequest>.SetRead(r => new PieceMoveRequest { Id = r.ReadInt32(), Pos = r.ReadVector3(), RotY = r.ReadSingle() });
            GenericWriter<PieceState>.SetWrite((w, v) => {
                w.WriteInt32(v.Id);
                w.WriteByte((byte) v.Type);
                w.WriteVector3(v.Pos);
                w.WriteSingle(v.RotY);
                w.WriteBoolean(v.Removed);
                w.WriteInt32(v.Hp);
                w.WriteInt32(v.MaxHp);
                w.WriteInt32(v.Level);
                w.WriteInt32(v.Branch);
                w.WriteInt32(v.Guard);
            });
            GenericReader<PieceState>.SetRead(r => new PieceState {
                Id = r.ReadInt32(), Type = (PieceType) r.ReadByte(), Pos = r.ReadVector3(), RotY = r.ReadSingle(), Removed = r.ReadBoolean(),
                Hp = r.ReadInt32(), MaxHp = r.ReadInt32(), Level = r.ReadInt32(), Branch = r.ReadInt32(), Guard = r.ReadInt32()
            });
        }

        /// <summary>
        /// Makes this component the one that the static accessors and the other scripts reach
        /// through Instance.
        /// </summary>
        void Awake() { Instance = this; }

        /// <summary>
        /// Per-frame input handling. Registration runs first so handlers exist before any request
        /// is sent. Repair-all works in every mode; otherwise the build key toggles the mode,
        /// walk-up actions run outside build mode, and placement, work, upgrade, menu, repair and
        /// move controls run inside it.
        /// </summary>
        void Update() {
            EnsureRegistered();
            Keyboard kb = Keyboard.current;
            // While chat is typing or a modal is open, all input here is ignored, the build key
            // included.
            if (kb == null || ChatManager.IsTyping || Hud.ModalOpen) {
                return;
            }

            // Shift+J asks the server to repair every piece, using Id -1. It is checked before the
            // build key and returns, so the same press never also repairs the piece under aim.
            if (kb.jKey.wasPressedThisFrame && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed) &&
                Siege.Instance && Siege.Instance.ViewActive && InstanceFinder.IsClientStarted) {
                // When nothing is damaged, no request is sent and no cooldown starts.
                if (ClientRepairAllCost <= 0) {
                    return;
                }

                if (Time.time < _repairAllReady) {
                    Hud.Banner(L10n.T("repairAllCd", Mathf.CeilToInt(_repairAllReady - Time.time)), 1.5f);
                    return;
                }

                // The cooldown starts when the request is sent, whether or not the server can pay
                // for every piece.
                _repairAllReady = Time.time + RepairAllCooldown;
                InstanceFinder.ClientManager.Broadcast(new PieceUpgradeRequest { Id = -1, Repair = true });
                return;
            }
            if (kb[BuildKey.Value].wasPressedThisFrame) {
                SetBuilding(!_building);
            }

            if (!_building) {
                WalkUp(kb);
                return;
            }
            _walkUp = false;
            // Without a started client, camera, local player or locked cursor, build mode stays on
            // but the ghost and cell outline are hidden.
            if (!InstanceFinder.IsClientStarted || !GameInfo.CurCamera || !Player.LocalPlayer || Cursor.lockState != CursorLockMode.Locked) {
                if (_ghost) {
                    _ghost.SetActive(false);
                }

                HideCell();
                return;
            }

            if (kb.escapeKey.wasPressedThisFrame) {
                SetBuilding(false);
                return;
            }

            // Escape has already been handled above and returned, so this point is only reached in
            // build mode with the ghost allowed.
            Mouse mouse = Mouse.current;
            // While carrying a piece to a new spot, only the move controls apply.
            if (_moveId != 0) {
                UpdateMove(kb, mouse);
                return;
            }

            // The wait after a finished move ends as soon as the left button is up or no mouse
            // exists.
            if (_waitRelease) {
                if (mouse == null || !mouse.leftButton.isPressed) {
                    _waitRelease = false;
                }
            }

            // Shift reverses the T card cycle and, through Upgrade, picks the right branch.
            bool back = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
            // T steps to the next card the vault can build, trying at most BarOrder.Length steps.
            // With Shift, the step is Length - 1, so from Wall (index 0) it goes to (0 + 12) % 13
            // = 12, the Mender. Each step also resets the quarter turns.
            if (kb.tKey.wasPressedThisFrame) {
                for (int i = 0; i < BarOrder.Length; i++) {
                    _type = BarOrder[(Array.IndexOf(BarOrder, _type) + (back ? BarOrder.Length - 1 : 1)) % BarOrder.Length];
                    _turns = 0;
                    if (Loot.Instance.ClientVault.CanBuild(_type)) {
                        break;
                    }
                }
            }

            if (kb.yKey.wasPressedThisFrame) {
                _flip = !_flip;
            }
            if (kb.rKey.wasPressedThisFrame) {
                // Each R press adds a quarter turn: 0, 1, 2, 3, then back to 0.
                _turns = (_turns + 1) & 3;
            }

            // The ghost is placed first, so the site check below can hide it again in the same
            // frame.
            UpdateGhost();
            UpdateLookInfo(out int look, Reach);
            Transform camT = GameInfo.CurCamera.transform;
            bool site = Construction.Instance.SiteUnderAim(new Ray(camT.position, camT.forward), Reach, out SiteState wip);
            // Aiming at an unfinished site hides the ghost; holding the left button
            // then works on that site instead of a new one.
            if (site && _ghost) {
                _ghost.SetActive(false);
                HideCell();
            }

            // While the button is held, work is sent every 0.15 s. A site under aim wins over a
            // valid ghost, and the site's own type, position and rotation are used so the work
            // lands on it.
            if (mouse != null && mouse.leftButton.isPressed && !_waitRelease && Time.time >= _nextWork) {
                if (site || _ghostValid) {
                    _nextWork = Time.time + 0.15f;
                    if (site) {
                        Construction.Instance.Work(wip.Type, wip.Pos, wip.RotY);
                    }
                    else {
                        Construction.Instance.Work(_type, _ghost.transform.position, _ghost.transform.eulerAngles.y);
                    }
                }
            }

            // Passing 0 when H is up cancels any hold and lifts the sunk piece back to its saved
            // position.
            UpdateRemoveHold(kb.hKey.isPressed ? look : _debugHold);
            _debugHold = 0;
            if (look != 0 && kb.uKey.wasPressedThisFrame) {
                Upgrade(look, back);
            }

            // The menu only opens when more than one frame has passed since PieceMenu.ClosedFrame.
            // The false argument marks it as opened from build mode.
            if (look != 0 && kb.eKey.wasPressedThisFrame && Time.frameCount - PieceMenu.ClosedFrame > 1) {
                PieceMenu.Instance.Open(look, false);
            }

            // J repairs only the piece under aim. The server ignores the request if the piece is
            // at full health.
            if (look != 0 && kb.jKey.wasPressedThisFrame) {
                InstanceFinder.ClientManager.Broadcast(new PieceUpgradeRequest { Id = look, Repair = true });
            }

            if (look != 0 && mouse != null && mouse.rightButton.wasPressedThisFrame && Time.frameCount - PieceMenu.ClosedFrame > 1) {
                PieceMenu.Instance.Open(look, false);
            }

            if (look != 0 && kb.mKey.wasPressedThisFrame) {
                StartMove(look);
            }
        }

        /// <summary>
        /// True while a piece is being carried.
        /// </summary>
        public bool Moving { get { return _moveId != 0; } }
        // Starts carrying a piece to a new spot; from walk-up this switches build
        // mode on for the carry.
        public void StartMove(int id) {
            if (!_states.ContainsKey(id)) {
                return;
            }

            if (!_building) {
                _moveFromWalkUp = true;
                SetBuilding(true);
            }
            _moveId = id;
            Fx.Sound("PickupWhoosh", _states[id].Pos, 0.6f);
        }
        // End a relocation, and leave build mode if a walk-up move brought us here.
        void EndMove() {
            if (_moveId == 0) {
                return;
            }

            _moveId = 0;
            _waitRelease = true; // the click that ended the move must not also start work
            if (_moveFromWalkUp) {
                _moveFromWalkUp = false;
                SetBuilding(false);
            }
        }
        /// <summary>
        /// Clears the look id so no look card shows while carrying. The move ends if the piece is
        /// gone or the round view closed. GhostType makes the ghost take the carried piece's type,
        /// and BlockedHere ignores the piece's own spot.
        /// </summary>
        void UpdateMove(Keyboard kb, Mouse mouse) {
            _lookId = 0;
            if (!_states.ContainsKey(_moveId) || !Siege.Instance || !Siege.Instance.ViewActive) {
                EndMove();
                return;
            }

            UpdateGhost();
            // M or a right click take it back; the piece never left its place.
            if (kb.mKey.wasPressedThisFrame || (mouse != null && mouse.rightButton.wasPressedThisFrame)) {
                EndMove();
                return;
            }

            // A left click sends the move only while the ghost is valid. The client ends the move
            // at once; the piece changes place only when the server's broadcast arrives, and stays
            // put if the server refuses.
            if (mouse != null && mouse.leftButton.wasPressedThisFrame && _ghostValid) {
                InstanceFinder.ClientManager.Broadcast(new PieceMoveRequest { Id = _moveId, Pos = _ghost.transform.position, RotY = _ghost.transform.eulerAngles.y });
                EndMove();
            }
        }
        /// <summary>
        /// Runs the server move checks directly with no connection. Returns whether the move was
        /// applied.
        /// </summary>
        public bool ServerMove(int id, Vector3 pos, float rotY) { return OnMoveRequest(null, new PieceMoveRequest { Id = id, Pos = pos, RotY = rotY }, Channel.Reliable); }
        public static bool AimingAtPiece { get { return Instance && Instance._walkUp; } }
        /// <summary>
        /// Outside build mode, the look lookup only runs while the player is alive with weapons
        /// holstered and the cursor locked. Otherwise look stays 0, which also cancels any remove
        /// hold.
        /// </summary>
        void WalkUp(Keyboard kb) {
            _walkUp = false;
            _lookId = 0;
            bool alive = Siege.Instance && Siege.Instance.ViewActive && !Weapons.Drawn
                    && InstanceFinder.IsClientStarted && GameInfo.CurCamera && Player.LocalPlayer
                    && Cursor.lockState == CursorLockMode.Locked && PlayerManager.AlivePlayers.Contains(Player.LocalPlayer);
            int look = 0;
            if (alive) {
                UpdateLookInfo(out look, InteractReach);
            }
            _walkUp = look != 0;
            // Holding H only counts while a piece is under aim.
            UpdateRemoveHold(look != 0 && kb.hKey.isPressed ? look : _debugHold);
            _debugHold = 0;
            if (look == 0) {
                return; // not pointed at a piece: nothing extra
            }

            bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
            if (kb.uKey.wasPressedThisFrame) {
                Upgrade(look, shift);
            }

            if (kb.eKey.wasPressedThisFrame && Time.frameCount - PieceMenu.ClosedFrame > 1) {
                PieceMenu.Instance.Open(look, true);
            }

            if (kb.jKey.wasPressedThisFrame) {
                InstanceFinder.ClientManager.Broadcast(new PieceUpgradeRequest { Id = look, Repair = true });
            }

            if (kb.mKey.wasPressedThisFrame) {
                StartMove(look);
            }
        }

        /// <summary>
        /// At level 2 on a branching type, or at level 8 on a type with a second fork once a first
        /// branch exists, U opens the menu unless Shift is held. Otherwise it sends the upgrade
        /// with the locally known level as FromLevel, so the server drops repeated presses, and
        /// records the ask for the toast.
        /// </summary>
        void Upgrade(int id, bool shift) {
            // A rank that forks opens the menu to pick a side; Shift skips the menu.
            if (_states.TryGetValue(id, out PieceState s) && !shift) {
                bool pick = s.Level == 2 && Catalog.HasBranches(s.Type);
                // Rank 9 on a turret with a second fork offers the second one here as well.
                bool two = s.Level == 8 && Catalog.HasSecondBranch(s.Type) && s.Branch > 0;
                // When the menu cannot open because it closed too recently, nothing is sent this
                // press.
                if (pick || two) {
                    if (Time.frameCount - PieceMenu.ClosedFrame > 1) {
                        PieceMenu.Instance.Open(id, !_building);
                    }

                    return;
                }
            }

            // Shift takes the right branch, otherwise the left.
            InstanceFinder.ClientManager.Broadcast(new PieceUpgradeRequest { Id = id, Branch = shift ? 2 : 1, FromLevel = LevelOf(id) });
            AskedUp(id);
        }

        public void DebugPressU(int id) { Upgrade(id, false); }
        /// <summary>
        /// Sums the repair cost of every damaged piece using this player's cost perks; pieces at
        /// full health add 0. Update uses it to skip a repair-all when the result is 0.
        /// </summary>
        public int ClientRepairAllCost { get { return _states.Values.Sum(s => s.Hp >= s.MaxHp ? 0 : Perks.MyCost(Perks.Repair(Catalog.RepairCost(s.Hp, s.MaxHp)))); } }

        /// <summary>
        /// Server repair-all with a per-player cooldown. Damaged pieces are repaired in order of
        /// lowest health fraction, so 10/100 is tried before 50/100. Each piece is paid separately:
        /// a piece the team cannot afford is counted as short and skipped, but a later, cheaper one
        /// can still be paid.
        /// </summary>
        void ServerRepairAll(Player who, int key) {
            if (_repairAllNext.TryGetValue(key, out float next) && Time.time < next) {
                return;
            }
            _repairAllNext[key] = Time.time + RepairAllCooldown;
            int fixedUp = 0, short_ = 0;
            // ToList takes a snapshot, so the loop can write repaired copies back into
            // _serverPieces while it runs.
            foreach (PieceState s in _serverPieces.Values.Where(x => x.Hp < x.MaxHp).OrderBy(x => (float) x.Hp / Mathf.Max(1, x.MaxHp)).ToList()) {
                if (!Siege.Instance.ServerTrySpend(Perks.Cost(Perks.Repair(Catalog.RepairCost(s.Hp, s.MaxHp)), who))) {
                    short_++;
                    continue;
                }

                // PieceState is a value type, so the repaired copy must be stored and broadcast to
                // take effect.
                PieceState fixedPiece = s;
                fixedPiece.Hp = fixedPiece.MaxHp;
                _serverPieces[fixedPiece.Id] = fixedPiece;
                InstanceFinder.ServerManager.Broadcast(fixedPiece);
                fixedUp++;
            }

            AutoTest.Count("repairs", fixedUp);
            // A partial result is announced over a full one. Nothing is announced when no piece
            // needed repair.
            if (short_ > 0) {
                Fx.Announce("repairAllPartial", short_);
            }
            else if (fixedUp > 0) {
                Fx.Announce("repairAllDone", fixedUp);
            }
        }

        // Holding H over a piece sinks it for RemoveTime, then asks the server to remove it.
        void UpdateRemoveHold(int id) {
            // Switching to another piece, or losing the held one, puts the old piece back at its
            // saved position and drops the hold progress.
            if (_removeId != 0) {
                if (id != _removeId || !_pieces.ContainsKey(_removeId)) {
                    if (_pieces.TryGetValue(_removeId, out GameObject dip) && dip) {
                        dip.transform.position = _removeHome; // take the dip off the piece
                    }

                    _removeId = 0;
                }
            }

            // With no target, nothing sinks and no ring is shown.
            if (id == 0 || !_pieces.TryGetValue(id, out GameObject go) || !go) {
                return;
            }

            // The first frame of a hold saves the piece's position so a cancel can restore it.
            if (_removeId == 0) {
                _removeId = id;
                _removeHold = 0f;
                _removeHome = go.transform.position;
            }

            _removeHold += Time.deltaTime;
            float f = Mathf.Clamp01(_removeHold / RemoveTime);
            // The piece sinks up to 0.35 units and jitters more as the hold progresses. At 0.3 s
            // of 0.6 s, f is 0.5 and the piece is 0.175 lower.
            go.transform.position = _removeHome + Vector3.down * 0.35f * f + UnityEngine.Random.insideUnitSphere * 0.05f * f;
            // OnPieceState fills _pieces and _states together, so an id found in _pieces also has
            // a state here.
            int back = RefundEstimate(_states[id]);
            Hud.Ring(f, L10n.T("removing", back), Hud.Bad);
            // At full hold the remove request is sent once and the hold state is cleared.
            if (f >= 1f) {
                InstanceFinder.ClientManager.Broadcast(new PieceRemoveRequest { Id = id });
                _removeId = 0;
            }
        }

        // Half of what the piece cost to build and upgrade.
        public static int RefundEstimate(PieceState s) {
            // Adds the build cost and the upgrade cost of every step from level 1 up to Level - 1,
            // then halves with integer division. A level-3 piece counts build + step 1 + step 2.
            // The server refunds half of what _spent recorded.
            int back = Perks.MyCost(Catalog.BuildCost(s.Type));
            for (int step = 1; step < s.Level; step++) {
                back += Perks.MyTowerUpgradeCost(Catalog.UpgradeCost(s.Type, step));
            }
            return back / 2;
        }

        public bool TryGetState(int id, out PieceState s) { return _states.TryGetValue(id, out s); }
        public void DebugRemoveHold(int id) { _debugHold = id; }
        /// <summary>
        /// Sets the card type before switching the mode, so the first ghost already uses it.
        /// </summary>
        public void DebugSetBuilding(bool on, PieceType type) {
            _type = type;
            SetBuilding(on);
        }
        public void StopBuilding() { SetBuilding(false); }
        /// <summary>
        /// Leaves build mode, drops any carried piece, destroys the ghost and resets its type so
        /// the next UpdateGhost builds a new one, then hides the cell outline and every build
        /// panel.
        /// </summary>
        public void ForceCloseUI() {
            SetBuilding(false);
            _moveId = 0;
            if (_ghost) {
                _ghost.SetActive(false);
                Destroy(_ghost);
                _ghost = null;
                _ghostType = (PieceType) 255;
            }

            HideCell();
            if (_cards) {
                _cards.gameObject.SetActive(false);
            }

            if (_infoBox) {
                _infoBox.gameObject.SetActive(false);
            }

            if (_warnBox) {
                _warnBox.gameObject.SetActive(false);
            }

            if (_lookBox) {
                _lookBox.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// When turning off, _moveFromWalkUp is cleared before EndMove, so EndMove does not call
        /// back into SetBuilding. Turning on holsters a drawn weapon; turning off hides the ghost
        /// and the cell outline.
        /// </summary>
        void SetBuilding(bool on) {
            if (!on) {
                _moveFromWalkUp = false;
                EndMove();
            }

            _building = on;
            // Mender rings show only in build mode.
            foreach (KeyValuePair<int, GameObject> kv in _pieces) {
                if (kv.Value && _states.TryGetValue(kv.Key, out PieceState s) && s.Type == PieceType.Mender) {
                    Transform ring = kv.Value.transform.Find("BubbleRing");
                    if (ring != null) {
                        ring.gameObject.SetActive(on);
                    }
                }
            }

            if (on && Weapons.Drawn) {
                Weapons.Instance.Holster(false);
            }
            if (!on && _ghost) {
                _ghost.SetActive(false);
            }
            if (!on) {
                HideCell();
            }
        }
        /// <summary>
        /// Placement at the aimed cell with no extra step.
        /// </summary>
        bool ComputePlacement(out Vector3 pos, out Quaternion rot) { return ComputePlacement(0, out pos, out rot); }
        /// <summary>
        /// The carried piece's type while moving, otherwise the selected card.
        /// </summary>
        PieceType GhostType { get { return _moveId != 0 && _states.TryGetValue(_moveId, out PieceState moving) ? moving.Type : _type; } }
        /// <summary>
        /// Finds the snap spot nearest the aim within 2.25 units horizontally (5.0625 squared). For
        /// each wall it tries the spot one cell beyond either end with the same rotation, and
        /// corner spots at either end on either face turned 90 degrees. For each floor it tries the
        /// four edge midpoints half a cell up. Only a closer candidate replaces pos and rot; with
        /// none, both are left as they were.
        /// </summary>
        bool TrySnapWall(Vector3 aim, ref Vector3 pos, ref Quaternion rot) {
            float best = 2.25f * 2.25f;
            bool found = false;
            foreach (PieceState s in _states.Values) {
                if (s.Type == PieceType.Wall) {
                    Quaternion q = Quaternion.Euler(0f, s.RotY, 0f);
                    Vector3 along = q * Vector3.right, normal = q * Vector3.forward;
                    for (int side = -1; side <= 1; side += 2) {
                        // A continuation keeps the wall's own height, so walls extend at the level
                        // they were built on.
                        Vector3 continued = s.Pos + along * (Cell * side);
                        float d0 = new Vector2(continued.x - aim.x, continued.z - aim.z).sqrMagnitude;
                        if (d0 < best) {
                            best = d0;
                            pos = continued;
                            rot = q;
                            found = true;
                        }

                        for (int sign = -1; sign <= 1; sign += 2) { // a corner: perpendicular to an existing one, on either side
                            // For a wall at (0, 1.5, 0) with RotY 0, along is +x and normal is +z,
                            // so side 1 and sign 1 give the corner (1.5, 1.5, 1.5) turned to 90
                            // degrees.
                            Vector3 corner = s.Pos + along * (Cell * 0.5f * side) + normal * (Cell * 0.5f * sign);
                            float d = new Vector2(corner.x - aim.x, corner.z - aim.z).sqrMagnitude;
                            if (d < best) {
                                best = d;
                                pos = corner;
                                rot = Quaternion.Euler(0f, s.RotY + 90f, 0f);
                                found = true;
                            }
                        }
                    }
                }
                else if (s.Type == PieceType.Floor) {
                    // Indices 0 and 1 are the edges offset in z, with a wall at rotation 0.
                    // Indices 2 and 3 are offset in x, with a wall turned 90 degrees.
                    for (int i = 0; i < 4; i++) {
                        bool ns = i < 2;
                        float along = (i % 2 == 0 ? -0.5f : 0.5f) * Cell;
                        Vector3 cont = s.Pos + (ns ? new Vector3(0f, 0f, along) : new Vector3(along, 0f, 0f));
                        cont.y = s.Pos.y + Cell * 0.5f;
                        float d = new Vector2(cont.x - aim.x, cont.z - aim.z).sqrMagnitude;
                        if (d < best) {
                            best = d;
                            pos = cont;
                            rot = Quaternion.Euler(0f, ns ? 0f : 90f, 0f);
                            found = true;
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Works out where the ghost goes. It casts against level and piece colliders, picks a grid
        /// cell and a base height, applies type rules, then wall snapping or free placement.
        /// Returns whether any surface was found; UpdateGhost treats false as invalid. A positive
        /// extend moves the cell that many cells further along the aim.
        /// </summary>
        bool ComputePlacement(int extend, out Vector3 pos, out Quaternion rot) {
            PieceType t = GhostType;
            Transform cam = GameInfo.CurCamera.transform;
            int mask = GameInfo.LevelLayer.value | (1 << PieceLayer);
            bool hit = Physics.Raycast(cam.position, cam.forward, out RaycastHit h, PlaceReach, mask, QueryTriggerInteraction.Ignore);
            Vector3 surface;
            float? supportY = null;
            PieceState? supportPiece = null;
            if (hit) {
                // The hit point is pulled 0.05 toward the camera so flooring lands on the near
                // side of the struck surface.
                surface = h.point - cam.forward * 0.05f;
                GameObject col = h.collider.attachedRigidbody ? h.collider.attachedRigidbody.gameObject : h.collider.gameObject;
                // Hitting a built piece makes its base the support height for stacking.
                if (_pieceIds.TryGetValue(col, out int sid) && _states.TryGetValue(sid, out PieceState s)) {
                    supportY = BaseOf(s);
                    supportPiece = s;
                }
            }
            else {
                Vector3 far = cam.position + cam.forward * PlaceReach;
                // When the aim misses, a ray drops from 3 units above the point at full reach. If
                // that also misses, the raw point is used and the result is false.
                hit = Physics.Raycast(far + Vector3.up * 3f, Vector3.down, out RaycastHit below, 30f, mask, QueryTriggerInteraction.Ignore);
                surface = hit ? below.point : far;
            }

            Vector3 look = cam.forward;
            look.y = 0f;
            // Yaw follows the dominant horizontal axis of the camera: +x gives 90, -x gives 270,
            // +z gives 0 and -z gives 180. A forward of (0.6, y, -0.8) is dominated by z and gives
            // 180, before flip and quarter turns.
            bool horiz = Mathf.Abs(look.x) >= Mathf.Abs(look.z);
            float yaw = horiz ? (look.x >= 0f ? 90f : 270f) : (look.z >= 0f ? 0f : 180f);
            if (_flip) {
                yaw += 180f;
            }

            yaw = Mathf.Repeat(yaw + _turns * 90f, 360f);
            int gx = Mathf.FloorToInt(surface.x / Cell), gz = Mathf.FloorToInt(surface.z / Cell);
            if (extend != 0) { // step the cell further out along the aim
                if (horiz) {
                    gx += look.x >= 0f ? extend : -extend;
                }
                else {
                    gz += look.z >= 0f ? extend : -extend;
                }
            }

            Vector3 cell = new Vector3((gx + 0.5f) * Cell, surface.y, (gz + 0.5f) * Cell);
            // On a support piece, the base snaps to whole cells above its base: supportY + Cell *
            // floor((surface.y - supportY + 0.25) / Cell). With support 0, a hit at 2.9 gives
            // floor(3.15 / 3) = 1 and a base of 3, while a hit at 1.2 gives a base of 0. Without
            // support, Loot.Ground is probed from 2.5 above the cell centre, falling back to the
            // surface height.
            float baseY = supportY.HasValue
                    ? supportY.Value + Cell * Mathf.Floor((surface.y - supportY.Value + 0.25f) / Cell)
                    : (Loot.Ground(cell + Vector3.up * 2.5f, 8f, out Vector3 g) ? g.y : surface.y);
            Vector3 p = new Vector3(cell.x, baseY, cell.z);
            // An unrotated ramp that is not aimed at a ramp turns toward the nearest floor or ramp
            // within 4.95 units horizontally. Pieces within about 0.45 units, that is 0.2 squared,
            // are ignored. A floor 3 units away in +x gives atan2(3, 0) = 90 degrees, so yaw
            // becomes 90. The base takes the floor's height or the other ramp's base.
            if (t == PieceType.Ramp && _turns == 0 && !FreePlace) {
                if (!supportPiece.HasValue || supportPiece.Value.Type != PieceType.Ramp) {
                    PieceState? landing = null;
                    float best = 4.95f * 4.95f;
                    foreach (PieceState s0 in _states.Values) {
                        if (s0.Type != PieceType.Floor && s0.Type != PieceType.Ramp) {
                            continue;
                        }
                        Vector3 d = s0.Pos - p;
                        d.y = 0f;
                        float mag = d.sqrMagnitude;
                        if (mag < best && mag > 0.2f) {
                            best = mag;
                            landing = s0;
                        }
                    }
                    if (landing.HasValue) {
                        Vector3 d = landing.Value.Pos - p;
                        d.y = 0f;
                        yaw = Mathf.Repeat(Mathf.Round(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg / 90f) * 90f, 360f);
                        baseY = landing.Value.Type == PieceType.Floor ? landing.Value.Pos.y : BaseOf(landing.Value);
                        p.y = baseY;
                    }
                }
            }
            switch (t) {
            case PieceType.Wall: {
                // A wall whose yaw runs along z (90 or 270) sits on an x edge of the cell; other
                // walls sit on a z edge. When the player stands in another cell, the edge nearer
                // the player is used; in the same cell, the look direction decides. With gx = 2
                // and px = 4, cx is 1 and the wall sits at x = 9. The wall is centred half a cell
                // above the base.
                Vector3 pl = Player.LocalPlayer.Transform.position;
                int px = Mathf.FloorToInt(pl.x / Cell), pz = Mathf.FloorToInt(pl.z / Cell);
                if (Mathf.Abs(Mathf.Sin(yaw * Mathf.Deg2Rad)) > 0.5f) { // snap to the cell edge on the player's side
                    int cx = (gx != px ? gx < px : look.x >= 0f) ? 1 : 0;
                    pos = new Vector3((gx + cx) * Cell, baseY + Cell * 0.5f, p.z);
                    // This branch always uses 90 degrees, so a yaw of 270 places the same wall as
                    // 90.
                    rot = Quaternion.Euler(0f, 90f, 0f);
                }
                else {
                    int cz = (gz != pz ? gz < pz : look.z >= 0f) ? 1 : 0;
                    pos = new Vector3(p.x, baseY + Cell * 0.5f, (gz + cz) * Cell);
                    rot = Quaternion.Euler(0f, yaw, 0f);
                }

                break;
            }
            case PieceType.Floor:
                pos = p;
                rot = Quaternion.identity;
                break;
            case PieceType.Ramp:
                // Aiming at a ramp with no quarter turns adds the next ramp in the flight. The new
                // ramp goes one cell along the old ramp's facing, one cell higher or lower, with
                // the same yaw. The player's offset along that facing picks the direction when it
                // exceeds 0.65 units; otherwise the look direction does.
                if (_turns == 0 && supportPiece.HasValue && supportPiece.Value.Type == PieceType.Ramp) {
                    PieceState low = supportPiece.Value;
                    float ly = low.RotY;
                    Vector3 side = new Vector3(Mathf.Sin(ly * Mathf.Deg2Rad), 0f, Mathf.Cos(ly * Mathf.Deg2Rad));
                    float h0 = Vector3.Dot(Player.LocalPlayer.Transform.position - low.Pos, side);
                    bool up = Mathf.Abs(h0) > 0.65f ? h0 < 0f : Vector3.Dot(look, side) >= 0f;
                    Vector3 u = up ? side : -side;
                    float top = BaseOf(low) + (up ? Cell : -Cell);
                    pos = new Vector3(low.Pos.x + u.x * Cell, top + Cell * 0.5f, low.Pos.z + u.z * Cell);
                    // The -45 degree pitch matches the rotation OnPieceState gives every ramp.
                    rot = Quaternion.Euler(-45f, ly, 0f);
                }
                else {
                    // A ramp is centred half a cell above its base.
                    pos = p + Vector3.up * Cell * 0.5f;
                    rot = Quaternion.Euler(-45f, yaw, 0f);
                }

                break;
            case PieceType.Spikes:
                pos = new Vector3(p.x, baseY, p.z);
                // Spikes drop a short ray from 4 units above to sit 0.07 above the surface
                // actually under them.
                if (Physics.Raycast(pos + Vector3.up * 4f, Vector3.down, out RaycastHit sd, 6f, mask, QueryTriggerInteraction.Ignore)) {
                    pos.y = sd.point.y + 0.07f;
                }

                rot = Quaternion.identity;
                break;
            default:
                pos = new Vector3(p.x, baseY, p.z);
                // Turrets and any other types rest exactly on the surface found by the same drop
                // and keep the yaw.
                if (Physics.Raycast(pos + Vector3.up * 4f, Vector3.down, out RaycastHit td, 6f, mask, QueryTriggerInteraction.Ignore)) {
                    pos.y = td.point.y;
                }

                rot = Quaternion.Euler(0f, yaw, 0f);
                break;
            }
            if (t == PieceType.Wall && !FreePlace && _turns == 0) { // line it up with what is built (unrotated walls only)
                TrySnapWall(surface, ref pos, ref rot);
            }

            if (hit && FreePlace) { // hold left Alt: free aim, resting on whatever the cursor is on
                float ground = baseY;
                if (Loot.Ground(new Vector3(surface.x, surface.y, surface.z) + Vector3.up * 2.5f, 8f, out Vector3 gp)) {
                    ground = gp.y;
                }
                pos.x = surface.x;
                pos.z = surface.z;
                pos.y = t == PieceType.Ramp || t == PieceType.Wall ? ground + Cell * 0.5f : t == PieceType.Spikes ? ground + 0.07f : ground;
            }
            // Returns the first ray's hit, or the drop ray's result when the first ray missed.
            return hit;
        }

        // Holding left Alt places freely, off the grid.
        static bool FreePlace {
            get { return Keyboard.current != null && Keyboard.current.leftAltKey.isPressed; }
        }
        // Where the bottom of a piece is: a wall or a ramp is centred on its level,
        // so its base is half a cell lower.
        static float BaseOf(PieceState s) {
            return s.Type == PieceType.Wall || s.Type == PieceType.Ramp ? s.Pos.y - Cell * 0.5f : s.Pos.y;
        }
        /// <summary>
        /// Only the same type, or two turrets, can clash. They clash when within 0.2 units
        /// horizontally (0.04 squared) and less than half a cell apart vertically. Floors at y 0
        /// and y 3 do not clash, so stacking is allowed, and a wall may share a spot with a floor.
        /// </summary>
        internal static bool Overlap(PieceType a, Vector3 pa, PieceType b, Vector3 pb) {
            if (!Clashes(a, b)) {
                return false;
            }
            if (new Vector2(pa.x - pb.x, pa.z - pb.z).sqrMagnitude >= 0.04f) {
                return false;
            }
            return Mathf.Abs(pa.y - pb.y) < Cell * 0.5f;
        }

        /// <summary>
        /// Delegates to FortressIsland.OnIsland with the value 27. It is false when no island
        /// instance exists.
        /// </summary>
        internal static bool AllowedAt(Vector3 pos) { return FortressIsland.Instance && FortressIsland.Instance.OnIsland(pos, 27f); }
        static bool Clashes(PieceType a, PieceType b) { return a == b || (Catalog.IsTurret(a) && Catalog.IsTurret(b)); }
        /// <summary>
        /// True if any known piece other than ignore overlaps the spot. Passing the carried id lets
        /// a piece be set back down where it stood.
        /// </summary>
        bool BlockedHere(Vector3 at, PieceType type, int ignore) {
            return _states.Values.Any(s => s.Id != ignore && Overlap(s.Type, s.Pos, type, at));
        }
        /// <summary>
        /// Rebuilds the ghost when its type changes, keeps it across scene loads, then places and
        /// tints it. When the spot is taken, the ghost tries the next cell along the aim. Only four
        /// checks give a message, in order: blueprint, round, island, coins. A taken spot, water or
        /// a missed aim turn the ghost red with no text.
        /// </summary>
        void UpdateGhost() {
            PieceType t = GhostType;
            if (!_ghost || _ghostType != t) {
                if (_ghost) {
                    Destroy(_ghost);
                }

                _ghost = CreatePieceVisual(t);
                _ghost.name = "FortressGhost";
                _ghostType = t;
                DontDestroyOnLoad(_ghost);
            }
            bool hit = ComputePlacement(out Vector3 p, out Quaternion q);
            if (!FreePlace && hit && BlockedHere(p, t, _moveId) && ComputePlacement(1, out Vector3 p2, out Quaternion q2) && !BlockedHere(p2, t, _moveId)) {
                p = p2; // pressing against a piece moves the ghost one cell further out
                q = q2;
            }
            // The spot counts as above water when its height plus one cell is over the water
            // level. With water at 0, a piece at y = -2 passes because 1 > 0.
            bool safe = p.y + Cell > WaterManager.GetWaterHeight(p);
            bool space = !BlockedHere(p, t, _moveId); // a ghost may settle where its own piece stands
            // Moving costs nothing. Otherwise coins must cover this player's build cost, or a
            // construction site must already stand at the spot.
            bool inRange = _moveId != 0 || Siege.Instance.ViewCoins >= Perks.MyCost(Catalog.BuildCost(t)) || Construction.Instance.SiteAt(p);
            bool onIsland = AllowedAt(p);
            bool allowed = _moveId != 0 || Loot.Instance.ClientVault.CanBuild(t);
            _blockReason = !allowed ? L10n.T("needBlueprint") : !Siege.Instance.ViewActive ? L10n.T("needRound") : !onIsland ? L10n.T("needIsland")
                    : !inRange ? L10n.T("needCoins") : "";
            _ghostValid = hit && safe && space && inRange && onIsland && allowed && Siege.Instance.ViewActive;
            _ghost.SetActive(true);
            _ghost.transform.SetPositionAndRotation(p, q);
            Color tint = _ghostValid ? new Color(0.3f, 0.6f, 1f) : new Color(0.9f, 0.2f, 0.2f);
            Models.Paint(_ghost, tint);

            if (FreePlace) {
                HideCell(); // the free aim is not a cell; no grid to show
                return;
            }
            DrawCell(p, tint);
        }

        // Four bars marking the 3x3 cell the aim is in, at the height the piece will have.
        void DrawCell(Vector3 at, Color c) {
            if (!_cellMat) {
                _cellMat = Models.Make(c, c);
            }
            Models.SetMatColor(_cellMat, c);
            PieceType t = GhostType;
            float baseY = t == PieceType.Wall || t == PieceType.Ramp ? at.y - Cell * 0.5f : at.y;
            // a wall marks the cell behind it, in the direction the aim looks
            Vector3 look = GameInfo.CurCamera.transform.forward;
            look.y = 0f;
            Vector3 c0 = t == PieceType.Wall ? at + look.normalized * Cell * 0.5f : at;
            Vector3 cell = new Vector3((Mathf.Floor(c0.x / Cell) + 0.5f) * Cell, baseY + 0.06f, (Mathf.Floor(c0.z / Cell) + 0.5f) * Cell);
            for (int i = 0; i < 4; i++) {
                // Each bar is created once, without a collider and without shadows, and kept
                // across scene loads.
                if (!_cellEdges[i]) {
                    GameObject b = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    Destroy(b.GetComponent<Collider>());
                    Renderer r = b.GetComponent<Renderer>();
                    r.sharedMaterial = _cellMat;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    DontDestroyOnLoad(b);
                    _cellEdges[i] = b.transform;
                }

                bool ns = i < 2;
                // Bars 0 and 1 are offset in z and span x; bars 2 and 3 are offset in x and span
                // z.
                float off = (i % 2 == 0 ? -0.5f : 0.5f) * Cell;
                _cellEdges[i].gameObject.SetActive(true);
                _cellEdges[i].position = cell + (ns ? new Vector3(0f, 0f, off) : new Vector3(off, 0f, 0f));
                _cellEdges[i].localScale = ns ? new Vector3(Cell, 0.04f, 0.07f) : new Vector3(0.07f, 0.04f, Cell);
            }
        }

        void HideCell() {
            foreach (Transform e in _cellEdges) {
                if (e) {
                    e.gameObject.SetActive(false);
                }
            }
        }

        // The piece's look without its collider, for the placement ghost.
        internal static GameObject CreatePieceVisual(PieceType t) {
            // The ghost uses layer 0 and a rig built with still set to true.
            GameObject go = CreatePieceObject(t, 0, true);
            Destroy(go.GetComponent<Collider>());
            return go;
        }

        /// <summary>
        /// Builds the bare object for a piece: a box collider sized by Catalog.Size, plus either a
        /// ConceptRig for turrets or a model for other types. A turret's box is raised by half its
        /// height so its bottom sits at the pivot.
        /// </summary>
        static GameObject CreatePieceObject(PieceType t, int layer, bool still = false) {
            Vector3 size = Catalog.Size(t);
            GameObject go = new GameObject("FortressPiece");
            go.layer = layer;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            if (Catalog.IsTurret(t)) {
                box.center = new Vector3(0f, size.y * 0.5f, 0f);
                ConceptRig.Make(go, t, still);
            }
            else {
                Models.Attach(t.ToString(), go.transform, size, default, true, false);
            }

            return go;
        }

        // Destroy is deferred to the end of the frame, so rename and hide it first:
        // a Find in the same frame must not see it again.
        static void Drop(Transform t) {
            if (!t) {
                return;
            }

            t.name = "_gone";
            t.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(t.gameObject);
        }

        // A flat plus made of two quads.
        static void CrossMark(Transform parent, float arm, float thick, Material m) {
            // Two thin quads crossing at the parent's origin, both with the shared material and no
            // collider.
            for (int i = 0; i < 2; i++) {
                GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.Destroy(quad.GetComponent<Collider>());
                quad.transform.SetParent(parent, false);
                quad.transform.localScale = i == 0 ? new Vector3(arm, 0.02f, thick) : new Vector3(thick, 0.02f, arm);
                quad.GetComponent<Renderer>().sharedMaterial = m;
            }
        }

        // The ground under a point, or the water if it is higher; built pieces and
        // the core do not count as ground.
        static Vector3 OnGround(Vector3 p) {
            // Starts from the water height so marks float on water. It keeps the highest hit among
            // all colliders in a 40-unit drop from 20 units above, skipping objects named like
            // pieces (OnPieceState names them "FortressPiece_...") or the core.
            float y = WaterManager.GetWaterHeight(p);
            foreach (RaycastHit h in Physics.RaycastAll(p + Vector3.up * 20f, Vector3.down, 40f,
                    (int) GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) {
                if (!h.collider.gameObject.name.StartsWith("FortressPiece") && h.collider.gameObject.name != "FortressCore") {
                    y = Mathf.Max(y, h.point.y);
                }
            }
            return new Vector3(p.x, y, p.z);
        }

        /// <summary>
        /// Rebuilds the range ring after dropping the old one. A Bubble gets a BubbleShell at its
        /// turret range and is not hidden here. A Mender gets four ground marks at its range,
        /// visible only in build mode at creation; SetBuilding toggles them later.
        /// </summary>
        static void SetBubbleRing(GameObject go, PieceType type, int level, int branch) {
            Drop(go.transform.Find("BubbleRing"));
            Transform ring = new GameObject("BubbleRing").transform;
            ring.SetParent(go.transform, false);
            float range = Catalog.Turret(type, level, branch).Range;
            if (type == PieceType.Bubble) {
                BubbleShell.Make(ring, range);
                return;
            }

            ring.gameObject.SetActive(Building);
            if (!_mendRimMat) {
                _mendRimMat = BossVfx.Wash(new Color(0.36f, 1f, 0.52f, 0.55f));
            }
            // The marks sit at 0, 90, 180 and 270 degrees. Each is snapped to the ground under it,
            // so marks on a slope stay visible.
            for (int i = 0; i < 4; i++) { // four cross marks on the ground around the mender
                Transform m = new GameObject("MendMark" + i).transform;
                m.SetParent(ring, false);
                float a = i * Mathf.PI * 0.5f;
                m.localPosition = new Vector3(Mathf.Cos(a) * range, 0.06f, Mathf.Sin(a) * range);
                m.localRotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f);
                m.position = OnGround(m.position) + Vector3.up * 0.06f;
                CrossMark(m, 0.42f, 0.16f, _mendRimMat);
            }
        }

        // Level look of a turret: the rig's own level parts plus the ring of lamps.
        static void SetTurretLook(GameObject go, PieceType type, int level, int branch, bool live) {
            Drop(go.transform.Find("LevelLook"));
            ConceptRig rig = go.GetComponent<ConceptRig>();
            if (rig) {
                rig.Set(level, branch, live);
            }

            Transform look = new GameObject("LevelLook").transform;
            look.SetParent(go.transform, false);
            if (!_collarMat) {
                _collarMat = Models.Make(new Color(0.24f, 0.26f, 0.3f), default); // dark steel (never emissive)
                _trimMat = Models.Make(new Color(1f, 0.78f, 0.3f), new Color(0.9f, 0.6f, 0.15f));
            }
            SetLamps(look, level);
        }

        /// <summary>
        /// Lamps lit equals Catalog.Beyond for the level, capped at Lamps.
        /// </summary>
        public static int LampsLit(int level) { return Mathf.Min(Lamps, Catalog.Beyond(level)); }

        /// <summary>
        /// Builds a turret's lamp ring under look. Sockets and bezels are shared meshes; bulbs come
        /// from the cache for this lit count, with the first lit positions glowing and the rest
        /// dim. The dim group is skipped when all are lit, and the glow and arc are skipped when
        /// none are.
        /// </summary>
        static void SetLamps(Transform look, int level) {
            int lit = LampsLit(level);
            List<Vector3> at = Enumerable.Range(0, Lamps).Select(LampAt).ToList();
            if (!_lampSockets) {
                _lampSockets = Combine("FortressLampSockets", WeaponFx.Cyl, at, new Vector3(0.2f, 0.06f, 0.2f));
            }
            if (!_lampBezels) {
                _lampBezels = Combine("FortressLampBezels", WeaponFx.Cyl, at.Select(p => p + Vector3.up * 0.06f), new Vector3(0.15f, 0.025f, 0.15f));
            }
            if (!LampMeshes.TryGetValue(lit, out (Mesh dim, Mesh lit) meshes)) {
                List<Vector3> bulbs = at.Select(p => p + Vector3.up * 0.14f).ToList();
                LampMeshes[lit] = meshes = (Combine("FortressLampsDim" + lit, WeaponFx.Ball, bulbs.Skip(lit), Vector3.one * 0.17f),
                        Combine("FortressLampsLit" + lit, WeaponFx.Ball, bulbs.Take(lit), Vector3.one * 0.17f));
            }

            WeaponFx.Piece(_lampSockets, _collarMat, look).name = "LampSockets";
            WeaponFx.Piece(_lampBezels, _trimMat, look).name = "LampBezels";
            if (lit < Lamps) {
                WeaponFx.Piece(meshes.dim, BossVfx.Solid(new Color(0.09f, 0.1f, 0.12f)), look).name = "LampsDim";
            }
            if (lit == 0) {
                return;
            }

            // Glow stage runs from amber at level 20 to near white at LampsWhite, with emission
            // from 5 to 8. At level 22, white is 0.4 and the emission is round(6.2) = 6.
            int stage = Mathf.Clamp(level, 20, LampsWhite);
            if (!LampGlows.TryGetValue(stage, out Material glow) || !glow) {
                float white = Mathf.InverseLerp(20f, LampsWhite, stage);
                LampGlows[stage] = glow = BossVfx.Glow(Color.Lerp(new Color(1f, 0.72f, 0.2f), new Color(1f, 0.97f, 0.9f), white),
                        Mathf.Round(5f + 3f * white));
            }

            WeaponFx.Piece(meshes.lit, glow, look).name = "LampsLit";
            if (!LampArcs.TryGetValue(lit, out Mesh arc)) {
                LampArcs[lit] = arc = LampArc(lit); // the band over the lit lamps
            }

            WeaponFx.Piece(arc, glow, look).name = "LampArc";
        }

        // A flat band over the lit part of the lamp ring.
        static Mesh LampArc(int lit) {
            // The band covers lit / Lamps of a circle centred on the back at angle PI, using about
            // 36 segments per full turn and at least one. The last term shifts the band by half a
            // lamp step for even counts. With 2 lit, the lamps sit at PI and PI - step, and (1/2 -
            // 2/2) = -1 moves the centre to PI - step / 2. For odd counts the term is 0.
            float sweep = Mathf.Clamp01(lit / (float) Lamps);
            int steps = Mathf.Max(1, Mathf.CeilToInt(36f * sweep));
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            for (int i = 0; i <= steps; i++) {
                float half = Mathf.PI + sweep * TAU * ((float) i / steps - 0.5f) + ((lit - 1) / 2 - lit / 2) * 0.5f * TAU / Lamps;
                float s = Mathf.Sin(half), c = Mathf.Cos(half);
                v.Add(new Vector3(s * 1.04f, 0.075f, c * 1.04f));
                v.Add(new Vector3(s * 1.14f, 0.075f, c * 1.14f));
            }
            // Each segment joins two inner and two outer vertices into two triangles.
            for (int i = 0; i < steps; i++) {
                int a = i * 2;
                t.AddRange(new[] { a, a + 1, a + 3, a, a + 3, a + 2 });
            }
            Mesh m = new Mesh { name = "FortressLampArc" + lit };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // Lamps alternate either side of the back, one step further round each pair.
        static Vector3 LampAt(int i) {
            // Lamp 0 sits at the back (angle PI). Lamp 1 is one step of TAU / Lamps to one side,
            // lamp 2 one step to the other side, lamp 3 two steps to the first side, and so on.
            int lap = (i + 1) / 2;
            float half = Mathf.PI + (i % 2 == 1 ? -1f : 1f) * lap * TAU / Lamps;
            return new Vector3(Mathf.Sin(half) * LampRing, 0f, Mathf.Cos(half) * LampRing);
        }

        // Every piece of one kind baked into a single mesh at the given spots and size.
        static Mesh Combine(string name, Mesh part, IEnumerable<Vector3> at, Vector3 size) {
            // With mergeSubMeshes set, the result has one submesh that a single material can draw.
            var m = new Mesh { name = name };
            m.CombineMeshes(at.Select(p => new CombineInstance { mesh = part,
                    transform = Matrix4x4.TRS(p, Quaternion.identity, size) }).ToArray(), true, true);
            return m;
        }

        // Gold studs for each rank beyond the base ones: in a row on walls, in a ring
        // on other parts.
        static void SetRankStuds(GameObject go, PieceType type, int level) {
            // At most 12 studs. On walls they form a row with 0.24-unit spacing centred on zero,
            // so 3 studs sit at -0.24, 0 and 0.24. On other types they go round a ring every 30
            // degrees at 0.42 of the piece size.
            Drop(go.transform.Find("RankStuds"));
            int beyond = Mathf.Min(12, Catalog.Beyond(level));
            if (beyond == 0 || Catalog.IsTurret(type)) {
                return; // turrets show their rank with lamps instead
            }

            Transform trim = new GameObject("RankStuds").transform;
            trim.SetParent(go.transform, false);
            if (!_studMat) {
                _studMat = Models.Make(new Color(1f, 0.82f, 0.32f), new Color(1f, 0.7f, 0.2f));
            }
            Vector3 size = Catalog.Size(type);
            for (int k = 0; k < beyond; k++) {
                GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Destroy(quad.GetComponent<Collider>());
                quad.transform.SetParent(trim, false);
                float angle = k * Mathf.PI * 2f / 12f;
                quad.transform.localPosition = type == PieceType.Wall
                        ? new Vector3((k - (beyond - 1) / 2f) * Cell * 0.08f, size.y * 0.5f + 0.07f, 0f)
                        : new Vector3(Mathf.Cos(angle) * size.x * 0.42f, size.y * 0.5f + 0.05f, Mathf.Sin(angle) * size.z * 0.42f);
                quad.transform.localScale = Vector3.one * 0.13f;
                // Every stud uses the shared gold material and has no collider.
                quad.transform.localRotation = Quaternion.Euler(45f, angle * Mathf.Rad2Deg, 45f); // diamonds, so a quad reads from any angle
                quad.GetComponent<Renderer>().sharedMaterial = _studMat;
            }
        }

        // Walls change their model with their level.
        static void SetWallModel(GameObject go, int level) {
            // Levels 1, 2 and 3 or more pick three models. When a child named after the wanted
            // model already exists, nothing changes.
            string name = level >= 3 ? "WallMetal" : level == 2 ? "WallStone" : "Wall";
            if (go.transform.Find(name + "Model")) {
                return;
            }

            // Every child is destroyed, rank studs included. OnPieceState calls SetRankStuds after
            // this, so the studs come back.
            foreach (Transform old in go.transform) {
                UnityEngine.Object.Destroy(old.gameObject);
            }
            Models.Attach(name, go.transform, Catalog.Size(PieceType.Wall), default, true, false);
        }

        /// <summary>
        /// Casts only against the piece layer. It maps the hit collider, or its rigidbody's object,
        /// to a piece id and records it as the look id. Ids with no received state give 0.
        /// </summary>
        void UpdateLookInfo(out int id, float reach) {
            id = 0;
            _lookId = 0;
            Transform cam = GameInfo.CurCamera.transform;
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit h, reach, 1 << PieceLayer, QueryTriggerInteraction.Ignore)) {
                return;
            }

            GameObject col = h.collider.attachedRigidbody ? h.collider.attachedRigidbody.gameObject : h.collider.gameObject;
            if (!_pieceIds.TryGetValue(col, out id) || !_states.TryGetValue(id, out PieceState s)) {
                id = 0;
                return;
            }

            // Turrets stand on their floor: where the floor is what was hit,
            // put the lookup on what is sitting on it.
            if (s.Type == PieceType.Floor || s.Type == PieceType.Ramp) {
                // A sphere of radius 1.1 centred 0.9 above the hit looks for a piece standing
                // there. The first one that is neither floor nor ramp wins; with none, the floor
                // or ramp itself stays the result.
                foreach (Collider c in Physics.OverlapSphere(h.point + Vector3.up * 0.9f, 1.1f, 1 << PieceLayer, QueryTriggerInteraction.Ignore)) {
                    GameObject go = c.attachedRigidbody ? c.attachedRigidbody.gameObject : c.gameObject;
                    if (!_pieceIds.TryGetValue(go, out int up) || !_states.TryGetValue(up, out PieceState above) || above.Type == PieceType.Floor || above.Type == PieceType.Ramp) {
                        continue;
                    }

                    id = up;
                    break;
                }
            }

            _lookId = id;
        }

        /// <summary>
        /// Walls take one of three names by level tier; other types use their type name as the text
        /// key.
        /// </summary>
        public static string PieceName(PieceType t, int level) {
            return t == PieceType.Wall ? L10n.T(level >= 3 ? "WallMetal" : level == 2 ? "WallStone" : "Wall") : L10n.T(t.ToString());
        }

        /// <summary>
        /// Builds every build-mode HUD element once and reports whether the HUD exists. It returns
        /// false until Hud.Font is ready, so LateUpdate keeps retrying. The card row is 13 * 98 +
        /// 12 * 8 + 22 = 1392 wide, with turret cards shifted 22 to the right to make room for the
        /// divider.
        /// </summary>
        bool EnsureBuildUi() {
            if (_cards) {
                return true;
            }
            if (!Hud.Font) {
                return false;
            }

            Transform root = Hud.Root;
            Vector2 mid = new Vector2(0.5f, 0.5f), top = new Vector2(0f, 1f);
            float rowW = BarOrder.Length * 98f + (BarOrder.Length - 1) * 8f + 22f;
            _cards = Hud.Node(root, "BuildCards", new Vector2(0.5f, 0f), new Vector2(0f, 128f), new Vector2(rowW, 120f));
            int battery = Array.FindIndex(BarOrder, Catalog.IsTurret);
            for (int i = 0; i < BarOrder.Length; i++) {
                PieceType t = BarOrder[i];
                Image card = Hud.Box(_cards, Vector2.zero, new Vector2(i * 106f + (Catalog.IsTurret(t) ? 22f : 0f), 0f), new Vector2(98f, 116f),
                        Hud.Panel, 14f, "Ui");
                Image marker = Hud.Box(card.transform, mid, Vector2.zero, new Vector2(98f, 116f), Hud.Accent, 14f, "Ui_outline");
                Image picture = Hud.Picture(card.transform, "Piece" + t, new Vector2(0.5f, 1f), new Vector2(0f, -5f), new Vector2(56f, 56f));
                // A card with a picture gets a short single-line name under it; without one, the
                // name fills the card and wraps.
                TextMeshProUGUI name = Hud.Label(card.transform, "", 15f, new Vector2(0.5f, 1f), new Vector2(0f, picture ? -62f : -8f), new Vector2(90f, picture ? 20f : 44f),
                        TextAlignmentOptions.Top, null, false, false);
                name.enableWordWrapping = !picture;
                name.enableAutoSizing = true;
                name.fontSizeMin = 11f;
                name.fontSizeMax = 15f;
                TextMeshProUGUI price = Hud.Label(card.transform, "", 20f, new Vector2(0.5f, 0f), new Vector2(0f, 6f), new Vector2(88f, 26f), TextAlignmentOptions.Bottom,
                        Hud.Gold, true, false);
                _card.Add((card, marker, picture, name, price));
            }

            // A thin divider between the building parts and the turrets.
            Hud.Box(_cards, Vector2.zero, new Vector2(battery * 106f - 8f + 15f, 14f), new Vector2(2f, 88f),
                    new Color(1f, 1f, 1f, 0.22f), 0f, "Ui", new Vector2(0.5f, 0f));
            _infoBox = Hud.Box(root, new Vector2(0.5f, 0f), new Vector2(0f, 262f), new Vector2(940f, InfoH), Hud.Panel, 16f);
            Transform info = _infoBox.transform;
            _infoPic = Hud.PictureSlot(info, new Vector2(0f, 0.5f), new Vector2(14f, 0f), new Vector2(92f, 92f));
            _infoName = Hud.Label(info, "", 24f, top, new Vector2(118f, -12f), new Vector2(330f, 30f), TextAlignmentOptions.MidlineLeft);
            _infoPrice = Hud.Label(info, "", 24f, top, new Vector2(440f, -12f), new Vector2(160f, 30f), TextAlignmentOptions.MidlineRight, Hud.Gold);
            _infoDesc = Hud.Label(info, "", 17f, top, new Vector2(118f, -46f), new Vector2(482f, 52f), TextAlignmentOptions.TopLeft, null, false, false);
            _infoDesc.enableAutoSizing = true;
            _infoDesc.fontSizeMin = 12f;
            _infoDesc.fontSizeMax = 17f;
            _infoStats = Hud.Label(info, "", 16f, top, new Vector2(118f, -102f), new Vector2(482f, 22f), TextAlignmentOptions.MidlineLeft, Hud.Muted, false, false);
            _infoLine = Hud.Box(info, top, new Vector2(620f, -14f), new Vector2(1f, 104f), new Color(1f, 1f, 1f, 0.12f),
                    0f, "Ui", top);
            _infoKeysA = Hud.Label(info, "", 15f, top, new Vector2(640f, -12f), new Vector2(LookH, 108f), TextAlignmentOptions.MidlineLeft, Hud.Muted, false, false);
            _infoKeysB = Hud.Label(info, "", 15f, top, new Vector2(800f, -12f), new Vector2(LookText, 108f), TextAlignmentOptions.MidlineLeft, Hud.Muted, false, false);
            foreach (TextMeshProUGUI lines in new[] { _infoKeysA, _infoKeysB }) {
                lines.enableWordWrapping = false;
                lines.lineSpacing = 30f;
            }

            // Values no real state can match, so the first InfoCard call draws.
            _infoDrawn = ((PieceType) 255, -1, -1);
            _warnBox = Hud.Box(root, new Vector2(0.5f, 0f), new Vector2(0f, 404f), new Vector2(400f, 42f),
                    new Color(0.45f, 0.08f, 0.06f, 0.85f), 21f);
            _warnText = Hud.Label(_warnBox.transform, "", 22f, mid, Vector2.zero, new Vector2(1200f, 42f));
            _lookBox = Hud.Box(root, mid, new Vector2(0f, -151f), new Vector2(620f, LookH), Hud.Panel, 16f);
            Transform look = _lookBox.transform;
            _lookPic = Hud.PictureSlot(look, new Vector2(0f, 0.5f), new Vector2(12f, 0f), new Vector2(108f, 108f));
            _lookName = Wide(Hud.Label(look, "", 25f, top, new Vector2(LookText, -11f), new Vector2(0f, 32f), TextAlignmentOptions.MidlineLeft), 120f);
            _lookLv = Hud.Label(look, "", 25f, new Vector2(1f, 1f), new Vector2(-18f, -11f), new Vector2(120f, 32f), TextAlignmentOptions.MidlineRight, Hud.Gold);
            _lookBar = Hud.Bar.Make(look, top, new Vector2(LookText, -55f), new Vector2(340f, 12f), Hud.Good, top);
            _lookHp = Hud.Label(look, "", 16f, top, new Vector2(482f, -49f), new Vector2(200f, 22f), TextAlignmentOptions.MidlineLeft, Hud.Muted, false, false);
            _lookUp = Wide(Hud.Label(look, "", 19f, top, new Vector2(LookText, -80f), new Vector2(0f, 28f), TextAlignmentOptions.MidlineLeft, null, false, false), 18f);
            _lookKeys = Wide(Hud.Label(look, "", 16f, top, new Vector2(LookText, -114f), new Vector2(0f, 24f), TextAlignmentOptions.MidlineLeft, Hud.Muted, false, false), 18f);
            return true;
        }

        /// <summary>
        /// Stretches the label to the parent's right edge. Its width becomes negative so the label
        /// spans from its own x to right units short of the edge.
        /// </summary>
        static TextMeshProUGUI Wide(TextMeshProUGUI t, float right) {
            RectTransform rt = t.rectTransform;
            rt.anchorMax = new Vector2(1f, 1f);
            rt.sizeDelta = new Vector2(-(rt.anchoredPosition.x + right), rt.sizeDelta.y);
            return t;
        }

        // Sizes a pill box to its text whenever the text changes.
        static void FitPill(Image box, TextMeshProUGUI t, string text, float pad = 48f) {
            // Unchanged text skips the measuring. Only the width follows the text; the height is
            // kept.
            if (t.text == text) {
                return;
            }

            t.text = text;
            box.rectTransform.sizeDelta = new Vector2(t.GetPreferredValues(text).x + pad, box.rectTransform.sizeDelta.y);
        }

        /// <summary>
        /// Health tags and the toast update every frame. Cards and the info box show only in build
        /// mode, the look card in build mode or walk-up, and the warning pill only in build mode.
        /// </summary>
        void LateUpdate() {
            HpTags();
            ToastTick();
            bool show = _building && EnsureBuildUi();
            bool look = !_building && _walkUp && EnsureBuildUi();
            if (_cards) {
                _cards.gameObject.SetActive(show);
                _infoBox.gameObject.SetActive(show);
            }
            if (!show && !look) {
                if (_warnBox) {
                    _warnBox.gameObject.SetActive(false);
                    _lookBox.gameObject.SetActive(false);
                }

                return;
            }
            if (look) { // walking up shows no placement warning
                _warnBox.gameObject.SetActive(false);
            }
            else {
                BuildCards();
            }

            LookCard();
        }

        /// <summary>
        /// The selected card is raised 10 units, outlined and bold. A locked colour is applied
        /// after the selection colour, so a locked card looks locked even when selected. The price
        /// turns red when coins fall short and shows a locked label instead of a cost.
        /// </summary>
        void BuildCards() {
            int coins = Siege.Instance.ViewCoins;
            for (int i = 0; i < _card.Count; i++) {
                PieceType t = BarOrder[i];
                (Image card, Image marker, Image picture, TextMeshProUGUI name, TextMeshProUGUI price) = _card[i];
                int cost = Perks.MyCost(Catalog.BuildCost(t));
                bool locked = !Loot.Instance.ClientVault.CanBuild(t);
                bool sel = t == _type;
                bool enough = coins >= cost && !locked;
                marker.gameObject.SetActive(sel);
                card.color = sel ? new Color(0.22f, 0.16f, 0.07f, 0.92f) : Hud.Panel;
                card.rectTransform.anchoredPosition = new Vector2(card.rectTransform.anchoredPosition.x, sel ? 10f : 0f);
                name.text = PieceName(t, 1);
                name.color = enough ? Hud.Ink : Hud.Muted;
                name.fontStyle = sel ? FontStyles.Bold : FontStyles.Normal;
                price.text = locked ? L10n.T("cardLocked") : "$" + cost;
                price.color = locked ? Hud.Muted : enough ? Hud.Gold : Hud.Bad;
                card.color = locked ? new Color(0.05f, 0.06f, 0.08f, 0.55f) : card.color;
                if (picture) {
                    picture.color = locked ? new Color(0.3f, 0.3f, 0.3f, 0.45f) : enough ? Color.white : new Color(1f, 1f, 1f, 0.55f);
                }
            }

            InfoCard(coins);
            // The warning pill is shown whenever UpdateGhost left a block reason.
            bool shown = _blockReason.Length > 0;
            _warnBox.gameObject.SetActive(shown);
            if (shown) {
                FitPill(_warnBox, _warnText, _blockReason);
            }
        }

        /// <summary>
        /// Redraws only when type, carried id or coins change. While carrying, the card shows the
        /// carried piece, its level and the move keys, with no key columns. Otherwise it shows
        /// price, description, level-1 stats and two key columns. The box width is then 640 + wA +
        /// 28 + wB + 22; without columns it is 620.
        /// </summary>
        void InfoCard(int coins) {
            var drawn = (_type, _moveId, coins);
            if (drawn == _infoDrawn) {
                return;
            }

            _infoDrawn = drawn;
            string keysA = "", keysB = "";
            if (_moveId != 0 && _states.TryGetValue(_moveId, out PieceState carried)) {
                Hud.ShowPicture(_infoPic, PieceMenu.PictureOf(carried));
                _infoName.text = PieceName(carried.Type, carried.Level) + "  " + PieceMenu.Paint(PieceMenu.Lv(carried.Level), Hud.Gold);
                _infoPrice.text = "";
                _infoDesc.text = Hud.Keys(L10n.T("moveKeys"));
                _infoStats.text = "";
            }
            else {
                int cost = Perks.MyCost(Catalog.BuildCost(_type));
                Hud.ShowPicture(_infoPic, "Piece" + _type);
                _infoName.text = PieceName(_type, 1);
                _infoPrice.text = "$" + cost;
                _infoPrice.color = coins >= cost ? Hud.Gold : Hud.Bad;
                _infoDesc.text = L10n.T("pieceDesc" + _type);
                // Only Type, Level and MaxHp are set, which is what the stat rows for a fresh
                // piece need here.
                PieceState fresh = new PieceState { Type = _type, Level = 1, MaxHp = Perks.MaxHp(_type, 1) };
                _infoStats.text = String.Join("\u3000", PieceMenu.Rows(fresh, 1, 0).Select(r => r.label + " " + r.from));
                keysA = Hud.Keys(L10n.T("buildKeysA"));
                keysB = Hud.Keys(L10n.T("buildKeysB"));
            }
            _infoKeysA.text = keysA;
            _infoKeysB.text = keysB;
            bool split = keysA.Length > 0;
            _infoLine.gameObject.SetActive(split);
            float far = Mathf.Infinity;
            float wA = split ? _infoKeysA.GetPreferredValues(keysA, far, far).x : 0f;
            float wB = split ? _infoKeysB.GetPreferredValues(keysB, far, far).x : 0f;
            _infoKeysA.rectTransform.sizeDelta = new Vector2(wA + 4f, 108f);
            _infoKeysB.rectTransform.anchoredPosition = new Vector2(640f + wA + 28f, -12f);
            _infoKeysB.rectTransform.sizeDelta = new Vector2(wB + 4f, 108f);
            _infoBox.rectTransform.sizeDelta = new Vector2(split ? 640f + wA + 28f + wB + 22f : 620f, InfoH);
        }

        /// <summary>
        /// Hides the card and resets its cache when no known piece is aimed at. Otherwise it
        /// redraws only when id, level, branch, health, max or coins change. The width is the
        /// largest of the title plus 120 (room for the level label), the upgrade line and the key
        /// line, and at least 560.
        /// </summary>
        void LookCard() {
            if (_lookId == 0 || !_states.TryGetValue(_lookId, out PieceState s)) {
                _lookBox.gameObject.SetActive(false);
                _lookDrawn = default;
                return;
            }
            _lookBox.gameObject.SetActive(true);
            int coins = Siege.Instance ? Siege.Instance.ViewCoins : 0;
            var look = (s.Id, s.Level, s.Branch, s.Hp, s.MaxHp, coins);
            if (look == _lookDrawn) {
                return;
            }

            _lookDrawn = look;
            string title = PieceName(s.Type, s.Level)
                    + (s.Branch > 0 ? "  " + PieceMenu.Chip(PieceMenu.Tag(s.Branch) + " " + Catalog.BranchName(s.Type, s.Branch), Hud.Accent, 68) : "");
            string up = Hud.Keys(UpLine(s, coins)), keys = Hud.Keys(KeysLine(s));
            _lookName.fontSize = 25f;
            _lookUp.fontSize = 19f;
            _lookKeys.fontSize = 16f;
            _lookName.text = title;
            _lookUp.text = up;
            _lookKeys.text = keys;
            _lookLv.text = PieceMenu.Lv(s.Level);
            float frac = s.MaxHp > 0 ? (float) s.Hp / s.MaxHp : 1f;
            _lookBar.Set(frac, Hud.HealthColor(frac));
            _lookHp.text = s.Hp + " / " + s.MaxHp;
            Hud.ShowPicture(_lookPic, PieceMenu.PictureOf(s));
            float far = Mathf.Infinity;
            float w = Mathf.Max(_lookName.GetPreferredValues(title, far, far).x + 120f, _lookUp.GetPreferredValues(up, far, far).x,
                    _lookKeys.GetPreferredValues(keys, far, far).x);
            _lookBox.rectTransform.sizeDelta = new Vector2(Mathf.Max(560f, LookText + w + 22f), LookH);
        }

        /// <summary>
        /// Describes the next U press: a branch choice at level 2, the second fork at level 8, or
        /// the next level with either its perk or a stat change. The damage row is preferred,
        /// falling back to the first row. When coins fall short, the shortfall is shown with the
        /// cost.
        /// </summary>
        static string UpLine(PieceState s, int coins) {
            int cost = Perks.MyTowerUpgradeCost(Catalog.UpgradeCost(s.Type, s.Level));
            string money = coins >= cost ? PieceMenu.Paint("$" + cost, Hud.Gold) : PieceMenu.Paint(L10n.T("lookShort", cost, cost - coins), Hud.Bad);
            if (Catalog.HasBranches(s.Type) && s.Level == 2) {
                return L10n.T("lookBranch", Catalog.BranchName(s.Type, 1), Catalog.BranchName(s.Type, 2)) + "\u3000" + money;
            }

            if (Catalog.HasSecondBranch(s.Type) && s.Level == 8 && s.Branch > 0) {
                int first = Catalog.FirstOf(s.Branch);
                return L10n.T("lookSplit", Catalog.BranchName(s.Type, Catalog.BranchCode(first, 1)), Catalog.BranchName(s.Type, Catalog.BranchCode(first, 2))) + "\u3000" + money;
            }

            string prefix = L10n.T("lookUpgrade", PieceMenu.Lv(s.Level + 1)) + "\u3000" + money + "\u3000";
            string perk = PieceMenu.PerkAt(s.Type, s.Level + 1, s.Branch);
            if (perk != null) {
                return prefix + PieceMenu.Paint("· ★ " + L10n.T("lookPerk", perk), Hud.Gold);
            }

            var rows = PieceMenu.Rows(s, s.Level + 1, s.Branch);
            var row = rows.Find(x => x.label == L10n.T("statDamage"));
            if (row.label == null) {
                row = rows[0];
            }

            return prefix + PieceMenu.Paint("· " + row.label + " " + row.from + " →", Hud.Muted) + " <b>" + PieceMenu.Paint(row.to, Hud.Good) + "</b>";
        }

        static string KeysLine(PieceState s) {
            // The repair hint and its cost appear only while the piece is damaged.
            return L10n.T("lookDetails") + (s.Hp < s.MaxHp ? "\u3000" + L10n.T("repairHint", Perks.MyCost(Perks.Repair(Catalog.RepairCost(s.Hp, s.MaxHp)))) : "")
                    + "\u3000" + L10n.T("moveHint") + "\u3000" + L10n.T("removeHint");
        }

        // Small rank and health tags over damaged or guarded turrets in view, from a
        // pool so tags are reused rather than made per piece.
        void HpTags() {
            // Tags whose objects were destroyed are dropped from the pool first.
            _hpTags.RemoveAll(t => !t.Root);
            Camera cam = GameInfo.CurCamera;
            int used = 0;
            if (cam && Hud.Font && !Hud.ModalOpen && !PieceMenu.IsOpen && Siege.Instance && Siege.Instance.ViewActive) {
                Vector3 eye = cam.transform.position;
                int skip = _lookBox && _lookBox.gameObject.activeSelf ? _lookId : 0; // the look card already shows this one
                foreach (KeyValuePair<int, PieceState> entry in _states) {
                    PieceState s = entry.Value;
                    // Only turrets that are damaged or hold guard get a tag, and never the piece
                    // the look card already shows.
                    if ((s.Hp >= s.MaxHp && s.Guard <= 0) || s.Id == skip || !Catalog.IsTurret(s.Type)) {
                        continue;
                    }

                    Vector3 point = s.Pos + Vector3.up * (Catalog.MuzzleHeight(s.Type, s.Level) + 0.8f);
                    float range = Vector3.Distance(eye, point);
                    if (range > TagFar) {
                        continue;
                    }

                    Vector3 at = cam.WorldToViewportPoint(point);
                    // Points behind the camera or outside the viewport get no tag.
                    if (at.z <= 0f || at.x < 0f || at.x > 1f || at.y < 0f || at.y > 1f) {
                        continue;
                    }

                    HpTag tag = used < _hpTags.Count ? _hpTags[used] : NewHpTag();
                    used++;
                    if (!tag.Root.gameObject.activeSelf) {
                        tag.Root.gameObject.SetActive(true);
                    }

                    tag.Root.anchorMin = tag.Root.anchorMax = new Vector2(at.x, at.y);
                    // Scale falls from 1 at 10 units to 0.75 at TagFar, and alpha from 1 at
                    // TagFull to 0 at TagFar. At 45 units, alpha is 0.5.
                    tag.Root.localScale = Vector3.one * Mathf.Lerp(1f, 0.75f, Mathf.InverseLerp(10f, TagFar, range));
                    tag.Group.alpha = Mathf.InverseLerp(TagFar, TagFull, range);
                    // The level text is only re-measured when the level changes. The back plate is
                    // 8 + text + 6 + 40 (bar) + 8 wide.
                    if (tag.Level != s.Level) {
                        tag.Level = s.Level;
                        tag.Lv.text = PieceMenu.Lv(s.Level);
                        float w = tag.Lv.GetPreferredValues(tag.Lv.text).x;
                        tag.Lv.rectTransform.sizeDelta = new Vector2(w + 2f, 20f);
                        tag.Back.rectTransform.sizeDelta = new Vector2(8f + w + 6f + 40f + 8f, 22f);
                    }

                    float frac = s.MaxHp > 0 ? (float) s.Hp / s.MaxHp : 1f;
                    tag.Bar.Set(frac, Hud.HealthColor(frac));
                    if (tag.Guard.Back.gameObject.activeSelf != s.Guard > 0) {
                        tag.Guard.Back.gameObject.SetActive(s.Guard > 0);
                    }

                    if (s.Guard > 0) {
                        // The guard bar shows guard as a share of the cap for this max health;
                        // Max(1, …) avoids dividing by zero.
                        tag.Guard.Set((float) s.Guard / Mathf.Max(1, Catalog.GuardCap(s.MaxHp)));
                    }
                }
            }

            // Pool entries not used this frame are hidden rather than destroyed.
            for (int i = used; i < _hpTags.Count; i++) {
                if (_hpTags[i].Root.gameObject.activeSelf) {
                    _hpTags[i].Root.gameObject.SetActive(false);
                }
            }
        }

        HpTag NewHpTag() {
            Vector2 mid = new Vector2(0.5f, 0.5f);
            // Level starts at -1 so the first use always writes the level text.
            var tag = new HpTag { Root = Hud.Node(Hud.Root, "TurretHpTag", mid, Vector2.zero, new Vector2(10f, 10f)), Level = -1 };
            // Placed first among the HUD's children so it draws behind the other panels. Its
            // CanvasGroup does not block clicks.
            tag.Root.SetAsFirstSibling();
            tag.Group = tag.Root.gameObject.AddComponent<CanvasGroup>();
            tag.Group.blocksRaycasts = false;
            tag.Back = Hud.Box(tag.Root, mid, Vector2.zero, new Vector2(100f, 22f), new Color(0.07f, 0.09f, 0.12f, 0.8f), 11f, "Ui");
            tag.Lv = Hud.Label(tag.Back.transform, "", 13f, new Vector2(0f, 0.5f), new Vector2(8f, 0f), new Vector2(40f, 20f),
                    TextAlignmentOptions.MidlineLeft, Hud.Gold, true, false, new Vector2(0f, 0.5f));
            tag.Bar = Hud.Bar.Make(tag.Back.transform, new Vector2(1f, 0.5f), new Vector2(-8f, 0f), new Vector2(40f, 7f), Hud.Good, new Vector2(1f, 0.5f));
            tag.Guard = Hud.Bar.Make(tag.Back.transform, new Vector2(1f, 0.5f), new Vector2(-8f, -6.5f), new Vector2(40f, 3f), Hud.GuardColor, new Vector2(1f, 0.5f));
            tag.Guard.Back.gameObject.SetActive(false);
            _hpTags.Add(tag);
            return tag;
        }

        /// <summary>
        /// Records when this player asked for an upgrade. OnPieceState toasts only if the new level
        /// arrives within 5 s.
        /// </summary>
        internal void AskedUp(int id) { _askedUp[id] = Time.time; }

        // A short banner after an upgrade this player asked for.
        void UpToast(PieceState was, PieceState s) {
            if (!Hud.Font) {
                return;
            }

            if (!_toast) {
                _toast = Hud.Box(Hud.Root, new Vector2(0.5f, 0.5f), new Vector2(0f, -46f), new Vector2(400f, 52f), Hud.Panel, 26f);
                _toastGroup = _toast.gameObject.AddComponent<CanvasGroup>();
                _toastGroup.blocksRaycasts = false;
                _toastPic = Hud.PictureSlot(_toast.transform, new Vector2(0f, 0.5f), new Vector2(8f, 0f), new Vector2(44f, 44f));
                _toastText = Hud.Label(_toast.transform, "", 22f, new Vector2(0f, 0.5f), new Vector2(60f, 0f), new Vector2(1200f, 40f),
                        TextAlignmentOptions.MidlineLeft, null, true, false, new Vector2(0f, 0.5f));
            }

            string name = PieceName(s.Type, s.Level);
            string lv = PieceMenu.Paint(PieceMenu.Lv(s.Level), Hud.Gold);
            // A newly taken non-zero branch gets the branch text; otherwise a plain level-up line.
            // Perks are searched from the new level down to just above the old one, and only the
            // first found, the highest, is added.
            string text = s.Branch != was.Branch && s.Branch > 0
                    ? L10n.T("toastBranch", name, PieceMenu.Chip(PieceMenu.Tag(s.Branch) + " " + Catalog.BranchName(s.Type, s.Branch), Hud.Accent, 85)) + "\u3000" + lv
                    : L10n.T("toastUp", name, lv);
            for (int level = s.Level; level > was.Level; level--) {
                string perk = PieceMenu.PerkAt(s.Type, level, s.Branch);
                if (perk != null) {
                    text += "\u3000" + PieceMenu.Paint("★ " + L10n.T("lookPerk", perk), Hud.Gold);
                    break;
                }
            }

            _toastText.fontSize = 22f;
            _toastText.text = text;
            Hud.ShowPicture(_toastPic, PieceMenu.PictureOf(s));
            float far = Mathf.Infinity;
            _toast.rectTransform.sizeDelta = new Vector2(_toastText.GetPreferredValues(text, far, far).x + 60f + 26f, 52f);
            _toastAt = Time.time;
        }

        /// <summary>
        /// The toast stays for ToastFor seconds and fades over the last 0.4 s. It grows from 0.85
        /// to full size over the first 0.12 s. At age 2.2, alpha is 0.2 / 0.4 = 0.5.
        /// </summary>
        void ToastTick() {
            if (!_toast) {
                return;
            }

            float age = Time.time - _toastAt;
            bool show = age < ToastFor;
            if (_toast.gameObject.activeSelf != show) {
                _toast.gameObject.SetActive(show);
            }
            if (!show) {
                return;
            }

            _toastGroup.alpha = Mathf.Clamp01((ToastFor - age) / 0.4f);
            _toast.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.85f, 1f, age / 0.12f);
        }

        /// <summary>
        /// Registers the four server request handlers, each wrapped by Net.Safe and accepted only
        /// from authenticated clients, plus the client state handler. When the server starts, the
        /// server table and spend records are cleared. When the client starts, local objects are
        /// cleared. A client that finishes loading receives every piece.
        /// </summary>
        void EnsureRegistered() {
            NetworkManager nm = InstanceFinder.NetworkManager;
            if (!nm || nm == _registeredOn) {
                return;
            }

            _registeredOn = nm;
            nm.ServerManager.RegisterBroadcast<PiecePlaceRequest>(Net.Safe<PiecePlaceRequest>(OnPlaceRequest), true);
            nm.ServerManager.RegisterBroadcast<PieceRemoveRequest>(Net.Safe<PieceRemoveRequest>(OnRemoveRequest), true);
            nm.ServerManager.RegisterBroadcast<PieceUpgradeRequest>(Net.Safe<PieceUpgradeRequest>(OnUpgradeRequest), true);
            // The move handler's bool result is dropped because broadcast handlers return nothing.
            nm.ServerManager.RegisterBroadcast<PieceMoveRequest>(Net.Safe<PieceMoveRequest>((c, r, ch) => { OnMoveRequest(c, r, ch); }), true);
            nm.ClientManager.RegisterBroadcast<PieceState>(OnPieceState);
            nm.SceneManager.OnClientLoadedStartScenes += OnClientLoaded;
            nm.ServerManager.OnServerConnectionState += a => {
                if (a.ConnectionState == LocalConnectionState.Starting) {
                    _serverPieces.Clear();
                    _spent.Clear();
                }
            };
            nm.ClientManager.OnClientConnectionState += a => {
                if (a.ConnectionState == LocalConnectionState.Starting) {
                    ClearLocalPieces();
                }
            };
            Log.LogInfo("Build system registered on NetworkManager.");
        }

        /// <summary>
        /// Maps the sender to its player; with none, -1 is passed and ServerPlace falls back to the
        /// local player as owner. A prepaid of -1 means the cost is charged now.
        /// </summary>
        void OnPlaceRequest(NetworkConnection conn, PiecePlaceRequest req, Channel ch) {
            Player who = PlayerManager.Players.FirstOrDefault(p => p && p.Owner == conn);
            ServerPlace(req.Type, req.Pos, req.RotY, who ? who.ObjectId : -1, -1);
        }

        public int OwnerOf(int pieceId) { return _owner.TryGetValue(pieceId, out int owner) ? owner : -1; }

        /// <summary>
        /// A placement needs an active round, a spot on the island, the team vault's blueprint and
        /// no clashing piece.
        /// </summary>
        public bool ServerCanPlace(PieceType type, Vector3 pos) {
            return Siege.Instance.ServerActive && AllowedAt(pos) && Loot.Instance.Vault.CanBuild(type)
                    && !_serverPieces.Values.Any(p => Overlap(p.Type, p.Pos, type, pos));
        }

        /// <summary>
        /// A prepaid value of 0 or more skips the charge and is recorded as the spend. Otherwise
        /// the owner's perked build cost is charged and placement fails if it cannot be paid. New
        /// pieces start at level 1 with full health under a fresh increasing id.
        /// </summary>
        public bool ServerPlace(PieceType type, Vector3 pos, float rotY, int ownerId = -1, int prepaid = -1) {
            if (!ServerCanPlace(type, pos)) {
                return false;
            }

            if (ownerId < 0 && Player.LocalPlayer) {
                ownerId = Player.LocalPlayer.ObjectId;
            }

            int cost = prepaid >= 0 ? prepaid : Perks.Cost(Catalog.BuildCost(type), PlayerManager.Players.FirstOrDefault(p => p && p.ObjectId == ownerId));
            if (prepaid < 0 && !Siege.Instance.ServerTrySpend(cost)) {
                return false;
            }

            int hp = Perks.MaxHp(type, 1);
            PieceState s = new PieceState { Id = _nextId++, Type = type, Pos = pos, RotY = rotY, Hp = hp, MaxHp = hp, Level = 1 };
            _serverPieces[s.Id] = s;
            _spent[s.Id] = Siege.Instance.ServerActive ? cost : 0;
            InstanceFinder.ServerManager.Broadcast(s);
            RoundBuilt++;
            _owner[s.Id] = ownerId;
            Stats.Built(ownerId);
            AutoTest.Count("placed_" + type, 1);
            return true;
        }

        /// <summary>
        /// Fills FromLevel from the server's current level, so the stale-press check passes. An
        /// unknown id gives 0 and the handler then returns.
        /// </summary>
        public void ServerUpgrade(int id, int branch, bool repair = false) {
            OnUpgradeRequest(null, new PieceUpgradeRequest {
                Id = id, Branch = branch, Repair = repair, FromLevel = _serverPieces.TryGetValue(id, out PieceState s) ? s.Level : 0
            }, Channel.Reliable);
        }

        public int LevelOf(int id) { return _states.TryGetValue(id, out PieceState s) ? s.Level : 0; }

        /// <summary>
        /// A null connection means a direct server call acting for the local player. Id -1 with
        /// Repair repairs everything. Repair restores full health for a paid cost. Any other
        /// request must match the current level. BranchOnly picks the second fork without paying. A
        /// normal upgrade pays, raises the level, sets branches at levels 3 and 9, and grows health
        /// by the increase in max health.
        /// </summary>
        void OnUpgradeRequest(NetworkConnection conn, PieceUpgradeRequest req, Channel ch) {
            Player who = conn == null ? Player.LocalPlayer : PlayerManager.Players.FirstOrDefault(p => p && p.Owner == conn);
            if (req.Repair && req.Id == -1) {
                ServerRepairAll(who, who ? who.ObjectId : 0);
                return;
            }

            if (!_serverPieces.TryGetValue(req.Id, out PieceState s)) {
                return;
            }

            if (req.Repair) {
                if (s.Hp >= s.MaxHp || !Siege.Instance.ServerTrySpend(Perks.Cost(Perks.Repair(Catalog.RepairCost(s.Hp, s.MaxHp)), who))) {
                    return;
                }

                s.Hp = s.MaxHp;
                _serverPieces[s.Id] = s;
                InstanceFinder.ServerManager.Broadcast(s);
                AutoTest.Count("repairs", 1);
                return;
            }

            if (req.FromLevel != s.Level) {
                return; // a stale tap for a level the piece has already left
            }

            if (req.BranchOnly) {
                // The free second-fork pick needs level 9 or more, a type with a second fork, no
                // second choice yet (branch 2 or less), a requested code of 3 or more, and the
                // same first branch as the piece already has.
                if (s.Level < 9 || !Catalog.HasSecondBranch(s.Type) || s.Branch > 2 || req.Branch < 3
                        || (s.Branch > 0 && Catalog.FirstOf(req.Branch) != Catalog.FirstOf(s.Branch))) {
                    return;
                }

                s.Branch = Catalog.BranchCode(s.Branch > 0 ? Catalog.FirstOf(s.Branch) : Catalog.FirstOf(req.Branch), Catalog.SecondOf(req.Branch));
                _serverPieces[s.Id] = s;
                InstanceFinder.ServerManager.Broadcast(s);
                AutoTest.Count("second_branch", 1);
                return;
            }

            int cost = Perks.TowerUpgradeCost(Catalog.UpgradeCost(s.Type, s.Level), who);
            if (!Siege.Instance.ServerTrySpend(cost)) {
                return;
            }

            if (Siege.Instance.ServerActive) {
                _spent[s.Id] += cost;
            }

            // Level 3 fixes the first branch, 2 if asked for and otherwise 1. Level 9 adds the
            // second fork only when the request carries a code of 3 or more.
            s.Level++;
            if (s.Level == 3 && Catalog.HasBranches(s.Type)) {
                s.Branch = req.Branch == 2 ? 2 : 1;
            }
            else if (s.Level == 9 && Catalog.HasSecondBranch(s.Type) && req.Branch >= 3) {
                s.Branch = Catalog.BranchCode(s.Branch > 0 ? Catalog.FirstOf(s.Branch) : Catalog.FirstOf(req.Branch), Catalog.SecondOf(req.Branch));
            }

            int max = Perks.MaxHp(s.Type, s.Level);
            // Damage taken is kept across the upgrade: 60/100 with a new max of 150 becomes
            // 110/150.
            s.Hp += max - s.MaxHp;
            s.MaxHp = max;
            _serverPieces[s.Id] = s;
            InstanceFinder.ServerManager.Broadcast(s);
        }

        /// <summary>
        /// Moves are free. They need an active round and a finite position on the island that
        /// clashes with no other piece. Any NaN component makes the sum NaN.
        /// </summary>
        bool OnMoveRequest(NetworkConnection conn, PieceMoveRequest req, Channel ch) {
            if (!_serverPieces.TryGetValue(req.Id, out PieceState s) || !Siege.Instance.ServerActive) {
                return false;
            }

            if (float.IsNaN(req.Pos.x + req.Pos.y + req.Pos.z) || !AllowedAt(req.Pos)) {
                return false;
            }

            PieceState moving = s;
            if (_serverPieces.Values.Any(p => p.Id != moving.Id && Overlap(p.Type, p.Pos, moving.Type, req.Pos))) {
                return false;
            }

            s.Pos = req.Pos;
            s.RotY = req.RotY;
            _serverPieces[s.Id] = s;
            InstanceFinder.ServerManager.Broadcast(s);
            AutoTest.Count("moved_" + s.Type, 1);
            return true;
        }

        /// <summary>
        /// Refunds half of the recorded spend, rounded down by integer division, then removes the
        /// piece for all clients.
        /// </summary>
        void OnRemoveRequest(NetworkConnection conn, PieceRemoveRequest req, Channel ch) {
            if (!_serverPieces.TryGetValue(req.Id, out PieceState s)) {
                return;
            }

            if (_spent.TryGetValue(req.Id, out int spent)) {
                Siege.Instance.ServerAddCoins(spent / 2);
            }

            Remove(s);
        }

        /// <summary>
        /// Removes every piece with no refund. The snapshot is needed because Remove edits the
        /// table.
        /// </summary>
        public void ServerClearAll() {
            foreach (PieceState s in _serverPieces.Values.ToList()) {
                Remove(s);
            }
        }

        /// <summary>
        /// Clears the table, renumbers the saved pieces from 1 and broadcasts them. Their spend is
        /// rebuilt from base catalog costs, with no perks, so removing them still refunds half.
        /// Owners are -1, and new ids continue after the last restored one.
        /// </summary>
        public void ServerRestorePieces(IEnumerable<PieceState> saved) {
            ServerClearAll();
            int id = 0;
            foreach (PieceState piece in saved) {
                PieceState s = piece;
                s.Id = ++id;
                s.Removed = false;
                _serverPieces[s.Id] = s;
                _spent[s.Id] = Catalog.BuildCost(s.Type) + Enumerable.Range(1, Mathf.Max(0, s.Level - 1)).Sum(l => Catalog.UpgradeCost(s.Type, l)); // paid before the resume
                _owner[s.Id] = -1;
                InstanceFinder.ServerManager.Broadcast(s);
            }

            _nextId = id + 1;
            RoundBuilt = saved.Count();
        }

        /// <summary>
        /// A destroyed turret sends the loss effect before removal; other types are removed
        /// silently.
        /// </summary>
        void Lost(PieceState state) {
            if (Catalog.IsTurret(state.Type)) {
                Fx.Send(FxKind.PieceLost, state.Pos, state.Pos, 0, (byte) state.Type, state.Level, null);
            }

            Remove(state);
        }

        /// <summary>
        /// The removal reaches clients as a state with Removed set, which OnPieceState turns into
        /// the shatter.
        /// </summary>
        void Remove(PieceState state) {
            _serverPieces.Remove(state.Id);
            _spent.Remove(state.Id);
            state.Removed = true;
            InstanceFinder.ServerManager.Broadcast(state);
        }

        /// <summary>
        /// Resolves the collider through the client map _pieceIds, so it must be the root of a
        /// piece object built here from broadcasts. Turrets.Shielded adjusts the damage first. Zero
        /// health destroys the piece. Returns true whenever the collider belongs to a known piece.
        /// </summary>
        public bool ServerDamage(Collider col, int dmg) {
            if (!col || !_pieceIds.TryGetValue(col.gameObject, out int id) || !_serverPieces.TryGetValue(id, out PieceState s)) {
                return false;
            }

            Hit(ref s, Turrets.Shielded(s.Pos, dmg));
            if (s.Hp <= 0) {
                Lost(s);
                AutoTest.Count("pieces_destroyed", 1);
                return true;
            }

            _serverPieces[id] = s;
            InstanceFinder.ServerManager.Broadcast(s);
            return true;
        }

        /// <summary>
        /// Same as ServerDamage, addressed by id instead of collider.
        /// </summary>
        public void ServerDamagePiece(int id, int dmg) {
            if (!_serverPieces.TryGetValue(id, out PieceState s)) {
                return;
            }

            Hit(ref s, Turrets.Shielded(s.Pos, dmg));
            if (s.Hp <= 0) {
                Lost(s);
                AutoTest.Count("pieces_destroyed", 1);
                return;
            }

            _serverPieces[id] = s;
            InstanceFinder.ServerManager.Broadcast(s);
        }

        /// <summary>
        /// Sets health to 0 before removing, so clients play the broken shatter. There is no refund
        /// and no loss effect.
        /// </summary>
        public void ServerTakePiece(int id) {
            if (_serverPieces.TryGetValue(id, out PieceState s)) {
                s.Hp = 0;
                Remove(s);
                AutoTest.Count("pieces_destroyed", 1);
            }
        }

        /// <summary>
        /// Uses full 3D distance. The snapshot lets destroyed pieces leave the table during the
        /// loop.
        /// </summary>
        public void ServerDamageArea(Vector3 at, float radius, int dmg) {
            foreach (PieceState piece in _serverPieces.Values.Where(p => (p.Pos - at).sqrMagnitude <= radius * radius).ToList()) {
                PieceState s = piece;
                Hit(ref s, Turrets.Shielded(s.Pos, dmg));
                if (s.Hp <= 0) {
                    Lost(s);
                    AutoTest.Count("pieces_destroyed", 1);
                }
                else {
                    _serverPieces[s.Id] = s;
                    InstanceFinder.ServerManager.Broadcast(s);
                }
            }
        }

        /// <summary>
        /// Heals each damaged piece in range by ceil(MaxHp * share), capped at max: MaxHp 250 with
        /// share 0.1 heals 25. Returns the positions healed.
        /// </summary>
        public List<Vector3> ServerRepairArea(Vector3 at, float radius, float share) {
            List<Vector3> healed = new List<Vector3>();
            foreach (PieceState piece in _serverPieces.Values.Where(p => p.Hp < p.MaxHp && (p.Pos - at).sqrMagnitude <= radius * radius).ToList()) {
                PieceState s = piece;
                s.Hp = Mathf.Min(s.MaxHp, s.Hp + Mathf.CeilToInt(s.MaxHp * share));
                _serverPieces[s.Id] = s;
                InstanceFinder.ServerManager.Broadcast(s);
                healed.Add(s.Pos);
            }

            return healed;
        }

        // Damage eats the guard first, then health. Legendary plating halves hits on
        // badly damaged turrets.
        public static void Hit(ref PieceState s, int dmg) {
            // The plating halving happens before guard absorbs anything and never drops a hit
            // below 1. With guard 30 and a hit of 50, guard goes to 0 and health loses 20.
            if (Catalog.IsTurret(s.Type) && s.Hp < s.MaxHp * 0.3f && Perks.TeamLegend(Gear.Plating)) {
                dmg = Mathf.Max(1, dmg / 2);
                Perks.Proc(Gear.Plating, s.Pos);
            }

            int absorbed = Mathf.Min(Mathf.Max(0, s.Guard), dmg);
            s.Guard -= absorbed;
            s.Hp -= dmg - absorbed;
        }

        // Healing past full health turns into guard, up to the cap.
        public static void Mend(ref PieceState s, int add, int cap) {
            // With health 90/100, add 25, cap 20 and guard 5: 15 overflow, health 100, guard 20.
            // Guard already at or above the cap is left as it is, and a cap of 0 gives no guard.
            int over = Mathf.Max(0, s.Hp + add - s.MaxHp);
            s.Hp = Mathf.Min(s.MaxHp, s.Hp + add);
            if (s.Guard < cap) {
                s.Guard = Mathf.Min(cap, s.Guard + over);
            }
        }

        /// <summary>
        /// Heals at least 1 point, with a guard cap only when guard is asked for. Returns false and
        /// broadcasts nothing when neither health nor guard changed.
        /// </summary>
        public bool ServerMend(int id, float share, bool guard, out Vector3 at) {
            at = default;
            if (!_serverPieces.TryGetValue(id, out PieceState s)) {
                return false;
            }

            int hp = s.Hp, guardWas = s.Guard;
            Mend(ref s, Mathf.Max(1, Mathf.CeilToInt(s.MaxHp * share)), guard ? Catalog.GuardCap(s.MaxHp) : 0);
            if (s.Hp == hp && s.Guard == guardWas) {
                return false;
            }

            _serverPieces[id] = s;
            InstanceFinder.ServerManager.Broadcast(s);
            at = s.Pos;
            return true;
        }

        /// <summary>
        /// Each call takes ceil(5% of MaxHp) of guard from every guarded piece not in kept,
        /// stopping at 0.
        /// </summary>
        public void ServerFadeGuards(HashSet<int> kept) {
            foreach (PieceState piece in _serverPieces.Values.Where(p => p.Guard > 0 && !kept.Contains(p.Id)).ToList()) {
                PieceState s = piece;
                s.Guard = Mathf.Max(0, s.Guard - Mathf.CeilToInt(s.MaxHp * 0.05f));
                _serverPieces[s.Id] = s;
                InstanceFinder.ServerManager.Broadcast(s);
            }
        }

        /// <summary>
        /// Reads the "FortressPiece_Type_Id" name that OnPieceState gives, and is true for walls
        /// and turrets. The ghost and unnamed pieces have no type part, so they give false.
        /// </summary>
        public static bool IsWall(Collider col) {
            if (!col) {
                return false;
            }

            string[] parts = col.gameObject.name.Split('_');
            return parts.Length >= 2 && parts[0] == "FortressPiece" && Enum.TryParse(parts[1], out PieceType type)
                    && (type == PieceType.Wall || Catalog.IsTurret(type));
        }

        /// <summary>
        /// Runs only for the server side, and sends every current piece to that one connection so a
        /// late joiner sees the fortress.
        /// </summary>
        void OnClientLoaded(NetworkConnection conn, bool asServer) {
            if (!asServer) {
                return;
            }

            foreach (PieceState s in _serverPieces.Values) {
                InstanceFinder.ServerManager.Broadcast(conn, s);
            }
        }

        /// <summary>
        /// The only place client piece objects change. A removal unmaps the object and shatters it,
        /// broken if the last or final health was 0 or less. A new id gets an object named for
        /// IsWall and oriented with the ramp pitch. Level or branch changes rebuild the looks, a
        /// changed position moves the object, and feedback picks new, level-up, hit or heal.
        /// </summary>
        void OnPieceState(PieceState s, Channel ch) {
            _pieces.TryGetValue(s.Id, out GameObject go);
            if (s.Removed) {
                if (go) {
                    _pieceIds.Remove(go);
                    bool broken = (_states.TryGetValue(s.Id, out PieceState last) && last.Hp <= 0) || s.Hp <= 0;
                    StartCoroutine(Shatter(go, broken));
                }

                _pieces.Remove(s.Id);
                _states.Remove(s.Id);
                _askedUp.Remove(s.Id);
                return;
            }

            bool known = _states.TryGetValue(s.Id, out PieceState was);
            bool live = true;
            if (!go) {
                live = false;
                go = CreatePieceObject(s.Type, PieceLayer);
                go.name = "FortressPiece_" + s.Type + "_" + s.Id;
                go.transform.position = s.Pos;
                go.transform.rotation = s.Type == PieceType.Ramp ? Quaternion.Euler(-45f, s.RotY, 0f) : Quaternion.Euler(0f, s.RotY, 0f);
                _pieces[s.Id] = go;
                _pieceIds[go] = s.Id;
                // Zeroing the old level forces the level looks to be built for a fresh object,
                // even when a state for the id was known.
                was.Level = 0;
            }

            if (was.Level != s.Level || was.Branch != s.Branch) {
                if (Catalog.IsTurret(s.Type)) {
                    SetTurretLook(go, s.Type, s.Level, s.Branch, live);
                }
                if (s.Type == PieceType.Wall) {
                    SetWallModel(go, s.Level);
                }
                else {
                    Models.SetLevelLook(go, s.Type, s.Level);
                }
                if (s.Type == PieceType.Bubble || s.Type == PieceType.Mender) {
                    SetBubbleRing(go, s.Type, s.Level, s.Branch);
                }
                SetRankStuds(go, s.Type, s.Level);
            }

            // A move leaves dust at the old spot and pops the piece in at the new one.
            if (known && (was.Pos != s.Pos || was.RotY != s.RotY)) {
                Fx.Send(FxKind.Dust, was.Pos, was.Pos, 0, 0, 0, null);
                go.transform.position = s.Pos;
                go.transform.rotation = s.Type == PieceType.Ramp ? Quaternion.Euler(-45f, s.RotY, 0f) : Quaternion.Euler(0f, s.RotY, 0f);
                StartCoroutine(Pop(go.transform));
                Fx.SoundRandom("WoodItemImpact_V", 1, 3, s.Pos, 0.8f);
            }

            if (!known) {
                StartCoroutine(Pop(go.transform));
                Fx.SoundRandom("WoodItemImpact_V", 1, 3, s.Pos, 0.8f);
            }
            else if (s.Level > was.Level) {
                StartCoroutine(Pop(go.transform));
                Fx.SoundRandom("MetallicItemImpact_V", 1, 2, s.Pos, 0.9f);
                Fx.Sound("Buy_01", s.Pos, 0.6f);
            }
            else if (s.Hp < was.Hp) {
                StartCoroutine(Shake(go.transform, s.Id));
                if (Time.time > _nextHitSound) {
                    _nextHitSound = Time.time + 0.15f;
                    Fx.SoundRandom("KnifeHit_0", 1, 4, s.Pos, 0.6f);
                }
            }
            else if (s.Hp > was.Hp) {
                Fx.Sound("Buy_02", s.Pos, 0.6f);
            }

            // The toast only follows a level or branch change this player asked for within the
            // last 5 seconds.
            if (known && (s.Level > was.Level || s.Branch != was.Branch) && _askedUp.TryGetValue(s.Id, out float asked)) {
                _askedUp.Remove(s.Id);
                if (Time.time - asked < 5f) {
                    UpToast(was, s);
                }
            }

            _states[s.Id] = s;
            // The tint follows the health fraction; a max of 0 counts as full.
            Models.Tint(go, s.MaxHp > 0 ? Mathf.Clamp01((float) s.Hp / s.MaxHp) : 1f);
            GuardFilm.Set(go, s.Guard > 0 ? (float) s.Guard / Mathf.Max(1, Catalog.GuardCap(s.MaxHp)) : 0f);
        }

        // The bounds of what a piece looks like, leaving out effects, rings and props.
        public static Bounds LookBounds(GameObject go) {
            // Skips disabled renderers, particles, lines and anything under a BubbleRing,
            // GuardFilm or ConceptProp. With nothing left, it returns a 2-unit box centred 1 above
            // the pivot.
            Bounds bounds = default;
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>()) {
                if (!r.enabled || r is ParticleSystemRenderer || r is LineRenderer || Around(r.transform, go.transform)) {
                    continue;
                }

                if (any) {
                    bounds.Encapsulate(r.bounds);
                }
                else {
                    bounds = r.bounds;
                    any = true;
                }
            }

            return any ? bounds : new Bounds(go.transform.position + Vector3.up, Vector3.one * 2f);
        }

        internal static bool Around(Transform t, Transform piece) {
            // Walks up the parents until reaching the piece root, so only parts inside the piece
            // are tested.
            for (; t && t != piece; t = t.parent) {
                if (t.name == "BubbleRing" || t.name == "GuardFilm" || t.GetComponent<ConceptProp>()) {
                    return true;
                }
            }

            return false;
        }

        static IEnumerator Pop(Transform t) {
            // Scales from 0.7 to 1 over 0.18 s with ease-out. At k = 0.5 the scale is 0.925. It
            // stops if the object is destroyed and otherwise ends exactly at 1.
            for (float k = 0f; k < 1f && t; k += Time.deltaTime / 0.18f) {
                t.localScale = Vector3.one * Mathf.Lerp(0.7f, 1f, 1f - (1f - k) * (1f - k));
                yield return null;
            }

            if (t) {
                t.localScale = Vector3.one;
            }
        }

        static IEnumerator Shatter(GameObject go, bool broken) {
            if (broken) {
                Fx.SoundRandom("ItemImpactHeavy_V", 1, 3, go.transform.position, 1f, AudioDistance.Far);
            }

            // Colliders are turned off first, so aiming and damage stop hitting the dying piece.
            foreach (Collider c in go.GetComponentsInChildren<Collider>()) {
                c.enabled = false;
            }

            Vector3 start = go.transform.position;
            float k = 0f;
            // Shrinks to nothing over 0.2 s, or over 0.4 s while sinking 0.8 units with jitter
            // when broken, then destroys the object.
            while (k < 1f && go) {
                go.transform.localScale = Vector3.one * (1f - k);
                if (broken) {
                    go.transform.position = start + Vector3.down * k * 0.8f + UnityEngine.Random.insideUnitSphere * 0.05f;
                }

                yield return null;
                k += Time.deltaTime / (broken ? 0.4f : 0.2f);
            }

            if (go) {
                Destroy(go);
            }
        }

        void ClearLocalPieces() {
            // Destroys every local piece object and empties the three client maps.
            foreach (GameObject go in _pieces.Values) {
                if (go) {
                    Destroy(go);
                }
            }

            _pieces.Clear();
            _states.Clear();
            _pieceIds.Clear();
        }

        // Where a piece should stand: its last known spot, or where it is now.
        Vector3 HomeOf(int id, Transform t) {
            return _states.TryGetValue(id, out PieceState s) ? s.Pos : t.position;
        }

        IEnumerator Shake(Transform t, int id) {
            // Jitters 0.06 around HomeOf each frame for 0.15 s, so a move arriving mid-shake is
            // followed, then settles exactly at home.
            for (float k = 0f; k < 0.15f && t; k += Time.deltaTime) {
                t.position = HomeOf(id, t) + UnityEngine.Random.insideUnitSphere * 0.06f;
                yield return null;
            }

            if (t) {
                t.position = HomeOf(id, t);
            }
        }

        /// <summary>
        /// One pooled health tag. Level holds the last drawn level, with -1 when new, so the text
        /// is only measured again when the level changes.
        /// </summary>
        class HpTag {
            public RectTransform Root;
            public CanvasGroup Group;
            public Image Back;
            public TextMeshProUGUI Lv;
            public Hud.Bar Bar;
            public Hud.Bar Guard;
            public int Level;
        }
    }
}

/*
 * Runs the fortress building feature on both sides of a FishNet session. On the client, Update
 * reads keys to drive build mode, walk-up actions, moving and hold-to-remove, and sends request
 * broadcasts. On the server, each request is checked against the authoritative _serverPieces map,
 * paid for through Siege, and the resulting PieceState is broadcast back. OnPieceState then
 * mirrors every state into _states, _pieces and _pieceIds, building or updating a GameObject with
 * level visuals. LateUpdate draws the card tray and look panel from fields that Update filled
 * earlier in the same frame. Handlers are hooked once per NetworkManager by EnsureRegistered, and
 * the static constructor sets the wire formats.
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
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace BranoVo
{
	/// <summary>
	/// Awake stores the instance in the static Instance. The same component holds server and client
	/// state side by side, so a host uses both halves at once.
	/// </summary>
	public class BuildSystem : MonoBehaviour
	{
		/// <summary>
		/// Grid size in world units. A point at x = 7.4 falls in cell FloorToInt(7.4 / 3) = 2,
		/// whose centre is (2 + .5) * 3 = 7.5.
		/// </summary>
		public const float Cell = 3f;
		/// <summary>
		/// Ray length for aiming at pieces and construction sites while in build mode. PlaceReach
		/// limits the placement ray, and InteractReach limits walk-up aiming outside build mode.
		/// </summary>
		private const float Reach = 12f;
		public const float PlaceReach = 7.5f;
		public const float InteractReach = 4.5f;

		/// <summary>
		/// A live view over the server dictionary's values rather than a copy, so it shows later
		/// changes.
		/// </summary>
		public Dictionary<int, PieceState>.ValueCollection ServerPieces => _serverPieces.Values;

		/// <summary>
		/// Returns null for an id this client has never received or has already removed.
		/// </summary>
		public GameObject PieceObject(int id)
		{
			return _pieces.TryGetValue(id, out var go) ? go : null;
		}

		public int PieceCount => _pieces.Count;

		public static ManualLogSource Log;
		public static ConfigEntry<Key> BuildKey;
		public static BuildSystem Instance;

		// server
		private readonly Dictionary<int, PieceState> _serverPieces = new Dictionary<int, PieceState>();
		/// <summary>
		/// Coins actually charged per piece id while a round was active. A removal refunds half of
		/// this figure.
		/// </summary>
		private readonly Dictionary<int, int> _spent = new Dictionary<int, int>();
		/// <summary>
		/// Ids start at 1 because 0 means "no piece" everywhere on the client (_moveId, _removeId,
		/// the id from UpdateLookInfo). -1 is reserved as the repair-all marker.
		/// </summary>
		private int _nextId = 1;

		// client pieces
		private readonly Dictionary<int, GameObject> _pieces = new Dictionary<int, GameObject>();
		/// <summary>
		/// Latest state received per id. _pieceIds is the reverse map, used to turn a raycast hit
		/// back into an id.
		/// </summary>
		private readonly Dictionary<int, PieceState> _states = new Dictionary<int, PieceState>();
		private readonly Dictionary<GameObject, int> _pieceIds = new Dictionary<GameObject, int>();
		/// <summary>
		/// The NetworkManager whose handlers are hooked, so a replaced manager gets registered
		/// again.
		/// </summary>
		private NetworkManager _registeredOn;
		private bool _building;
		private PieceType _type;
		private bool _flip;
		private GameObject _ghost;
		/// <summary>
		/// Compared with GhostType in UpdateGhost, and the ghost is rebuilt whenever they differ.
		/// </summary>
		private PieceType _ghostType = (PieceType)255;
		/// <summary>
		/// Set by UpdateGhost each frame. Both confirming a move and doing construction work
		/// require it.
		/// </summary>
		private bool _ghostValid;
		private string _lookInfo = "";
		private string _lookKeys = "";
		/// <summary>
		/// The first failing placement condition as localized text. An empty string hides the
		/// warning pill.
		/// </summary>
		private string _blockReason = "";
		/// <summary>
		/// Snapshot of the aimed piece, written by UpdateLookInfo in Update and drawn by LookPanel
		/// in LateUpdate.
		/// </summary>
		private int _lookLevel, _lookHp, _lookMax;
		private string _lookPicture;
		/// <summary>
		/// Server-side repair-all cooldown per player ObjectId. Key 0 is used when the requester is
		/// unknown.
		/// </summary>
		private readonly Dictionary<int, float> _repairAllNext = new Dictionary<int, float>();

		public static bool Building => (bool)Instance && Instance._building;
		/// <summary>
		/// Counts successful ServerPlace calls. Nothing in this class resets it.
		/// </summary>
		public int RoundBuilt;
		/// <summary>
		/// Four thin bars that outline the target cell on the ground. They are created lazily in
		/// DrawCell.
		/// </summary>
		private readonly Transform[] _cellEdges = new Transform[4];

		// ---- build UI ----

		private RectTransform _cards;
		/// <summary>
		/// One tuple per card. The list index equals the PieceType byte value of the card.
		/// </summary>
		private readonly List<(Image box, Image hi, Image pic, TextMeshProUGUI name, TextMeshProUGUI price)> _card
		    = new List<(Image, Image, Image, TextMeshProUGUI, TextMeshProUGUI)>();
		private Image _keysBox, _warnBox, _lookBox, _lookPic, _descBox;
		private TextMeshProUGUI _descText, _keysText, _warnText, _lookName, _lookKeysText, _lookStatsText;
		private Hud.Bar _lookBar;
		private const float LookPic = 96f;
		private string _lookStats = "";
		/// <summary>
		/// Id of the piece being carried, or 0. _moveFromWalkUp records that the move turned build
		/// mode on, so ending the move turns it back off.
		/// </summary>
		private int _moveId;
		private bool _moveFromWalkUp;
		/// <summary>
		/// Set when a move ends, so that the click which confirmed the move does not also start
		/// construction work. Update clears it once the left button is up.
		/// </summary>
		private bool _waitRelease;
		private readonly Dictionary<int, int> _owner = new Dictionary<int, int>(); // piece id → placer's ObjectId, server-side
		private bool _walkUp;

		// ---- repair all ----

		public const float RepairAllCooldown = 5f;
		/// <summary>
		/// Client-side repair-all timer that only throttles requests. The server enforces its own
		/// cooldown in _repairAllNext.
		/// </summary>
		private float _repairAllReady;

		// ---- repair ----

		private float _nextWork;

		public const float RemoveTime = 0.6f;
		private int _removeId;
		private float _removeHold;
		private Vector3 _removeHome; // the visual mesh is shifted down during the hold, so remember where it really is
		/// <summary>
		/// Hold target injected by DebugRemoveHold. It is consumed and reset to 0 every frame.
		/// </summary>
		private int _debugHold;

		/// <summary>
		/// Index of the lowest set bit of the level mask, with 0 for an empty mask. For a mask of 1
		/// &lt;&lt; 11 it returns 11. Pieces are created on this layer, so level raycasts hit them
		/// too.
		/// </summary>
		public static int PieceLayer
		{
			get
			{
				int mask = GameInfo.LevelLayer.value;
				for (int i = 0; i < 32; i++)
					if ((mask & 1 << i) != 0) return i;
				return 0;
			}
		}

		/// <summary>
		/// Registers FishNet serializers for the request and state structs. Each writer and reader
		/// must use the same field order. Type travels as one byte.
		/// </summary>
		static BuildSystem()
		{
			GenericWriter<PiecePlaceRequest>.SetWrite((w, v) => { w.WriteByte((byte)v.Type); w.WriteVector3(v.Pos); w.WriteSingle(v.RotY); });
			GenericReader<PiecePlaceRequest>.SetRead(r => new PiecePlaceRequest { Type = (PieceType)r.ReadByte(), Pos = r.ReadVector3(), RotY = r.ReadSingle() });
			GenericWriter<PieceRemoveRequest>.SetWrite((w, v) => w.WriteInt32(v.Id));
			GenericReader<PieceRemoveRequest>.SetRead(r => new PieceRemoveRequest { Id = r.ReadInt32() });
			GenericWriter<PieceUpgradeRequest>.SetWrite((w, v) => { w.WriteInt32(v.Id); w.WriteInt32(v.Branch); w.WriteBoolean(v.Repair); w.WriteInt32(v.FromLevel); });
			GenericReader<PieceUpgradeRequest>.SetRead(r => new PieceUpgradeRequest { Id = r.ReadInt32(), Branch = r.ReadInt32(), Repair = r.ReadBoolean(), FromLevel = r.ReadInt32() });
			GenericWriter<PieceMoveRequest>.SetWrite((w, v) => { w.WriteInt32(v.Id); w.WriteVector3(v.Pos); w.WriteSingle(v.RotY); });
			GenericReader<PieceMoveRequest>.SetRead(r => new PieceMoveRequest { Id = r.ReadInt32(), Pos = r.ReadVector3(), RotY = r.ReadSingle() });
			// Field order here must stay in step with the reader below. Removed is carried on the
			// wire so a removal needs no separate message.
			GenericWriter<PieceState>.SetWrite((w, v) =>
			{
				w.WriteInt32(v.Id);
				w.WriteByte((byte)v.Type);
				w.WriteVector3(v.Pos);
				w.WriteSingle(v.RotY);
				w.WriteBoolean(v.Removed);
				w.WriteInt32(v.Hp);
				w.WriteInt32(v.MaxHp);
				w.WriteInt32(v.Level);
				w.WriteInt32(v.Branch);
			});
			GenericReader<PieceState>.SetRead(r => new PieceState
			{
				Id = r.ReadInt32(), Type = (PieceType)r.ReadByte(), Pos = r.ReadVector3(), RotY = r.ReadSingle(), Removed = r.ReadBoolean(),
				Hp = r.ReadInt32(), MaxHp = r.ReadInt32(), Level = r.ReadInt32(), Branch = r.ReadInt32()
			});
		}

		/// <summary>
		/// Last one awake wins. The static helpers read Instance and treat a missing one as not
		/// building.
		/// </summary>
		private void Awake() => Instance = this;

		/// <summary>
		/// Runs the checks in a fixed order. Hooks are registered first, then typing and modal UI
		/// block all input, then repair-all is handled, then build mode is toggled. Outside build
		/// mode control goes to WalkUp; inside it, move mode takes the frame before any placement,
		/// upgrade or removal input.
		/// </summary>
		private void Update()
		{
			EnsureRegistered();
			Keyboard kb = Keyboard.current;
			if (kb == null || ChatManager.IsTyping || Hud.ModalOpen) return;

			// shift+J mends every damaged piece at once
			if (kb.jKey.wasPressedThisFrame && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed)
			    && (bool)Siege.Instance && Siege.Instance.ViewActive && InstanceFinder.IsClientStarted)
			{
				// Zero means nothing in the client mirror is damaged. It returns without starting
				// the cooldown.
				if (ClientRepairAllCost <= 0) return;
				if (Time.time < _repairAllReady)
				{
					Hud.Banner(L10n.T("repairAllCd", Mathf.CeilToInt(_repairAllReady - Time.time)), 1.5f);
					return;
				}
				// Id -1 with Repair set is the repair-all signal that OnUpgradeRequest looks for.
				_repairAllReady = Time.time + RepairAllCooldown;
				InstanceFinder.ClientManager.Broadcast(new PieceUpgradeRequest { Id = -1, Repair = true });
				return;
			}

			if (kb[BuildKey.Value].wasPressedThisFrame) SetBuilding(!_building);
			// Outside build mode the walk-up path handles aiming and hotkeys, and _walkUp is
			// recomputed there.
			if (!_building) { WalkUp(kb); return; }
			_walkUp = false;

			// With no camera, no local player or an unlocked cursor (a menu is open), the ghost
			// and cell outline are hidden but build mode stays on.
			if (!InstanceFinder.IsClientStarted || !(bool)GameInfo.CurCamera || !(bool)Player.LocalPlayer || Cursor.lockState != CursorLockMode.Locked)
			{
				if ((bool)_ghost) _ghost.SetActive(false);
				HideCell();
				return;
			}
			if (kb.escapeKey.wasPressedThisFrame) { SetBuilding(false); return; }

			Mouse mouse = Mouse.current;
			// While carrying a piece, only the move controls run this frame.
			if (_moveId != 0) { UpdateMove(kb, mouse); return; }
			if (_waitRelease && (mouse == null || !mouse.leftButton.isPressed)) _waitRelease = false;

			bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
			if (kb.tKey.wasPressedThisFrame)
			{
				// T steps forward through the 13 piece types, and Shift+T steps backward, since
				// adding 12 is -1 modulo 13. From type 12, +1 wraps to 0 and +12 gives 11. It
				// stops at the first buildable type. After 13 steps with none buildable, the loop
				// lands back where it started.
				for (int n = 0; n < 13; n++)
				{
					_type = (PieceType)(byte)(((byte)_type + (shift ? 12 : 1)) % 13);
					if (Loot.Instance.ClientVault.CanBuild(_type)) break;
				}
			}
			if (kb.yKey.wasPressedThisFrame) _flip = !_flip;

			// The ghost is updated before look info because both use this frame's camera. The
			// aimed piece id drives the U, J, H, M and right-click actions below.
			UpdateGhost();
			UpdateLookInfo(out int id, Reach);
			Transform cam = GameInfo.CurCamera.transform;
			// Aiming at a construction site takes priority over the ghost, so the ghost and
			// outline are hidden.
			bool onSite = Construction.Instance.SiteUnderAim(new Ray(cam.position, cam.forward), Reach, out SiteState site);
			if (onSite && (bool)_ghost) { _ghost.SetActive(false); HideCell(); }

			// Holding the left button sends construction work rather than a place request. It goes
			// to the aimed site, or to the ghost's spot when the ghost is valid, with at most one
			// tick per 0.15 s.
			if (mouse != null && mouse.leftButton.isPressed && !_waitRelease && Time.time >= _nextWork && (onSite || _ghostValid))
			{
				_nextWork = Time.time + .15f;
				if (onSite) Construction.Instance.Work(site.Type, site.Pos, site.RotY);
				else Construction.Instance.Work(_type, _ghost.transform.position, _ghost.transform.eulerAngles.y);
			}

			// H holds only count while the piece is aimed at. Otherwise a debug-injected id is
			// used, and the debug value is cleared right after.
			UpdateRemoveHold(kb.hKey.isPressed ? id : _debugHold);
			_debugHold = 0;
			if (id != 0 && kb.uKey.wasPressedThisFrame) Upgrade(id, shift);
			if (id != 0 && kb.jKey.wasPressedThisFrame) InstanceFinder.ClientManager.Broadcast(new PieceUpgradeRequest { Id = id, Repair = true });
			// Ignores the right click in the frame the piece menu closed and the one after, so the
			// closing click does not reopen it.
			if (id != 0 && mouse != null && mouse.rightButton.wasPressedThisFrame && Time.frameCount - PieceMenu.ClosedFrame > 1) PieceMenu.Instance.Open(id, false);
			if (id != 0 && kb.mKey.wasPressedThisFrame) StartMove(id);
		}

		// ---- move ----

		public bool Moving => _moveId != 0;

		/// <summary>
		/// Unknown ids are ignored. From walk-up, build mode is switched on and flagged so that
		/// EndMove switches it back off.
		/// </summary>
		public void StartMove(int id)
		{
			if (!_states.ContainsKey(id)) return;
			if (!_building)
			{
				_moveFromWalkUp = true;
				SetBuilding(true);
			}
			_moveId = id;
			Fx.Sound("PickupWhoosh", _states[id].Pos, .6f);
		}

		/// <summary>
		/// Clears the move and arms _waitRelease. If the move came from walk-up, it also leaves
		/// build mode.
		/// </summary>
		private void EndMove()
		{
			if (_moveId == 0) return;
			_moveId = 0;
			_waitRelease = true;
			if (_moveFromWalkUp)
			{
				_moveFromWalkUp = false;
				SetBuilding(false);
			}
		}

		/// <summary>
		/// Ends the move if the piece has vanished or the round view is inactive. M or right click
		/// cancels. A left click on a valid ghost sends the new pose, and the piece only moves
		/// locally once the server's state broadcast comes back.
		/// </summary>
		private void UpdateMove(Keyboard kb, Mouse mouse)
		{
			_lookInfo = "";
			if (!_states.ContainsKey(_moveId) || !(bool)Siege.Instance || !Siege.Instance.ViewActive) { EndMove(); return; }
			UpdateGhost();
			if (kb.mKey.wasPressedThisFrame || mouse != null && mouse.rightButton.wasPressedThisFrame) { EndMove(); return; }
			if (mouse != null && mouse.leftButton.wasPressedThisFrame && _ghostValid)
			{
				InstanceFinder.ClientManager.Broadcast(new PieceMoveRequest { Id = _moveId, Pos = _ghost.transform.position, RotY = _ghost.transform.eulerAngles.y });
				EndMove();
			}
		}

		/// <summary>
		/// Host-side entry point. A null connection goes through the same checks as a client
		/// request.
		/// </summary>
		public bool ServerMove(int id, Vector3 pos, float rotY)
			=> OnMoveRequest(null, new PieceMoveRequest { Id = id, Pos = pos, RotY = rotY }, Channel.Reliable);

		public static bool AimingAtPiece => (bool)Instance && Instance._walkUp;

		// outside build mode: walk up to a piece and act on it directly
		private void WalkUp(Keyboard kb)
		{
			_walkUp = false;
			_lookInfo = "";
			bool can = (bool)Siege.Instance && Siege.Instance.ViewActive && !Weapons.Drawn && InstanceFinder.IsClientStarted
			    && (bool)GameInfo.CurCamera && (bool)Player.LocalPlayer && Cursor.lockState == CursorLockMode.Locked
			    && PlayerManager.AlivePlayers.Contains(Player.LocalPlayer);
			int id = 0;
			if (can) UpdateLookInfo(out id, InteractReach);
			_walkUp = id != 0;
			// Run every frame, even with no target, so that looking away releases a partly sunk
			// piece back to its place.
			UpdateRemoveHold(id != 0 && kb.hKey.isPressed ? id : _debugHold);
			_debugHold = 0;
			if (id == 0) return;

			bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
			if (kb.uKey.wasPressedThisFrame) Upgrade(id, shift);
			if (kb.jKey.wasPressedThisFrame) InstanceFinder.ClientManager.Broadcast(new PieceUpgradeRequest { Id = id, Repair = true });
			if (kb.mKey.wasPressedThisFrame) StartMove(id);
		}

		/// <summary>
		/// At level 2 a piece with branches needs a choice. Without Shift the menu opens, and Shift
		/// skips it and picks branch 2. FromLevel is sent so the server ignores a repeated request
		/// once the level has already risen.
		/// </summary>
		private void Upgrade(int id, bool shift)
		{
			// the branch choice opens the menu unless shift picks the second branch outright
			if (_states.TryGetValue(id, out PieceState s) && s.Level == 2 && Catalog.HasBranches(s.Type) && !shift)
			{
				if (Time.frameCount - PieceMenu.ClosedFrame > 1) PieceMenu.Instance.Open(id, !_building);
				return;
			}
			InstanceFinder.ClientManager.Broadcast(new PieceUpgradeRequest { Id = id, Branch = shift ? 2 : 1, FromLevel = LevelOf(id) });
		}

		public void DebugPressU(int id) => Upgrade(id, false);

		/// <summary>
		/// Estimate summed over the client mirror with the local player's perk pricing. Update uses
		/// it only to skip repair-all when it is zero.
		/// </summary>
		public int ClientRepairAllCost => _states.Values.Where(s => s.Hp < s.MaxHp).Sum(s => Perks.MyCost(Catalog.RepairCost(s.Hp, s.MaxHp)));

		/// most damaged first, so a short purse goes where it matters most
		private void ServerRepairAll(Player who, int key)
		{
			if (_repairAllNext.TryGetValue(key, out float next) && Time.time < next) return;
			_repairAllNext[key] = Time.time + RepairAllCooldown;

			int done = 0, skipped = 0;
			foreach (PieceState s in _serverPieces.Values.Where(x => x.Hp < x.MaxHp).OrderBy(x => (float)x.Hp / Mathf.Max(1, x.MaxHp)).ToList())
			{
				if (!Siege.Instance.ServerTrySpend(Perks.Cost(Catalog.RepairCost(s.Hp, s.MaxHp), who)))
				{
					skipped++;
					continue;
				}
				PieceState fixedState = s;
				fixedState.Hp = fixedState.MaxHp;
				_serverPieces[fixedState.Id] = fixedState;
				InstanceFinder.ServerManager.Broadcast(fixedState);
				done++;
			}
			// A partial result is announced with the number skipped. The full success announcement
			// only follows when nothing was skipped.
			AutoTest.Count("repairs", done);
			if (skipped > 0) { Fx.Announce("repairAllPartial", skipped); return; }
			if (done > 0) Fx.Announce("repairAllDone", done);
		}

		// hold H on a piece: it sinks and shakes, and is sold once the hold completes
		private void UpdateRemoveHold(int id)
		{
			if (_removeId != 0 && (id != _removeId || !_pieces.ContainsKey(_removeId)))
			{
				if (_pieces.TryGetValue(_removeId, out GameObject held) && (bool)held) held.transform.position = _removeHome;
				_removeId = 0;
			}
			if (id == 0 || !_pieces.TryGetValue(id, out GameObject go) || !(bool)go) return;

			if (_removeId == 0)
			{
				_removeId = id;
				_removeHold = 0;
				_removeHome = go.transform.position;
			}
			_removeHold += Time.deltaTime;
			// k goes from 0 to 1 over RemoveTime. At 0.3 s, k = 0.5, so the piece sits 0.175 m
			// lower with up to 2.5 cm of jitter.
			float k = Mathf.Clamp01(_removeHold / RemoveTime);
			go.transform.position = _removeHome + Vector3.down * .35f * k + Random.insideUnitSphere * .05f * k;
			Hud.Ring(k, L10n.T("removing", RefundEstimate(_states[id])), Hud.Bad);
			// Sends the sell request once and resets the hold. The object itself is removed when
			// the server broadcasts the removed state.
			if (k >= 1)
			{
				InstanceFinder.ClientManager.Broadcast(new PieceRemoveRequest { Id = id });
				_removeId = 0;
			}
		}

		/// <summary>
		/// Build cost plus each upgrade paid from level 1 up to Level - 1, halved with integer
		/// division and priced with the local player's perks. At level 3 it is (build + up1 + up2)
		/// / 2. The server refunds half of what it actually recorded in _spent.
		/// </summary>
		public static int RefundEstimate(PieceState s)
		{
			int sum = Perks.MyCost(Catalog.BuildCost(s.Type));
			for (int level = 1; level < s.Level; level++) sum += Perks.MyCost(Catalog.UpgradeCost(s.Type, level));
			return sum / 2;
		}

		public bool TryGetState(int id, out PieceState s) => _states.TryGetValue(id, out s);

		public void DebugRemoveHold(int id) => _debugHold = id;

		public void DebugSetBuilding(bool on, PieceType type)
		{
			_type = type;
			SetBuilding(on);
		}

		public void StopBuilding() => SetBuilding(false);

		/// <summary>
		/// Clearing _moveFromWalkUp before EndMove stops EndMove from calling SetBuilding(false)
		/// again. Turning build mode on holsters a drawn weapon.
		/// </summary>
		private void SetBuilding(bool on)
		{
			if (!on)
			{
				_moveFromWalkUp = false;
				EndMove();
			}
			_building = on;
			if (on && Weapons.Drawn) Weapons.Instance.Holster(false);
			if (!on && (bool)_ghost) _ghost.SetActive(false);
			if (!on) HideCell();
		}

		// ---- placement ----

		private bool ComputePlacement(out Vector3 pos, out Quaternion rot) => ComputePlacement(0, out pos, out rot);

		/// <summary>
		/// While moving, the ghost takes the carried piece's type instead of the selected card.
		/// </summary>
		private PieceType GhostType => _moveId != 0 && _states.TryGetValue(_moveId, out PieceState s) ? s.Type : _type;

		/// <summary>
		/// Snaps the aim point to the grid. A ray to PlaceReach gives the point, stacking on a
		/// piece keeps its storey, yaw is quantized to the dominant look axis, and each type then
		/// adds its own offset. extend pushes the target cell further along that axis. The result
		/// is whether a surface was found.
		/// </summary>
		private bool ComputePlacement(int extend, out Vector3 pos, out Quaternion rot)
		{
			PieceType type = GhostType;
			Transform cam = GameInfo.CurCamera.transform;
			int mask = GameInfo.LevelLayer.value | 1 << PieceLayer;
			bool hit = Physics.Raycast(cam.position, cam.forward, out RaycastHit aim, PlaceReach, mask, QueryTriggerInteraction.Ignore);
			Vector3 at;
			float? baseY = null;
			if (hit)
			{
				// Pulls the point 5 cm back toward the camera, so a hit on a face lands in the
				// cell on the viewer's side.
				at = aim.point - cam.forward * .05f;
				GameObject go = aim.collider.attachedRigidbody ? aim.collider.attachedRigidbody.gameObject : aim.collider.gameObject;
				// stacking on a piece keeps to its storey grid
				if (_pieceIds.TryGetValue(go, out int id) && _states.TryGetValue(id, out PieceState s)) baseY = BaseOf(s);
			}
			else
			{
				// Nothing was hit within reach, so the code drops a ray from 3 m above the far end
				// of the reach down 30 m to find ground there.
				Vector3 far = cam.position + cam.forward * PlaceReach;
				hit = Physics.Raycast(far + Vector3.up * 3f, Vector3.down, out RaycastHit down, 30f, mask, QueryTriggerInteraction.Ignore);
				at = hit ? down.point : far;
			}

			// Yaw follows the larger horizontal component of the view. For forward (0.3, 0, -0.9),
			// z dominates and is negative, so yaw is 180, and 0 after a flip adds 180.
			Vector3 f = cam.forward; f.y = 0;
			bool alongX = Mathf.Abs(f.x) >= Mathf.Abs(f.z);
			float yaw = alongX ? (f.x >= 0 ? 90f : 270f) : (f.z >= 0 ? 0f : 180f);
			if (_flip) yaw += 180;

			int cx = Mathf.FloorToInt(at.x / Cell);
			int cz = Mathf.FloorToInt(at.z / Cell);
			if (extend != 0)
			{
				if (alongX) cx += f.x >= 0 ? extend : -extend;
				else cz += f.z >= 0 ? extend : -extend;
			}
			// When stacking, y rounds to the storey grid of the hit piece with a 0.25 tolerance.
			// With base 0, an aim height of 2.8 gives Floor(3.05 / 3) = 1, so y = 3, while 2.7
			// gives 0. Otherwise y is the ground under the cell centre if found, or the raw aim
			// height.
			var center = new Vector3((cx + .5f) * Cell, at.y, (cz + .5f) * Cell);
			float y = baseY.HasValue
				? baseY.Value + Cell * Mathf.Floor((at.y - baseY.Value + .25f) / Cell)
				: Loot.Ground(center + Vector3.up * 2.5f, 8f, out Vector3 ground) ? ground.y : at.y;
			var snap = new Vector3(center.x, y, center.z);

			switch (type)
			{
				case PieceType.Wall:
					// walls sit on the cell edge between the player and the aimed cell
					Vector3 me = Player.LocalPlayer.Transform.position;
					int px = Mathf.FloorToInt(me.x / Cell);
					int pz = Mathf.FloorToInt(me.z / Cell);
					if (alongX)
					{
						// Picks the cell edge that faces the player. If the aimed cell lies at a
						// lower x than the player's cell, the wall goes on its +x edge. Player at
						// x = 10 (cell 3) aiming at cell 1 puts the wall at x = 6. In the player's
						// own cell the facing direction decides. The wall centre is raised half a
						// cell.
						int side = (cx != px ? cx <= px : f.x >= 0) ? 1 : 0;
						pos = new Vector3((cx + side) * Cell, y + Cell * .5f, snap.z);
						rot = Quaternion.Euler(0, 90, 0);
					}
					else
					{
						int side = (cz != pz ? cz <= pz : f.z >= 0) ? 1 : 0;
						pos = new Vector3(snap.x, y + Cell * .5f, (cz + side) * Cell);
						rot = Quaternion.identity;
					}
					break;
				case PieceType.Floor:
					pos = snap;
					rot = Quaternion.identity;
					break;
				// Ramps are stored half a cell up and pitched 45 degrees along the snapped yaw.
				case PieceType.Ramp:
					pos = snap + Vector3.up * Cell * .5f;
					rot = Quaternion.Euler(-45, yaw, 0);
					break;
				// Spikes drop onto whatever is below within 6 m and float 7 cm above it.
				case PieceType.Spikes:
					pos = snap;
					if (Physics.Raycast(pos + Vector3.up * 4f, Vector3.down, out RaycastHit spikeHit, 6f, mask, QueryTriggerInteraction.Ignore))
						pos.y = spikeHit.point.y + .07f;
					rot = Quaternion.identity;
					break;
				// Other types, turrets included, sit exactly on the surface under the cell centre
				// and face the snapped yaw.
				default:
					pos = snap;
					if (Physics.Raycast(pos + Vector3.up * 4f, Vector3.down, out RaycastHit groundHit, 6f, mask, QueryTriggerInteraction.Ignore))
						pos.y = groundHit.point.y;
					rot = Quaternion.Euler(0, yaw, 0);
					break;
			}
			// In the no-hit branch, this reports whether the downward ground ray hit.
			return hit;
		}

		/// <summary>
		/// Walls and ramps are stored at their centre, half a cell above their footing. Other
		/// pieces are stored at their footing.
		/// </summary>
		private static float BaseOf(PieceState s)
			=> s.Type != PieceType.Wall && s.Type != PieceType.Ramp ? s.Pos.y : s.Pos.y - Cell * .5f;

		/// <summary>
		/// Two pieces clash only if they share a type or are both turrets, sit within 0.2 m
		/// horizontally (0.04 is 0.2 squared), and within 1.5 m vertically. A wall and a floor in
		/// the same cell therefore coexist.
		/// </summary>
		internal static bool Overlap(PieceType a, Vector3 pa, PieceType b, Vector3 pb)
			=> Clashes(a, b) && new Vector2(pa.x - pb.x, pa.z - pb.z).sqrMagnitude < .04f && Mathf.Abs(pa.y - pb.y) < 1.5f;

		internal static bool AllowedAt(Vector3 pos) => (bool)FortressIsland.Instance && FortressIsland.Instance.OnIsland(pos, 27f);

		private static bool Clashes(PieceType a, PieceType b) => a == b || Catalog.IsTurret(a) && Catalog.IsTurret(b);

		private void UpdateGhost()
		{
			PieceType type = GhostType;
			// The piece being carried is excluded so it cannot block its own new spot.
			bool Blocked(Vector3 at) => _states.Values.Any(s => s.Id != _moveId && Overlap(s.Type, s.Pos, type, at));

			// A new ghost visual is built whenever the ghost type changes. It is kept across scene
			// loads.
			if (!(bool)_ghost || _ghostType != type)
			{
				if ((bool)_ghost) Destroy(_ghost);
				_ghost = CreatePieceVisual(type);
				_ghost.name = "FortressGhost";
				_ghostType = type;
				DontDestroyOnLoad(_ghost);
			}

			bool hit = ComputePlacement(out Vector3 pos, out Quaternion rot);
			// a taken cell slides the ghost one cell further along the look
			if (hit && Blocked(pos) && ComputePlacement(1, out Vector3 next, out Quaternion nextRot) && !Blocked(next))
			{
				pos = next;
				rot = nextRot;
			}

			// The piece's top, one cell above its position, must be above the water surface there.
			bool dry = pos.y + Cell > WaterManager.GetWaterHeight(pos);
			bool free = !Blocked(pos);
			bool moving = _moveId != 0;
			// Moving charges nothing and needs no blueprint, so those checks pass while carrying.
			bool coins = moving || Siege.Instance.ViewCoins >= Perks.MyCost(Catalog.BuildCost(type));
			bool island = AllowedAt(pos);
			bool blueprint = moving || Loot.Instance.ClientVault.CanBuild(type);
			// Reasons are listed in priority order. Only the blueprint, round, island and coin
			// failures produce text. A missing hit, water or an occupied cell turns the ghost red
			// with no message.
			_blockReason = !blueprint ? L10n.T("needBlueprint")
			    : !Siege.Instance.ViewActive ? L10n.T("needRound")
			    : !island ? L10n.T("needIsland")
			    : !coins ? L10n.T("needCoins")
			    : "";
			_ghostValid = hit && dry && free && coins && island && blueprint && Siege.Instance.ViewActive;

			_ghost.SetActive(true);
			_ghost.transform.SetPositionAndRotation(pos, rot);
			Color c = _ghostValid ? new Color(.3f, .6f, 1f) : new Color(.9f, .2f, .2f);
			Models.Paint(_ghost, c);
			DrawCell(pos, c);
		}

		/// <summary>
		/// Makes a primitive without a collider, placed in local space under parent. Used for level
		/// decorations.
		/// </summary>
		internal static GameObject Part(PrimitiveType p, Transform parent, Vector3 at, Vector3 size, Material m, Quaternion? rot = null) { var o = GameObject.CreatePrimitive(p); Destroy(o.GetComponent<Collider>()); o.transform.SetParent(parent, false); o.transform.localPosition = at; o.transform.localRotation = rot ?? Quaternion.identity; o.transform.localScale = size; o.GetComponent<Renderer>().sharedMaterial = m; return o; }

		private Material _cellMat;
		private static Material _mendRimMat, _collarMat, _trimMat, _crystalA, _crystalB, _studMat;

		/// <summary>
		/// Outlines the cell on the ground, lifted 6 cm. Walls and ramps are lowered half a cell to
		/// their footing. A wall's outline is pushed half a cell along the view, so it marks the
		/// cell in front rather than straddling the edge.
		/// </summary>
		private void DrawCell(Vector3 at, Color c)
		{
			if (!_cellMat) _cellMat = Models.Make(c, c);
			Models.SetMatColor(_cellMat, c);
			PieceType t = GhostType;
			float ground = t == PieceType.Wall || t == PieceType.Ramp ? at.y - Cell * .5f : at.y;
			Vector3 f = GameInfo.CurCamera.transform.forward; f.y = 0;
			Vector3 pos = t == PieceType.Wall ? at + f.normalized * Cell * .5f : at;
			var snap = new Vector3((Mathf.Floor(pos.x / Cell) + .5f) * Cell, ground + .06f, (Mathf.Floor(pos.z / Cell) + .5f) * Cell);
			// Edges 0 and 1 run along x at z ∓1.5 from the centre, and edges 2 and 3 run along z
			// at x ∓1.5. All share one material, so a single colour update repaints them.
			for (int e = 0; e < 4; e++)
			{
				if (!(bool)_cellEdges[e])
				{
					var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
					Destroy(go.GetComponent<Collider>());
					Renderer r = go.GetComponent<Renderer>();
					r.sharedMaterial = _cellMat;
					r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
					DontDestroyOnLoad(go);
					_cellEdges[e] = go.transform;
				}
				bool ns = e < 2;
				float side = (e % 2 == 0 ? -1 : 1) * Cell * .5f;
				_cellEdges[e].gameObject.SetActive(true);
				_cellEdges[e].position = snap + (ns ? new Vector3(0, 0, side) : new Vector3(side, 0, 0));
				_cellEdges[e].localScale = ns ? new Vector3(Cell, .04f, .07f) : new Vector3(.07f, .04f, Cell);
			}
		}

		private void HideCell()
		{
			foreach (Transform e in _cellEdges) if ((bool)e) e.gameObject.SetActive(false);
		}

		// ---- visuals ----

		internal static GameObject CreatePieceVisual(PieceType t) { GameObject go = CreatePieceObject(t, 0); Destroy(go.GetComponent<Collider>()); return go; }

		/// <summary>
		/// The root holds a box collider sized from Catalog.Size. Turret colliders are raised by
		/// half their height because the model sits on the root. Turrets also get a child named
		/// "Head", which SetTurretLook finds by that name.
		/// </summary>
		private static GameObject CreatePieceObject(PieceType t, int layer)
		{
			Vector3 s = Catalog.Size(t);
			var go = new GameObject("FortressPiece") { layer = layer };
			var col = go.AddComponent<BoxCollider>();
			col.size = s;
			if (Catalog.IsTurret(t))
			{
				col.center = new Vector3(0, s.y * .5f, 0);
				Models.Attach("TurretBase", go.transform, new Vector3(1.4f, .8f, 1.4f), new Vector3(0, .4f, 0));
				var head = new GameObject("Head") { layer = layer };
				head.transform.SetParent(go.transform, false);
				head.transform.localPosition = new Vector3(0, .85f, 0);
				Models.Attach(Catalog.HeadModel(t), head.transform, new Vector3(.6f, .5f, 1.4f));
			}
			else
			{
				Models.Attach(t.ToString(), go.transform, s);
			}
			return go;
		}

		/// <summary>
		/// Destroy only takes effect at the end of the frame. Renaming and deactivating first stops
		/// a Find by the old name, made in the same frame, from returning the dying object.
		/// </summary>
		private static void Drop(Transform t)
		{
			if (!t) return;
			t.name = "_gone";
			t.gameObject.SetActive(false);
			Destroy(t.gameObject);
		}

		/// <summary>
		/// Rebuilt on each level or branch change, since range depends on both. Bubble gets a
		/// shell. Other callers get a flat ring whose scale is divided by the piece's world scale,
		/// so its radius equals the range in world units.
		/// </summary>
		private static void SetBubbleRing(GameObject go, PieceType type, int level, int branch)
		{
			Drop(go.transform.Find("BubbleRing"));
			var ring = new GameObject("BubbleRing").transform; ring.SetParent(go.transform, false);
			float reach = Catalog.Turret(type, level, branch).Range;
			if (type == PieceType.Bubble) { BubbleShell.Make(ring, reach); return; }
			if (!_mendRimMat) _mendRimMat = BossVfx.Wash(new Color(.45f, 1, .55f, .5f));
			Vector3 s = go.transform.lossyScale;
			Transform rim = WeaponFx.Piece(BossVfx.Ring(.93f), _mendRimMat, ring);
			rim.localPosition = new Vector3(0, .12f / s.y, 0);
			rim.localScale = new Vector3(reach / s.x, 1, reach / s.z);
		}

		/// <summary>
		/// Old decorations and extra barrels are removed first, then rebuilt for the current level.
		/// The head grows 7% per level up to two levels, plus 1.5% per Beyond step up to 12. Level
		/// 3 gives 1.14 before the Beyond term.
		/// </summary>
		private static void SetTurretLook(GameObject go, PieceType type, int level, int branch)
		{
			Drop(go.transform.Find("LevelLook"));
			Transform head = go.transform.Find("Head");
			if (head)
			{
				foreach (Transform b in head.Cast<Transform>().ToList()) if (b.name.StartsWith("Barrel")) Drop(b);
				head.localScale = Vector3.one * (1 + .07f * Mathf.Min(level - 1, 2) + .015f * Mathf.Min(Catalog.Beyond(level), 12));
			}

			var look = new GameObject("LevelLook").transform;
			look.SetParent(go.transform, false);
			if (!_collarMat)
			{
				_collarMat = Models.Make(new Color(.24f, .26f, .30f));
				_trimMat = Models.Make(new Color(1f, .78f, .3f), new Color(.9f, .6f, .15f));
			}
			if (!_crystalA)
			{
				_crystalA = Models.Make(new Color(1, .6f, .2f), new Color(1, .5f, .1f));
				_crystalB = Models.Make(new Color(.35f, .85f, 1), new Color(.25f, .8f, 1));
			}

			if (level >= 2) Part(PrimitiveType.Cylinder, look, new Vector3(0, .5f, 0), new Vector3(1.5f, .07f, 1.5f), _collarMat);
			if (level >= 3) Part(PrimitiveType.Cylinder, look, new Vector3(0, .58f, 0), new Vector3(1.38f, .03f, 1.38f), _trimMat);
			// A branch crystal appears from level 3, with a different material for branch 2.
			if (level >= 3 && head && branch > 0)
				Part(PrimitiveType.Cube, head, new Vector3(0, .42f, -.32f), Vector3.one * .16f,
					branch == 2 ? _crystalB : _crystalA, Quaternion.Euler(45, 0, 45)).name = "BarrelCrystal";
			// one more barrel per milestone, alternating sides and fanning outward
			int extra = Catalog.Milestones(level);
			for (int i = 1; i <= extra && head; i++)
			{
				var b = new GameObject("Barrel" + i).transform; b.SetParent(head, false);
				// Barrels alternate sides and step outward every second barrel: i = 1 at +0.42, i
				// = 2 at -0.42, i = 3 at +0.70, i = 4 at -0.70.
				float side = (i % 2 == 1 ? 1f : -1f) * (.42f + .28f * ((i - 1) / 2));
				b.localPosition = new Vector3(side, -.05f, -.05f);
				b.localScale = Vector3.one * .72f;
				Models.Attach(Catalog.HeadModel(type), b, new Vector3(.6f, .5f, 1.4f));
			}
			SetLamps(look, level);
		}

		/// <summary>
		/// At most 17 lamps can light. LampsWhite is the level where the glow stops getting whiter.
		/// </summary>
		public const int Lamps = 17;
		public const int LampsWhite = 25;
		private const float LampRing = 1f;
		/// <summary>
		/// Static caches shared by every piece: combined meshes keyed by lit count, and glow
		/// materials keyed by the level they show.
		/// </summary>
		private static readonly Dictionary<int, (Mesh dim, Mesh lit)> LampMeshes = new Dictionary<int, (Mesh, Mesh)>();
		private static readonly Dictionary<int, Material> LampGlows = new Dictionary<int, Material>();
		private static Mesh _lampSockets;

		// the whole ring is a few combined meshes: the sockets, the dark lamps and the lit ones
		public static int LampsLit(int level) => Mathf.Min(Lamps, Catalog.Beyond(level));

		/// <summary>
		/// Sockets are one cached mesh. Dim and lit lamps are split by count, so three renderers at
		/// most draw the ring. Lamps are raised 0.13 m above their sockets.
		/// </summary>
		private static void SetLamps(Transform look, int level)
		{
			int lit = LampsLit(level);
			var at = Enumerable.Range(0, Lamps).Select(LampAt).ToList();
			if (!_lampSockets) _lampSockets = Combine("FortressLampSockets", WeaponFx.Cyl, at, new Vector3(.17f, .07f, .17f));
			if (!LampMeshes.TryGetValue(lit, out var m))
			{
				var up = at.Select(p => p + Vector3.up * .13f).ToList();
				LampMeshes[lit] = m = (
					Combine("FortressLampsDim" + lit, WeaponFx.Ball, up.Skip(lit), Vector3.one * .15f),
					Combine("FortressLampsLit" + lit, WeaponFx.Ball, up.Take(lit), Vector3.one * .15f));
			}
			WeaponFx.Piece(_lampSockets, _collarMat, look).name = "LampSockets";
			if (lit < Lamps) WeaponFx.Piece(m.dim, BossVfx.Solid(new Color(.09f, .1f, .12f)), look).name = "LampsDim";
			if (lit == 0) return;
			// the glow steps from amber towards white between level 20 and LampsWhite
			int shown = Mathf.Clamp(level, 20, LampsWhite);
			if (!LampGlows.TryGetValue(shown, out var glow) || !glow)
			{
				float w = Mathf.InverseLerp(20, LampsWhite, shown);
				LampGlows[shown] = glow = BossVfx.Glow(Color.Lerp(new Color(1, .72f, .2f), new Color(1, .97f, .9f), w), Mathf.Round(5 + 3 * w));
			}
			WeaponFx.Piece(m.lit, glow, look).name = "LampsLit";
		}

		/// <summary>
		/// Lamp 0 sits at the back (angle π, z = -1). Odd indices step one way and even indices the
		/// other, each pair one seventeenth of a turn further out, so lit lamps spread
		/// symmetrically from the back.
		/// </summary>
		private static Vector3 LampAt(int i)
		{
			// lamps alternate sides, filling the ring from the back outward
			int k = (i + 1) / 2;
			float a = Mathf.PI + (i % 2 == 1 ? -1 : 1) * k * 2 * Mathf.PI / Lamps;
			return new Vector3(Mathf.Sin(a) * LampRing, 0, Mathf.Cos(a) * LampRing);
		}

		/// <summary>
		/// Bakes one copy of part per position, scaled by size, into a single mesh with merged
		/// submeshes.
		/// </summary>
		private static Mesh Combine(string name, Mesh part, IEnumerable<Vector3> at, Vector3 size)
		{
			var m = new Mesh { name = name };
			m.CombineMeshes(at.Select(p => new CombineInstance { mesh = part, transform = Matrix4x4.TRS(p, Quaternion.identity, size) }).ToArray(), true, true);
			return m;
		}

		/// <summary>
		/// Shows up to 12 studs for levels past the Beyond threshold. Walls get a centred row on
		/// top, with 3 studs at offsets -0.24, 0 and 0.24. Other pieces get a ring. Turrets use the
		/// lamp ring instead.
		/// </summary>
		private static void SetRankStuds(GameObject go, PieceType type, int level)
		{
			Drop(go.transform.Find("RankStuds"));
			int beyond = Mathf.Min(12, Catalog.Beyond(level));
			if (beyond == 0 || Catalog.IsTurret(type)) return; // turrets wear the ring instead

			var studs = new GameObject("RankStuds").transform;
			studs.SetParent(go.transform, false);
			if (!_studMat) _studMat = Models.Make(new Color(1f, .82f, .32f), new Color(1f, .7f, .2f));
			Vector3 s = Catalog.Size(type);
			for (int i = 0; i < beyond; i++)
			{
				var stud = GameObject.CreatePrimitive(PrimitiveType.Cube);
				Destroy(stud.GetComponent<Collider>());
				stud.transform.SetParent(studs, false);
				// walls get a line of studs along the top, other pieces a ring
				float a = i * 2 * Mathf.PI / 12;
				stud.transform.localPosition = type == PieceType.Wall
					? new Vector3((i - (beyond - 1) / 2f) * Cell * .08f, s.y * .5f + .07f, 0)
					: new Vector3(Mathf.Cos(a) * s.x * .42f, s.y * .5f + .05f, Mathf.Sin(a) * s.z * .42f);
				stud.transform.localScale = Vector3.one * .13f;
				stud.GetComponent<Renderer>().sharedMaterial = _studMat;
				stud.transform.localRotation = Quaternion.Euler(45, a * Mathf.Rad2Deg, 45);
			}
		}

		/// <summary>
		/// Skips the rebuild if a child with the matching name already exists. Otherwise every
		/// child is destroyed, decorations included, so OnPieceState calls SetRankStuds after this.
		/// </summary>
		private static void SetWallModel(GameObject go, int level)
		{
			string model = level >= 3 ? "WallMetal" : level == 2 ? "WallStone" : "Wall";
			if (go.transform.Find(model + "Model")) return;

			foreach (Transform c in go.transform) Destroy(c.gameObject);
			Models.Attach(model, go.transform, Catalog.Size(PieceType.Wall));
		}

		/// <summary>
		/// Casts only against the piece layer, which also holds level geometry, so a hit counts
		/// only if _pieceIds knows the object. It fills the look panel fields and returns 0 when
		/// nothing is aimed at.
		/// </summary>
		private void UpdateLookInfo(out int id, float reach)
		{
			id = 0;
			_lookInfo = "";
			Transform cam = GameInfo.CurCamera.transform;
			if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, reach, 1 << PieceLayer, QueryTriggerInteraction.Ignore))
				return;

			GameObject go = hit.collider.attachedRigidbody ? hit.collider.attachedRigidbody.gameObject : hit.collider.gameObject;
			if (!_pieceIds.TryGetValue(go, out id) || !_states.TryGetValue(id, out PieceState s)) { id = 0; return; }

			// floors and ramps are low, so the ray keeps finding their own top.
			// look just above first so a piece standing on them wins.
			if (s.Type == PieceType.Floor || s.Type == PieceType.Ramp)
			{
				// A sphere of radius 1.1 centred 0.9 m above the hit picks up any non-floor,
				// non-ramp piece standing there, and that piece replaces the floor as the target.
				foreach (var c in Physics.OverlapSphere(hit.point + Vector3.up * (Cell * .3f), 1.1f, 1 << PieceLayer, QueryTriggerInteraction.Ignore))
				{
					GameObject g2 = c.attachedRigidbody ? c.attachedRigidbody.gameObject : c.gameObject;
					if (_pieceIds.TryGetValue(g2, out int id2) && _states.TryGetValue(id2, out PieceState s2)
					    && s2.Type != PieceType.Floor && s2.Type != PieceType.Ramp)
					{
						id = id2;
						s = s2;
						break;
					}
				}
			}

			string info;
			// At level 2 with branches, the hint names both branches. Otherwise it shows the next
			// upgrade price. Prices use the local player's perk pricing.
			if (s.Level == 2 && Catalog.HasBranches(s.Type))
				info = L10n.T("branchHint", L10n.T(Catalog.BranchKey(s.Type, 1)),
				    L10n.T(Catalog.BranchKey(s.Type, 2)), Perks.MyCost(Catalog.UpgradeCost(s.Type, s.Level)));
			else
				info = L10n.T("upgradeHint", Perks.MyCost(Catalog.UpgradeCost(s.Type, s.Level)));

			string repair = s.Hp < s.MaxHp ? "   " + L10n.T("repairHint", Perks.MyCost(Catalog.RepairCost(s.Hp, s.MaxHp))) : "";
			string branch = s.Branch > 0 ? " · " + L10n.T(Catalog.BranchKey(s.Type, s.Branch)) : "";
			_lookInfo = PieceName(s.Type, s.Level) + branch;
			// Stat changes for the next level, using branch 1 when the piece has no branch yet.
			_lookStats = string.Join("　", PieceMenu.Deltas(s, s.Level + 1, s.Branch > 0 ? s.Branch : 1));
			_lookLevel = s.Level;
			_lookHp = s.Hp; _lookMax = s.MaxHp;
			_lookPicture = PieceMenu.PictureOf(s);
			// Joins the upgrade, optional repair, move and remove hints with wide spaces. The
			// repair part and its separator are left out when undamaged.
			_lookKeys = info + "　" + repair.Trim() + (repair.Length > 0 ? "　" : "") + L10n.T("moveHint") + "　" + L10n.T("removeHint");
		}

		/// <summary>
		/// Walls change their shown name with level, the same way SetWallModel changes the model.
		/// </summary>
		public static string PieceName(PieceType t, int level) => t == PieceType.Wall
			? L10n.T(level >= 3 ? "WallMetal" : level == 2 ? "WallStone" : "Wall") : L10n.T(t.ToString());

		/// <summary>
		/// Builds the HUD once, on first need. It returns false until the HUD font exists, so later
		/// frames retry.
		/// </summary>
		private bool EnsureBuildUi()
		{
			if (_cards) return true;
			if (!(bool)Hud.Font) return false;
			Transform root = Hud.Root;
			var mid = new Vector2(.5f, .5f);
			var top = new Vector2(.5f, 1);

			// the card tray sits at the bottom of the screen, one card per piece type
			_cards = Hud.Node(root, "BuildCards", new Vector2(.5f, 0), new Vector2(0, 128), new Vector2(1370, 120));

			for (int n = 0; n < 13; n++)
			{
				Image box = Hud.Box(_cards, Vector2.zero, new Vector2(n * 106f, 0), new Vector2(98, 116), Hud.Panel, 14, "Ui");
				Image hi = Hud.Box(box.transform, mid, Vector2.zero, new Vector2(98, 116), Hud.Accent, 14, "Ui_outline");
				Image pic = Hud.Picture(box.transform, "Piece" + ((PieceType)(byte)n).ToString(),
				    top, new Vector2(0, -5), new Vector2(56, 56));
				TextMeshProUGUI name = Hud.Label(box.transform, "", 15, top,
				    new Vector2(0, pic ? -62 : -8), new Vector2(90, pic ? 20 : 44), TextAlignmentOptions.Top);
				name.enableWordWrapping = !pic;
				name.enableAutoSizing = true;
				name.fontSizeMin = 11;
				name.fontSizeMax = 15;
				TextMeshProUGUI price = Hud.Label(box.transform, "", 20, new Vector2(.5f, 0), new Vector2(0, 6),
				    new Vector2(88, 26), TextAlignmentOptions.Bottom, Hud.Gold, bold: true);
				_card.Add((box, hi, pic, name, price));
			}

			// The key, description and warning pills stack upward at 258, 306 and 354 from the
			// bottom edge.
			_keysBox = Hud.Box(root, new Vector2(.5f, 0), new Vector2(0, 258), new Vector2(600, 42), Hud.Panel, 21, "Ui");
			_keysText = Hud.Label(_keysBox.transform, "", 21, mid, Vector2.zero, new Vector2(1600, 42), TextAlignmentOptions.Center);

			_descBox = Hud.Box(root, new Vector2(.5f, 0), new Vector2(0, 306), new Vector2(600, 40), Hud.Panel, 20, "Ui");
			_descText = Hud.Label(_descBox.transform, "", 19, mid, Vector2.zero, new Vector2(1600, 40),
			    TextAlignmentOptions.Center, Hud.Muted);

			_warnBox = Hud.Box(root, new Vector2(.5f, 0), new Vector2(0, 354), new Vector2(400, 42), new Color(.45f, .08f, .06f, .85f), 21, "Ui");
			_warnText = Hud.Label(_warnBox.transform, "", 22, mid, Vector2.zero, new Vector2(1200, 42), TextAlignmentOptions.Center, bold: true);

			_lookBox = Hud.Box(root, mid, new Vector2(0, -150), new Vector2(560, 136), Hud.Panel, 16, "Ui");
			// the picture sits on the left, the text keeps its place to the right of it
			_lookPic = Hud.PictureSlot(_lookBox.transform, new Vector2(0, .5f), new Vector2(10, 0), new Vector2(86, 86));
			_lookName = Hud.Label(_lookBox.transform, "", 24, top, new Vector2(48, -8), new Vector2(540, 32), TextAlignmentOptions.Top, bold: true);
			_lookStatsText = Hud.Label(_lookBox.transform, "", 17, top, new Vector2(48, -42), new Vector2(1200, 26), TextAlignmentOptions.Top, Hud.Muted);
			_lookBar = Hud.Bar.Make(_lookBox.transform, mid, new Vector2(48, -14), new Vector2(380, 14), Hud.Good);
			_lookKeysText = Hud.Label(_lookBox.transform, "", 19, new Vector2(.5f, 0), new Vector2(48, 10), new Vector2(1200, 32), TextAlignmentOptions.Bottom);
			return true;
		}

		/// sets the text and sizes the box around it
		private static void FitPill(Image box, TextMeshProUGUI t, string text, float pad = 48f)
		{
			if (t.text == text) return;
			t.text = text;
			box.rectTransform.sizeDelta = new Vector2(t.GetPreferredValues(text).x + pad, box.rectTransform.sizeDelta.y);
		}

		/// <summary>
		/// Runs after Update, so it shows this frame's ghost checks and look info. The tray and key
		/// pill appear only in build mode. The look panel also appears in walk-up.
		/// </summary>
		private void LateUpdate()
		{
			bool buildUi = _building && EnsureBuildUi();
			bool lookUi = !_building && _walkUp && EnsureBuildUi();
			if ((bool)_cards)
			{
				_cards.gameObject.SetActive(buildUi);
				_keysBox.gameObject.SetActive(buildUi);
				if (!buildUi) _descBox.gameObject.SetActive(false);
			}
			if (!buildUi && !lookUi)
			{
				if ((bool)_warnBox) { _warnBox.gameObject.SetActive(false); _lookBox.gameObject.SetActive(false); }
				return;
			}

			// The warning pill belongs to build mode, so walk-up hides it.
			if (lookUi) _warnBox.gameObject.SetActive(false); else BuildCards();

			LookPanel();
		}

		/// <summary>
		/// Repaints every card each frame. Locked wins over selection for the box colour, since the
		/// second assignment overrides the first.
		/// </summary>
		private void BuildCards()
		{
			for (int n = 0; n < _card.Count; n++)
			{
				PieceType t = (PieceType)(byte)n;
				var (box, hi, pic, name, price) = _card[n];
				int cost = Perks.MyCost(Catalog.BuildCost(t));
				bool locked = !Loot.Instance.ClientVault.CanBuild(t);
				bool sel = t == _type;
				bool affordable = Siege.Instance.ViewCoins >= cost && !locked;
				// the selected card is outlined, tinted and raised
				hi.gameObject.SetActive(sel);
				box.color = sel ? new Color(.22f, .16f, .07f, .92f) : Hud.Panel;
				box.rectTransform.anchoredPosition = new Vector2(box.rectTransform.anchoredPosition.x, sel ? 10 : 0);
				name.text = PieceName(t, 1);
				name.color = affordable ? Hud.Ink : Hud.Muted;
				name.fontStyle = sel ? FontStyles.Bold : FontStyles.Normal;
				price.text = locked ? L10n.T("cardLocked") : cost.ToString();
				price.color = locked ? Hud.Muted : affordable ? Hud.Gold : Hud.Bad;
				// a locked card is dimmer, and so is its picture
				box.color = locked ? new Color(.05f, .06f, .08f, .55f) : box.color;
				if (pic) pic.color = locked ? new Color(.3f, .3f, .3f, .45f) : affordable ? Color.white : new Color(1, 1, 1, .55f);
			}
			// Key hints switch to the move set while carrying a piece.
			FitPill(_keysBox, _keysText, Hud.Keys(L10n.T(_moveId != 0 ? "moveKeys" : "buildKeys")));

			// describe the selected card; hidden while moving a piece, since the cards aren't being browsed then
			_descBox.gameObject.SetActive(_moveId == 0);
			if (_moveId == 0) FitPill(_descBox, _descText,
			    "<b><color=" + Hud.Hex(Hud.Ink) + ">" + PieceName(_type, 1) + "</color></b>：" + L10n.T("pieceDesc" + _type.ToString()));

			bool warn = _blockReason.Length > 0;
			_warnBox.gameObject.SetActive(warn);
			if (warn) FitPill(_warnBox, _warnText, _blockReason);
		}

		/// <summary>
		/// The health bar and picture update every frame. Box width is only measured when the text
		/// changes. Text 300 wide gives Max(460, 348) + 96 = 556.
		/// </summary>
		private void LookPanel()
		{
			bool on = _lookInfo.Length > 0;
			_lookBox.gameObject.SetActive(on);
			if (!on) return;
			string stars = Catalog.Stars(_lookLevel, Hud.Hex(new Color(1, 1, 1, .25f)));
			_lookName.text = _lookInfo + "  <color=" + Hud.Hex(Hud.Gold) + ">" + stars + "</color>";
			// A zero max hp shows as a full bar instead of dividing by zero.
			float f = _lookMax > 0 ? (float)_lookHp / _lookMax : 1;
			_lookBar.Set(f, Hud.HealthColor(f));
			Hud.ShowPicture(_lookPic, _lookPicture);

			string keys = Hud.Keys(_lookKeys);
			bool contentChanged = _lookKeysText.text != keys || _lookStatsText.text != _lookStats;
			if (!contentChanged) return;
			_lookKeysText.text = keys;
			_lookStatsText.text = _lookStats;
			// the picture adds its width on top, so the text keeps the room it needs
			float textWidth = Mathf.Max(_lookKeysText.GetPreferredValues(keys).x, _lookStatsText.GetPreferredValues(_lookStats).x);
			_lookBox.rectTransform.sizeDelta = new Vector2(Mathf.Max(460, textWidth + 48) + LookPic, 136);
		}

		/// <summary>
		/// Checked every frame, but it registers only when a different NetworkManager appears.
		/// Server start clears server pieces and spend records. Client start destroys local piece
		/// objects.
		/// </summary>
		private void EnsureRegistered()
		{
			NetworkManager nm = InstanceFinder.NetworkManager;
			if (!nm || nm == _registeredOn) return;
			_registeredOn = nm;

			nm.ServerManager.RegisterBroadcast<PiecePlaceRequest>(Net.Safe<PiecePlaceRequest>(OnPlaceRequest));
			nm.ServerManager.RegisterBroadcast<PieceRemoveRequest>(Net.Safe<PieceRemoveRequest>(OnRemoveRequest));
			nm.ServerManager.RegisterBroadcast<PieceUpgradeRequest>(Net.Safe<PieceUpgradeRequest>(OnUpgradeRequest));
			nm.ServerManager.RegisterBroadcast<PieceMoveRequest>(Net.Safe<PieceMoveRequest>((c, r, ch) => OnMoveRequest(c, r, ch)));
			nm.ClientManager.RegisterBroadcast<PieceState>(OnPieceState);
			nm.SceneManager.OnClientLoadedStartScenes += OnClientLoaded;
			nm.ServerManager.OnServerConnectionState += a => { if (a.ConnectionState == LocalConnectionState.Starting) { _serverPieces.Clear(); _spent.Clear(); } };
			nm.ClientManager.OnClientConnectionState += a => { if (a.ConnectionState == LocalConnectionState.Starting) ClearLocalPieces(); };
			Log.LogInfo("Build system registered on NetworkManager.");
		}

		/// <summary>
		/// The owner is the player object of the sending connection, or -1. ServerPlace then
		/// substitutes the local player.
		/// </summary>
		private void OnPlaceRequest(NetworkConnection conn, PiecePlaceRequest req, Channel _)
		{
			Player who = PlayerManager.Players.FirstOrDefault(p => (bool)p && p.Owner == conn);
			ServerPlace(req.Type, req.Pos, req.RotY, who ? who.ObjectId : -1);
		}

		public int OwnerOf(int pieceId) => _owner.TryGetValue(pieceId, out int o) ? o : -1;

		/// <summary>
		/// Server-side checks against the server vault and server piece map. These can disagree
		/// with the client's ghost checks.
		/// </summary>
		public bool ServerCanPlace(PieceType type, Vector3 pos)
			=> Siege.Instance.ServerActive && AllowedAt(pos) && Loot.Instance.Vault.CanBuild(type) && !_serverPieces.Values.Any(p => Overlap(p.Type, p.Pos, type, pos));

		/// <summary>
		/// Checks placement, charges, then creates the piece, so a failed payment uses no id.
		/// prepaid skips the charge and is recorded as the spend. Outside an active round, the
		/// recorded spend is 0 and removal refunds nothing.
		/// </summary>
		public bool ServerPlace(PieceType type, Vector3 pos, float rotY, int ownerId = -1, int prepaid = -1)
		{
			if (!ServerCanPlace(type, pos)) return false;
			if (ownerId < 0 && Player.LocalPlayer) ownerId = Player.LocalPlayer.ObjectId;
			int cost = prepaid >= 0 ? prepaid : Perks.Cost(Catalog.BuildCost(type), PlayerManager.Players.FirstOrDefault(p => (bool)p && p.ObjectId == ownerId));
			if (prepaid < 0 && !Siege.Instance.ServerTrySpend(cost)) return false;

			int hp = Perks.MaxHp(type, 1);
			var ps = new PieceState { Id = _nextId++, Type = type, Pos = pos, RotY = rotY, Hp = hp, MaxHp = hp, Level = 1 };
			_serverPieces[ps.Id] = ps;
			_spent[ps.Id] = Siege.Instance.ServerActive ? cost : 0;
			InstanceFinder.ServerManager.Broadcast(ps);
			RoundBuilt++;
			_owner[ps.Id] = ownerId;
			Stats.Built(ownerId);
			AutoTest.Count("placed_" + type);
			return true;
		}

		/// server-side upgrade or repair, handled as a request from the local player
		public void ServerUpgrade(int id, int branch, bool repair = false)
			=> OnUpgradeRequest(null, new PieceUpgradeRequest { Id = id, Branch = branch, Repair = repair,
				FromLevel = _serverPieces.TryGetValue(id, out var p) ? p.Level : 0 }, Channel.Reliable);

		/// <summary>
		/// Client-side level of a piece, or 0 if unknown. Upgrade sends it as FromLevel.
		/// </summary>
		public int LevelOf(int id) => _states.TryGetValue(id, out PieceState s) ? s.Level : 0;

		/// <summary>
		/// A null connection means a host-side call and acts as the local player. Otherwise the
		/// player is found by connection and may be null, in which case Perks.Cost gets null.
		/// </summary>
		private void OnUpgradeRequest(NetworkConnection conn, PieceUpgradeRequest req, Channel _)
		{
			Player pl = conn == null ? Player.LocalPlayer : PlayerManager.Players.FirstOrDefault(p => (bool)p && p.Owner == conn);

			if (req.Repair && req.Id == -1) { ServerRepairAll(pl, pl ? pl.ObjectId : 0); return; }

			if (!_serverPieces.TryGetValue(req.Id, out PieceState s)) return;

			if (req.Repair)
			{
				// Full repair only. A full-hp piece or a failed payment changes nothing.
				if (s.Hp >= s.MaxHp || !Siege.Instance.ServerTrySpend(Perks.Cost(Catalog.RepairCost(s.Hp, s.MaxHp), pl))) return;
				s.Hp = s.MaxHp;
				_serverPieces[s.Id] = s;
				InstanceFinder.ServerManager.Broadcast(s);
				AutoTest.Count("repairs");
				return;
			}

			if (req.FromLevel != s.Level) return; // the request was made for a level the piece no longer has
			int cost = Perks.Cost(Catalog.UpgradeCost(s.Type, s.Level), pl);
			if (!Siege.Instance.ServerTrySpend(cost)) return;
			// Upgrade spending adds to the refund base only during an active round.
			if (Siege.Instance.ServerActive) _spent[s.Id] = _spent.GetValueOrDefault(s.Id) + cost;
			s.Level++;
			// The branch is fixed when the piece reaches level 3. Any value other than 2 becomes
			// 1.
			if (s.Level == 3 && Catalog.HasBranches(s.Type)) s.Branch = req.Branch == 2 ? 2 : 1;
			int max = Perks.MaxHp(s.Type, s.Level);
			// Damage taken carries over to the new max. 60/100 upgraded to a max of 150 becomes
			// 110/150.
			s.Hp += max - s.MaxHp;
			s.MaxHp = max;
			_serverPieces[s.Id] = s;
			InstanceFinder.ServerManager.Broadcast(s);
		}

		/// <summary>
		/// Moves are free. The position must be a number (any NaN component makes the sum NaN), on
		/// the island, and clear of other pieces. Only position and yaw change.
		/// </summary>
		private bool OnMoveRequest(NetworkConnection conn, PieceMoveRequest req, Channel _)
		{
			if (!_serverPieces.TryGetValue(req.Id, out PieceState s) || !Siege.Instance.ServerActive) return false;
			if (float.IsNaN(req.Pos.x + req.Pos.y + req.Pos.z)) return false;
			if (!AllowedAt(req.Pos)) return false;
			if (_serverPieces.Values.Any(p => p.Id != s.Id && Overlap(p.Type, p.Pos, s.Type, req.Pos))) return false;
			s.Pos = req.Pos;
			s.RotY = req.RotY;
			_serverPieces[s.Id] = s;
			InstanceFinder.ServerManager.Broadcast(s);
			AutoTest.Count("moved_" + s.Type);
			return true;
		}

		/// <summary>
		/// Refunds half the recorded spend with integer division, so 25 gives 12. Pieces with no
		/// record refund nothing.
		/// </summary>
		private void OnRemoveRequest(NetworkConnection conn, PieceRemoveRequest req, Channel _)
		{
			if (!_serverPieces.TryGetValue(req.Id, out PieceState s)) return;
			if (_spent.TryGetValue(req.Id, out int put)) Siege.Instance.ServerAddCoins(put / 2);
			Remove(s);
		}

		/// <summary>
		/// Copies first because Remove changes the dictionary. No refunds are given.
		/// </summary>
		public void ServerClearAll()
		{
			foreach (PieceState s in _serverPieces.Values.ToList()) Remove(s);
		}

		/// <summary>
		/// Destruction by damage. Turrets also send a lost effect with their type and level.
		/// </summary>
		private void Lost(PieceState state)
		{
			if (Catalog.IsTurret(state.Type)) Fx.Send(FxKind.PieceLost, state.Pos, state.Pos, 0, (byte)state.Type, state.Level);
			Remove(state);
		}

		/// <summary>
		/// Drops the server records and broadcasts the final state with Removed set, so every
		/// client deletes its object.
		/// </summary>
		private void Remove(PieceState state)
		{
			_serverPieces.Remove(state.Id);
			_spent.Remove(state.Id);
			state.Removed = true;
			InstanceFinder.ServerManager.Broadcast(state);
		}

		/// <summary>
		/// Finds the piece through the client-side _pieceIds map keyed by the collider's own
		/// object. It only resolves pieces this instance has also received as a client, and only
		/// colliders on a piece's root. Returns whether a piece was hit.
		/// </summary>
		public bool ServerDamage(Collider col, int dmg)
		{
			if (!col) return false;
			if (!_pieceIds.TryGetValue(col.gameObject, out int id)) return false;
			if (!_serverPieces.TryGetValue(id, out PieceState s)) return false;
			// The shield reduces damage by a fraction with a minimum of 1. 10 damage under a 0.25
			// shield is 7.5, rounded to 8.
			dmg = Mathf.Max(1, Mathf.RoundToInt(dmg * (1 - Turrets.ShieldAt(s.Pos))));
			s.Hp -= dmg;
			if (s.Hp <= 0) { Lost(s); AutoTest.Count("pieces_destroyed"); return true; }
			_serverPieces[id] = s;
			InstanceFinder.ServerManager.Broadcast(s);
			return true;
		}

		/// damage by piece id, for callers that have no collider
		public void ServerDamagePiece(int id, int dmg)
		{
			if (!_serverPieces.TryGetValue(id, out PieceState s)) return;
			s.Hp -= Mathf.Max(1, Mathf.RoundToInt(dmg * (1 - Turrets.ShieldAt(s.Pos))));
			if (s.Hp <= 0) { Lost(s); AutoTest.Count("pieces_destroyed"); }
			else { _serverPieces[id] = s; InstanceFinder.ServerManager.Broadcast(s); }
		}

		/// <summary>
		/// Removes at once with no refund and no lost effect. Hp 0 makes clients play the broken
		/// shatter.
		/// </summary>
		public void ServerTakePiece(int id)
		{
			if (_serverPieces.TryGetValue(id, out PieceState s)) { s.Hp = 0; Remove(s); AutoTest.Count("pieces_destroyed"); }
		}

		/// <summary>
		/// Uses a spherical radius. The list is copied because Lost removes entries while the loop
		/// runs.
		/// </summary>
		public void ServerDamageArea(Vector3 at, float radius, int dmg)
		{
			foreach (PieceState hit in _serverPieces.Values.Where(p => (p.Pos - at).sqrMagnitude <= radius * radius).ToList())
			{
				PieceState s = hit;
				s.Hp -= Mathf.Max(1, Mathf.RoundToInt(dmg * (1 - Turrets.ShieldAt(s.Pos))));
				if (s.Hp <= 0) { Lost(s); AutoTest.Count("pieces_destroyed"); }
				else { _serverPieces[s.Id] = s; InstanceFinder.ServerManager.Broadcast(s); }
			}
		}

		/// heals every damaged piece in range by a share of its max hp; returns where the healed pieces stand
		public List<Vector3> ServerRepairArea(Vector3 at, float radius, float share)
		{
			var healed = new List<Vector3>();
			foreach (PieceState hurt in _serverPieces.Values.Where(p => p.Hp < p.MaxHp && (p.Pos - at).sqrMagnitude <= radius * radius).ToList())
			{
				PieceState s = hurt;
				s.Hp = Mathf.Min(s.MaxHp, s.Hp + Mathf.CeilToInt(s.MaxHp * share));
				_serverPieces[s.Id] = s;
				InstanceFinder.ServerManager.Broadcast(s);
				healed.Add(s.Pos);
			}
			return healed;
		}

		/// heals every damaged piece but `self` within a flat radius by a fixed amount
		public List<Vector3> ServerMendArea(Vector3 at, float radius, int hp, int self)
		{
			var healed = new List<Vector3>();
			foreach (PieceState hurt in _serverPieces.Values.Where(p => p.Id != self && p.Hp < p.MaxHp && VecExt.Flat(p.Pos - at).sqrMagnitude <= radius * radius).ToList())
			{
				PieceState s = hurt;
				s.Hp = Mathf.Min(s.MaxHp, s.Hp + hp);
				_serverPieces[s.Id] = s;
				InstanceFinder.ServerManager.Broadcast(s);
				healed.Add(s.Pos);
			}
			return healed;
		}

		/// <summary>
		/// Reads the "FortressPiece_&lt;Type&gt;_&lt;Id&gt;" name given in OnPieceState. Walls and
		/// turrets count. Ghosts and visuals named plain "FortressPiece" do not.
		/// </summary>
		public static bool IsWall(Collider col)
		{
			if (!col) return false;
			string[] parts = col.gameObject.name.Split('_');
			return parts.Length >= 2 && parts[0] == "FortressPiece"
			    && Enum.TryParse(parts[1], out PieceType t) && (t == PieceType.Wall || Catalog.IsTurret(t));
		}

		// ---- networking ----

		private void OnClientLoaded(NetworkConnection conn, bool asServer)
		{
			if (!asServer) return;
			foreach (PieceState s in _serverPieces.Values) InstanceFinder.ServerManager.Broadcast(conn, s);
		}

		/// <summary>
		/// Limits hit sounds to one per 0.15 s across all pieces.
		/// </summary>
		private float _nextHitSound;

		// client

		private void OnPieceState(PieceState s, Channel _)
		{
			_pieces.TryGetValue(s.Id, out GameObject go);

			if (s.Removed)
			{
				if ((bool)go)
				{
					_pieceIds.Remove(go);
					// Plays the breaking shatter if the piece reached 0 hp earlier or in this
					// final state. A sale keeps positive hp and just shrinks.
					bool broke = (_states.TryGetValue(s.Id, out PieceState prev) && prev.Hp <= 0) || s.Hp <= 0;
					StartCoroutine(Shatter(go, broke));
				}
				_pieces.Remove(s.Id);
				_states.Remove(s.Id);
				return;
			}

			bool had = _states.TryGetValue(s.Id, out PieceState old);

			if (!go)
			{
				go = CreatePieceObject(s.Type, PieceLayer);
				go.name = "FortressPiece_" + s.Type + "_" + s.Id;
				go.transform.position = s.Pos;
				go.transform.rotation = s.Type == PieceType.Ramp ? Quaternion.Euler(-45, s.RotY, 0) : Quaternion.Euler(0, s.RotY, 0);
				_pieces[s.Id] = go;
				_pieceIds[go] = s.Id;
				// A freshly created object has no level visuals yet, so the level is forced to
				// differ and the look is built.
				old.Level = 0;
			}

			if (old.Level != s.Level || old.Branch != s.Branch)
			{
				if (Catalog.IsTurret(s.Type)) SetTurretLook(go, s.Type, s.Level, s.Branch);
				if (s.Type == PieceType.Wall) SetWallModel(go, s.Level);
				else Models.SetLevelLook(go, s.Type, s.Level);
				// the shell and the mend halo size themselves off the piece's range, which the upgrade changes
				if (s.Type == PieceType.Bubble || s.Type == PieceType.Mender) SetBubbleRing(go, s.Type, s.Level, s.Branch);
				SetRankStuds(go, s.Type, s.Level);
			}

			if (had && (old.Pos != s.Pos || old.RotY != s.RotY))
			{
				Fx.Send(FxKind.Dust, old.Pos, old.Pos);
				go.transform.position = s.Pos;
				go.transform.rotation = s.Type == PieceType.Ramp ? Quaternion.Euler(-45, s.RotY, 0) : Quaternion.Euler(0, s.RotY, 0);
				StartCoroutine(Pop(go.transform));
				Fx.SoundRandom("WoodItemImpact_V", 1, 3, s.Pos, .8f);
			}

			// One effect per update, checked in order: new piece, level up, damage, heal. A
			// level-up wins over the hp increase it also brings.
			if (!had) { StartCoroutine(Pop(go.transform)); Fx.SoundRandom("WoodItemImpact_V", 1, 3, s.Pos, .8f); }
			else if (s.Level > old.Level) { StartCoroutine(Pop(go.transform)); Fx.SoundRandom("MetallicItemImpact_V", 1, 2, s.Pos, .9f); Fx.Sound("Buy_01", s.Pos, RemoveTime); }
			else if (s.Hp < old.Hp) { StartCoroutine(Shake(go.transform, s.Id)); if (Time.time > _nextHitSound) { _nextHitSound = Time.time + .15f; Fx.SoundRandom("KnifeHit_0", 1, 4, s.Pos, RemoveTime); } }
			else if (s.Hp > old.Hp) { Fx.Sound("Buy_02", s.Pos, RemoveTime); }

			_states[s.Id] = s;
			// Tints by hp fraction, treating a zero max as full.
			Models.Tint(go, s.MaxHp > 0 ? Mathf.Clamp01((float)s.Hp / s.MaxHp) : 1);
		}

		/// <summary>
		/// Scales from 0.7 to 1 over 0.18 s with an ease-out (1 - (1 - k)²). It stops early if the
		/// object is destroyed.
		/// </summary>
		private static IEnumerator Pop(Transform t)
		{
			for (float k = 0; k < 1 && t; k += Time.deltaTime / .18f)
			{
				float u = 1 - (1 - k) * (1 - k);
				t.localScale = Vector3.one * Mathf.Lerp(.7f, 1, u);
				yield return null;
			}
			if (t) t.localScale = Vector3.one;
		}

		/// <summary>
		/// Jitters for 0.15 s and settles on the stored position.
		/// </summary>
		private IEnumerator Shake(Transform t, int id)
		{
			float until = Time.time + .15f;
			while (Time.time < until && t)
			{
				// follow the piece's current state, so a move during the shake is not undone
				Vector3 at = _states.TryGetValue(id, out PieceState s) ? s.Pos : t.position;
				t.position = at + Random.insideUnitSphere * .06f;
				yield return null;
			}
			if (t) t.position = _states.TryGetValue(id, out PieceState s2) ? s2.Pos : t.position;
		}

		/// <summary>
		/// Colliders go first so the dying piece stops blocking rays and placement. A broken piece
		/// takes 0.4 s and sinks 0.8 m while shrinking. A sold one shrinks in 0.2 s.
		/// </summary>
		private static IEnumerator Shatter(GameObject go, bool broken)
		{
			if (broken) Fx.SoundRandom("ItemImpactHeavy_V", 1, 3, go.transform.position, 1f, AudioDistance.Far);
			foreach (Collider c in go.GetComponentsInChildren<Collider>()) c.enabled = false;
			Vector3 start = go.transform.position;
			for (float k = 0; k < 1 && go; k += Time.deltaTime / (broken ? .4f : .2f))
			{
				go.transform.localScale = Vector3.one * (1 - k);
				if (broken) go.transform.position = start + Vector3.down * k * .8f + Random.insideUnitSphere * .05f;
				yield return null;
			}
			if (go) Destroy(go);
		}

		/// <summary>
		/// Destroys every client piece object and forgets all mirrored states.
		/// </summary>
		private void ClearLocalPieces()
		{
			foreach (GameObject go in _pieces.Values) if ((bool)go) Destroy(go);
			_pieces.Clear();
			_states.Clear();
			_pieceIds.Clear();
		}
	}
}

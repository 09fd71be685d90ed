/*
 * Keeps a glass dome on every absorber model in play, filled with a small copy of whatever that
 * player has swallowed. It also builds the absorber's HUD banner and detail text from the local
 * player's vault. It sends the absorber's right-button hold and R-key spit as numbered commands.
 * It places and tints the ground markers that show where the held aimed or lobbed weapon will land
 * or what it will hit. It closes with the scene-free math the weapons share: barrel layout, fans,
 * ranges, ramps and claw picking. The `_chambers` map, keyed by weapon model, is shared between
 * the dome passes, and the indicator pieces are built lazily on first use and then reused.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace BranoVo;

/// <summary>Wander gear #2, the absorber.
///   Whatever it has swallowed shows in a glass dome on its model, and the HUD banner tells what the
///   next shot does: a copy-gear's own effect, a boss's move, or a plain spit whose damage scales with
///   the swallowed worth. Right-click is held and streamed to the server, R spits.
///   Also the ground indicator for aimed weapons, and the weapons' pure math.</summary>
public partial class Weapons : MonoBehaviour
{
	// ---------- absorbed body ----------

	private void AbsorberViews()
	{
		// The vault is read once per pass, and with no loot instance nothing is collected, so
		// every existing dome falls through to the emptying loop below.
		VaultData v = Loot.Instance ? Loot.Instance.ClientVault : null;
		HashSet<Transform> seen = new HashSet<Transform>();
		if (v != null)
		{
			foreach (Player p in PlayerManager.Players)
			{
				// A destroyed player compares false under the bool cast, so it is skipped rather
				// than dereferenced.
				Item it = (bool)p && p.Holding ? p.Holding.HeldItem : null;
				if (!WeaponItems.Is(it, out Gear g, out _) || g != Gear.Absorber) continue;
				Transform m = WeaponItems.ModelOf(it);
				if (m is null) continue;
				seen.Add(m);

				// Id 0 stands for "nothing swallowed", which gives an empty glass shell; the same
				// value is used when the vault has no entry for this player's key.
				Show(m, v.AbsorbedOf(Loot.KeyOf(p))?.Id ?? 0);
			}
		}
		// A dome whose model was not seen this pass (dropped, put away or swapped to other gear)
		// is emptied with id 0 rather than removed, while destroyed models are dropped from the
		// map. ToList lets the map change inside the loop.
		foreach (Transform m in _chambers.Keys.ToList())
			if (!(bool)m) { _chambers.Remove(m); continue; }
			else if (!seen.Contains(m)) Show(m, 0);

		// whatever is showing spins.
		foreach (Transform m in _chambers.Keys.ToList())
			if (!(bool)m)
				_chambers.Remove(m);
			else
				if ((bool)_chambers[m].Item2)
				{
					// Only the child named "Look" turns, at 80 degrees per second with a fixed 15
					// degree tilt, so the glass shell stays still around it.
					Transform look = _chambers[m].Item2.Find("Look");
					if (look != null) look.localRotation = Quaternion.Euler(15f, Time.time * 80f, 0f);
				}
	}

	/// <summary>Builds the glass dome with whatever is swallowed inside it, and tears down the old one
	/// first if that swallow changed. The inside is a scaled-down copy of the real look, not of the icon.</summary>
	private void Show(Transform model, byte id)
	{
		// With no existing entry, `old` is the default tuple whose transform is null, so both
		// checks fall through and a fresh dome is built.
		if (_chambers.TryGetValue(model, out var old) && old.Item1 == id && (bool)old.Item2) return;
		if ((bool)old.Item2)
			Destroy(old.Item2.gameObject);

		// The dome is rebuilt whole, shell included, whenever the swallowed id changes or the old
		// dome was destroyed.
		GameObject dome = new GameObject("AbsorberChamber");
		Transform d = dome.transform;
		d.SetParent(model, false);
		d.localPosition = DomeAt;

		// one shared material, never per chamber: it is the same glass every time.
		if (!_glass) _glass = BossVfx.Wash(new Color(0.75f, 0.92f, 1f, 0.2f));

		// The shell's diameter is twice DomeR, and the swallowed look below is sized to 1.5 DomeR
		// across its largest side, so it sits inside the glass.
		Transform shell = WeaponFx.Piece(WeaponFx.Ball, _glass, d);
		shell.localScale = Vector3.one * DomeR * 2f;

		if (id != 0 && LookOf(id, DomeR * 1.5f) is { } look)
		{
			look.SetParent(d, false);
			look.name = "Look";
		}
		// Every new child takes the model's layer so that the dome renders under the same camera
		// layer rules as the weapon it sits on.
		foreach (Transform t in d.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = model.gameObject.layer;
		_chambers[model] = (id, d);
	}

	/// <summary>Clones a spawnable into a standalone look: its enabled mesh renderers only (no particles,
	/// lines or trails, no colliders, no shadows), scaled so its largest side is <paramref name="size"/>
	/// and centred on its root.</summary>
	internal static Transform LookOf(byte id, float size)
	{
		Item spawnable = GameInfo.GetSpawnable(id);
		if (!spawnable) return null;

		GameObject root = new GameObject("AbsorbedLook");
		Transform look = root.transform;
		Transform part = new GameObject("Inner").transform;
		part.SetParent(look, false);

		// This matrix takes world space into the spawnable's root space, so each part below is
		// placed relative to the root no matter where the prefab sits in the world.
		Matrix4x4 reset = spawnable.transform.worldToLocalMatrix;
		Bounds b = new Bounds();
		bool any = false;
		foreach (Renderer r in spawnable.GetComponentsInChildren<Renderer>(true))
		{
			if (!r.enabled || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
			// A skinned mesh is copied as its shared mesh into a plain MeshRenderer, so it shows
			// its bind pose with no bones.
			Mesh mesh = r is SkinnedMeshRenderer skin ? skin.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
			if (!mesh) continue;
			Matrix4x4 from = reset * r.transform.localToWorldMatrix;

			GameObject piece = new GameObject("Part", typeof(MeshFilter), typeof(MeshRenderer));
			Transform pt = piece.transform;
			pt.SetParent(part, false);
			// Column 3 of the matrix is its translation. Rotation and lossy scale are read off the
			// same matrix, so a skewed parent chain is only approximated.
			pt.localPosition = from.GetColumn(3);
			pt.localRotation = from.rotation;
			pt.localScale = from.lossyScale;
			pt.GetComponent<MeshFilter>().sharedMesh = mesh;
			MeshRenderer mr = pt.GetComponent<MeshRenderer>();
			mr.sharedMaterials = r.sharedMaterials;
			mr.shadowCastingMode = ShadowCastingMode.Off;

			Bounds mb = mesh.bounds;
			for (int i = 0; i < 8; i++)
			{
				// The three low bits of i pick the sign on x, y and z, which walks all eight
				// corners of the mesh's local box once each. Each corner is taken into root space,
				// so the bounds are those of the whole assembled look.
				Vector3 corner = from.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
				// The first corner seeds the bounds because a default Bounds is centred on the
				// origin and would pull the box toward zero.
				if (any) b.Encapsulate(corner); else { b = new Bounds(corner, Vector3.zero); any = true; }
			}
		}
		// With no usable renderer, the half-built object is destroyed and null is returned, which
		// Show treats as an empty dome.
		if (!any)
		{
			Destroy(root);
			return null;
		}

		// clamped to a floor, not straight inverted: a stray renderer with nothing under it drags the
		// bounds to near zero and the look would come out astronomical.
		float scale = size / Mathf.Max(0.01f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)));
		// The scale sits on the inner child, so the returned root stays at unit scale for the
		// caller to place. For example, bounds 2 by 1 by 0.5 with size 0.3 give a scale of 0.15,
		// and a centre of (0, 1, 0) moves the part to (0, -0.15, 0), which centres it on the root.
		part.localScale = Vector3.one * scale;
		part.localPosition = -b.center * scale;
		return look;
	}

	// ---------- keys / display ----------

	private string AbsorberLines(Rarity r, out string banner)
	{
		// This path reads Loot.Instance without a check, so it expects the loot instance and its
		// client vault to exist.
		VaultData v = Loot.Instance.ClientVault;
		ulong key = Loot.MyKey;
		StoredItem stored = v.AbsorbedOf(key);
		float sm = Scale;
		// Base damage is the absorber's own weapon value at this rarity, times Scale, rounded. The
		// boss and plain-spit branches multiply it again; for example, a base of 40 and a ShotMult
		// of 1.5 show 60.
		int dmg = Mathf.RoundToInt(v.WeaponValue(key, Gear.Absorber, r, 0) * sm);

		if (stored == null)
		{
			banner = L10n.T("absorberEmpty");
			return L10n.T("absorberEmptyHow", SuckReach(v, key).ToString("0.#"));
		}
		Item item = GameInfo.GetSpawnable(stored.Id);
		string what = item ? item.GetName() : "#" + stored.Id;

		string shotText;
		if (Copies(item, out Gear copied, out Rarity leveled))
		{
			// A copied gear carries its own levelled rarity; CopyRarity combines it with the
			// absorber's rarity to pick which effect row is described.
			Rarity k = CopyRarity(leveled, r);
			what = GearCatalog.Label(copied, leveled);
			shotText = L10n.T("absorberCopy", GearCatalog.Label(copied, k)) + "\n" + v.EffectFor(key, copied, k);
		}
		else if (BossTrophies.Is(item, out EnemyKind boss))
		{
			shotText = "<b>" + L10n.T("absMove" + boss) + "</b>：" + L10n.T("absMoveFx" + boss, Mathf.RoundToInt(dmg * MoveMult(boss)));
		}
		else
		{
			shotText = L10n.T("absorberShot", Mathf.RoundToInt(dmg * ShotMult(stored.Worth)), stored.Worth.ToString("N0"), ShotMult(stored.Worth).ToString("0.#"));
		}

		// The banner takes only the first line of the shot text, at 80% size, after an ideographic
		// space. The full text, with the boost and spit lines, is returned for the detail view.
		banner = L10n.T("absorberIn", what) + "\u3000<size=80%>" + shotText.Split('\n', 2)[0] + "</size>";
		return shotText
			+ "\n" + L10n.T("absorberBoost", 2.5f.ToString("0.#"))
			+ "\n" + L10n.T("absorberSpit", FlingMult(stored.Worth).ToString("0.#"));
	}

	private void AbsorberTop(string banner)
	{
		// A null banner hides the box but keeps it, so it can be shown again without rebuilding.
		if (banner == null)
		{
			if (_absTop) _absTop.gameObject.SetActive(false);
			return;
		}
		if (!_absTop)
		{
			_absTop = Hud.Box(Hud.Root, new Vector2(0.5f, 1f), new Vector2(0f, -150f), new Vector2(600f, 46f), Hud.Panel, 16f, "Ui");
			_absTopText = Hud.Label(_absTop.transform, "", 22f, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1400f, 40f), TextAlignmentOptions.Center);
		}
		_absTop.gameObject.SetActive(true);
		// An unchanged text returns early, which skips re-measuring the text every frame.
		if (_absTopText.text == banner) return;
		_absTopText.text = banner;
		// The box width follows the text's preferred width plus 48 units of padding, while the
		// label itself stays 1400 wide so that it never wraps.
		_absTop.rectTransform.sizeDelta = new Vector2(_absTopText.GetPreferredValues(banner).x + 48f, 46f);
	}

	/// <summary>The gear whose tables the absorber reads: the copy-gear it holds, else itself.</summary>
	private static Gear BarGear(Gear g)
		=> g == Gear.Absorber && (bool)Loot.Instance && Loot.Instance.ClientVault.AbsorbedOf(Loot.MyKey) is { } s
			&& Copies(GameInfo.GetSpawnable(s.Id), out Gear copy, out _)
				? copy
				: g;

	// ---------- right hold + texts ----------

	private void AbsorberKeys(bool can)
	{
		Mouse mouse = Mouse.current;
		// When `can` turns false while the button is down, `held` becomes false, so the release
		// command still goes out on the same frame.
		bool held = can && mouse != null && mouse.rightButton.isPressed;
		if (held)
		{
			if (!_rightHeld || Time.time >= _nextRight)
			{
				// Command 3 starts the hold, and 4 is repeated at most every 0.1 seconds while the
				// hold lasts.
				Send(_rightHeld ? (byte)4 : (byte)3);
				_nextRight = Time.time + 0.1f;
			}
		}
		else if (_rightHeld) Send(5);
		// A release sends 5 exactly once, because `_rightHeld` is cleared right after it is sent.
		_rightHeld = held;

		Keyboard k = Keyboard.current;
		if (can && k != null && k.rKey.wasPressedThisFrame) Send(6);
	}

	// ---------- cast indicator ----------

	internal Vector3 DebugCastMark => (bool)_castMark && _castMark.gameObject.activeSelf ? _castMark.position : Vector3.zero;
	/// <summary>
	/// Reports the position of the last entry in the shark list, or zero when the list is empty,
	/// the same way DebugCastMark reports zero while its marker is hidden.
	/// </summary>
	internal Vector3 DebugLastShark => _sharks.Count > 0 ? _sharks[_sharks.Count - 1].Pos : Vector3.zero;

	/// <summary>Whether a weapon is lobbed: it comes down where the throw runs out, so its indicator is a
	/// ring at the landing point.</summary>
	private static bool Lobbed(Gear g)
		=> g is Gear.PufferBomb or Gear.JellyGun or Gear.NetLauncher or Gear.Whirlpool or Gear.PoisonGas;

	/// <summary>Whether a weapon is aimed along a line from the camera, so its indicator marks what it
	/// would reach first.</summary>
	private static bool Aimed(Gear g)
		=> g is Gear.BubbleGun or Gear.Hook or Gear.StarThrower or Gear.Boomerang or Gear.LobsterClaw;

	/// <summary>On the ground under aim, where the held weapon will land or what it will hit first,
	/// tinted by whether it is ready. Hidden while drawn, in a modal or building.</summary>
	private void CastIndicator(Gear? held, Rarity r)
	{
		// BarGear rolls the absorber back to the copy-gear it holds, so its ring is that gear's.
		Gear? shown = held is Gear raw ? BarGear(raw) : (Gear?)null;
		// The indicator applies only to gears that have a marker branch below, and it needs a
		// camera, a local player and a free screen.
		Camera cam = GameInfo.CurCamera;
		Player me = Player.LocalPlayer;
		bool applies = shown is Gear s
			&& (s == Gear.SharkWhistle || s == Gear.Rocket || s == Gear.Conch || Lobbed(s) || Aimed(s))
			&& (bool)cam && (bool)me && (bool)me.Transform && !_drawn && !Hud.ModalOpen && !BuildSystem.Building;
		if (!applies)
		{
			// All four pieces are switched off, but only those that are active, to avoid a
			// SetActive call on each one every frame.
			foreach (Transform t in new[] { _castRing, _castMark, _castMark2, _castCone })
				if ((bool)t && t.gameObject.activeSelf) t.gameObject.SetActive(false);
			return;
		}

		// All pieces are built together, so the ring's presence stands for all of them. The two
		// marks share one material, and the ring and cone share the other, so one color assignment
		// tints each pair.
		if (!_castRing)
		{
			_castRingMat = BossVfx.Wash(Color.white);
			_castMarkMat = BossVfx.Wash(Color.white);
			_castRing = WeaponFx.Piece(BossVfx.Ring(0f), _castRingMat, null);
			_castMark = WeaponFx.Piece(BossVfx.Ring(0.35f), _castMarkMat, null);
			_castMark2 = WeaponFx.Piece(BossVfx.Ring(0.35f), _castMarkMat, null);
			_castCone = WeaponFx.Piece(Sector(30), _castRingMat, null);
			_coneHalf = 30;
			foreach (Transform t in new[] { _castRing, _castMark, _castMark2, _castCone })
			{
				t.name = "FortressCastIndicator";
				// The pieces survive scene loads, so they are built once per session.
				DontDestroyOnLoad(t.gameObject);
			}
		}

		Gear g = shown.Value;

		VaultData v = Loot.Instance ? Loot.Instance.ClientVault : null;
		// a copy keeps its own rarity, so the boost it adds is read off that rarity rather than off the
		// absorber's one.
		StoredItem absSpit = held == Gear.Absorber && v != null ? v.AbsorbedOf(Loot.MyKey) : null;
		// The legendary check reads the copy's combined rarity when the absorber holds a copy
		// gear, and the absorber's own rarity in every other case.
		bool mid = (absSpit != null
			&& Copies(GameInfo.GetSpawnable(absSpit.Id), out _, out Rarity copied)
			? CopyRarity(copied, r) : r) == Rarity.Legendary;
		// Mod slot 3 scales reach and slot 2 adds to the trait, both looked up on the displayed
		// gear; a missing vault counts as level 0.
		float reach = WeaponMods.ReachMult(v?.ModOf(Loot.MyKey, g, 3) ?? 0);
		float add = WeaponMods.TraitAdd(g, v?.ModOf(Loot.MyKey, g, 2) ?? 0);

		// A gear with no cooldown entry counts as ready.
		bool ready = !_mine.TryGetValue(g, out var mine) || Time.time >= mine.Item2;
		// The pulse swings between 0 and 1 at 6 radians per second, a cycle of about 1.05 seconds,
		// and it drives both the marker size and its alpha.
		float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 6f);

		Vector3 o = cam.transform.position;
		Vector3 d = cam.transform.forward;

		// an aimed line that finds nothing all the way out to its range shows red.
		bool past = false;
		// Tint reads `past` through the closure; only the last branch sets it, before Tint is
		// called at the end.
		Color Tint()
		{
			if (past) return new Color(1f, 0.42f, 0.3f);
			return ready ? new Color(0.35f, 0.85f, 1f) : new Color(0.62f, 0.64f, 0.68f);
		}
		void Disc(Vector3 c, float rad)
			=> Put(_castRing, c + Vector3.up * 0.08f, new Vector3(rad, 1f, rad));
		void Mark(Transform m, Vector3 el, float size)
			=> Put(m, el + Vector3.up * 0.1f, Vector3.one * size * (1f + 0.2f * pulse));

		if (g == Gear.SharkWhistle)
		{
			// The whistle aims at a point up to 30 units along the view, while its disc radius is
			// 14 times the reach multiplier.
			Vector3 spot = Grounded(Reach(o, d, 30f));
			Vector3[] spots = SharkSpots(spot, mid ? Rarity.Legendary : Rarity.Common);
			Disc(spot, 14f * reach);

			Mark(_castMark, spots[0], 1.3f);
			// The second mark is shown only when SharkSpots returns two spots, which is decided by
			// the legendary flag.
			_castMark2.gameObject.SetActive(spots.Length > 1);
			if (spots.Length > 1) Mark(_castMark2, spots[1], 1.3f);
			HideAll(_castCone);
		}
		else if (Lobbed(g))
		{
			Vector3 land = Land(o, d, RangeOf(g) * reach);
			// For example, a net launcher with an add of 0.5 that is legendary gives (3.5 + 0.5)
			// times 1.5, a radius of 6.
			float rad = g switch
			{
				Gear.JellyGun => 3f,
				Gear.Whirlpool => 6f,
				Gear.PoisonGas => 3f,
				Gear.NetLauncher => (3.5f + add) * (mid ? 1.5f : 1f),
				_ => 3.5f + add,
			};

			Disc(land, rad);
			Mark(_castMark, land, 0.8f);
			HideAll(_castMark2, _castCone);
		}
		else if (g == Gear.Rocket)
		{
			Vector3 reachP = Reach(o, d, 40f * reach);
			// The rocket locks onto the first creature within 1.2 units of its line; otherwise it
			// marks the ground under the end of its reach.
			Creature target = Along(o, reachP, 1.2f).FirstOrDefault();
			Vector3 landing = target ? target.transform.position : Grounded(reachP);
			Disc(landing, 3f + add);
			Mark(_castMark, landing, 0.8f);
			HideAll(_castMark2, _castCone);
		}
		else if (g == Gear.Conch)
		{
			// The half angle grows with the trait add and is capped at 80 degrees; an add of 12.4
			// gives 42.4, which rounds to 42.
			int half = Mathf.RoundToInt(Mathf.Min(80f, 30f + add));
			if (half != _coneHalf)
			{
				MeshFilter mf = _castCone.GetComponent<MeshFilter>();
				// The old mesh is destroyed before a new one replaces it, and this happens only
				// when the angle changes.
				Destroy(mf.sharedMesh);
				mf.sharedMesh = Sector(half);
				_coneHalf = half;
			}
			float rad = 10f * reach;
			// The cone sits at the player's feet and not at the aim point. Its fan points along
			// +Z, so LookRotation on the flattened aim turns it to face the aim.
			Put(_castCone, Grounded(Player.LocalPlayer.Transform.position + Vector3.up) + Vector3.up * 0.08f,
				new Vector3(rad, 1f, rad));
			Vector3 flat = d.Flat();
			if (flat.sqrMagnitude > 0.001f) _castCone.rotation = Quaternion.LookRotation(flat);
			HideAll(_castRing, _castMark, _castMark2);
		}
		else
		{
			// wherever the cursor points, out to the weapon's own range
			float rg = RangeOf(g) * reach;
			Vector3 reachP = Reach(o, d, rg);
			List<Creature> along = Along(o, reachP,
				g == Gear.LobsterClaw ? ClawAim
				: g == Gear.Boomerang ? 1.3f : 0.8f);
			// Red means nothing was found and the line ran its full range. For example, with a
			// range of 25, an end at 24.97 units passes the 24.95 threshold, while a line stopped
			// early by a wall does not.
			past = along.Count == 0 && (reachP - o).sqrMagnitude >= (rg - 0.05f) * (rg - 0.05f);

			// the first creature along the line, else the ground at the end of the reach.
			Vector3 header = along.Count > 0 ? along[0].transform.position : Grounded(reachP);
			Mark(_castMark, header, ClawAim);
			HideAll(_castRing, _castMark2, _castCone);
		}

		Color color = Tint();
		// A cooling-down gear is drawn both grey and fainter, and the marks also flash with the
		// pulse.
		_castRingMat.color = new Color(color.r, color.g, color.b, ready ? 0.42f : 0.24f);
		_castMarkMat.color = new Color(color.r, color.g, color.b, (ready ? 0.55f : 0.3f) + 0.3f * pulse);
	}

	private static void Put(Transform t, Vector3 at, Vector3 scale)
	{
		if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
		t.position = at;
		t.localScale = scale;
	}

	/// <summary>A point dropped onto the level below it, never under the water surface.</summary>
	private static Vector3 Grounded(Vector3 p)
	{
		// The ray starts half a unit above the point, so a point sitting slightly below the floor
		// still finds it; it looks down 40 units.
		if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out RaycastHit h, 40f, GameInfo.LevelLayer)) p = h.point;
		p.y = Mathf.Max(p.y, WaterManager.GetWaterHeight(p));
		return p;
	}

	/// <summary>A flat unit fan of <paramref name="half"/> degrees either side, fading toward its centre;
	/// made once per angle and scaled each frame.</summary>
	private static Mesh Sector(int half)
	{
		// Vertex 0 is the centre, with alpha 0, so each triangle fades from the rim toward the
		// tip.
		List<Vector3> vs = new List<Vector3> { Vector3.zero };
		List<Color> cs = new List<Color> { new Color(1, 1, 1, 0) };
		List<int> ts = new List<int>();
		const int steps = 24;
		for (int i = 0; i <= steps; i++)
		{
			// Angles are measured from +Z, so the fan is symmetric about forward. Its 25 rim
			// vertices make 24 triangles of the form (0, i, i+1).
			float a = Mathf.Deg2Rad * Mathf.Lerp(-half, half, i / (float)steps);
			vs.Add(new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)));
			cs.Add(Color.white);
			if (i > 0) ts.AddRange(new[] { 0, i, i + 1 });
		}
		Mesh mesh = new Mesh { name = "FortressCone" + half };
		mesh.SetVertices(vs);
		mesh.SetColors(cs);
		mesh.SetTriangles(ts, 0);
		mesh.RecalculateBounds();
		return mesh;
	}

	/// <summary>Whether the wander gear is drawn.</summary>
	public static bool Drawn => (bool)Instance && Instance._drawn;
	/// <summary>Whether the wander gear is drawn with its net out.</summary>
	public static bool NetOut => (bool)Instance && Instance._drawn && Instance._net;

	// ========================================================================
	// Pure math, no scene needed.
	// ========================================================================

	// ---------- rarity-scaled bodies ----------

	/// <summary>Barrels the gatling gets by rarity: ten per step.</summary>
	public static int GatlingBarrels(Rarity r) => 10 * (1 + (int)r);

	/// <summary>Where barrel <paramref name="i"/> sits across the muzzle: the first goes in the middle,
	/// the next six ring it, the six after that the ring outside those, and so on, spaced so that
	/// <paramref name="barrels"/> of them fit the same width whatever their count.</summary>
	public static Vector3 GatlingOffset(int i, int barrels, Vector3 d)
	{
		Vector2 u = HexAxial(i);
		// Ring n and all rings inside it hold 3n(n+1)+1 barrels. For 30 barrels, ceil(sqrt(10)) =
		// 4, which gives a unit of 0.6 / 4.5 ≈ 0.133, so the outer rings stay inside about the
		// same 0.6 radius.
		int corner = Mathf.CeilToInt(Mathf.Sqrt(barrels / 3f));
		float unit = 0.6f / Mathf.Max(1f, corner + 0.5f);

		Vector3 f = d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.forward;
		Vector3 r = Vector3.Cross(Vector3.up, f);
		// When firing straight up, the cross product vanishes, so the right vector falls back to
		// world right.
		r = r.sqrMagnitude > 1e-4f ? r.normalized : Vector3.right;
		Vector3 up = Vector3.Cross(f, r).normalized;
		// Axial hex coordinates become plane coordinates: x + y/2 along right, and y·√3/2 along
		// up.
		return (r * (u.x + u.y * 0.5f) + up * (u.y * 0.8660254f)) * unit;
	}

	/// <summary>The <paramref name="i"/>-th step off the middle of the hexagonal barrel arrangement,
	/// as axial coordinates: ring n is everything at distance n, so its points run from (n,0) around.</summary>
	private static Vector2 HexAxial(int i)
	{
		int n = 0;
		while (3 * n * (n + 1) + 1 <= i) n++;
		if (n == 0) return Vector2.zero;
		// Ring n starts at index 3n(n-1)+1, and each of its six sides holds n steps. For i = 7,
		// `within` is 0, which gives (2, 0).
		int within = i - (3 * n * (n - 1) + 1);
		int side = within / n;
		int step = within % n;
		return side switch
		{
			0 => new Vector2(n - step, step),
			1 => new Vector2(-step, n),
			2 => new Vector2(-n, n - step),
			3 => new Vector2(-n + step, -step),
			4 => new Vector2(step, -n),
			_ => new Vector2(n, -n + step),
		};
	}

	/// <summary>The yaw of each boomerang thrown at once, by rarity.</summary>
	public static float[] BoomerangFan(Rarity r) => r switch
	{
		Rarity.Legendary => new[] { -15f, -5f, 5f, 15f },
		Rarity.Epic => new[] { -10f, 0f, 10f },
		Rarity.Rare => new[] { -6f, 6f },
		_ => new[] { 0f },
	};

	/// <summary>Each gear's own targeting range, in one place.</summary>
	public static float RangeOf(Gear g) => g switch
	{
		Gear.Laser => 30f,
		Gear.Rocket => 40f,
		Gear.BubbleGun or Gear.Hook => 25f,
		Gear.StarThrower => 25f,
		Gear.PoisonGas or Gear.Whirlpool or Gear.NetLauncher or Gear.JellyGun or Gear.PufferBomb => 24f,
		Gear.Boomerang => BoomerangRange,
		Gear.Conch => 10f,
		Gear.WaterCannon => WaterRange,
		Gear.LobsterClaw => 12f,
		Gear.SharkWhistle => 14f,
		Gear.Absorber => 8f,
		Gear.Gatling => 30f,
		_ => 0f,
	};

	/// <summary>The prefab name each gear's model is found by.</summary>
	public static string ModelName(Gear g) => g switch
	{
		Gear.Laser => "LaserGun",
		Gear.PoisonGas => "GasGun",
		Gear.Boomerang => "Boomerang",
		Gear.SharkWhistle => "SharkWhistle",
		Gear.BubbleGun => "BubbleGun",
		Gear.Hook => "HookGun",
		Gear.Whirlpool => "WhirlCannon",
		Gear.Conch => "Conch",
		_ => g.ToString(),
	};

	/// <summary>The beam's strength after holding for <paramref name="seconds"/>: rises from 1 to
	/// <paramref name="max"/> over two seconds.</summary>
	public static float LaserRamp(float seconds, float max = 3f)
		=> Mathf.Min(max, 1f + Mathf.Max(0f, seconds) / 2f * (max - 1f));

	/// <summary>How many shots the gatling puts out per second at a spin-up between 0 and 1, floored at
	/// <see cref="GatlingFloor"/> of the full rate rather than going dead.</summary>
	public static float GatlingShots(float spin, float rate = 12f)
		=> rate * Mathf.Lerp(GatlingFloor, 1f, Mathf.Clamp01(spin));

	/// <summary>Boomerang position at time <paramref name="t"/>: eases out from a to b until 0.55, then
	/// eases back toward a.</summary>
	public static Vector3 BoomerangAt(Vector3 a, Vector3 b, float t)
	{
		// The outward leg ends at b when t is 0.55, and the return reaches a at t = 1.1. Later
		// values clamp, so it stays at a.
		if (t <= 0.55f) return Vector3.Lerp(a, b, Mathf.Sin(Mathf.Clamp01(t / 0.55f) * Mathf.PI * 0.5f));
		return Vector3.Lerp(b, a, 1f - Mathf.Cos(Mathf.Clamp01((t - 0.55f) / 0.55f) * Mathf.PI * 0.5f));
	}

	/// <summary>Which body the claw grabs: the nearest one ahead within <see cref="ClawAim"/> of the aim
	/// line, else the nearest within 3.5 units on the flat and 60 degrees of the aim; -1 if none.</summary>
	public static int ClawPick(Vector3 o, Vector3 end, IList<Vector3> bodies)
	{
		int line = -1;
		float near = float.MaxValue;
		Vector3 toward = (end - o).normalized;

		for (int i = 0; i < bodies.Count; i++)
		{
			float along = Vector3.Dot(bodies[i] - o, toward);
			// Among bodies near the segment, the smallest forward distance wins, and a strict
			// less-than keeps the earlier body on a tie.
			if (along > 0f && along < near && DistToSegment(bodies[i], o, end) <= ClawAim)
			{ near = along; line = i; }
		}
		if (line >= 0) return line;

		Vector3 fwd = toward.Flat().normalized;
		// 12.25 is 3.5 squared. Because the fallback loop uses less-than-or-equal, a later body at
		// an equal distance replaces an earlier one.
		float nearSq = 12.25f;
		int fallback = -1;
		for (int i = 0; i < bodies.Count; i++)
		{
			Vector3 d = (bodies[i] - o).Flat();
			if (d.sqrMagnitude <= nearSq && Vector3.Angle(fwd, d) < 60f)
			{ nearSq = d.sqrMagnitude; fallback = i; }
		}
		return fallback;
	}

	public static float DistToSegment(Vector3 p, Vector3 a, Vector3 b)
	{
		Vector3 ab = b - a;
		// The projection is clamped to the segment's ends, and a zero-length segment is floored,
		// so it measures the distance to a.
		float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
		return (a + ab * t - p).magnitude;
	}

	private void Awake()
	{
		// The static Drawn and NetOut read this instance; before Awake runs, they report false.
		Instance = this;
		// A fresh instance starts the shared target cache anew, so no list from an earlier game is kept.
		_targets.Clear();
		_nextTargets = 0f;
		BossBoxes.Clear();
	}
}

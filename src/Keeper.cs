/*
 * Drives a character each frame after its animation has run. When no player is near and it is not
 * talking, it wanders between random points near a centre, otherwise it turns its body and head
 * toward the local player's camera within set limits. KeeperTalk.Interact calls Said on the local
 * player's client, which opens a 1.1-second talk window. During that window the pose gets a
 * talking weight and a head bob, and the looping voice plays until LateUpdate stops it. LateUpdate
 * does nothing until Person is set, and wandering only starts after WanderAround is called.
 */
#nullable enable
using System;
using UnityEngine;

namespace BranoVo;

// Quiet figures who say something when you talk to them. They turn to face the
// player and can wander a little around a spot.
public class Keeper : MonoBehaviour
{
	public string Role = "";
	public Action? Talk;
	public Person? Person;
	public AudioSource? Voice;
	float _yaw, _baseYaw, _talkUntil;
	float _lookYaw, _lookPitch;
	const float SeeRange = 7f;
	const float MaxTurn = 70f;
	// Wandering (a keeper walking about a spot).
	bool _wanders;
	Vector3 _wanderCenter, _wanderTo;
	float _wanderRadius = 5f, _wanderPause;
	float _walkPhase, _nextWander, _wanderAngle;
	public void WanderAround(Vector3 center, float radius)
	{
		_wanders = true; _wanderCenter = center; _wanderRadius = radius;
		// Starting the target at the current position means the first check after the 1-second
		// pause counts as an arrival, so a new point and a longer pause are picked before any
		// walking.
		_wanderTo = transform.position; _wanderPause = 1f;
		var to = transform.position - center;
		_wanderAngle = Mathf.Atan2(to.z, to.x);
	}
	/// <summary>
	/// The voice is stopped and set to loop so that it sounds only while a talk window is open.
	/// </summary>
	void Start() { _baseYaw = _yaw = transform.eulerAngles.y; if (Voice) { Voice.Stop(); Voice.loop = true; } }
	public void Said()
	{
		_talkUntil = Time.time + 1.1f;
		// Starting at a random point in the looping clip makes each talk sound different, and
		// LateUpdate cuts it off when the window ends.
		if (Voice && Voice.clip) { Voice.time = UnityEngine.Random.Range(0f, Voice.clip.length); Voice.volume = 0.75f; Voice.Play(); }
		else Fx.Sound("Pop", transform.position + Vector3.up * 1.6f, 0.5f);
		Talk?.Invoke();
	}
	void LateUpdate()
	{
		if (!Person) return;
		var player = Player.LocalPlayer;
		Vector3? toPlayer = (player && player.Camera) ? player.Camera.CamTransform.position : null;
		var see = toPlayer != null && (toPlayer.Value - transform.position).sqrMagnitude < SeeRange * SeeRange;
		var talking = Time.time < _talkUntil;
		var walking = false;

		// Wander: mill about a point, pausing a few seconds at each stop.
		if (_wanders && !see && !talking)
		{
			if (_wanderPause > 0f) _wanderPause -= Time.deltaTime;
			else
			{
				var gap = _wanderTo - transform.position;
				gap.y = 0f;
				// A squared threshold of 0.22 is an arrival radius of about 0.47 units, measured
				// on the ground plane only.
				if (gap.sqrMagnitude < 0.22f) { _nextWander = UnityEngine.Random.Range(2.2f, 5.5f); _wanderPause = _nextWander;
					// pick a new point towards the edge of the wander area
					var a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
					// A radius of 5 gives targets between 3.6 and 5 units from the centre.
					var d = UnityEngine.Random.Range(_wanderRadius * 0.72f, _wanderRadius);
					_wanderTo = _wanderCenter + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
					_wanderTo.y = BossFx.Ground(_wanderTo);
				}
				else
				{
					var step = gap.normalized * 0.65f * Time.deltaTime;          // an ambling pace
					// MoveTowards from zero caps the step at the remaining gap, so the character
					// moves at 0.65 units per second and never overshoots.
					var next = transform.position + Vector3.MoveTowards(Vector3.zero, gap, step.magnitude);
					next.y = BossFx.Ground(next);
					transform.position = next;
					walking = true;
				}
			}
		}

		var yaw = _baseYaw; float headYaw = 0f, headPitch = 0f;
		if (walking)
		{
			var d = _wanderTo - transform.position;
			yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;				// face where we're going
		}
		else if (see && toPlayer != null)
		{
			var to = toPlayer.Value - transform.position;
			var want = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
			// If the base yaw is 0 and the player sits at 120 degrees, the body turns only to 70
			// degrees.
			yaw = _baseYaw + Mathf.Clamp(Mathf.DeltaAngle(_baseYaw, want), -MaxTurn, MaxTurn);
			// The offset is taken from the eyes, in Person's local space, so the head angles come
			// from where it looks.
			var r = Person.transform.InverseTransformPoint(toPlayer.Value) - Person.Eyes;
			headYaw = Mathf.Clamp(Mathf.Atan2(r.x, r.z) * Mathf.Rad2Deg, -40f, 40f);
			headPitch = Mathf.Clamp(-Mathf.Atan2(r.y, new Vector2(r.x, r.z).magnitude) * Mathf.Rad2Deg, -25f, 25f);
		}
		_yaw = Mathf.MoveTowardsAngle(_yaw, yaw, (walking ? 180f : 140f) * Time.deltaTime);
		Person.transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
		if (walking) _walkPhase += Time.deltaTime * 8f;
		// Smoothing that does not depend on frame rate: at 60 fps k is about 0.125 per frame.
		var k = 1f - Mathf.Exp(-8f * Time.deltaTime);
		_lookYaw = Mathf.Lerp(_lookYaw, headYaw, k); _lookPitch = Mathf.Lerp(_lookPitch, headPitch, k);
		Person.Pose(_walkPhase, walking ? 1f : 0f, false,
			talking ? 1f : 0f, _lookYaw, _lookPitch + (talking ? Mathf.Sin(Time.time * 14f) * 6f : 0f));
		if (Voice && Voice.isPlaying && !talking) Voice.Stop();
	}
}

// Talking to a Keeper - a prompt appears while looking at them.
public class KeeperTalk : Interactable
{
	public Keeper Keeper = null!;
	string? _text;
	/// <summary>
	/// The prompt is built only when hovering begins and is kept, so UnHover hides that same
	/// string.
	/// </summary>
	public override void Hover() { if (!_isHovering) { _text = L10n.T("keeper" + Keeper.Role) + "\n" + L10n.T("keeperTalk") + " " + SpriteManager.GetPickUpInput(); PlayerUI.SetLookAtText(_text, TextTarget, default); } base.Hover(); }
	public override void UnHover() { PlayerUI.HideLookAtText(_text); base.UnHover(); }
	/// <summary>
	/// Only the local player's own interaction plays the talk, after the prompt is removed.
	/// </summary>
	public override void Interact(Player player) { base.Interact(player); if (player != Player.LocalPlayer) return; UnHover(); Keeper.Said(); }
}

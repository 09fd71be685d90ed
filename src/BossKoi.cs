/*
 * Animates a koi boss rig every frame. LateUpdate turns the object's frame-to-frame movement and
 * heading into smoothed velocity, spin and climb rates. It also advances the swim and kick phases,
 * eases the ability weights that Move events start, packs everything into a Motion and hands it to
 * Poser. Poser finds node indices by name once, then each Pose call overwrites its per-node
 * rotation and offset arrays. LateUpdate multiplies those arrays onto each node's rest rotation
 * and adds them to its rest position. Moments reuses one Poser with fixed Motion values to yield
 * named preview poses, with a normal and a second variant of each.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BranoVo;

public class BossKoi : MonoBehaviour, BossRig.IMoves
{
	/// <summary>
	/// Holds one reusable pose buffer. Rot and Off are indexed like the node list and are
	/// overwritten in place by every Pose call, so a caller must apply or copy them before posing
	/// again.
	/// </summary>
	public sealed class Poser
	{
		public readonly Quaternion[] Rot;

		public readonly Vector3[] Off;

		private readonly IList<BossRig.Node> _nodes;

		/// <summary>
		/// Index of the BodyA node, or -1 when the list has none. Every index field below follows
		/// the same rule, and Set ignores -1.
		/// </summary>
		private readonly int _a;

		private readonly int _head;

		private readonly int _b;

		private readonly int _c;

		private readonly int _tail;

		private readonly int _dorsal;

		private readonly int _anal;

		/// <summary>
		/// Side pairs: slot 0 holds the L node and slot 1 the R node, for barbels, pectorals and
		/// pelvics alike.
		/// </summary>
		private readonly int[] _barbel;

		private readonly int[] _pect = new int[2];

		private readonly int[] _pelv = new int[2];

		public Poser(IList<BossRig.Node> nodes)
		{
			_nodes = nodes;
			Rot = new Quaternion[nodes.Count];
			Off = new Vector3[nodes.Count];
			// Rot starts at identity and Off at zero. Nodes that Pose never writes, and every Off
			// except BodyA, Dorsal and Anal, keep their rest transform.
			for (int i = 0; i < Rot.Length; i++)
			{
				Rot[i] = Quaternion.identity;
			}
			_a = Find("BodyA");
			_head = Find("Head");
			_b = Find("BodyB");
			_c = Find("BodyC");
			_tail = Find("Tail");
			_dorsal = Find("Dorsal");
			_anal = Find("Anal");
			_barbel = new int[2];
			for (int j = 0; j < 2; j++)
			{
				string side = ((j == 0) ? "L" : "R");
				_barbel[j] = Find("Barbel" + side);
				_pect[j] = Find("Pectoral" + side);
				_pelv[j] = Find("Pelvic" + side);
			}
			// Linear search by exact name. Duplicate names resolve to the earliest node, and a
			// missing name gives -1.
			int Find(string n)
			{
				for (int k = 0; k < nodes.Count; k++)
				{
					if (nodes[k].Name == n)
					{
						return k;
					}
				}
				return -1;
			}
		}

		private void Set(int node, Quaternion q)
		{
			// Skipping negative indices lets a rig that lacks some named node still pose the rest.
			if (node >= 0)
			{
				Rot[node] = q;
			}
		}

		private static Quaternion Turn(Vector3 axis, float deg)
		{
			return BossRig.Turn(axis, deg);
		}

		/// <summary>
		/// Negates the vector part. For a unit quaternion this is its inverse, which the neck
		/// correction at the end of Pose relies on.
		/// </summary>
		private static Quaternion Conj(Quaternion q)
		{
			return new Quaternion(0f - q.x, 0f - q.y, 0f - q.z, q.w);
		}

		private static Quaternion Bend(float yaw, float pitch)
		{
			return Turn(Vector3.up, yaw) * Turn(Vector3.right, pitch);
		}

		/// <summary>
		/// Derives blend weights from the motion, samples yaw and pitch at the five Along points,
		/// and turns them into parent-relative clamped joint angles. It then sets the fins and
		/// barbels, and finally shifts BodyA to hold the neck point in place.
		/// </summary>
		public void Pose(in Motion motion)
		{
			Motion motion2 = motion;
			bool second = motion2.Second;
			float t = motion2.T;
			float speed = motion2.Vel.magnitude;
			float s = Mathf.Clamp01(motion2.Swim);
			float his = (second ? 1f : 0f);
			// Recovers the nose angle in degrees from Up.z. For example, NoseUp(16) has z = sin
			// 16°, so nose comes back as 16.
			float nose = Mathf.Asin(Mathf.Clamp(motion2.Up.z, -1f, 1f)) * 57.29578f;
			float cal = Mathf.Clamp01(motion2.Call + motion2.Charge + motion2.Dragon);
			// Rises from 0 at a 3° nose to 1 at 15°, so 9° gives 0.5. It is suppressed while call,
			// charge or dragon are active.
			float raise = Mathf.Clamp01((nose - 3f) / 12f) * (1f - cal);
			// Only a nose-down angle beyond 15° counts: -25° gives (25-15)/20 = 0.5.
			float fl = Mathf.Clamp01(((0f - nose) - 15f) / 20f);
			// Blast drives jet on the first variant and fire on the second, never both at once.
			float jet = (second ? 0f : motion2.Blast);
			float fire = (second ? motion2.Blast : 0f);
			float cash = Mathf.Clamp01((speed - 10f) / 6f);
			float spl = Mathf.Clamp01(Mathf.Max(Mathf.Max(fl, motion2.Charge), Mathf.Max(jet, cash)) * (1f - motion2.Splash));
			float wide = Mathf.Clamp01(Mathf.Max(Mathf.Max(fire, motion2.Call), Mathf.Max(motion2.Dragon, motion2.Splash)));
			float flat = Mathf.Sqrt(motion2.Vel.x * motion2.Vel.x + motion2.Vel.z * motion2.Vel.z);
			// Needs speed above 2 (full at 6) and mostly forward travel, with Vel.z/speed going
			// from 0.3 to 0.7. Vel (0,9,10) has speed 13.45 and ratio 0.74, giving 1.
			float forward = Mathf.Clamp01((speed - 2f) / 4f) * ((speed > 0.001f) ? Mathf.Clamp01((motion2.Vel.z / speed - 0.3f) / 0.4f) : 0f);
			float tilt = Mathf.Clamp(Mathf.Atan2(motion2.Vel.y, Mathf.Max(flat, 0.001f)) * 57.29578f, -50f, 50f) * forward;
			// A floor of 4 keeps a turn at low speed from producing a huge bend when dividing by
			// speed.
			float pace = Mathf.Max(speed, 4f);
			float maxBend = (second ? 34f : 28f);
			// Turn rate in degrees per second times body length over pace. Spin 1.5 at speed 7
			// gives 85.9·7.9/7 ≈ 97, which clamps to 28 (34 on the second variant).
			float bend = Mathf.Clamp(motion2.Spin * 57.29578f * Length / pace, 0f - maxBend, maxBend) * (1f - 0.5f * spl);
			float arc = Mathf.Clamp(motion2.Climb * 57.29578f * Length / pace, -18f, 18f) * forward;
			float lam = (second ? 9f : 7.6f);
			float baseAmp = (second ? 12f : 8f);
			float swimAmp = (second ? 16f : 12f);
			// On the first variant at full swim with no damping, amp is 8 + 12 = 20°. Streamlining
			// and a raised nose shrink it.
			float amp = (baseAmp + swimAmp * s) * (1f - 0.65f * spl) * (1f - 0.4f * raise);
			float crescent = 34f * motion2.Call + 24f * motion2.Dragon;
			float headPitch = -14f * raise + 9f * fire + 4f * jet - 8f * motion2.Charge - 10f * motion2.Dragon - 16f * motion2.Splash + 1.5f * fire * Mathf.Sin(t * 47f);
			float headYaw = 1.5f * fire * Mathf.Sin(t * 40f);
			float[] yaw = new float[5];
			float[] pitch = new float[5];
			// Index 0 of Along is the head sample and index 4 the tail sample. Limit is indexed
			// the same way.
			for (int j = 0; j < 5; j++)
			{
				yaw[j] = Yaw(BossKoi.Along[j]);
				pitch[j] = Pitch(BossKoi.Along[j]);
			}
			// Adds an extra tail-only swing into the turn.
			yaw[4] += 0.35f * bend;
			// BodyA takes absolute sampled angles, minus the travel tilt. The other joints take
			// differences from their parent sample, which is why Limit[1] is never read.
			Set(_a, Bend(yaw[1], pitch[1] - tilt));
			Set(_head, Bend(Mathf.Clamp(yaw[0] - yaw[1] + headYaw, 0f - BossKoi.Limit[0].x, BossKoi.Limit[0].x), Mathf.Clamp(pitch[0] - pitch[1] + headPitch, 0f - BossKoi.Limit[0].y, BossKoi.Limit[0].y)));
			Set(_b, Bend(Rel(2, 1, vertical: false), Rel(2, 1, vertical: true)));
			Set(_c, Bend(Rel(3, 2, vertical: false), Rel(3, 2, vertical: true)));
			Set(_tail, Bend(Rel(4, 3, vertical: false), Rel(4, 3, vertical: true)));
			float finRate = (second ? 0.7f : 0.9f);
			// w is high only when neither swimming nor streamlined. conn keeps 35% of the fin
			// oscillation even at full swim.
			float w = (1f - s) * (1f - spl);
			float conn = (0.35f + 0.65f * (1f - s)) * (1f - spl);
			float roll = Mathf.Clamp(tilt / 30f, -1f, 1f);
			for (int i = 0; i < 2; i++)
			{
				// Gives 1 for the fin on the inside of a turn. With bend -20 the left fin (i=0)
				// gets 1, and with +20 the right fin gets 1.
				float inner = Mathf.Clamp01(-((i == 0) ? 1f : -1f) * bend / 20f);
				// The π offset for i=1 makes the two sides beat in opposition.
				float t2 = Mathf.Sin(t * 2f * (float)Math.PI * finRate + (float)i * (float)Math.PI) * conn;
				float jitter = his * Mathf.Sin(t * 7f + (float)i * 1.7f);
				float yTwist = Mathf.Clamp(20f * w + 26f * wide + 10f * raise + ((second ? 8f : 14f) * inner) + 6f * Mathf.Abs(roll) + 8f * t2 + 5f * jitter, 0f, second ? 22f : 40f);
				float zTwist = 14f + 14f * w + 36f * wide + 14f * raise + 10f * inner + 10f * roll + 16f * t2 + 7f * jitter;
				// The lower bound falls from 12 to 0 as yTwist rises to 12.
				zTwist = Mathf.Clamp(zTwist, 12f * (1f - Mathf.Clamp01(yTwist / 12f)), 80f);
				Quaternion q = Turn(Vector3.up, yTwist) * Turn(Vector3.forward, 0f - zTwist);
				// The right side reuses the left-side rotation through BossRig.Mirror, so one
				// calculation serves both fins.
				Set(_pect[i], (i == 0) ? q : BossRig.Mirror(q));
				float lift = Mathf.Clamp(4f + 12f * s + 8f * spl - 10f * wide + 3f * t2, 0f, 18f);
				float spread = Mathf.Clamp(3f + 6f * Mathf.Sin(t * 2f * (float)Math.PI * finRate + (float)i * (float)Math.PI + 1f) * conn + 9f * wide + 5f * inner + 4f * his * Mathf.Sin(t * 6.1f + (float)i * 2.3f), -10f, 12f);
				Quaternion q2 = Turn(Vector3.right, lift) * Turn(Vector3.forward, 0f - spread);
				Set(_pelv[i], (i == 0) ? q2 : BossRig.Mirror(q2));
			}
			// The phase term equals the body wave's phase at position 3.1, since 2π·3.1 = 6.2π.
			// The anal fin below uses 11π, which is position 5.5.
			float dorsal = Mathf.Clamp((5f + 3f * his) * Mathf.Sin(motion2.Beat - 6.2f * (float)Math.PI / lam - 0.8f) + his * 3f * Mathf.Sin(t * 5.3f), -10f, 10f);
			Set(_dorsal, Turn(Vector3.forward, dorsal));
			float anal = Mathf.Clamp((6f + 3f * his) * Mathf.Sin(motion2.Beat - 11f * (float)Math.PI / lam - 0.8f) + his * 3f * Mathf.Sin(t * 4.7f + 1f), -10f, 10f);
			Set(_anal, Turn(Vector3.forward, anal));
			// Grows with swimming and streamlining but is cancelled by any wide flare. Off then
			// moves the dorsal down by up to 0.22 and the anal up by up to 0.16.
			float fold = Mathf.Clamp01(Mathf.Max((second ? 0.4f : 0.8f) * s, spl) - wide);
			if (_dorsal >= 0)
			{
				Off[_dorsal] = new Vector3(0f, -0.22f * fold, 0f);
			}
			if (_anal >= 0)
			{
				Off[_anal] = new Vector3(0f, 0.16f * fold, 0f);
			}
			float sweep = (second ? (14f + 26f * s + 12f * spl - 10f * fire) : (4f + 10f * s + 6f * spl + 4f * jet)) + 6f * motion2.Splash;
			float flare = Mathf.Clamp(16f * fire + 14f * motion2.Call + 16f * motion2.Dragon + 22f * motion2.Splash + 6f * raise + 4f * his, 0f, 26f);
			float roll2 = Mathf.Clamp((0f - (6f + 6f * his)) * Mathf.Sin(motion2.Beat - 1.2f * (float)Math.PI / lam - 1.4f) - 0.35f * bend + his * 7f * Mathf.Sin(t * 1.3f), -25f, 25f);
			// One shared roll is applied before each barbel's own rotation, so both barbels sway
			// together.
			Quaternion m = Turn(Vector3.forward, roll2);
			for (int l = 0; l < 2; l++)
			{
				float flick = (second ? (8f * Mathf.Sin(t * 1.7f + (float)l * 1.3f)) : (3f * Mathf.Sin(t * 1.1f + (float)l)));
				Quaternion q3 = Turn(Vector3.right, Mathf.Clamp(sweep + flick, -35f, second ? 50f : 18f)) * Turn(Vector3.forward, 0f - flare);
				Set(_barbel[l], m * ((l == 0) ? q3 : BossRig.Mirror(q3)));
			}
			if (_a >= 0 && _head >= 0)
			{
				BossRig.Node node = _nodes[_a];
				BossRig.Node node2 = _nodes[_head];
				// Chooses Off[_a] so that the neck point, expressed in the head's posed frame,
				// always lands at the origin of BodyA's parent space. At rest, with identity
				// rotations, the terms cancel and the offset is zero.
				Vector3 neck = Conj(node.Rest * node2.Rest) * -(node.At + node.Rest * node2.At);
				Quaternion quaternion = node.Rest * Rot[_a];
				Off[_a] = -(node.At + quaternion * node2.At + quaternion * node2.Rest * Rot[_head] * neck);
			}
			float Yaw(float position)
			{
				// The yaw is a sum of several parts. A travelling wave is scaled by grow, from
				// 0.12 at the nose to 1 at full Length, and is joined by a dragon wave and a kick
				// wave weighted by frac². A turn-and-call bend swings the halves opposite ways
				// about mid-body. A raised-nose term acts only behind 2.9, plus jet and charge
				// tremors.
				float frac = position / Length;
				float grow = 0.12f + 0.88f * Mathf.Pow(frac, 1.6f);
				float phase = (float)Math.PI * 2f * position;
				float back = Mathf.Max(0f, (position - 2.9f) / 4.2f);
				return amp * grow * Mathf.Sin(motion2.Beat - phase / lam) + 20f * motion2.Dragon * grow * Mathf.Sin(t * 6.5f - phase / 5.5f) + 34f * motion2.Kick * frac * frac * Mathf.Sin(motion2.KickBeat - phase / 6.32f) + (bend + 76f * motion2.Call) * (0.5f - frac) + 12f * raise * back * back + (5f * jet * frac * frac * Mathf.Sin(t * 18f) + 1.2f * motion2.Charge * Mathf.Sin(t * 31f + position * 2f));
			}
			float Pitch(float position)
			{
				float frac = position / Length;
				float back = Mathf.Max(0f, (position - 2.9f) / 4.2f);
				// Arc and crescent tilt the front and back halves opposite ways around mid-body.
				// The ability terms act only behind position 2.9 and grow toward the tail.
				return (arc + crescent) * (frac - 0.5f) + back * (-11f * raise + 7f * fire + 3f * jet + 22f * motion2.Splash) + back * back * his * 5f * Mathf.Sin(t * 3.1f);
			}
			float Rel(int child, int parent, bool vertical)
			{
				// Clamps the child-minus-parent difference to the child's limit: x for yaw, y for
				// pitch.
				float diff = (vertical ? (pitch[child] - pitch[parent]) : (yaw[child] - yaw[parent]));
				float limit = (vertical ? BossKoi.Limit[child].y : BossKoi.Limit[child].x);
				return Mathf.Clamp(diff, 0f - limit, limit);
			}
		}
	}

	/// <summary>
	/// Spin and Climb are in radians per second, and Beat and KickBeat are phases in radians. The
	/// ability weights and Swim are read as 0 to 1.
	/// </summary>
	public struct Motion
	{
		public float T;

		public float Beat;

		public float Swim;

		public Vector3 Vel;

		public float Spin;

		public float Climb;

		public Vector3 Up;

		public float Kick;

		public float KickBeat;

		public float Blast;

		public float Call;

		public float Charge;

		public float Dragon;

		public float Splash;

		public bool Second;
	}

	public const float Length = 7.9f;

	/// <summary>
	/// Sample positions in the same units as Length, in ascending order from head to tail.
	/// </summary>
	public static readonly float[] Along = new float[5] { 0.6f, 2.9f, 4.75f, 5.8f, 7.1f };

	/// <summary>
	/// Per-sample clamps in degrees: x for yaw and y for pitch.
	/// </summary>
	public static readonly Vector2[] Limit = new Vector2[5]
	{
		new Vector2(14f, 16f),
		Vector2.zero,
		new Vector2(17f, 12f),
		new Vector2(22f, 14f),
		new Vector2(34f, 20f)
	};

	private BossRig _rig;

	private BossBody _look;

	private Poser _poser;

	private Vector3 _last;

	private Vector3 _vel;

	private float _yaw;

	private float _spin;

	private float _path;

	private float _climb;

	private float _swim;

	private float _beat;

	private float _kick;

	private float _kickBeat = 9f;

	private float _blast;

	private float _call;

	private float _charge;

	private float _dragon;

	private float _splash;

	/// <summary>
	/// A negative value means no launch kick is pending.
	/// </summary>
	private float _launchAt = -1f;

	private float _blastUntil;

	private float _callUntil;

	private float _chargeUntil;

	private float _dragonUntil;

	private bool _calling;

	private bool _charging;

	private bool _changing;

	public void Move(FxEvent e)
	{
		float time = Time.time;
		// Arg is read as milliseconds. A new event replaces the deadline rather than extending it,
		// and unknown keys are ignored.
		float duration = e.Arg / 1000f;
		switch (e.Key)
		{
		case "koi.jet":
		case "koi.breath":
		case "koi.flame":
			_blastUntil = time + duration;
			break;
		case "koi.call":
			_callUntil = time + duration;
			_calling = true;
			break;
		case "koi.charge":
			_chargeUntil = time + duration;
			_charging = true;
			break;
		case "koi.dragon":
			_dragonUntil = time + duration;
			_changing = true;
			break;
		case "koi.splash":
			_splash = 1f;
			Kick();
			break;
		// Schedules a kick 0.5 seconds later, which LateUpdate fires once.
		case "koi.gate":
			_launchAt = time + 0.5f;
			break;
		}
	}

	private void Kick()
	{
		// Restarts the kick wave at phase 0 and full strength. LateUpdate then decays it.
		_kick = 1f;
		_kickBeat = 0f;
	}

	internal static Vector3 NoseUp(float nose)
	{
		// Builds the same form LateUpdate puts into Motion.Up for a body pitched nose-up by the
		// given degrees.
		return new Vector3(0f, Mathf.Cos(nose * ((float)Math.PI / 180f)), Mathf.Sin(nose * ((float)Math.PI / 180f)));
	}

	public static IEnumerable<BossRig.Moment> Moments(List<BossRig.Node> nodes)
	{
		// Runs lazily and yields ten poses per pass. Each moment copies the shared Poser's arrays
		// into fresh ones, so the yielded poses stay independent. The third tuple value becomes
		// the root pitch.
		Poser poser = new Poser(nodes);
		List<(string, Motion, float)> list = new List<(string, Motion, float)>();
		for (int pass = 0; pass < 2; pass++)
		{
			bool second = pass == 1;
			string text = (second ? "2" : "");
			list.Add(("rest" + text, new Motion
			{
				T = 0.35f,
				Beat = 2.2f,
				Swim = 0.08f,
				Vel = new Vector3(0f, 0f, 0.7f),
				Up = Vector3.up,
				KickBeat = 9f,
				Second = second
			}, 0f));
			list.Add(("swim" + text, new Motion
			{
				T = 1.1f,
				Beat = 1.3f,
				Swim = 1f,
				Vel = new Vector3(0f, 0f, 9f),
				Up = Vector3.up,
				KickBeat = 9f,
				Second = second
			}, 0f));
			list.Add(("turn" + text, new Motion
			{
				T = 1.5f,
				Beat = 4.4f,
				Swim = 0.8f,
				Vel = new Vector3(0f, 0f, 7f),
				Spin = 1.5f,
				Up = Vector3.up,
				KickBeat = 9f,
				Second = second
			}, 0f));
			list.Add(("drawn" + text, new Motion
			{
				T = 2f,
				Beat = 0.6f,
				Swim = 0.05f,
				Up = NoseUp(16f),
				KickBeat = 9f,
				Second = second
			}, 16f));
			list.Add(("blast" + text, new Motion
			{
				T = 2.3f,
				Beat = 1.9f,
				Swim = 0.05f,
				Blast = 1f,
				Up = NoseUp(-4.8f),
				KickBeat = 9f,
				Second = second
			}, -4.8f));
			// The first pass yields "call" and the second yields "charge2".
			list.Add((((!second) ? "call" : "charge") + text, new Motion
			{
				T = 2.9f,
				Beat = 3f,
				Swim = 0.05f,
				Call = (second ? 0f : 1f),
				Charge = (second ? 1f : 0f),
				Up = NoseUp(second ? 10f : 12f),
				KickBeat = 9f,
				Second = second
			}, second ? 10f : 12f));
			list.Add(("dive" + text, new Motion
			{
				T = 3.4f,
				Beat = 0.4f,
				Swim = 1f,
				Vel = new Vector3(0f, 0f, 24f),
				Kick = 0.9f,
				KickBeat = 1.6f,
				Up = NoseUp(-50f),
				Second = second
			}, -50f));
			list.Add(("splash" + text, new Motion
			{
				T = 3.8f,
				Beat = 2.6f,
				Swim = 0.1f,
				Splash = 1f,
				Kick = 0.8f,
				KickBeat = 1.4f,
				Up = NoseUp(-50f),
				Second = second
			}, -50f));
			list.Add(("leap" + text, new Motion
			{
				T = 4.3f,
				Beat = 5f,
				Swim = 1f,
				Vel = new Vector3(0f, 9f, 10f),
				Climb = -1.4f,
				Kick = 0.5f,
				KickBeat = 3.5f,
				Up = Vector3.up,
				Second = second
			}, 0f));
			list.Add(("dragon" + text, new Motion
			{
				T = 5.1f,
				Beat = 2f,
				Swim = 0.1f,
				Dragon = 1f,
				Up = NoseUp(20f),
				KickBeat = 9f,
				Second = second
			}, 20f));
		}
		foreach (var item in list)
		{
			var (name, motion, pitch) = item;
			poser.Pose(motion);
			Vector3[] at = new Vector3[nodes.Count];
			Quaternion[] turn = new Quaternion[nodes.Count];
			for (int n = 0; n < nodes.Count; n++)
			{
				turn[n] = nodes[n].Rest * poser.Rot[n];
				at[n] = nodes[n].At + poser.Off[n];
			}
			yield return new BossRig.Moment
			{
				Name = name,
				Root = BossRig.Turn(Vector3.right, 0f - pitch),
				Turn = turn,
				At = at
			};
		}
	}

	private void Start()
	{
		_rig = GetComponent<BossRig>();
		_look = GetComponent<BossBody>();
		// Without a BossRig the component disables itself. BossBody is optional.
		if (!_rig)
		{
			enabled = false;
			return;
		}
		_poser = new Poser(_rig.Nodes);
		_last = transform.position;
		_yaw = Heading();
	}

	private float Heading()
	{
		return Mathf.Atan2(transform.forward.x, transform.forward.z);
	}

	private void LateUpdate()
	{
		float deltaTime = Time.deltaTime;
		float time = Time.time;
		// Skips frames with zero delta time and frames while the body is frozen, leaving the last
		// pose on the nodes.
		if (deltaTime > 0f && _rig && !(_look && _look.Frozen))
		{
			// Frame-rate-independent smoothing: at 60 fps the blend is about 0.15.
			float blend = 1f - Mathf.Exp(-10f * deltaTime);
			float scale = Mathf.Max(0.0001f, _rig.Top.lossyScale.x);
			Vector3 position = transform.position;
			Vector3 moved = position - _last;
			_last = position;
			// Moving more than 8 units in one frame (8² = 64) is treated as a jump, and its
			// velocity and spin inputs are zeroed.
			bool teleported = moved.sqrMagnitude > 64f;
			float heading = Heading();
			// DeltaAngle wraps, so crossing ±180° still yields a small turn.
			float turn = Mathf.DeltaAngle(_yaw * 57.29578f, heading * 57.29578f) * ((float)Math.PI / 180f);
			_yaw = heading;
			Vector3 local = (teleported ? Vector3.zero : (transform.InverseTransformDirection(moved) / (deltaTime * scale)));
			// A forward speed above 8 that exceeds the smoothed value by more than 6 starts a
			// kick, unless the current kick is still above 0.3.
			if (local.z > 8f && local.z - _vel.z > 6f && _kick < 0.3f)
			{
				Kick();
			}
			_vel = Vector3.Lerp(_vel, local, blend);
			_spin = Mathf.Lerp(_spin, teleported ? 0f : (turn / deltaTime), blend);
			float path = Mathf.Atan2(_vel.y, Mathf.Max(0.1f, Mathf.Sqrt(_vel.x * _vel.x + _vel.z * _vel.z)));
			_climb = Mathf.Lerp(_climb, (path - _path) / deltaTime, blend);
			_path = path;
			// Swim reaches 1 at speed 9 and eases more slowly than velocity.
			_swim = Mathf.Lerp(_swim, Mathf.Clamp01(_vel.magnitude / 9f), 1f - Mathf.Exp(-4f * deltaTime));
			bool second = _rig.Second;
			float rate = (second ? (0.42f + 0.5f * _swim) : (0.6f + 0.8f * _swim)) * (1f + 0.5f * _dragon);
			// The beat phase wraps into [0, 2π). The kick phase below is never wrapped and keeps
			// growing.
			_beat = Mathf.Repeat(_beat + deltaTime * 2f * (float)Math.PI * rate, (float)Math.PI * 2f);
			_kickBeat += deltaTime * 2f * (float)Math.PI * 2.4f;
			_kick *= Mathf.Exp(-3.2f * deltaTime);
			_splash *= Mathf.Exp(-4f * deltaTime);
			if (_launchAt > 0f && time >= _launchAt)
			{
				_launchAt = -1f;
				Kick();
			}
			// When each timed ability ends, its flag clears once and a kick fires.
			if (_calling && time >= _callUntil)
			{
				_calling = false;
				Kick();
			}
			if (_charging && time >= _chargeUntil)
			{
				_charging = false;
				Kick();
			}
			if (_changing && time >= _dragonUntil)
			{
				_changing = false;
				Kick();
			}
			float ease = 1f - Mathf.Exp(-5f * deltaTime);
			// Blast eases in and out faster (rate 12) than call, charge and dragon (rate 5).
			_blast = Mathf.Lerp(_blast, (time < _blastUntil) ? 1f : 0f, 1f - Mathf.Exp(-12f * deltaTime));
			_call = Mathf.Lerp(_call, _calling ? 1f : 0f, ease);
			_charge = Mathf.Lerp(_charge, _charging ? 1f : 0f, ease);
			_dragon = Mathf.Lerp(_dragon, _changing ? 1f : 0f, ease);
			Poser poser = _poser;
			Motion motion = new Motion
			{
				T = time,
				Beat = _beat,
				Swim = _swim,
				Vel = _vel,
				Spin = _spin,
				Climb = _climb,
				Kick = _kick,
				KickBeat = _kickBeat,
				Blast = _blast,
				Call = _call,
				Charge = _charge,
				Dragon = _dragon,
				Splash = _splash,
				Second = second,
				Up = new Vector3(Vector3.Dot(transform.right, Vector3.up), Vector3.Dot(transform.up, Vector3.up), Vector3.Dot(transform.forward, Vector3.up))
			};
			poser.Pose(in motion);
			IList<BossRig.Node> obj = _rig.Nodes;
			for (int i = 0; i < obj.Count; i++)
			{
				obj[i].T.localRotation = obj[i].Rest * _poser.Rot[i];
				obj[i].T.localPosition = obj[i].At + _poser.Off[i];
			}
		}
	}
}

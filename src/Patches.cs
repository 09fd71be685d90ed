/*
 * Harmony prefixes stop the game's own movement, biting and under-level rescue for any creature
 * that Bosses.IsPuppet reports, hold its rigidbody kinematic, and send every HP change through
 * Bosses.OnHurt. BossEye hides a boss body's original renderers behind six loaded eye parts, and
 * each LateUpdate drives lid openness, gaze, halo and shard spin and glow from timers that Flare,
 * Reel, Rage and LookAt set. Dress must run on the body before Of can find the eye, and Form needs
 * the matching "Hot" model files.
 */
using System.IO;
using System.Linq;
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Object;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BranoVo {
	[HarmonyPatch]
	static class BossPuppetPatches {
        /// <summary>
        /// A prefix that returns false skips the original, so puppets get no movement update while
        /// other creatures run as usual.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch( typeof(Fish), "UpdateMovement" )]
        static bool Fish( Fish __instance ) => !Bosses.IsPuppet( __instance );


        [HarmonyPrefix]
        [HarmonyPatch( typeof(AttackingFish), "UpdateMovement" )]
        static bool Attacking( AttackingFish __instance ) => !Bosses.IsPuppet( __instance );

        [HarmonyPrefix]
        [HarmonyPatch( typeof(AttackingFish), "OnCollision" )]
        static bool Bite( AttackingFish __instance ) => !Bosses.IsPuppet( __instance );

        [HarmonyPrefix]
        [HarmonyPatch( typeof(Crab), "UpdateMovement" )]
        static bool Crab( Crab __instance ) => !Bosses.IsPuppet( __instance );

		//   Items are Item, not Creature.
		[HarmonyPrefix]
		[HarmonyPatch( typeof(DazedUtils), "TryMoveItemFromUnderLevel" )]
		static bool Surface( Item item, ref bool __result ) {
			// Items with no creature, or a creature that is not a puppet, fall through to the
			// original rescue; a puppet instead reports that nothing moved.
			if ( !item || !item.Creature || !Bosses.IsPuppet( item.Creature ) )
				return true;
			__result = false;
			return false;
		}

		[HarmonyPrefix]
		[HarmonyPatch( typeof(RigidbodySync), "SetKinematic" )]
		static void StayKinematic( RigidbodySync __instance, ref bool kinematic ) {
			// Only requests to turn kinematic off are rewritten, and a puppet's request is flipped
			// back to on.
			if ( kinematic ) return;
			var cr = __instance.GetComponent<Creature>();
			if ( cr != null && Bosses.IsPuppet( cr ) )
				kinematic = true; 
		}

        /// <summary>
        /// Every HP change on every creature passes through Bosses.OnHurt, whose return value
        /// replaces the damage the original applies.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch( typeof(Creature), "ServerChangeHp" )]
        static void Hurt( Creature __instance, ref int damage ) =>
            damage = Bosses.OnHurt( __instance, damage );
    }

    //  the scary eye.
    public class BossEye : MonoBehaviour
	{
		/// <summary>
		/// Lid angles in degrees at openness 1; openness scales them, so Wide gives -72.5 and 52.5,
		/// and Squint gives about -10.4 and 7.6.
		/// </summary>
		public const float TopOpen    = -58f;
		public const float BottomOpen =  42f;
		public const float Wide   = 1.25f;
		public const float Squint = 0.18f;
		public const float MaxLook = 32f;

        public const float ShardTilt = -24f;
		public const float WakeAfter = 12f;

		const float PupilAhead = 2.4f;

		Transform _shell, _ball, _top, _bottom, _halo, _shards;
		Light _light;
		float _born, _open, _wideUntil, _squintUntil, _blinkAt, _blinkUntil;
		float _lookUntil, _haloTurn, _shardTurn;
		bool _awake, _rage, _second;
		Vector3 _lookAt;

		public static BossEye Of( int id ) {
			var root = BossFx.BodyOf( id );
			// Checking both null and !root covers a missing body and a destroyed Unity object.
			return root == null || !root ? null : root.GetComponent<BossEye> ();
		}

		public static readonly string[] Parts = {
			"BossEyeShell", "BossEyeBall", "BossEyeLidTop", "BossEyeLidBottom", "BossEyeHalo", "BossEyeShards"
		};
		//   takes the place of the vanilla model.
		public static bool Dress( Transform root ) {
			// Calling it again on a dressed body changes nothing, and if any of the six model
			// files is missing the original model is left untouched.
			if ( root.GetComponent<BossEye> () )
				return true;
			if ( Parts.Any( p => !File.Exists( Path.Combine( Models.Dir ?? "", p + ".obj" ) ) ) )
				return false;

			// Renderers are gathered before the eye parts are attached, so only the original ones
			// are hidden later, and particle renderers keep drawing.
			var wrap = root.GetComponentsInChildren<Renderer>()
				.Where( r => !( r is ParticleSystemRenderer ) ).ToList();

			Transform Part( string name, Transform parent )
				=> Models.Attach( name, parent, Vector3.one, default ).transform;

			var body = new GameObject( "BossEyeBody" ).transform;
			body.SetParent( root, false );
			// Dividing by the root's x scale cancels the root's scale, so a root scaled 2 gives
			// the body 0.5.
			body.localScale = Vector3.one / root.localScale.x;
			body.gameObject.layer = wrap.Count > 0
				? wrap[0].gameObject.layer : root.gameObject.layer;

			var brain = root.gameObject.AddComponent<BossEye> ();
			brain._shell    = Part( "BossEyeShell", body );
			brain._ball     = Part( "BossEyeBall", body );
			brain._top      = Part( "BossEyeLidTop", body );
			brain._bottom   = Part( "BossEyeLidBottom", body );

			var geared = new GameObject( "BossEyeGear", typeof( BossGear ) ).transform;
			geared.SetParent( body, false );
			geared.gameObject.layer = body.gameObject.layer;
			brain._halo     = Part( "BossEyeHalo", geared );
			// The shards spin about their own up axis inside this tilted frame, so their plane
			// sits at ShardTilt.
			var tilt = new GameObject( "BossEyeShardTilt" ).transform;
			tilt.SetParent( geared, false );
			tilt.localRotation = Quaternion.Euler( ShardTilt, 0, 0 );
			brain._shards   = Part( "BossEyeShards", tilt );

			foreach ( var r in wrap ) r.forceRenderingOff = true;

			var glow = root.Find( "BossGlow" );
			if ( glow != null ) {
				var light = glow.GetComponent<Light> ();
				if ( light != null ) {
					glow.SetParent( body, false );
					glow.localPosition = Vector3.forward * 3.6f;
					light.range = 16f;
					brain._light = light;
				}
			}
			BossLooks.FitCollider( root, body );
			return true;
		}

		public bool Form( bool second ) {
			// If any Hot file is missing it returns false and nothing is swapped, even when
			// switching back to the plain form; the meshed order must match Parts.
			if ( Parts.Any( p => !File.Exists(
					Path.Combine( Models.Dir ?? "", p + "Hot.obj" ) ) ) )
				return false;
			if ( second == _second )
				return true;
			_second = second;
			var meshed = new[] { _shell, _ball, _top, _bottom, _halo, _shards };
			for ( int i = 0; i < Parts.Length; i++ )
				Models.Swap( meshed[i].gameObject, Parts[i] + ( second ? "Hot" : "" ) );
			return true;
		}

		/// <summary>
		/// The direction is clamped to a cone around +Z; for (1,0,1), 45° off with cos 32° ≈ 0.848,
		/// the result is about (0.53, 0, 0.848). A zero vector gives forward, and a direction
		/// straight back tips toward up.
		/// </summary>
		public static Vector3 Look( Vector3 dir, float maxDeg ) {
			float m = dir.magnitude;
			if ( m < 1e-5f ) return Vector3.forward;
			dir /= m;
			float c = Mathf.Cos( maxDeg * Mathf.Deg2Rad );
			if ( dir.z >= c ) return dir;
			var axis = new Vector3( dir.x, dir.y, 0f );
			axis = axis.sqrMagnitude < 1e-8f ? Vector3.up : axis.normalized;
			return Vector3.forward * c + axis * Mathf.Sin( maxDeg * Mathf.Deg2Rad );
		}

		public Vector3 Pupil =>
			_ball ? _ball.TransformPoint( Vector3.forward * PupilAhead ) : transform.position;

		public Vector3 PupilAt( float yaw ) =>
			_ball ? _ball.TransformPoint(
				Quaternion.Euler( 0, yaw, 0 ) * Vector3.forward * PupilAhead )
			      : transform.position;
			
		public Vector3 Middle => _ball ? _ball.position : transform.position;

		public void Flare( float seconds ) {
			_awake = true;
			// Flare only extends the wide window, while Reel overwrites the squint end time.
			_wideUntil = Mathf.Max( _wideUntil, Time.time + seconds );
		}

		public void Reel( float seconds ) {
			_squintUntil = Time.time + seconds;
		}

		public void Rage( bool on ) { _rage = on; }

		public void LookAt( Vector3 at, float seconds ) {
			_lookAt = at;
			_lookUntil = Time.time + seconds;
		}

		void Start() {
			_born = Time.time;
			// The first blink comes 14 to 17 seconds after Start.
			_blinkAt = _born + WakeAfter + UnityEngine.Random.Range( 2f, 5f );
		}

		void LateUpdate() {
			float now = Time.time;
			float dt = Time.deltaTime;
			// Paused frames and a missing ball skip all animation.
			if ( dt <= 0f || !_ball ) return;

			if ( !_awake && now - _born > WakeAfter )
				_awake = true;

			bool wideNow = now < _wideUntil || _rage;
			bool squintNow = now < _squintUntil;
			if ( _awake && !wideNow && !squintNow && now > _blinkAt ) {
				_blinkUntil = now + 0.13f;
				_blinkAt = now + UnityEngine.Random.Range( 3.5f, 7.5f );
			}
			//   setting where openness must be
			float goal = !_awake || now < _blinkUntil ? 0f
				: squintNow ? Squint : wideNow ? Wide : 1f;
			// Closing uses rate 30 and opening 8; at 60 fps closing covers about 39% of the gap
			// each frame and opening about 12.5%.
			_open = Mathf.Lerp(
				_open, goal, 1f - Mathf.Exp( -( goal < _open ? 30f : 8f ) * dt ) );

			float flutter = squintNow ? Mathf.Sin( now * 45f ) * 1.5f : 0f;
			_top.localRotation = Quaternion.Euler( TopOpen * _open + flutter, 0, 0 );
			_bottom.localRotation = Quaternion.Euler( BottomOpen * _open - flutter, 0, 0 );

			var cam = GameInfo.CurCamera;
			// The LookAt point wins while its timer runs, then the camera, then a point ahead of
			// the root; the direction is taken in the ball parent's space, so the clamp is
			// relative to the body.
			var target = now < _lookUntil ? _lookAt :
				cam ? cam.transform.position : _ball.position + transform.forward;
			var dir = Look(
				_ball.parent.InverseTransformDirection( target - _ball.position ), MaxLook );
			_ball.localRotation = Quaternion.Slerp( _ball.localRotation,
				Quaternion.LookRotation( dir, Vector3.up ),
				1f - Mathf.Exp( -( now < _lookUntil ? 14f : 5f ) * dt ) );

			// Rage raises the halo to 15.4 and the shards to 30.8 degrees per second.
			float spin = _rage ? 2.2f : 1f;
			_haloTurn += 7f * spin * dt;
			_shardTurn += 14f * spin * dt;
			_halo.localRotation = Quaternion.AngleAxis( _haloTurn, Vector3.forward );
			_shards.localRotation = Quaternion.AngleAxis( _shardTurn, Vector3.up );

			// Intensity eases toward 0.8 while asleep, 4 when wide and 1.8 otherwise.
			if ( _light )
				_light.intensity = Mathf.Lerp( _light.intensity,
					!_awake ? 0.8f : wideNow ? 4f : 1.8f, 1f - Mathf.Exp( -4f * dt ) );
		}
	}
}

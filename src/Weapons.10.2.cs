/*
 * Holds the state of the Weapons MonoBehaviour as private fields. Small mutable classes describe
 * guns, lingering area effects, sharks, thrown items and beam visuals, and collections index them
 * by integer id, creature, gear, transform or an (id, gear) pair. Because the record types are
 * classes, an entry fetched from a dictionary or list can be changed in place. The tuple-valued
 * dictionaries hold copies that must be written back. HideAll is a static helper that deactivates
 * the active GameObjects behind the given transforms.
 */
using Assets.Scripts.Items;
using FishNet.Object;
using HarmonyLib;
using Siege;
using UnityEngine;

namespace BranoVo
{
    public partial class Weapons : MonoBehaviour
    {
        /// <summary>
        /// A Gun taken from _guns is a shared reference because this is a class, so edits to its
        /// fields persist without reinserting it.
        /// </summary>
        class Gun
        {
            public Gear Gear;
            public float ReadyAt;
            /// <summary>
            /// Initialised to -10 rather than the default 0, unlike the other float fields of Gun.
            /// </summary>
            public float LastTick = -10f;
            public float Heat, RampStart, NextState, NumberDmg, NextNumber, Rounds;
            public bool Overheated;
        }

        readonly System.Collections.Generic.Dictionary<int, float> _nextSuck = new System.Collections.Generic.Dictionary<int, float>();
        readonly System.Collections.Generic.Dictionary<int, float> _nextSuckFx = new System.Collections.Generic.Dictionary<int, float>();

        // Every nozzle and the gun and owner it belongs to.
        readonly System.Collections.Generic.Dictionary<Transform, (byte Gun, Transform Owner)> _chambers =
            new System.Collections.Generic.Dictionary<Transform, (byte, Transform)>();
        int _coneHalf = -1;

        // Gun per (player, gear).
        readonly System.Collections.Generic.Dictionary<(int, Gear), Gun> _guns = new System.Collections.Generic.Dictionary<(int, Gear), Gun>();

        class Cloud { public Vector3 At; public float Radius, Until, Dps; public int Owner; public bool Legend; }
        readonly System.Collections.Generic.List<Cloud> _clouds = new System.Collections.Generic.List<Cloud>();

        class Poison { public int Stacks; public int Owner; public float Until, NextStack, Dps, NextNumber; public bool Legend; }
        readonly System.Collections.Generic.Dictionary<Creature, float> _bubbleDamage = new System.Collections.Generic.Dictionary<Creature, float>();
        readonly System.Collections.Generic.Dictionary<Creature, Poison> _poison = new System.Collections.Generic.Dictionary<Creature, Poison>();

        class Vortex { public Vector3 At; public float Until, Dps; public int Owner; public bool Legend; }
        readonly System.Collections.Generic.List<Vortex> _vortices = new System.Collections.Generic.List<Vortex>();

        /// <summary>
        /// Sight defaults to 14 for each new Shark, while the other floats start at 0.
        /// </summary>
        class Shark { public int Id, Owner; public Vector3 Pos, Face; public float Until, NextBite, Dmg, Sight = 14; }
        readonly System.Collections.Generic.List<Shark> _sharks = new System.Collections.Generic.List<Shark>();
        int _nextShark = 1;
        readonly System.Collections.Generic.Dictionary<Creature, float> _wet = new System.Collections.Generic.Dictionary<Creature, float>();
        readonly System.Collections.Generic.List<Renderer> _hidden = new System.Collections.Generic.List<Renderer>();
        class Jelly { public Vector3 At; public float Radius, Until, Dps; public int Owner; public bool Legend; }
        readonly System.Collections.Generic.List<Jelly> _jellies = new System.Collections.Generic.List<Jelly>();

        /// <summary>
        /// Hit is created once per Fling and is readonly, so the set can gain members but cannot be
        /// replaced, and a HashSet stores any creature at most once.
        /// </summary>
        class Fling { public Item Item; public Player By; public float Dmg, Until; public readonly System.Collections.Generic.HashSet<Creature> Hit = new System.Collections.Generic.HashSet<Creature>(); public int Left; }
        readonly System.Collections.Generic.List<Fling> _flung = new System.Collections.Generic.List<Fling>();

        readonly System.Collections.Generic.Dictionary<Creature, float> _netted = new System.Collections.Generic.Dictionary<Creature, float>();
        readonly System.Collections.Generic.Dictionary<int, Item> _hooked = new System.Collections.Generic.Dictionary<int, Item>();
        /// <summary>
        /// Only nulls _heldModelOf, and no other cached state is cleared.
        /// </summary>
        public void DebugForgetHeld() { _heldModelOf = null; }

        readonly System.Collections.Generic.Dictionary<Gear, (float HighHp, float HighArmor, float HighFuel)> _mine =
            new System.Collections.Generic.Dictionary<Gear, (float, float, float)>();
        float _hudShownAt = -10f;

        class BeamView
        {
            public Transform Beam, Core, Hit, HaloIn, HaloOut;
            public Transform[] Streaks, Bands;
            public Material Sheath, Glow, HaloInMat, HaloOutMat;
            public Material[] BandMats;
            public Vector3 A, B;
            public float Width, Until, NextFlash, NextSmoke, Heat;
        }
        readonly System.Collections.Generic.Dictionary<int, BeamView> _beams = new System.Collections.Generic.Dictionary<int, BeamView>();

        /// <summary>
        /// Values are value tuples, so reading an entry yields a copy, and changing T, At, Face or
        /// Grow requires assigning the whole tuple back under its key.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, (Transform T, Vector3 At, Vector3 Face, float Grow)> _sharkViews =
            new System.Collections.Generic.Dictionary<int, (Transform, Vector3, Vector3, float)>();

        class GasShown { public Vector3 At; public float Radius, Until; public bool Burst; }
        readonly System.Collections.Generic.List<GasShown> _gasShown = new System.Collections.Generic.List<GasShown>();

        class Shot { public Transform T; public Vector3 A, B; public float Start; }
        readonly System.Collections.Generic.List<Shot> _shots = new System.Collections.Generic.List<Shot>();

        readonly System.Collections.Generic.Dictionary<int, (float A, float B)> _spins = new System.Collections.Generic.Dictionary<int, (float, float)>();

        readonly System.Collections.Generic.List<(GameObject Go, Mesh Mesh)> _catch = new System.Collections.Generic.List<(GameObject Go, Mesh Mesh)>();


        /// <summary>
        /// Takes any number of transforms through params, so callers can pass them inline or as one
        /// array.
        /// </summary>
        internal static void HideAll(params Transform[] ts)
        {
            // activeSelf reads only the object's own flag, so a child already hidden by an
            // inactive parent still has its flag cleared, while objects that are already inactive
            // are left untouched.
            foreach (var c in ts)
                if (c.gameObject.activeSelf) c.gameObject.SetActive(false);
        }
    }
}

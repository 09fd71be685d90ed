/*
 * Floats a spinning, bobbing crystal in the rarity's colour above rare-or-better loot while it
 * lies on the ground. Start builds the crystal once, as a new object that is not a child of the
 * item. LateUpdate then shows or hides it and moves and scales it each frame. OnDisable hides it
 * and OnDestroy deletes it, since it does not go with the item.
 */
using UnityEngine;

namespace BranoVo
{
    // A coloured crystal floating over loot on the ground, for every rarity above common.
    public class RarityGem : MonoBehaviour
    {
        public Rarity Rarity;
        public float Height = 0.45f;
        private Item _item;
        private Transform _gem;
        private float _seed;

        private void Start()
        {
            // Below Rare, no crystal is built and the component switches off, so LateUpdate never
            // runs.
            if (Rarity < Rarity.Rare)
            {
                enabled = false;
                return;
            }

            _item = GetComponent<Item>();
            _seed = Random.value * 10f; // Loot that lands together shouldn't spin in unison
            _gem = new GameObject("RarityGem").transform;
            var crystal = Models.Attach("LootGem", _gem, Vector3.one * 0.4f);
            Models.Paint(crystal, GearCatalog.Color(Rarity));
            foreach (var rend in crystal.GetComponentsInChildren<Renderer>())
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Stays hidden until LateUpdate decides the item is on the ground.
            _gem.gameObject.SetActive(false);
        }

        private void LateUpdate()
        {
            if (!_gem)
                return;
            // Only while the item lies on the ground
            var show = !Reveal.Playing && (!_item || (_item.IsSpawned && !_item.Holder && !_item.SyncedHolder && !_item.IsInInventory && !_item.IsDestroying));
            if (_gem.gameObject.activeSelf != show)
                _gem.gameObject.SetActive(show);
            if (!show)
                return;
            var t = Time.time + _seed;
            var cam = GameInfo.CurCamera;
            // Camera distance divided by ten, clamped to 1–3: at 25 units the boost is 2.5, and
            // within 10 units it is 1.
            var boost = cam ? Mathf.Clamp((cam.transform.position - transform.position).magnitude / 10f, 1f, 3f) : 1f;
            _gem.position = transform.position + Vector3.up * (Height + 0.06f * Mathf.Sin(t * 2.2f));
            _gem.rotation = Quaternion.Euler(0f, t * 90f, 0f);
            // Grows with distance so it stays legible far away
            _gem.localScale = Vector3.one * (0.1f + 0.04f * (byte)Rarity) * boost;
        }

        private void OnDisable()
        {
            if (_gem)
                _gem.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (_gem)
                Destroy(_gem.gameObject);
        }
    }
}

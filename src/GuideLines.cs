using System.Collections.Generic;
using UnityEngine;

namespace ItemSearch
{
    /// <summary>
    /// Draws Valheim's own stations-in-range lines from the player to each matching chest.
    /// The game builds these by instantiating StationExtension.m_connectionPrefab once per point,
    /// so each guide holds its own copy to retarget by hand.
    /// </summary>
    internal sealed class GuideLines : MonoBehaviour
    {
        // Length the vanilla effect is tuned for; longer guides get proportionally more particles.
        private const float VanillaLinkLength = 5f;
        /// <summary>
        /// Heights in meters above each transform's origin, so lines run from about chest height of
        /// the player to just above the lid.
        /// </summary>
        private const float PlayerHeight = 1.1f;
        private const float ChestHeight = 0.6f;
        private const float BeaconHeight = 8f;

        private readonly List<Guide> _guides = new List<Guide>();
        private GameObject _connectionPrefab;

        private sealed class Guide
        {
            public Container Target;
            public Effect Line;
            public Effect Beacon;
        }

        /// <summary>True when a line already points at this chest, i.e. it really was highlighted.</summary>
        public bool Targets(Container container)
        {
            foreach (var g in _guides)
                if (g.Target == container) return true;
            return false;
        }

        public bool HasLines => _guides.Count > 0;

        /// <summary>Replaces the guide set. An empty set, or a missing prefab, just clears.</summary>
        public void Show(IEnumerable<Container> targets)
        {
            // Old effects are destroyed before new ones are made, so guides never pile up across
            // searches.
            Clear();
            // The prefab is looked up lazily because the scene may not exist yet; without it
            // nothing is drawn.
            if (GetConnectionPrefab() == null) return;

            foreach (var container in targets)
            {
                if (container == null) continue;
                _guides.Add(new Guide
                {
                    Target = container,
                    Line = CreateEffect("ItemSearch_Line"),
                    Beacon = Plugin.ShowBeacon.Value ? CreateEffect("ItemSearch_Beacon") : null,
                });
            }
            // Place the new effects right away instead of waiting for the next frame.
            LateUpdate();
        }

        public void Clear()
        {
            foreach (var g in _guides)
            {
                g.Line.Destroy();
                g.Beacon?.Destroy();
            }
            _guides.Clear();
        }

        /// <summary>First vanilla connection line for stations (the "stations in range" lines).</summary>
        private GameObject GetConnectionPrefab()
        {
            // Only a found prefab is cached; a failed lookup is tried again next time and logs its
            // warning again.
            if (_connectionPrefab != null) return _connectionPrefab;
            var zs = ZNetScene.instance;
            if (zs == null) return null;

            foreach (var prefab in zs.m_prefabs)
            {
                if (prefab == null) continue;
                var ext = prefab.GetComponent<StationExtension>();
                if (ext != null && ext.m_connectionPrefab != null)
                    return _connectionPrefab = ext.m_connectionPrefab;
            }
            Plugin.LogWarning("Vanilla connection effect not found; no guide lines can be drawn.");
            return null;
        }

        private Effect CreateEffect(string name)
        {
            var go = Object.Instantiate(_connectionPrefab, transform);
            go.name = name;
            // The vanilla effect removes itself after a while; dropping its timers keeps the guide
            // alive until cleared.
            foreach (var td in go.GetComponentsInChildren<TimedDestruction>(true))
                Object.Destroy(td);
            return new Effect(go);
        }

        private void LateUpdate()
        {
            if (_guides.Count == 0) return;
            var player = Player.m_localPlayer;
            // A missing or dead player ends all guidance at once.
            if (player == null || player.IsDead()) { Clear(); return; }

            var playerPos = player.transform.position + Vector3.up * PlayerHeight;
            // Runs backwards so removing a guide does not shift the ones still to visit.
            for (int i = _guides.Count - 1; i >= 0; i--)
            {
                var g = _guides[i];
                // A destroyed chest compares equal to null under Unity's rules, and its guide is
                // dropped.
                if (g.Target == null) { g.Line.Destroy(); g.Beacon?.Destroy(); _guides.RemoveAt(i); continue; }

                var chestPos = g.Target.transform.position + Vector3.up * ChestHeight;
                g.Line.Set(playerPos, chestPos);
                g.Beacon?.Set(chestPos, chestPos + Vector3.up * BeaconHeight);
            }
        }

        private void OnDestroy() => Clear();

        private sealed class Effect
        {
            private readonly GameObject _go;
            private readonly ParticleSystem[] _systems;
            private readonly float[] _baseRate;
            private readonly int[] _baseMax;
            private float _appliedLength = -1f;

            public Effect(GameObject go)
            {
                _go = go;
                _systems = go.GetComponentsInChildren<ParticleSystem>(true);
                _baseRate = new float[_systems.Length];
                _baseMax = new int[_systems.Length];
                for (int i = 0; i < _systems.Length; i++)
                {
                    // Rates are captured before any stretching, so density always scales from the
                    // prefab's own values, not from an already scaled one.
                    _baseRate[i] = _systems[i].emission.rateOverTimeMultiplier;
                    _baseMax[i] = _systems[i].main.maxParticles;
                }
            }

            /// <summary>Stretch so local +Z (the particles' travel axis) runs from 'from' to 'to'.</summary>
            public void Set(Vector3 from, Vector3 to)
            {
                if (_go == null) return;
                var delta = to - from;
                float length = delta.magnitude;
                // A near-zero length would leave LookRotation without a direction, so the effect
                // stays where it was.
                if (length < 0.01f) return;

                var t = _go.transform;
                t.position = from;
                t.rotation = Quaternion.LookRotation(delta / length);
                // Only Z is scaled, so the line lengthens without thickening.
                t.localScale = new Vector3(1f, 1f, length);

                // Keep the spacing between particles constant as the line is stretched.
                if (Mathf.Abs(length - _appliedLength) <= 0.5f) return;
                _appliedLength = length;
                // Example: a 20 m line gives density 4, so four times the base rate and capacity;
                // lines under 5 m keep the base values.
                float density = Mathf.Max(1f, length / VanillaLinkLength);
                for (int i = 0; i < _systems.Length; i++)
                {
                    if (_systems[i] == null) continue;
                    var emission = _systems[i].emission;
                    emission.rateOverTimeMultiplier = _baseRate[i] * density;
                    var main = _systems[i].main;
                    // Capacity grows with rate so the extra particles are not capped by the
                    // original maximum.
                    main.maxParticles = Mathf.CeilToInt(_baseMax[i] * density);
                }
            }

            public void Destroy()
            {
                if (_go != null) Object.Destroy(_go);
            }
        }
    }
}

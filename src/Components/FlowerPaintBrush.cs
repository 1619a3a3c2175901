/*
 * Brush parameters live in two places: a component carrying per-object values, and static settings
 * shared by the whole process. The static radius and density are seeded once from the plugin
 * config on first read, falling back to 4 and 2 when the config entry is absent. They are clamped
 * to their ranges and then moved one step at a time by AdjustRadius or AdjustDensity. A separate
 * component resizes a preview child to match a radius.
 */
using UnityEngine;

namespace FlowerPainter.Components
{
    public sealed class FlowerPaintBrush : MonoBehaviour
    {
        public string BrushId;
        public string ClutterId;
        public string ClutterPrefabName;
        public float Radius;
        public bool RemoveMode;
        public float DensityMultiplier = 1f;
    }

    public static class FlowerPaintBrushSettings
    {
        public const float MinRadius = 0.5f;
        public const float MaxRadius = 20f;
        public const float RadiusStep = 0.5f;
        public const float MinDensity = 0.25f;
        public const float MaxDensity = 8f;
        public const float DensityStep = 0.25f;

        private static bool _initialized;
        private static float _radius;
        private static float _density;

        public static float Radius
        {
            get
            {
                EnsureInitialized();
                return _radius;
            }
        }

        public static float DensityMultiplier
        {
            get
            {
                EnsureInitialized();
                return _density;
            }
        }

        /// <summary>
        /// Runs only once per process, because _initialized stays true afterwards, so config
        /// changes made after the first read are not picked up.
        /// </summary>
        public static void EnsureInitialized()
        {
            if (_initialized) return;
            float configuredRadius = Plugin.DefaultBrushRadius != null ? Plugin.DefaultBrushRadius.Value : 4f;
            float configuredDensity = Plugin.DefaultDensityMultiplier != null ? Plugin.DefaultDensityMultiplier.Value : 2f;
            // Example: a configured radius of 30 clamps to 20, and a density of 0.1 clamps to
            // 0.25.
            _radius = Mathf.Clamp(configuredRadius, MinRadius, MaxRadius);
            _density = Mathf.Clamp(configuredDensity, MinDensity, MaxDensity);
            _initialized = true;
        }

        /// <summary>
        /// Only the sign of direction matters, so a delta of 0.3 and a delta of 5 both move one
        /// RadiusStep; magnitudes under 0.001 count as no input. Returns true only when the value
        /// actually changed.
        /// </summary>
        public static bool AdjustRadius(float direction)
        {
            EnsureInitialized();
            if (Mathf.Abs(direction) < 0.001f) return false;
            float candidate = Mathf.Clamp(_radius + Mathf.Sign(direction) * RadiusStep, MinRadius, MaxRadius);
            // At a bound the clamp gives back the old value, so nothing changes and false is
            // returned; for example, 20 + 0.5 clamps back to 20.
            if (Mathf.Approximately(candidate, _radius)) return false;
            _radius = candidate;
            return true;
        }

        /// <summary>
        /// Uses the same stepping rule as AdjustRadius, with 0.25 steps between 0.25 and 8; for
        /// example, 2 stepped down gives 1.75.
        /// </summary>
        public static bool AdjustDensity(float direction)
        {
            EnsureInitialized();
            if (Mathf.Abs(direction) < 0.001f) return false;
            float candidate = Mathf.Clamp(_density + Mathf.Sign(direction) * DensityStep, MinDensity, MaxDensity);
            if (Mathf.Approximately(candidate, _density)) return false;
            _density = candidate;
            return true;
        }
    }

    public class FlowerPaintGhostScaler : MonoBehaviour
    {
        public float Radius;

        private void OnEnable()
        {
            Apply();
        }

        /// <summary>
        /// Scales the _GhostOnly child in X and Z to the brush diameter and keeps Y at 1, so a
        /// Radius of 4 gives a scale of (8, 1, 8). A Radius of zero or below falls back to the
        /// configured default.
        /// </summary>
        public void Apply()
        {
            Transform scaleRoot = transform.Find("_GhostOnly");
            if (scaleRoot == null) return;
            float radius = Radius > 0f ? Radius : Plugin.DefaultBrushRadius.Value;
            float diameter = radius * 2f;
            scaleRoot.localScale = new Vector3(diameter, 1f, diameter);
        }
    }
}

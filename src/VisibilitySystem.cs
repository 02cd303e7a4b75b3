/*
 * Turns a player's surroundings into a visibility score from 0 to 1. GetVisibility starts from
 * sun-scaled light exposure, subtracts shadow, grass and weather reductions, adds movement and
 * armor penalties, then clamps once. The shadow and grass checks are physics queries against a
 * layer mask built lazily on first use. EnvironmentUtils reads weather by matching substrings in
 * the current environment's lowercased name and reads fog from RenderSettings. RaycastUtils offers
 * line-of-sight, open-sky, occlusion and tall-grass tests against its own terrain mask.
 */
using UnityEngine;

namespace ShadowsOfMidgard
{
    // =========================================================
    // VISIBILITY
    // =========================================================

    public static class VisibilitySystem
    {
        /// <summary>
        /// -1 marks the mask as not yet built; the getter fills it on first use and reuses it
        /// afterwards.
        /// </summary>
        private static int _vegetationMask = -1;
        private static int VegetationMask
        {
            get
            {
                if (_vegetationMask == -1)
                    _vegetationMask = LayerMask.GetMask("Default", "piece", "piece_nonsolid", "static_solid", "terrain", "vegetation");
                return _vegetationMask;
            }
        }

        public static float GetVisibility(Player p)
        {
            var cfg = ShadowsOfMidgardConfig.Active;
            // With no player, no active config or the system switched off, the player counts as
            // fully visible.
            if (!p || cfg == null || !cfg.EnableVisibilitySystem) return 1f;

            float vis = LightExposure(p, cfg);
            vis -= ShadowBonus(p, cfg);
            vis -= GrassBonus(p, cfg);
            vis -= WeatherReduction(cfg);
            vis += MovementPenalty(p, cfg);
            vis += ArmorVisibility(p, cfg);

            // Clamping only here lets bonuses and penalties offset each other: 0.2 light minus 0.3
            // shadow plus 0.25 movement gives 0.15, whereas clamping after the subtraction would
            // give 0.25.
            vis = Mathf.Clamp01(vis);

            // The log recomputes each part, so debug mode repeats the raycasts.
            if (ShadowsOfMidgardConfig.DebugVision.Value)
                Debug.Log($"[Visibility] {p.name}: vis={vis:F2} " +
                          $"(light={LightExposure(p,cfg):F2} shadow={ShadowBonus(p,cfg):F2} " +
                          $"weather={WeatherReduction(cfg):F2} armor={ArmorVisibility(p,cfg):F2})");

            return vis;
        }

        private static float LightExposure(Player p, StealthConfigModel cfg)
        {
            // With no sun, a middling intensity of 0.5 is assumed. Intensity is clamped to 1, so a
            // brighter sun adds nothing more; with LightPenalty 0.6, a night intensity of 0.05
            // gives 0.15 + 0.03 = 0.18.
            float intensity = RenderSettings.sun != null ? RenderSettings.sun.intensity : 0.5f;

            // Base visibility plus the configured light penalty scaled by sun intensity
            float baseVis = 0.15f;

            return Mathf.Clamp01(baseVis + cfg.LightPenalty * Mathf.Clamp01(intensity));
        }

        private static float ShadowBonus(Player p, StealthConfigModel cfg)
        {
            if (RenderSettings.sun == null) return 0f;

            // The ray starts 1.5 m above the feet and points toward the sun, opposite its forward
            // direction. Any hit within 20 m grants the whole bonus; there is no partial shade.
            Vector3 pos = p.transform.position + Vector3.up * 1.5f;
            Vector3 dir = -RenderSettings.sun.transform.forward;

            float dist = 20f;
            bool blocked = Physics.Raycast(pos, dir, dist, VegetationMask);

            if (!blocked) return 0f;

            return cfg.ShadowBonus;
        }

        private static float GrassBonus(Player p, StealthConfigModel cfg)
        {
            // A 1 m sphere counts only colliders whose name contains "grass". The first match
            // returns, so several grass colliders still give a single bonus.
            Collider[] cols = Physics.OverlapSphere(p.transform.position, 1f, VegetationMask);
            foreach (var c in cols)
            {
                if (c.name.ToLowerInvariant().Contains("grass"))
                    return cfg.GrassBonus;
            }
            return 0f;
        }

        private static float MovementPenalty(Player p, StealthConfigModel cfg)
        {
            float speed = p.GetVelocity().magnitude;
            // Speed saturates at 7 m/s: walking at 2 m/s applies 2/7, about 0.29, of the
            // configured penalty.
            return Mathf.Clamp01(speed / 7f) * cfg.MovementPenalty;
        }

        private static float ArmorVisibility(Player p, StealthConfigModel cfg)
        {
            return ArmorUtils.GetTotalStealthPenalty(p) * cfg.ArmorVisibility;
        }

        private static float WeatherReduction(StealthConfigModel cfg)
        {
            float reduction = 0f;

            // Rain and snow together still add the weather reduction only once.
            if (EnvironmentUtils.IsRaining() || EnvironmentUtils.IsSnowing())
                reduction += cfg.WeatherVisReduction;

            if (EnvironmentUtils.IsMisty())
                reduction += cfg.FogVisReduction;

            float fog = EnvironmentUtils.GetFogDensity();
            // Mist and fog density both use FogVisReduction, so misty, foggy weather can count it
            // twice before the clamp.
            if (fog > 0.01f)
                reduction += fog * cfg.FogVisReduction;

            return Mathf.Clamp01(reduction);
        }
    }

    public static class EnvironmentUtils
    {
        public static float GetFogDensity()
        {
            return Mathf.Clamp01(RenderSettings.fogDensity);
        }

        public static bool IsRaining()
        {
            // A missing EnvMan or environment yields no match, so the weather reads as clear.
            string env = EnvMan.instance?.GetCurrentEnvironment()?.m_name.ToLowerInvariant() ?? "";
            return env.Contains("rain");
        }

        public static bool IsSnowing()
        {
            string env = EnvMan.instance?.GetCurrentEnvironment()?.m_name.ToLowerInvariant() ?? "";
            return env.Contains("snow");
        }

        public static bool IsMisty()
        {
            string env = EnvMan.instance?.GetCurrentEnvironment()?.m_name.ToLowerInvariant() ?? "";
            return env.Contains("mist");
        }

        public static float GetAmbientLight()
        {
            return Mathf.Clamp(RenderSettings.ambientIntensity, 0f, 2f);
        }
    }

    public static class RaycastUtils
    {
        private static int _terrainMask = -1;
        private static int TerrainMask
        {
            get
            {
                if (_terrainMask == -1)
                    _terrainMask = LayerMask.GetMask("Default", "terrain", "piece", "piece_nonsolid", "vegetation");
                return _terrainMask;
            }
        }

        /// <summary>
        /// Clear when nothing on the terrain mask lies between the points; only the nearest hit is
        /// examined.
        /// </summary>
        public static bool HasLineOfSight(Vector3 from, Vector3 to)
        {
            bool blocked = Physics.Linecast(from, to, out RaycastHit hit, TerrainMask);
            if (!blocked) return true;

            // Terrain/vegetation only — entity objects (Player, Character) don't occlude
            return hit.collider.GetComponent<Player>() != null
                || hit.collider.GetComponent<Character>() != null;
        }

        public static bool SkyVisible(Vector3 pos)
        {
            // The sky is visible when a 50 m upward ray meets nothing on the mask.
            return !Physics.Raycast(pos, Vector3.up, 50f, TerrainMask);
        }

        public static float SampleOcclusion(Vector3 pos, float radius = 1.5f)
        {
            int hits = 0;
            int total = 6;

            // Four compass directions and two forward diagonals, all horizontal; total must match
            // this array's length.
            Vector3[] dirs =
            {
                Vector3.forward,
                Vector3.back,
                Vector3.left,
                Vector3.right,
                (Vector3.forward + Vector3.right).normalized,
                (Vector3.forward - Vector3.right).normalized
            };

            foreach (var d in dirs)
            {
                if (Physics.Raycast(pos, d, radius, TerrainMask))
                    hits++;
            }

            // Fraction of blocked rays, for example 3 of 6 blocked gives 0.5.
            return hits / (float)total;
        }

        public static bool InTallGrass(Vector3 pos)
        {
            Ray r = new Ray(pos + Vector3.up * 0.5f, Vector3.down);
            // The 0.5 m sphere sweeps down from 0.5 m above pos to 0.5 m below it; only the first
            // collider hit is name-checked.
            bool hit = Physics.SphereCast(r.origin, 0.5f, r.direction, out RaycastHit info, 1f, TerrainMask);

            if (!hit) return false;

            string n = info.collider.name.ToLowerInvariant();
            return n.Contains("grass") || n.Contains("bush") || n.Contains("plant");
        }
    } // end RaycastUtils
}

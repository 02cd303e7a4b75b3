/*
 * Computes a player's noise level between 0 and 1 as movement noise plus armor noise, minus
 * reductions for crouching and for rainy, snowy or misty weather. The sum is clamped at both ends.
 * The weights come from the active StealthConfigModel, and the result is 0 when that config is
 * missing or the noise system is off.
 */
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// NoiseSystem - NOISE MODIFIER
    /// Player noise calculated from movement, armor, and environment.
    /// </summary>
    public static class NoiseSystem
    {
        public static float GetNoise(Player p)
        {
            var cfg = ShadowsOfMidgardConfig.Active;
            if (p == null || cfg == null || !cfg.EnableNoiseSystem)
                return 0f;

            float n = 0f;

            n += MovementNoise(p, cfg);
            n += ArmorNoise(p, cfg);
            n -= CrouchReduction(p, cfg);
            n -= WeatherReduction(cfg);

            // The reductions can push the sum below 0, and the clamp turns that into 0.
            n = Mathf.Clamp01(n);

            if (ShadowsOfMidgardConfig.DebugVision.Value)
                Debug.Log($"[Noise] {p.name}: noise={n:F2}");

            return n;
        }

        // ------------------------------
        // COMPONENT FUNCTIONS
        // ------------------------------

        private static float MovementNoise(Player p, StealthConfigModel cfg)
        {
            // Speed is scaled against 7 and capped at 1. A player moving at 3.5 m/s produces half
            // of MovementNoise, and any speed of 7 m/s or more produces all of it.
            return Mathf.Clamp01(p.GetVelocity().magnitude / 7f) * cfg.MovementNoise;
        }

        private static float ArmorNoise(Player p, StealthConfigModel cfg)
        {
            return ArmorUtils.GetTotalArmorNoise(p) * cfg.ArmorNoise;
        }

        private static float CrouchReduction(Player p, StealthConfigModel cfg)
        {
            if (!p.IsCrouching())
                return 0f;

            return cfg.CrouchNoiseReduction;
        }

        private static float WeatherReduction(StealthConfigModel cfg)
        {
            var env = EnvMan.instance;
            if (env == null) return 0f;

            // Matches substrings of the lowercased environment name, so any name containing rain,
            // snow or mist gives the full reduction.
            string e = env.GetCurrentEnvironment()?.m_name?.ToLowerInvariant() ?? "";

            if (e.Contains("rain") || e.Contains("snow") || e.Contains("mist"))
                return cfg.WeatherNoiseReduction;

            return 0f;
        }
    }
}

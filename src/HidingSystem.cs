using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// HidingSystem - HIDING MODIFIER
    /// Player-based cloaking through vegetation and crouching.
    /// Vegetation is concealment, not just LOS block.
    /// </summary>
    public static class HidingSystem
    {
        private static int _vegetationMask = -1;

        /// <summary>
        /// The mask is built on first use and cached, since -1 marks it as not yet computed.
        /// </summary>
        private static int VegetationMask
        {
            get
            {
                if (_vegetationMask == -1)
                    _vegetationMask = LayerMask.GetMask("Default", "piece", "piece_nonsolid", "static_solid", "vegetation");
                return _vegetationMask;
            }
        }

        /// <summary>
        /// Bush, grass and crouch bonuses are summed and clamped to 0..1; for example, 0.5 + 0.3 +
        /// 0.4 becomes 1.0.
        /// </summary>
        public static float GetHidingFactor(Player p)
        {
            var cfg = ShadowsOfMidgardConfig.Active;
            if (p == null || cfg == null || !cfg.EnableHidingSystem)
                return 0f;

            float h = 0f;

            h += BushBonus(p, cfg);
            h += GrassBonus(p, cfg);
            h += CrouchBonus(p, cfg);

            h = Mathf.Clamp01(h);

            if (ShadowsOfMidgardConfig.DebugVision.Value)
                Debug.Log($"[Hiding] {p.name}: hiding={h:F2}");

            return h;
        }

        // ------------------------------
        // COMPONENT FUNCTIONS
        // ------------------------------

        /// <summary>
        /// Bush proximity bonus if a bush collider is nearby.
        /// </summary>
        private static float BushBonus(Player p, StealthConfigModel cfg)
        {
            // Radius is 1 metre around the player's position; a collider counts only if its name
            // contains "bush".
            Collider[] hits = Physics.OverlapSphere(p.transform.position, 1f, VegetationMask);

            foreach (var c in hits)
            {
                // Only the first match matters; several bushes still give a single bonus.
                if (c.name.ToLowerInvariant().Contains("bush"))
                    return cfg.BushBonus;
            }

            return 0f;
        }

        /// <summary>
        /// Grass bonus if a grass collider is nearby.
        /// </summary>
        private static float GrassBonus(Player p, StealthConfigModel cfg)
        {
            // This repeats the same overlap query as BushBonus, so a collider named with both
            // words adds both bonuses.
            Collider[] hits = Physics.OverlapSphere(p.transform.position, 1f, VegetationMask);

            foreach (var c in hits)
            {
                if (c.name.ToLowerInvariant().Contains("grass"))
                    return cfg.GrassBonus_Hiding;
            }

            return 0f;
        }

        /// <summary>
        /// Crouch bonus when crouched (regardless of location).
        /// </summary>
        private static float CrouchBonus(Player p, StealthConfigModel cfg)
        {
            if (!p.IsCrouching())
                return 0f;

            return cfg.CrouchBonus;
        }
    }
}

using HarmonyLib;
using UnityEngine;

namespace ShadowsOfMidgard.Patches
{
    // =========================================================
    // ENEMY BASEAI HOOKS
    // =========================================================

    /// <summary>
    /// Movement intent enforcement — applies alertness speed limits to
    /// non-player characters' movement direction.
    /// SUSPICIOUS caps movement to slow walk; ALERTED/ENGAGED are unrestricted.
    /// </summary>
    [HarmonyPatch(typeof(Character), "SetMoveDir")]
    public static class BaseAI_SetMoveDir_Patch
    {
        /// <summary>
        /// Scales only the direction passed to SetMoveDir; the Prefix always returns true, so
        /// vanilla movement still runs afterward.
        /// </summary>
        public static bool Prefix(Character __instance, ref Vector3 dir)
        {
            if (__instance == null || __instance is Player) return true;

            var ba = __instance.GetComponent<BaseAI>();
            if (ba == null) return true;
            // Only the authoritative instance adjusts movement, so other instances pass through
            // unchanged.
            if (!AIAuthority.IsAuthoritative(ba)) return true;
            if (__instance.IsDead()) return true;

            var data = AwarenessSystem.GetData(__instance);
            if (data == null) return true;

            switch (data.CurrentState)
            {
                case VanillaAlertness.Unaware:
                    // Full vanilla — no change
                    return true;

                case VanillaAlertness.Suspicious:
                    // Slow methodical movement only — no sprint
                    if (dir.magnitude > 0.5f)
                    {
                        if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value)
                            ShadowsOfMidgard.Log.LogInfo($"[Movement Limited] {__instance.name}: SUSPICIOUS → slow walk (was={dir.magnitude:F2})");
                        dir = dir.normalized * 0.3f;
                    }
                    return true;

                case VanillaAlertness.Alerted:
                    // Full pursuit speed (dir passes through unchanged)
                    if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && dir.magnitude > 0.7f)
                        ShadowsOfMidgard.Log.LogInfo($"[Movement] {__instance.name}: ALERTED → full pursuit");
                    return true;

                case VanillaAlertness.Engaged:
                    // Full speed — no cap
                    return true;
            }

            return true;
        }
    }

    /// <summary>
    /// Overrides BaseAI.CanSenseTarget with the stealth brain's decision.
    ///
    /// Short-circuit: ALERTED/ENGAGED means the player was already sensed,
    /// so we return true immediately without re-evaluating.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "CanSenseTarget",
        new System.Type[] { typeof(Character) })]
    public static class BaseAI_StealthBrain_Patch
    {
        // Returning false replaces vanilla sensing with __result. Returning true defers to vanilla
        // for non-authoritative AIs, non-players, and non-MonsterAI types.
        public static bool Prefix(BaseAI __instance, Character target, ref bool __result)
        {
            if (!AIAuthority.IsAuthoritative(__instance))
                return true; // Vanilla authority — we don't take over

            if (target == null || !target.IsPlayer())
                return true;

            var monster = __instance as MonsterAI;
            if (monster == null) return true; // Let vanilla handle non-MonsterAI BaseAI

            var player = target as Player;
            if (player == null) return true;

            // Short-circuit: if this enemy is already ALERTED or ENGAGED,
            // it has been sensed before — return true without re-evaluating.
            var character = __instance.GetComponent<Character>();
            if (character != null)
            {
                var data = AwarenessSystem.GetData(character);
                // Relies on the enum order putting Engaged after Alerted. Once an enemy is alerted
                // it senses the player every call, regardless of stealth, until its state drops.
                if (data != null && data.CurrentState >= VanillaAlertness.Alerted)
                {
                    __result = true;
                    return false; // skip original CanSenseTarget and stealth evaluation
                }
            }

            // Full stealth brain evaluation for non-alerted enemies
            var decision = StealthBrain.Evaluate(monster, player, Time.deltaTime);

            __result = decision.CanSense;

            // Diagnostic: log a single line per enemy per call
            try
            {
                if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value
                    && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
                {
                    var charRef = __instance.GetComponent<Character>();
                    string name = charRef != null ? charRef.name : __instance.name;
                    int frame = Time.frameCount;
                    int iid = charRef != null ? charRef.GetInstanceID() : __instance.GetInstanceID();
                    ShadowsOfMidgard.Log?.LogInfo(
                        $"[CanSenseOverride] frame={frame} ai={iid} {name}: CanSense={__result} Det={decision.DetectionLevel:F2} State={decision.State}");
                }
            }
            catch { /* don't crash the patch if logging fails */ }

            return false; // skip original — we've set __result
        }
    }
}

/*
 * Harmony patches that route creature alertness, hit reactions, attack starts and target tracking
 * through shared per-creature AwarenessData and StealthBrain evaluations. Each patch checks
 * AIAuthority.IsAuthoritative and leaves non-authoritative creatures to vanilla behaviour. Damage
 * hooks raise detection and record the attacker's position; the UpdateAI prefix writes the
 * evaluated state and detection back into AwarenessData, which IsAlerted then reports and
 * StartAttack gates on. StartAttack also keeps a per-creature last-attack time in a static
 * dictionary. A prefix returning false skips the original method, while returning true lets it
 * run.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ShadowsOfMidgard.Patches
{
    /// <summary>
    /// Replace alertness access with shadow awareness.
    /// CRITICAL: Must prevent instant aggro at distance.
    /// ALLOW existing aggro to persist (leash behavior is separate).
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsAlerted))]
    public static class BaseAI_StealthBrain_IsAlerted_Patch
    {
        /// <summary>
        /// Returning false replaces vanilla IsAlerted with the awareness state. Every early return
        /// true defers to vanilla for non-authoritative, non-MonsterAI, missing or dead characters,
        /// or ones without awareness data.
        /// </summary>
        public static bool Prefix(BaseAI __instance, ref bool __result)
        {
            if (!AIAuthority.IsAuthoritative(__instance))
                return true;

            if (__instance is not MonsterAI)
                return true;

            Character character = __instance.GetComponent<Character>();
            if (character == null || character.IsDead())
                return true;

            AwarenessData awareness = AwarenessSystem.GetData(character);

            if (awareness == null)
                return true;

            // Only Alerted and Engaged count as alerted. Unaware and Suspicious report false, so
            // partial detection does not trigger vanilla aggro.
            __result = awareness.CurrentState == VanillaAlertness.Alerted ||
                       awareness.CurrentState == VanillaAlertness.Engaged;

            return false;
        }
    }

    /// <summary>
    /// Immediately alert creature when hit by attack.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class Character_Damage_Patch
    {
        /// <summary>
        /// Runs after vanilla Damage, so the hit has already been applied. Players and dead or
        /// non-authoritative characters are skipped.
        /// </summary>
        public static void Postfix(Character __instance, HitData hit)
        {
            if (__instance == null || __instance.IsDead())
                return;

            if (__instance is Player)
                return;

            BaseAI ai = __instance.GetComponent<BaseAI>();
            if (ai == null || !AIAuthority.IsAuthoritative(ai))
                return;

            AwarenessData awareness = AwarenessSystem.GetData(__instance);
            if (awareness == null)
                return;

            // Hit = immediate alert
            awareness.CurrentState = VanillaAlertness.Alerted;
            // Detection is raised to a floor rather than set: 0.2 becomes 0.5, while 0.7 stays
            // 0.7.
            awareness.DetectionLevel = UnityEngine.Mathf.Max(awareness.DetectionLevel, 0.5f);

            // The attacker's position becomes the last known position only when an attacker
            // exists; otherwise the previous position is kept.
            if (hit != null && hit.GetAttacker() != null)
            {
                awareness.LastKnownPosition = hit.GetAttacker().transform.position;
            }

            // Resetting TimeSinceSeen treats the hit as a fresh sighting.
            awareness.TimeSinceSeen = 0f;
        }
    }

    /// <summary>
    /// On damaged - escalate if already alerted.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.OnDamaged))]
    public static class CharacterOnDamagedPatch
    {
        public static void Postfix(Character __instance, HitData hit)
        {
            if (__instance == null || __instance.IsDead())
                return;

            if (__instance is Player)
                return;

            BaseAI ai = __instance.GetComponent<BaseAI>();
            if (ai == null || !AIAuthority.IsAuthoritative(ai))
                return;

            AwarenessData awareness = AwarenessSystem.GetData(__instance);
            if (awareness == null)
                return;

            // For example, 0.3 becomes 0.8. That meets the 0.75 threshold below, so the creature
            // is set to Engaged.
            awareness.DetectionLevel = UnityEngine.Mathf.Max(awareness.DetectionLevel, 0.8f);
            if (awareness.DetectionLevel >= 0.75f)
            {
                awareness.CurrentState = VanillaAlertness.Engaged;
            }
            else if (awareness.CurrentState < VanillaAlertness.Alerted)
            {
                awareness.CurrentState = VanillaAlertness.Alerted;
            }

            awareness.TimeSinceSeen = 0f;
        }
    }

    /// <summary>
    /// Patch for Humanoid.StartAttack - applies aggression modifiers.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    public static class Humanoid_Attack_Patch
    {
        /// <summary>
        /// Base seconds between allowed attacks. Prefix divides it by the creature's aggression.
        /// </summary>
        private static readonly float ATTACK_COOLDOWN = 1.5f;
        /// <summary>
        /// Last allowed attack time per creature, keyed by its ZNetView or, without one, by the
        /// Character. Entries are created on first lookup and shared by all patched creatures.
        /// </summary>
        private static Dictionary<object, float> _attackTimers = new Dictionary<object, float>();

        /// <summary>
        /// Gates run in order and any false cancels the attack: not yet Alerted, fleeing, still
        /// cooling down, no MonsterAI, then StealthBrain's CombatDirective.ShouldAttack. Players,
        /// non-AI, non-authoritative and dead attackers, and non-player targets fall through to
        /// vanilla.
        /// </summary>
        public static bool Prefix(Humanoid __instance)
        {
            // Only control AI attacks — player attacks are never blocked
            if (__instance is Player)
                return true;

            BaseAI ai = __instance.GetComponent<BaseAI>();
            if (ai == null)
                return true;

            if (!AIAuthority.IsAuthoritative(ai))
                return true;

            Character character = __instance;
            if (character == null || character.IsDead())
                return true;

            AwarenessData awareness = AwarenessSystem.GetData(character);

            if (awareness == null)
                return false; // Awareness unavailable, fail-safe to non-hostile

            // Block combat before alerted
            if (awareness.CurrentState < VanillaAlertness.Alerted)
            {
                // This and most debug logs below need both DebugVision and DebugAI enabled.
                if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
                {
                    int f = Time.frameCount;
                    int id = __instance != null ? __instance.GetInstanceID() : 0;
                    ShadowsOfMidgard.Log.LogInfo($"[Combat Block] frame={f} ai={id} {__instance.name}: State={awareness.CurrentState} (below Alerted)");
                }
                return false;
            }

            // Block if fleeing
            if (awareness.CurrentFleeReason != FleeReason.None)
            {
                if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
                {
                    int f = Time.frameCount;
                    int id = __instance != null ? __instance.GetInstanceID() : 0;
                    ShadowsOfMidgard.Log.LogInfo($"[Combat Block] frame={f} ai={id} {__instance.name}: Fleeing (reason={awareness.CurrentFleeReason})");
                }
                return false;
            }

            // Check cooldown
            float timeSinceLastAttack = Time.time - GetLastAttackTime(character);

            // Aggression is clamped below at 0.5, which caps the cooldown at 3 s. Aggression 2.0
            // gives 1.5 / 2.0 = 0.75 s; aggression 0.2 gives 1.5 / 0.5 = 3 s.
            float adjustedCooldown = ATTACK_COOLDOWN / Mathf.Max(0.5f, awareness.AggressionLevel);
            if (timeSinceLastAttack < adjustedCooldown)
            {
                if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
                {
                    int f = Time.frameCount;
                    int id = __instance != null ? __instance.GetInstanceID() : 0;
                    ShadowsOfMidgard.Log.LogInfo($"[Combat Cooldown] frame={f} ai={id} {__instance.name}: {timeSinceLastAttack:F2}s / {adjustedCooldown:F2}s");
                }
                return false;
            }

            // Falls back to a MonsterAI component when the BaseAI found earlier is another
            // subtype. Without one, the attack is blocked.
            MonsterAI monsterAI = ai as MonsterAI;
            if (monsterAI == null)
                monsterAI = __instance.GetComponent<MonsterAI>();
            if (monsterAI == null)
                return false;

            // A non-player target or a dead player skips StealthBrain and lets vanilla attack
            // without stamping the cooldown timer.
            Player player = monsterAI.GetTargetCreature() as Player;
            if (player == null || player.IsDead())
                return true;

            // Evaluated with the frame's Time.deltaTime, since StartAttack receives no dt of its
            // own.
            StealthDecision decision = StealthBrain.Evaluate(monsterAI, player, Time.deltaTime);

            // Global, non-intrusive hook for debugging stealth-related combat decisions
            try
            {
                // Wrapped in try so an exception while building the message cannot stop the attack
                // decision.
                if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
                {
                    int f = Time.frameCount;
                    int id = __instance != null ? __instance.GetInstanceID() : 0;
                    ShadowsOfMidgard.Log.LogInfo($"[CombatCheck] frame={f} ai={id} {__instance.name}: State={decision.State} Det={decision.DetectionLevel:F2} ShouldAttack={decision.Combat.ShouldAttack} Target={player.name}");
                }
            }
            catch { }

            if (!decision.Combat.ShouldAttack)
            {
                // Unlike the other logs here, this one needs only DebugVision.
                if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value)
                {
                    ShadowsOfMidgard.Log.LogInfo($"[Combat Block] {__instance.name}: CombatDirective.ShouldAttack=false");
                }
                return false;
            }

            // Stamped only after every gate has passed, so blocked attempts do not restart the
            // cooldown.
            SetLastAttackTime(character, Time.time);

            if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
            {
                float aggression = decision.Combat.AggressionLevel;
                string stance = decision.Combat.FavorDefense ? "DEFENSIVE" : "OFFENSIVE";
                int f = Time.frameCount;
                int id = __instance != null ? __instance.GetInstanceID() : 0;
                ShadowsOfMidgard.Log.LogInfo($"[Combat ALLOWED] frame={f} ai={id} {__instance.name}: Aggression={aggression:F2} Stance={stance}");
            }

            return true;
        }

        private static float GetLastAttackTime(Character c)
        {
            if (c == null)
                return -999f;

            ZNetView zn = c.GetComponent<ZNetView>();
            // When no ZNetView is found, the Character itself becomes the key.
            object key = (object)zn ?? c;
            // Unknown keys are stored with -999 before being read, so a lookup also registers the
            // creature.
            if (!_attackTimers.ContainsKey(key))
                _attackTimers[key] = -999f;
            return _attackTimers[key];
        }

        private static void SetLastAttackTime(Character c, float time)
        {
            if (c == null)
                return;

            ZNetView zn = c.GetComponent<ZNetView>();
            object key = (object)zn ?? c;
            _attackTimers[key] = time;
        }
    }

    /// <summary>
    /// Replace hearing and vision with StealthBrain evaluation in UpdateAI.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    public static class MonsterAI_StealthBrain_UpdateAI_Patch
    {
        /// <summary>
        /// Runs StealthBrain each AI tick against a living player target and copies state and
        /// detection into AwarenessData. It then hands the decision to BehaviorSystem and returns
        /// true so vanilla UpdateAI still runs.
        /// </summary>
        public static bool Prefix(MonsterAI __instance, float dt)
        {
            if (!AIAuthority.IsAuthoritative(__instance))
                return true;

            Character target = __instance.GetTargetCreature();
            if (target == null)
                return true;

            Player player = target as Player;
            if (player == null || player.IsDead())
                return true;

            StealthDecision decision = StealthBrain.Evaluate(__instance, player, dt);

            AwarenessData awareness = AwarenessSystem.GetData(__instance.GetComponent<Character>());
            if (awareness != null)
            {
                awareness.CurrentState = decision.State;
                awareness.DetectionLevel = decision.DetectionLevel;

                if (decision.ShouldSearch)
                {
                    // Searching falls back to the player's current position when the decision
                    // carries no SearchTarget.
                    awareness.LastKnownPosition = decision.SearchTarget ?? player.transform.position;
                }

                // Give-up is applied after search, so if both are set the last known position ends
                // as Vector3.zero and TimeSinceSeen is reset.
                if (decision.ShouldGiveUp)
                {
                    awareness.LastKnownPosition = Vector3.zero;
                    awareness.TimeSinceSeen = 0f;
                }
                // Debug: record a concise per-AI write of vision/state decision (debug-enabled)
                try
                {
                    if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
                    {
                        int f = Time.frameCount;
                        int id = __instance != null ? __instance.GetInstanceID() : 0;
                        ShadowsOfMidgard.Log?.LogInfo($"[WRITE-AWARENESS] frame={f} ai={id} {__instance.name}: WriteState={awareness.CurrentState} WriteDet={awareness.DetectionLevel:F2} LastKnown={awareness.LastKnownPosition}");
                    }
                }
                catch { }
                // A second debug line logs the decision's own fields beside the values written
                // above. Its errors are also swallowed so logging cannot abort the tick.
                try
                {
                    if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
                    {
                        int f = Time.frameCount;
                        int id = __instance != null ? __instance.GetInstanceID() : 0;
                        ShadowsOfMidgard.Log?.LogInfo($"[UpdateAI] frame={f} ai={id} {__instance.name}: State={decision.State} Det={decision.DetectionLevel:F2} Search={decision.ShouldSearch} GiveUp={decision.ShouldGiveUp}");
                    }
                }
                catch { }
            }

            // Both BehaviorSystem calls happen even when no AwarenessData exists, working from the
            // decision directly.
            BehaviorSystem.ExecuteAction(__instance, decision.RecommendedAction, player, decision);
            BehaviorSystem.ExecuteCombat(__instance, __instance.GetComponent<Character>(), decision);

            // Always run vanilla pursuit logic alongside awareness updates
            return true;
        }
    }

    /// <summary>
    /// Replace UpdateTarget with StealthBrain evaluation.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
    public static class MonsterAI_StealthBrain_UpdateTarget_Patch
    {
        /// <summary>
        /// Overwrites the caller's canSeeTarget and canHearTarget flags with StealthBrain's result
        /// before the original UpdateTarget runs.
        /// </summary>
        public static bool Prefix(
            MonsterAI __instance,
            Humanoid humanoid,
            float dt,
            ref bool canHearTarget,
            ref bool canSeeTarget)
        {
            if (!AIAuthority.IsAuthoritative(__instance))
                return true;

            Player player = humanoid as Player;
            if (player == null)
                return true;

            StealthDecision decision = StealthBrain.Evaluate(__instance, player, dt);

            canSeeTarget = decision.CanSee;
            canHearTarget = decision.CanHear;

            // Sensing locks the target onto the player's network id, but only when the player has
            // a ZDO.
            if (decision.CanSense)
            {
                ZNetView zn = player.GetComponent<ZNetView>();
                ZDO zdo = zn != null ? zn.GetZDO() : null;
                if (zdo != null)
                {
                    __instance.SetTargetInfo(zdo.m_uid);
                }
            }

            // Checked after sensing, so a give-up clears the target even if the player was sensed
            // this tick.
            if (decision.ShouldGiveUp)
            {
                __instance.SetTargetInfo(ZDOID.None);
            }

            return true;
        }
    }
}

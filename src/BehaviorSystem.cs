using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ShadowsOfMidgard
{
    // CENTRALIZED BEHAVIOR SYSTEM
    // All AI decision-making, combat execution, and group behavior flows through here
    
    /// <summary>
    /// Executes AI behavior decisions made by StealthBrain.
    /// Handles all AI state changes, combat actions, and group coordination.
    /// </summary>
    public static class BehaviorSystem
    {
        // Cached reflection delegate for BaseAI.SetTargetInfo to ensure vanilla target system updated
        private static Action<BaseAI, ZDOID> SetTargetInfoDelegate = null;

        /// <summary>
        /// Resolving the method once here means every call reuses one bound delegate instead of a
        /// per-call reflection lookup. If resolution fails, the delegate stays null and SetAITarget
        /// silently does nothing.
        /// </summary>
        static BehaviorSystem()
        {
            try
            {
                // The parameter list pins the overload that takes a single ZDOID, so a different
                // overload is never picked by name alone.
                var method = AccessTools.Method(typeof(BaseAI), "SetTargetInfo", new Type[] { typeof(ZDOID) });
                if (method != null)
                {
                    // Delegate.CreateDelegate with an open instance method makes the first Action
                    // argument the BaseAI instance the method runs on.
                    SetTargetInfoDelegate = (Action<BaseAI, ZDOID>)Delegate.CreateDelegate(typeof(Action<BaseAI, ZDOID>), method);
                }
                else
                {
                    ShadowsOfMidgard.Log?.LogWarning("[BehaviorSystem] Could not find SetTargetInfo method via reflection");
                }
            }
            catch (Exception ex)
            {
                ShadowsOfMidgard.Log?.LogError($"[BehaviorSystem] Failed to initialize SetTargetInfo delegate: {ex.Message}");
            }
        }

        /// <summary>
        /// Safely set AI target using vanilla BaseAI method
        /// Updates both UnityEngine.Object field AND ZDO serialized state
        /// </summary>
        private static void SetAITarget(BaseAI ai, ZDOID targetId)
        {
            // Returns before the delegate call so a destroyed or missing AI never reaches the
            // cached call.
            if (ai == null) return;

            // With no delegate available, target changes are dropped entirely; callers get no
            // signal that the target was not set.
            if (SetTargetInfoDelegate != null)
            {
                try
                {
                    SetTargetInfoDelegate(ai, targetId);

                    // Optional debug breadcrumb to correlate target changes with call sites.
                    if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
                    {
                        var caller = ai.GetComponent<Character>();
                        string callerName = caller != null ? caller.name : ai.name;
                        int frame = Time.frameCount;
                        // The null check is redundant after the guard above but keeps the instance
                        // id at 0 rather than throwing.
                        int aiInstance = ai != null ? ai.GetInstanceID() : 0;
                        ShadowsOfMidgard.Log?.LogInfo($"[BehaviorSystem] frame={frame} ai={aiInstance} SetAITarget: {callerName} -> {targetId}");
                    }
                }
                catch (Exception ex)
                {
                    // Failures are swallowed so a bad target write never breaks the AI tick; they
                    // are only visible with vision debugging on.
                    if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value)
                        ShadowsOfMidgard.Log?.LogWarning($"[BehaviorSystem] Failed to set AI target: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Call nearby allies to investigate/attack a target
        /// Simulates pack behavior by alerting other AI in range
        /// Uses proper AI targeting system instead of broken FindEnemy()
        /// </summary>
        public static void CallNearbyAllies(Character caller, Vector3 position, float radius, Player target)
        {
            // A dead caller cannot call for help, and without a target there is nothing to point
            // allies at.
            if (caller == null || caller.IsDead() || target == null)
                return;

            // The overlap uses every layer, so any collider in the radius is examined; characters
            // with several colliders can appear more than once and are processed once per
            // collider.
            var nearby = Physics.OverlapSphere(position, radius);

            // This count is of colliders found, not of distinct characters, so it can exceed the
            // number of allies.
            int checkedCount = nearby != null ? nearby.Length : 0;
            int affectedCount = 0;
            var names = new List<string>();

            foreach (var collider in nearby)
            {
                var character = collider.GetComponent<Character>();
                if (character == null || character == caller || character.IsDead())
                    continue;

                // Only affect MonsterAI that aren't asleep
                var monsterAI = character.GetComponent<MonsterAI>();
                // Sleeping monsters are left alone so a pack call does not wake them.
                if (monsterAI == null || monsterAI.IsSleeping())
                    continue;

                // Only perform writes/invokes when authoritative (server or single-player)
                if (!AIAuthority.IsAuthoritative(monsterAI)) continue;

                // Set the AI to target the player (using proper targeting system)
                var targetZNet = target.GetComponent<ZNetView>();
                // Without a networked ZDO the target cannot be expressed as a ZDOID, so targeting
                // is skipped but awareness is still raised below.
                var ztarget = targetZNet != null ? targetZNet.GetZDO() : null;
                if (ztarget != null)
                    SetAITarget(monsterAI, ztarget.m_uid);

                // Alert them to suspicion
                var awareness = AwarenessSystem.GetData(character);
                if (awareness != null)
                {
                    // The literal 0.4 is used only when no active gameplay config is loaded.
                    float alertThreshold = ShadowsOfMidgardConfig.Active != null ? ShadowsOfMidgardConfig.Active.AlertedThreshold : 0.4f;
                    // Set detection level to alert threshold (not overwriting higher values)
                    awareness.DetectionLevel = Mathf.Max(awareness.DetectionLevel, alertThreshold);
                    // Raises the state but never lowers it, so an ally already past Alerted keeps
                    // its higher state.
                    if (awareness.CurrentState < VanillaAlertness.Alerted)
                        awareness.CurrentState = VanillaAlertness.Alerted;

                    // The position is the target's, not the caller's, so allies search where the
                    // player is rather than where they were called from.
                    awareness.LastKnownPosition = target.transform.position;
                    awareness.TimeSinceSeen = 0f;
                    affectedCount++;
                    // Name collection is only for the debug line; any failure here must not skip
                    // the alert.
                    try { names.Add(character.name); } catch { }
                }
            }

            // Optional debug: summary of how many allies were alerted
            if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
            {
                int frame = Time.frameCount;
                int callerInstance = caller != null ? caller.GetInstanceID() : 0;
                ShadowsOfMidgard.Log?.LogInfo($"[CallNearbyAllies] frame={frame} caller={caller?.name} callerId={callerInstance} target={target?.name} radius={radius} nearbyChecked={checkedCount} affected={affectedCount} names={string.Join(",", names)}");
            }
        }

        /// <summary>
        /// Reset AI to idle state (clear target safely using vanilla BaseAI method)
        /// </summary>
        public static void ResetAI(MonsterAI ai)
        {
            // Non-authoritative peers must not write AI target state; only the server or
            // single-player owner does.
            if (!AIAuthority.IsAuthoritative(ai)) return;

            // Use vanilla method to ensure all internal state is cleared
            SetAITarget(ai, ZDOID.None);
        }

        // UNIFIED ACTIONS
        /// <summary>
        /// Execute a behavior action for an AI entity
        /// </summary>
        public static void ExecuteAction(MonsterAI ai, AIBehaviorAction action, Player target, StealthDecision decision)
        {
            // Every branch below writes AI or movement state, so the whole dispatch is skipped
            // off-authority.
            if (!AIAuthority.IsAuthoritative(ai)) return;

            var character = ai.GetComponent<Character>();
            if (character == null || character.IsDead())
                return;

            switch (action)
            {
                case AIBehaviorAction.Idle:
                    ResetAI(ai);
                    break;

                // Flee and StrategicRetreat both clear the target first, so vanilla AI stops
                // chasing while the decision's movement steers away.
                case AIBehaviorAction.Flee:
                    // Vanilla AI doesn't have explicit FLEE state, so reset and let them regain composure
                    ResetAI(ai);
                    // Movement is only applied when a target exists; with none, the AI is simply
                    // reset and left idle.
                    if (target != null)
                        ApplyMovement(ai, character, decision.Movement);
                    break;

                case AIBehaviorAction.StrategicRetreat:
                    // Withdrawal tactic: move away but keep threat awareness
                    ResetAI(ai);
                    if (target != null)
                        ApplyMovement(ai, character, decision.Movement);
                    break;

                case AIBehaviorAction.Pursue:
                    // Set target and let vanilla AI pursue
                    if (target != null)
                    {
                        // Pursue and Attack apply the decision's movement even when the target has
                        // no ZDO, in which case the target itself is left unchanged.
                        var zn = target.GetComponent<ZNetView>();
                        var ztarget = zn != null ? zn.GetZDO() : null;
                        if (ztarget != null) SetAITarget(ai, ztarget.m_uid);
                        ApplyMovement(ai, character, decision.Movement);
                    }
                    break;

                case AIBehaviorAction.Attack:
                    // Close range - set aggressive target and execute attack
                    if (target != null && !target.IsDead())
                    {
                        var zn = target.GetComponent<ZNetView>();
                        var ztarget = zn != null ? zn.GetZDO() : null;
                        if (ztarget != null) SetAITarget(ai, ztarget.m_uid);
                        ApplyMovement(ai, character, decision.Movement);
                    }
                    break;

                case AIBehaviorAction.Search:
                    // Move toward last known position
                    if (decision.SearchTarget.HasValue)
                    {
                        Vector3 searchPoint = decision.SearchTarget.Value;
                        Vector3 toward = searchPoint - character.transform.position;
                        // A zero offset normalizes to Vector3.zero, which ApplyMovement treats as
                        // a stop.
                        Vector3 moveDir = toward.normalized; // allow Y component if search point is elevated
                        var searchMovement = new MovementDirective
                        {
                            Direction = moveDir,
                            Speed = decision.Movement.Speed,
                            ShouldRun = decision.Movement.ShouldRun,
                            Strategy = MovementStrategy.TowardLastSeen  // Moving toward last known position
                        };
                        ApplyMovement(ai, character, searchMovement);
                    }
                    break;

                case AIBehaviorAction.Investigate:
                    // HEARING-ONLY: Move toward the heard position (slower pace)
                    if (decision.SearchTarget.HasValue)
                    {
                        Vector3 investigatePoint = decision.SearchTarget.Value;
                        Vector3 toInvestigate = investigatePoint - character.transform.position;
                        // allow Y component for hearing investigation
                        Vector3 invDir = toInvestigate.normalized;
                        // Investigation overrides the decision's speed and run flag with a fixed
                        // 0.3 walk; for example, a unit direction becomes a move vector of length
                        // 0.3.
                        var investigateMovement = new MovementDirective
                        {
                            Direction = invDir,
                            Speed = 0.3f, // Slower paced investigation
                            ShouldRun = false,
                            Strategy = MovementStrategy.TowardLastSeen
                        };
                        ApplyMovement(ai, character, investigateMovement);
                    }
                    break;

                case AIBehaviorAction.CallForHelp:
                    // Alert nearby allies
                    if (target != null && decision.GroupBehavior.CallForHelp)
                        CallNearbyAllies(character, character.transform.position, decision.GroupBehavior.AlertRadius, target);
                    // Calls for help use the caller's own position as the sphere centre and
                    // require the decision's group flag as well as the action.
                    break;

                // Patrol makes no writes, leaving the vanilla AI fully in control.
                case AIBehaviorAction.Patrol:
                    // Normal vanilla behavior - no changes needed
                    break;
            }
        }

        // MOVEMENT EXECUTION
        /// <summary>
        /// Apply movement directive to an AI character.
        /// Sets the scaled move direction and the run flag; a zero direction stops movement.
        /// </summary>
        public static void ApplyMovement(MonsterAI ai, Character c, MovementDirective movement)
        {
            // A zero direction only zeroes movement and returns before the run flag, so the
            // previous running state is kept.
            if (movement.Direction == Vector3.zero)
            {
                c.SetMoveDir(Vector3.zero);
                return;
            }

            // Speed scales the unit direction; for example, direction (1,0,0) with speed 0.5 gives
            // a move vector of (0.5,0,0).
            Vector3 moveDir = movement.Direction * movement.Speed;
            c.SetMoveDir(moveDir);

            // Set run flag on character
            if (movement.ShouldRun)
            {
                c.m_running = true;
            }
            else
            {
                c.m_running = false;
            }

            // DEBUG: Log when movement control is active
            try {
                if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value) {
                    int frame = Time.frameCount;
                    int aiInstance = ai != null ? ai.GetInstanceID() : 0;
                    ShadowsOfMidgard.Log?.LogInfo($"[BehaviorSystem] frame={frame} ai={aiInstance} ApplyMovement: Dir={moveDir} Speed={movement.Speed:F2} Run={movement.ShouldRun}");
                }
            } catch { /* Safe logging */ }
        }

        // COMBAT EXECUTION
        /// <summary>
        /// Execute combat behavior for aggressive AI
        /// Combat AI with Persistence & Fatigue
        /// </summary>
        public static void ExecuteCombat(MonsterAI ai, Character c, StealthDecision decision)
        {
            // Authority is checked first so clients never change combat state.
            if (!AIAuthority.IsAuthoritative(ai)) return;

            if (c == null || c.IsDead())
                return;

            // With ShouldAttack false, no stance is chosen at all.
            if (!decision.Combat.ShouldAttack)
                return;

            // COMBAT STANCE MANAGEMENT
            // Fatigue System makes AI proactively defensive
            if (decision.Combat.AggressionLevel < 0.3f)
            {
                // Very unaggressive but still can fight
                SetCombatStance(c, CombatStance.Defensive);
            }
            else if (decision.Combat.AggressionLevel > 0.7f)
            {
                // Aggressive - press attacks when fresh
                SetCombatStance(c, CombatStance.Aggressive);
            }
            else
            {
                // Balanced - mix of offense and defense
                SetCombatStance(c, CombatStance.Balanced);
            }

            // FATIGUE EFFECT: Force defensive stance if tired
            if (decision.Combat.FavorDefense)
            {
                // Defensive from fatigue overrides whichever stance aggression picked above,
                // because it is applied last.
                SetCombatStance(c, CombatStance.Defensive);
            }

            // Debug logging
            if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value)
            {
                // Unlike the other debug lines, this call does not guard against a null Log.
                ShadowsOfMidgard.Log.LogInfo(
                    $"[Combat Execute] {c.name}: " +
                    $"Aggression={decision.Combat.AggressionLevel:F2} " +
                    $"Defense={decision.Combat.FavorDefense} " +
                    $"OptimalRange={decision.Combat.OptimalAttackRange:F2}m");
            }
        }

        /// <summary>
        /// Set combat stance/behavior (only applies to Humanoid characters)
        /// </summary>
        private static void SetCombatStance(Character c, CombatStance stance)
        {
            // Non-humanoid characters are skipped; only Humanoid reaches the stance switch.
            var humanoid = c as Humanoid;
            if (humanoid == null)
                return;

            switch (stance)
            {
                case CombatStance.Defensive:
                    break;

                case CombatStance.Balanced:
                    break;

                case CombatStance.Aggressive:
                    break;
            }
        }

        /// <summary>
        /// Calculate attack cooldown modifier based on aggression
        /// More aggressive = shorter cooldown
        /// </summary>
        public static float GetCombatCooldown(float baseCooldown, float aggressionLevel)
        {
            // Higher aggression = shorter cooldown
            return baseCooldown * (2f - aggressionLevel);
        }

        /// <summary>
        /// Stances map from aggression: below 0.3 Defensive, above 0.7 Aggressive, otherwise
        /// Balanced.
        /// </summary>
        private enum CombatStance
        {
            Defensive,
            Balanced,
            Aggressive
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// StealthBrain - The central decision-making engine for Shadows of Midgard.
    /// Evaluates all awareness systems and outputs a unified StealthDecision that vanilla AI can execute.
    /// This is the brain that replaces vanilla "instant detection" with multi-factor, graduated awareness.
    /// </summary>
    public static class StealthBrain
    {
        /// <summary>
        /// Stable cache key that uses network UID when available, falls back to instance ID.
        /// This prevents cache counter resets on chunk reload in multiplayer.
        /// </summary>
        private struct StableAIKey
        {
            public readonly ulong NetworkUid;
            public readonly int InstanceId;

            public StableAIKey(ulong networkUid, int instanceId)
            {
                NetworkUid = networkUid;
                InstanceId = instanceId;
            }

            public override bool Equals(object obj)
            {
                if (obj is StableAIKey key)
                {
                    // Both fields must match, so the same creature keyed once with NetworkUid 0
                    // and once with a real UID counts as two separate cache entries. The anomaly
                    // scans in Evaluate look for exactly that case.
                    return NetworkUid == key.NetworkUid && InstanceId == key.InstanceId;
                }
                return false;
            }

            public override int GetHashCode()
            {
                // Multiplying by the prime 397 before the XOR spreads the two fields so that keys
                // differing only in InstanceId, or only in NetworkUid, rarely share a hash.
                return (NetworkUid.GetHashCode() * 397) ^ InstanceId;
            }

            public override string ToString()
            {
                // Zero marks a key built without a network identity, so the text form tells the
                // two kinds of key apart in the logs.
                if (NetworkUid != 0)
                    return $"net:{NetworkUid}";
                else
                    return $"inst:{InstanceId}";
            }
        }
        // Cache to prevent recomputation when EvaluateForAI is called multiple times per frame
        // Key: Stable AI identifier using network UID when available
        private static readonly Dictionary<StableAIKey, CachedEvaluation> _evalCache = new Dictionary<StableAIKey, CachedEvaluation>();
        /// <summary>
        /// Creatures waiting for a network UID, keyed by Unity instance id. Each entry is removed
        /// once a UID is found or once the creature is destroyed.
        /// </summary>
        private static readonly Dictionary<int, MonsterAI> _pendingNetworkMigrations = new Dictionary<int, MonsterAI>();
        private static int _cacheCleanupFrame = 0;

        private struct CachedEvaluation
        {
            /// <summary>
            /// Cache hits are tested against this field only. Stale-entry cleanup also goes by this
            /// field.
            /// </summary>
            public int LastFullEvalFrame; // Frame when we last computed a full evaluation
            public int LastCacheFrame; // Frame when cache was last updated (even for cached hits)
            public StealthDecision Decision;
        }

        // Constants for behavior thresholds
        private const float NEARBY_ALLY_RADIUS = 30f;
        private const float STRATEGIC_RETREAT_DISTANCE = 50f;
        private const float HEALTH_CRITICAL_THRESHOLD = 0.25f;
        private const float HEALTH_LOW_THRESHOLD = 0.5f;
        private const float SUSPICIOUS_SEARCH_RADIUS = 10f;
        private const float ALLY_CALL_COOLDOWN = 3f;
        private const int EVALUATION_SKIP = 5;
        private const int CACHE_CLEANUP_INTERVAL = 600; // 10 seconds at 60fps

        /// <summary>
        /// The main entry point - Evaluate awareness and produce a StealthDecision.
        /// </summary>
        public static StealthDecision Evaluate(MonsterAI ai, Player p, float dt)
        {
            var decision = new StealthDecision();
            var cfg = ShadowsOfMidgardConfig.Active;
            
            if (ai == null || p == null || cfg == null)
            {
                return decision;
            }

            var c = ai.GetComponent<Character>();
            if (c == null || c.IsDead())
            {
                return decision;
            }

            // If AI is asleep, skip evaluation entirely - they shouldn't think while sleeping
            // They will wake up contextually when they detect the player
            if (ai.IsSleeping())
            {
                return decision;
            }

            var data = AwarenessSystem.GetData(c);
            if (data == null)
            {
                return decision;
            }

            // Check cache to prevent recomputation when called multiple times per frame
            // Cache key uses network UID (stable across chunk reload) with instance ID fallback
            var stableKey = GetStableAIKey(ai);
            int instanceId = ai.GetInstanceID();
            int currentFrame = Time.frameCount;
            
            // Periodically clean up stale cache entries to prevent memory leaks
            if (currentFrame - _cacheCleanupFrame > CACHE_CLEANUP_INTERVAL)
            {
                _cacheCleanupFrame = currentFrame;
                CleanupStaleCache(currentFrame);
            }
            
            // Use the same stable key for cache lookup
            if (_evalCache.TryGetValue(stableKey, out var cached) && cached.LastFullEvalFrame == currentFrame)
            {
                    // Debug cache hits when debug enabled
                    try
                    {
                        if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
                        {
                                ShadowsOfMidgard.Log?.LogInfo($"[CACHE-HIT] frame={currentFrame} ai={stableKey} inst={instanceId} CanSense={cached.Decision.CanSense} Det={cached.Decision.DetectionLevel:F2}");
                                // Scan for inconsistent keys referencing same instance id
                                foreach (var k in _evalCache.Keys)
                                {
                                    if (k.InstanceId == stableKey.InstanceId && !k.Equals(stableKey))
                                    {
                                        ShadowsOfMidgard.Log?.LogWarning($"[CACHE-ANOMALY] frame={currentFrame} inst={instanceId} duplicate-keys: current={stableKey} other={k}");
                                    }
                                }
                        }
                    }
                    catch { }

                    return cached.Decision;
                }

            // Debug: log start of evaluation with detection overview
            try
            {
                if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
                {
                    string aiName = (c != null) ? c.name : (ai != null) ? ai.name : "<unknown>";
                    string playerName = (p != null) ? p.name : "<unknown>";
                    ShadowsOfMidgard.Log?.LogInfo($"[StealthBrain] frame={currentFrame} ai={instanceId} START: {aiName} -> {playerName} State={data.CurrentState} Det={data.DetectionLevel:F2}");
                }
            }
            catch {}

            // ===== EVALUATION PIPELINE =====
            // Each step updates the data and decision based on its analysis
            EvaluateSensing(ai, p, c, data, cfg, dt, decision);
            EvaluateStateTransitions(data, cfg, decision, dt);
            AssessHealth(ai, p, data, cfg);
            EvaluateFleeing(ai, p, c, data, cfg, decision, dt);
            EvaluateNearbyAllies(ai, c, data, cfg);
            EvaluateMovement(ai, p, c, data, cfg, decision, dt);
            EvaluateCombat(ai, p, c, data, cfg, decision);
            EvaluateGroupBehavior(ai, p, c, data, cfg, decision, dt);
            DetermineAction(ai, p, c, data, cfg, decision);
            FinalizeDecision(data, decision);

            // Update frame counter in decision
            decision.FrameCounter = currentFrame;
            
            // Debug log final decision when debug enabled
            try
            {
                if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
                {
                    ShadowsOfMidgard.Log?.LogInfo($"[StealthBrain] frame={currentFrame} ai={stableKey} inst={instanceId} CanSense={decision.CanSense} State={decision.State} " 
                        + $"DetLevel={decision.DetectionLevel:F2} Action={decision.RecommendedAction} " 
                        + $"Reason={decision.DecisionReason}");
                }
            }
            catch {}

            // Cache the result (use stable key for consistency across chunk reload)
            _evalCache[stableKey] = new CachedEvaluation { LastFullEvalFrame = currentFrame, LastCacheFrame = currentFrame, Decision = decision };
            
            // Debug log cache write
            try
            {
                if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
                {
                    ShadowsOfMidgard.Log?.LogInfo($"[CACHE-WRITE] frame={currentFrame} ai={stableKey} inst={instanceId} CanSense={decision.CanSense} Det={decision.DetectionLevel:F2}");
                    // Scan for inconsistent keys referencing same instance id
                    foreach (var kv in _evalCache)
                    {
                        var key = kv.Key;
                        var val = kv.Value;
                        if (key.InstanceId == stableKey.InstanceId && !key.Equals(stableKey) && val.LastFullEvalFrame == currentFrame)
                        {
                            ShadowsOfMidgard.Log?.LogWarning($"[CACHE-ANOMALY] frame={currentFrame} inst={instanceId} conflicting-cache-entry: new={stableKey} existing={key}");
                        }
                    }
                }
            }
            catch {}
            
            // If this AI doesn't have a network UID yet, register it for later migration
            // This ensures cache persistence across chunk reload once the AI is networked
            if (stableKey.NetworkUid == 0)
            {
                // Register for later migration check
                if (!_pendingNetworkMigrations.ContainsKey(instanceId))
                {
                    _pendingNetworkMigrations[instanceId] = ai;
                    
                    // Debug log migration registration
                    try
                    {
                        if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
                        {
                            ShadowsOfMidgard.Log?.LogInfo($"[CACHE-PENDING] frame={currentFrame} inst={instanceId} registered for migration (no network UID yet)");
                        }
                    }
                    catch {}
                }
            }

            // This runs on every evaluation, but the frame check inside means real work happens
            // only on frames divisible by 30.
            TryProcessPendingNetworkMigrations(currentFrame);
            
            return decision;
        }

        private static void TryProcessPendingNetworkMigrations(int currentFrame)
        {
            // Only process pending migrations every 30 frames (0.5 seconds) to reduce overhead.
            if (_pendingNetworkMigrations.Count == 0 || (currentFrame % 30) != 0)
                return;

            // Skip if ZNet/ZRouted not yet available.
            try
            {
                bool hasZNet = ZNet.instance != null;
                bool hasZRouted = false;
                try
                {
                    hasZRouted = ZRoutedRpc.instance != null;
                }
                catch
                {
                    hasZRouted = false;
                }
                // If either networking singleton is missing, the whole batch is left pending and
                // retried on a later qualifying frame. Nothing is dropped from the list.
                if (!hasZNet || !hasZRouted)
                {
                    // log why we skip processing (debug)
                    try
                    {
                        if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
                        {
                                ShadowsOfMidgard.Log?.LogInfo($"[CACHE-MIGRATE] frame={currentFrame} network not ready: ZNet={ZNet.instance != null} ZRouted={ZRoutedRpc.instance != null} pending={_pendingNetworkMigrations.Count}");
                        }
                    }
                    catch { }
                    return;
                }
            }
            catch { }

            // Finished ids are collected first and removed after the loop, because removing
            // entries from a Dictionary while enumerating it throws.
            var completed = new List<int>();

            foreach (var kvp in _pendingNetworkMigrations)
            {
                int instanceId = kvp.Key;
                var ai = kvp.Value;

                // Unity's overloaded null check is also true for a destroyed MonsterAI, so
                // creatures destroyed before they got a UID are dropped from the pending list
                // here.
                if (ai == null)
                {
                    completed.Add(instanceId);
                    continue;
                }

                ulong networkUid = 0;
                try
                {
                    var nv = ai.GetComponent<ZNetView>();
                    if (nv != null)
                    {
                        var zdo = nv.GetZDO();
                        if (zdo != null)
                            networkUid = (ulong)zdo.m_uid.UserID;
                    }
                }
                catch { }

                // A creature that still has no UID stays pending and is checked again on the next
                // qualifying frame.
                if (networkUid != 0)
                {
                    // Migrate cached evaluation to new key.
                    var newKey = new StableAIKey(networkUid, instanceId);
                    var oldKey = new StableAIKey(0, instanceId);

                    // Only a cached entry stored under the zero-UID key is moved. If nothing was
                    // cached, the id is still marked complete, and the next Evaluate writes under
                    // the networked key directly.
                    if (_evalCache.TryGetValue(oldKey, out var oldCached))
                    {
                        _evalCache.Remove(oldKey);
                        _evalCache[newKey] = oldCached;

                        try
                        {
                            if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
                            {
                                    ShadowsOfMidgard.Log?.LogInfo($"[CACHE-MIGRATE] frame={currentFrame} inst={instanceId} -> net={networkUid}");
                            }
                        }
                        catch { }
                    }

                    completed.Add(instanceId);
                }
            }

            foreach (int instanceId in completed)
            {
                _pendingNetworkMigrations.Remove(instanceId);
            }
        }

        private static StableAIKey GetStableAIKey(MonsterAI ai)
        {
            // With a null AI, both fields are zero. Evaluate never gets here with a null AI
            // because of its earlier guard.
            if (ai == null)
                return new StableAIKey(0, 0);
                
            int instanceId = ai.GetInstanceID();
            
            try
            {
                // Try to get network UID from ZNetView
                var nview = ai.GetComponent<ZNetView>();
                if (nview != null)
                {
                    var zdo = nview.GetZDO();
                    if (zdo != null)
                    {
                        // The instance id is kept next to the UID, so a new Unity object carrying
                        // the same network UID still produces a different key.
                        return new StableAIKey((ulong)zdo.m_uid.UserID, instanceId);
                    }
                }
            }
            catch { }
            
            // Fallback to instance ID (for non-networked AIs or dedicated servers)
            return new StableAIKey(0, instanceId);
        }

        /// <summary>
        /// Evaluate sensing: visibility, noise, hiding, camo → can see/hear → update detection level.
        /// </summary>
        private static void EvaluateSensing(MonsterAI ai, Player p, Character c, AwarenessData data, StealthConfigModel cfg, float dt, StealthDecision decision)
        {
            float visibility = cfg.EnableVisibilitySystem ? VisibilitySystem.GetVisibility(p) : 0f;
            float noise = cfg.EnableNoiseSystem ? NoiseSystem.GetNoise(p) : 0f;
            float hiding = cfg.EnableHidingSystem ? HidingSystem.GetHidingFactor(p) : 0f;
            float camo = cfg.EnableCamoSystem ? CamoSystem.GetCamoFactor(p) : 0f;

            // Calculate adjusted visibility (reduced by hiding and camo)
            float adjustedVisibility = visibility * (1f - hiding) * (1f - camo);
            
            // Check line of sight
            bool hasLOS = AwarenessSystem.HasLineOfSight(c, p);
            float distance = Vector3.Distance(c.transform.position, p.transform.position);
            // The factor falls linearly from 1 at the creature to 0 at MaxVisualRange and beyond.
            // For example, with a range of 40, a player 10 away gives a factor of 0.75. A range of
            // zero makes the division produce infinity or NaN before the clamp.
            float distanceFactor = 1f - Mathf.Clamp01(distance / cfg.MaxVisualRange);
            float hearingDistanceFactor = 1f - Mathf.Clamp01(distance / cfg.MaxHearingRange);
            
            // Apply distance factor
            adjustedVisibility *= distanceFactor;

            // Calculate adjusted noise
            float adjustedNoise = noise * hearingDistanceFactor;
            
            // Calculate vision cone angle (is player in front of AI?)
            Vector3 toPlayer = (p.transform.position - c.transform.position).normalized;
            float dot = Vector3.Dot(c.transform.forward, toPlayer);
            // The cosine of the half-angle is the smallest dot product still inside the cone. A
            // half-angle of 60° gives a threshold of 0.5.
            float angleThreshold = Mathf.Cos(cfg.VisionConeHalfAngle * Mathf.Deg2Rad);
            
            if (dot < angleThreshold)
            {
                // Player is behind AI or outside cone - reduced or zero visibility
                float dotFactor = Mathf.Clamp01((dot - (-1f)) / (angleThreshold - (-1f)));
                adjustedVisibility *= dotFactor * 0.1f; // Even behind, 10% of visibility
            }

            // Determine if AI can sense player
            // Alerted/Engaged AIs get extended senses:
            // - Can remember where player was seen
            // - Can sense occluded player (peripheral awareness + memory)
            bool canExtendedSense = (data.CurrentState >= VanillaAlertness.Alerted);
            
            // Once a creature is Alerted or higher, line of sight is no longer required, so it can
            // still "see" an occluded player whose adjusted visibility is above the threshold.
            decision.CanSee = (hasLOS || canExtendedSense) && adjustedVisibility > cfg.VisionThreshold;
            decision.CanHear = adjustedNoise > cfg.HearingThreshold;
            decision.CanSense = decision.CanSee || decision.CanHear;
            // Confidence reaches 1 at twice the threshold. For example, with a vision threshold of
            // 0.2, adjusted visibility 0.3 gives 0.75. Sight takes priority over hearing when both
            // are true.
            decision.SensingConfidence = decision.CanSee 
                ? Mathf.Clamp01(adjustedVisibility / (cfg.VisionThreshold * 2f))
                : decision.CanHear 
                    ? Mathf.Clamp01(adjustedNoise / (cfg.HearingThreshold * 2f))
                    : 0f;

            // Update detection level
            float gainRate = 0f;
            if (decision.CanSee)
            {
                gainRate = cfg.AlertGain;
            }
            else if (decision.CanHear)
            {
                gainRate = cfg.SuspicionGain;
            }
            else
            {
                gainRate = -cfg.DetectionDecay;
            }
            
            data.DetectionLevel = Mathf.Clamp01(data.DetectionLevel + gainRate * dt);
            
            // Update last known position if sensed
            if (decision.CanSee || decision.CanHear)
            {
                data.LastKnownPosition = p.transform.position;
                data.TimeSinceSeen = 0f;
            }
            else
            {
                data.TimeSinceSeen += dt;
            }

            // Store debug info
            decision.DetectionLevel = data.DetectionLevel;
            decision.Debug.Visibility = visibility;
            decision.Debug.Noise = noise;
            decision.Debug.Hiding = hiding;
            decision.Debug.Camo = camo;
            decision.Debug.CanSee = decision.CanSee;
            decision.Debug.CanHear = decision.CanHear;
            decision.Debug.CanSense = decision.CanSense;

            // Debug: log sensing details (visibility, LOS, detection) when debug enabled
            try
            {
                if (ShadowsOfMidgardConfig.DebugVision != null && ShadowsOfMidgardConfig.DebugVision.Value && ShadowsOfMidgardConfig.DebugAI != null && ShadowsOfMidgardConfig.DebugAI.Value)
                {
                    // inline frame and ids
                    int frame = Time.frameCount;
                    int ai_id = ai != null ? ai.GetInstanceID() : 0;
                    var aiKey = GetStableAIKey(ai);
                    string aiName = (c != null) ? c.name : (ai != null) ? ai.name : "<unknown>";
                    ShadowsOfMidgard.Log?.LogInfo($"[StealthSense] frame={frame} ai={aiKey} inst={ai_id} {aiName}: " 
                        + $"vis={visibility:F2} adjVis={adjustedVisibility:F2} noise={noise:F2} adjNoise={adjustedNoise:F2} " 
                        + $"hiding={hiding:F2} camo={camo:F2} dist={distance:F1} dot={dot:F2} canSee={decision.CanSee} " 
                        + $"canHear={decision.CanHear} canSense={decision.CanSense} det={data.DetectionLevel:F2}");
                }
            }
            catch {}
        }

        /// <summary>
        /// Evaluate state transitions: detection level → AlertnessState.
        /// </summary>
        private static void EvaluateStateTransitions(AwarenessData data, StealthConfigModel cfg, StealthDecision decision, float dt)
        {
            VanillaAlertness oldState = data.CurrentState;
            float det = data.DetectionLevel;

            // Determine new state based on thresholds
            if (det >= cfg.EngagedThreshold)
            {
                data.CurrentState = VanillaAlertness.Engaged;
            }
            else if (det >= cfg.AlertedThreshold)
            {
                if (data.CurrentState < VanillaAlertness.Alerted)
                    data.CurrentState = VanillaAlertness.Alerted;
            }
            else if (det >= cfg.SuspiciousThreshold)
            {
                if (data.CurrentState < VanillaAlertness.Suspicious)
                    data.CurrentState = VanillaAlertness.Suspicious;
            }

            // Allow downward transitions with hysteresis
            if (data.CurrentState == VanillaAlertness.Engaged && det < cfg.AlertedThreshold * 0.7f)
            {
                data.CurrentState = VanillaAlertness.Alerted;
            }
            // These checks run in sequence, so a sharp drop in detection can lower the state by
            // more than one step within a single call.
            if (data.CurrentState == VanillaAlertness.Alerted && det < cfg.SuspiciousThreshold * 0.5f)
            {
                data.CurrentState = VanillaAlertness.Suspicious;
            }
            // The state returns to Unaware only near zero detection, so the last bit of decay has
            // to finish before the creature becomes idle.
            if (data.CurrentState == VanillaAlertness.Suspicious && det < 0.02f)
            {
                data.CurrentState = VanillaAlertness.Unaware;
            }

            // Track time in state
            if (data.CurrentState != oldState)
            {
                data.TimeInCurrentState = 0f;
            }
            else
            {
                data.TimeInCurrentState += dt;
            }

            decision.State = data.CurrentState;
            decision.Debug.State = data.CurrentState;
            decision.Debug.DetectionLevel = data.DetectionLevel;
        }

        /// <summary>
        /// Evaluate health: self-assessment and target comparison.
        /// </summary>
        private static void AssessHealth(MonsterAI ai, Player p, AwarenessData data, StealthConfigModel cfg)
        {
            Character c = ai.GetComponent<Character>();
            if (c == null) return;

            // Both are plain ratios with no guard. A max health of zero would give infinity or
            // NaN, and that would fail every flee comparison.
            data.SelfHealthPercent = c.GetHealth() / c.GetMaxHealth();
            data.PlayerHealthPercent = p.GetHealth() / p.GetMaxHealth();
            data.TargetDistance = Vector3.Distance(c.transform.position, p.transform.position);
        }

        /// <summary>
        /// Evaluate fleeing decision: intelligent flee with health thresholds, ally calls.
        /// </summary>
        private static void EvaluateFleeing(MonsterAI ai, Player p, Character c, AwarenessData data, StealthConfigModel cfg, 
            StealthDecision decision, float dt)
        {
            decision.Flee = new FleeDirective();

            // Determine flee condition
            if (data.SelfHealthPercent < HEALTH_CRITICAL_THRESHOLD && data.CurrentState >= VanillaAlertness.Alerted)
            {
                // CRITICAL: Deep strategic retreat with high confidence
                decision.Flee.ShouldFlee = true;
                decision.Flee.Reason = FleeReason.HealthCritical;
                decision.Flee.HealthThreshold = HEALTH_CRITICAL_THRESHOLD;
                decision.Flee.IsStrategicRetreat = true;
                decision.Flee.ReturnWaitTime = 15f;
                decision.FleeConfidence = 0.95f;

                data.CurrentFleeReason = FleeReason.HealthCritical;
                data.FleeStartHealth = data.SelfHealthPercent;
            }
            else if (data.SelfHealthPercent < HEALTH_LOW_THRESHOLD && data.CurrentState >= VanillaAlertness.Alerted)
            {
                // BELOW 50%: Flee-or-fight decision based on health level
                float healthRatio = data.SelfHealthPercent / HEALTH_LOW_THRESHOLD;
                float fleeChance = Mathf.Lerp(0.7f, 0f, healthRatio); // At 0%, 70% chance to flee; at 50%, 0% chance

                // A fresh random roll is made on every full evaluation, so a creature in this band
                // can switch between fleeing and fighting from one frame to the next.
                if (fleeChance > UnityEngine.Random.value)
                {
                    decision.Flee.ShouldFlee = true;
                    decision.Flee.Reason = FleeReason.StrategicRetreat;
                    decision.Flee.HealthThreshold = HEALTH_LOW_THRESHOLD;
                    decision.Flee.IsStrategicRetreat = true;
                    decision.Flee.ReturnWaitTime = 8f;
                    decision.FleeConfidence = fleeChance;

                    data.CurrentFleeReason = FleeReason.StrategicRetreat;
                    data.FleeStartHealth = data.SelfHealthPercent;
                }
                else
                {
                    decision.Flee.ShouldFlee = false;
                    data.CurrentFleeReason = FleeReason.None;
                }
            }
            else
            {
                decision.Flee.ShouldFlee = false;
                data.CurrentFleeReason = FleeReason.None;
            }

            // Compute flee target if fleeing
            if (decision.Flee.ShouldFlee)
            {
                // The target lies 50 units straight away from the player. If both positions are
                // equal, normalized returns zero and the target becomes the creature's own
                // position.
                Vector3 awayFromPlayer = (c.transform.position - p.transform.position).normalized;
                decision.Flee.FleeTarget = c.transform.position + (awayFromPlayer * STRATEGIC_RETREAT_DISTANCE);
                
                data.FleeDirection = awayFromPlayer;
                data.TimeSpentFleeing += dt;
            }
            else
            {
                // Any frame without fleeing resets the accumulated flee time.
                data.TimeSpentFleeing = 0f;
            }

            // Debug
            decision.Debug.FleeReason = data.CurrentFleeReason;
            decision.Debug.FleeThreshold = decision.Flee.HealthThreshold;
            decision.Debug.IsStrategicRetreat = decision.Flee.IsStrategicRetreat;
            decision.Debug.SelfHealthPercent = data.SelfHealthPercent;
            decision.Debug.PlayerHealthPercent = data.PlayerHealthPercent;
        }

        /// <summary>
        /// Evaluate nearby AIs for group behavior coordination.
        /// </summary>
        private static void EvaluateNearbyAllies(MonsterAI ai, Character c, AwarenessData data, StealthConfigModel cfg)
        {
            // Every collider in range is checked, and a creature with several colliders is counted
            // once. The creature's own colliders are skipped by the comparison with c.
            Collider[] colliders = Physics.OverlapSphere(c.transform.position, NEARBY_ALLY_RADIUS);
            int alliesNearby = 0;
            var counted = new HashSet<Character>();

            foreach (var collider in colliders)
            {
                Character nearby = collider.GetComponent<Character>();
                if (nearby != null && nearby != c && !nearby.IsDead() && 
                    nearby.GetComponent<MonsterAI>() != null)
                {
                    MonsterAI ally = nearby.GetComponent<MonsterAI>();
                    // Sleeping creatures are left out, so they never make IsPartOfGroup true.
                    if (ally != null && !ally.IsSleeping() && counted.Add(nearby))
                    {
                        alliesNearby++;
                    }
                }
            }

            data.NearbyAlliesCount = alliesNearby;
            data.IsPartOfGroup = alliesNearby > 0;
        }

        /// <summary>
        /// Evaluate movement direction and speed based on state.
        /// </summary>
        private static void EvaluateMovement(MonsterAI ai, Player p, Character c, AwarenessData data, StealthConfigModel cfg,
            StealthDecision decision, float dt)
        {
            decision.Movement = new MovementDirective();

            Vector3 aiPos = c.transform.position;
            Vector3 playerPos = p.transform.position;
            Vector3 toPlayer = (playerPos - aiPos).normalized;
            float distance = Vector3.Distance(aiPos, playerPos);

            // Evaluate movement strategy based on state and conditions
            if (decision.Flee.ShouldFlee)
            {
                // Moving away from player (already computed in fleeing evaluation)
                decision.Movement.Direction = data.FleeDirection;
                decision.Movement.Speed = 1f;
                decision.Movement.ShouldRun = true;
                decision.Movement.Strategy = MovementStrategy.AwayFromPlayer;
                
                data.DesiredDirection = data.FleeDirection;
                data.DesiredSpeed = 1f;
                data.ShouldRun = true;
            }
            else
            {
                switch (data.CurrentState)
                {
                    case VanillaAlertness.Unaware:
                        // No movement, idle state
                        decision.Movement.Direction = Vector3.zero;
                        decision.Movement.Speed = 0f;
                        decision.Movement.ShouldRun = false;
                        decision.Movement.Strategy = MovementStrategy.None;
                        break;

                    case VanillaAlertness.Suspicious:
                        // Move slowly toward last known position of noise
                        if (data.TimeSinceSeen < cfg.SearchDuration && data.LastKnownPosition != Vector3.zero)
                        {
                            Vector3 searchDir = (data.LastKnownPosition - aiPos).normalized;
                            decision.Movement.Direction = searchDir;
                            decision.Movement.Speed = 0.5f; // Slow cautious approach
                            decision.Movement.ShouldRun = false;
                            decision.Movement.Strategy = MovementStrategy.TowardLastSeen;

                            decision.SearchTarget = data.LastKnownPosition;
                            decision.SearchRadius = SUSPICIOUS_SEARCH_RADIUS;
                        }
                        else
                        {
                            decision.Movement.Direction = Vector3.zero;
                            decision.Movement.Speed = 0f;
                            decision.Movement.ShouldRun = false;
                            decision.Movement.Strategy = MovementStrategy.None;
                        }
                        break;

                    case VanillaAlertness.Alerted:
                        // Active pursuit toward player
                        if (decision.CanSense)
                        {
                            // Direct visual contact - charge toward player
                            decision.Movement.Direction = toPlayer;
                            decision.Movement.Speed = 1f;
                            decision.Movement.ShouldRun = true;
                            decision.Movement.Strategy = MovementStrategy.TowardPlayer;
                        }
                        else if (data.TimeSinceSeen < cfg.SearchDuration && data.LastKnownPosition != Vector3.zero)
                        {
                            // Tracking last known position with alert urgency
                            Vector3 trackDir = (data.LastKnownPosition - aiPos).normalized;
                            decision.Movement.Direction = trackDir;
                            decision.Movement.Speed = 1f;
                            decision.Movement.ShouldRun = true;
                            decision.Movement.Strategy = MovementStrategy.TowardLastSeen;

                            decision.SearchTarget = data.LastKnownPosition;
                            decision.SearchRadius = 15f;
                        }
                        else
                        {
                            decision.Movement.Direction = Vector3.zero;
                            decision.Movement.Speed = 0f;
                            decision.Movement.ShouldRun = false;
                            decision.Movement.Strategy = MovementStrategy.None;
                        }
                        break;

                    case VanillaAlertness.Engaged:
                        // Full aggressive engagement
                        if (distance < 5f)
                        {
                            // Close combat distance - tactical positioning
                            Vector3 sideFlank = GetFlankingDirection(aiPos, playerPos);
                            decision.Movement.Direction = sideFlank;
                            decision.Movement.Speed = 0.7f;
                            decision.Movement.ShouldRun = true;
                            decision.Movement.Strategy = MovementStrategy.Flanking;
                        }
                        else
                        {
                            // Direct pursuit
                            decision.Movement.Direction = toPlayer;
                            decision.Movement.Speed = 1f;
                            decision.Movement.ShouldRun = true;
                            decision.Movement.Strategy = MovementStrategy.TowardPlayer;
                        }
                        break;
                }

                // Store movement in awareness data
                data.DesiredDirection = decision.Movement.Direction;
                data.DesiredSpeed = decision.Movement.Speed;
                data.ShouldRun = decision.Movement.ShouldRun;
            }

            // Search behavior
            decision.ShouldSearch = (data.CurrentState == VanillaAlertness.Suspicious || data.CurrentState == VanillaAlertness.Alerted) 
                && data.TimeSinceSeen < cfg.SearchDuration 
                && data.LastKnownPosition != Vector3.zero;

            // Give up if lost
            decision.ShouldGiveUp = data.TimeSinceSeen > cfg.GiveUpTime;

            decision.Debug.SuggestedDirection = decision.Movement.Direction;
            decision.Debug.SuggestedSpeed = decision.Movement.Speed;
            decision.Debug.Strategy = decision.Movement.Strategy;
        }

        /// <summary>
        /// Evaluate combat directive.
        /// </summary>
        private static void EvaluateCombat(MonsterAI ai, Player p, Character c, AwarenessData data, StealthConfigModel cfg,
            StealthDecision decision)
        {
            decision.Combat = new CombatDirective();

            // Evaluate combat directive based on state
            if (data.CurrentState == VanillaAlertness.Engaged && !decision.Flee.ShouldFlee)
            {
                // Aggressive engagement
                decision.Combat.ShouldAttack = true;
                decision.Combat.OptimalAttackRange = 2.5f;
                decision.Combat.ShouldKeepDistance = false;
                decision.Combat.AggressionLevel = 1f;
                decision.Combat.FavorDefense = data.SelfHealthPercent < HEALTH_LOW_THRESHOLD;
                decision.Combat.DamageThreshold = HEALTH_CRITICAL_THRESHOLD;
                
                data.TargetPriority = TargetPriority.Immediate;
                decision.ShouldPursue = true;
            }
            else if (data.CurrentState == VanillaAlertness.Alerted && !decision.Flee.ShouldFlee)
            {
                // Cautious engagement
                decision.Combat.ShouldAttack = true;
                decision.Combat.OptimalAttackRange = 3f;
                decision.Combat.ShouldKeepDistance = true;
                decision.Combat.AggressionLevel = 0.7f;
                decision.Combat.FavorDefense = true;
                decision.Combat.DamageThreshold = HEALTH_LOW_THRESHOLD;

                data.TargetPriority = TargetPriority.Confirmed;
                decision.ShouldPursue = true;
            }
            else if (data.CurrentState == VanillaAlertness.Suspicious)
            {
                // No combat, just observation
                decision.Combat.ShouldAttack = false;
                decision.Combat.AggressionLevel = 0.3f;
                decision.Combat.FavorDefense = false;

                data.TargetPriority = TargetPriority.Secondary;
                decision.ShouldPursue = false;
            }
            else
            {
                // Unaware
                decision.Combat.ShouldAttack = false;
                decision.Combat.AggressionLevel = 0f;
                decision.Combat.FavorDefense = false;

                data.TargetPriority = TargetPriority.None;
                decision.ShouldPursue = false;
            }

            decision.TargetPriority = data.TargetPriority;
            data.AggressionLevel = decision.Combat.AggressionLevel;
            decision.Debug.AggressionLevel = decision.Combat.AggressionLevel;
        }

        /// <summary>
        /// Evaluate group behavior: call for help, coordinate with allies.
        /// </summary>
        private static void EvaluateGroupBehavior(MonsterAI ai, Player p, Character c, AwarenessData data, StealthConfigModel cfg,
            StealthDecision decision, float dt)
        {
            decision.GroupBehavior = new GroupBehavior();

            // Call allies for help at Alerted/Engaged state
            if (data.CurrentState == VanillaAlertness.Engaged && data.IsPartOfGroup)
            {
                // Engaged AIs with nearby allies should call for help
                data.TimeUntilNextAllyCall -= dt;
                if (data.TimeUntilNextAllyCall <= 0f)
                {
                    decision.GroupBehavior.CallForHelp = true;
                    decision.GroupBehavior.AlertRadius = NEARBY_ALLY_RADIUS;
                    // A coordinated attack needs at least two other live, awake creatures within
                    // NEARBY_ALLY_RADIUS.
                    decision.GroupBehavior.CoordinatedAttack = data.NearbyAlliesCount >= 2;
                    decision.GroupBehavior.MinAlliesForGroupAction = 2;

                    data.TimeUntilNextAllyCall = ALLY_CALL_COOLDOWN;
                }
            }
            else if (data.CurrentState == VanillaAlertness.Alerted && data.IsPartOfGroup)
            {
                // Alerted AIs with nearby allies can also call for help (lower priority)
                data.TimeUntilNextAllyCall -= dt;
                // IsPartOfGroup already means the count is at least 1, so the count test here is
                // always true when this branch runs.
                if (data.TimeUntilNextAllyCall <= 0f && data.NearbyAlliesCount >= 1)
                {
                    decision.GroupBehavior.CallForHelp = true;
                    decision.GroupBehavior.AlertRadius = NEARBY_ALLY_RADIUS;
                    decision.GroupBehavior.CoordinatedAttack = false;
                    decision.GroupBehavior.MinAlliesForGroupAction = 1;

                    // Alerted calls repeat more slowly: 1.5 × 3 = 4.5 seconds, against 3 seconds
                    // when Engaged.
                    data.TimeUntilNextAllyCall = 1.5f * ALLY_CALL_COOLDOWN;
                }
            }
            else
            {
                decision.GroupBehavior.CallForHelp = false;
            }

            decision.Debug.NearbyAlliesCount = data.NearbyAlliesCount;
            decision.Debug.ShouldCallForHelp = decision.GroupBehavior.CallForHelp;
            decision.Debug.AlertRadius = decision.GroupBehavior.AlertRadius;
        }

        /// <summary>
        /// Determine recommended action based on evaluated state.
        /// </summary>
        private static void DetermineAction(MonsterAI ai, Player p, Character c, AwarenessData data, StealthConfigModel cfg,
            StealthDecision decision)
        {
            // Determine action based on current state and conditions
            if (decision.Flee.ShouldFlee)
            {
                data.CurrentAction = decision.Flee.IsStrategicRetreat 
                    ? AIBehaviorAction.StrategicRetreat 
                    : AIBehaviorAction.Flee;
            }
            else if (decision.ShouldGiveUp)
            {
                data.CurrentAction = AIBehaviorAction.Idle;
            }
            else if (data.CurrentState == VanillaAlertness.Unaware)
            {
                data.CurrentAction = AIBehaviorAction.Idle;
            }
            else if (data.CurrentState == VanillaAlertness.Suspicious)
            {
                data.CurrentAction = decision.ShouldSearch 
                    ? AIBehaviorAction.Investigate 
                    : AIBehaviorAction.WaitAndWatch;
            }
            else if (data.CurrentState == VanillaAlertness.Alerted)
            {
                // When AI is alerted but cannot see player (peripheral detection),
                // they should investigate rather than charge at the last known position.
                // Only charge at memorized position if there are no other signs of player presence
                // (e.g., noise). This prevents the "charge when no visual" behavior.
                data.CurrentAction = decision.CanSense 
                    ? AIBehaviorAction.Pursue 
                    : AIBehaviorAction.Investigate;
            }
            else if (data.CurrentState == VanillaAlertness.Engaged)
            {
                data.CurrentAction = AIBehaviorAction.Attack;
            }

            decision.RecommendedAction = data.CurrentAction;
            // This uses Unity's frame delta, not the dt passed to Evaluate. It adds time on every
            // full evaluation and is never reset here when the action changes.
            data.TimeInCurrentAction += Time.deltaTime;

            // Execute group behavior if needed
            if (decision.GroupBehavior.CallForHelp && data.CurrentState >= VanillaAlertness.Alerted)
            {
                Character aiChar = ai.GetComponent<Character>();
                if (aiChar != null)
                {
                    BehaviorSystem.CallNearbyAllies(aiChar, aiChar.transform.position, 
                        decision.GroupBehavior.AlertRadius, p);
                }
            }
        }

        /// <summary>
        /// Finalize decision: ensure all fields are set, generate debug trace.
        /// </summary>
        private static void FinalizeDecision(AwarenessData data, StealthDecision decision)
        {
            // Confidence is carried over from the creature's stored value and is not updated by
            // this evaluation. Clamping keeps it within [0, 1].
            decision.Confidence = data.LastConfidence;
            decision.Confidence = Mathf.Clamp01(decision.Confidence);

            // Generate decision reason for debugging
            decision.DecisionReason = GenerateDecisionReason(data, decision);
            data.LastDecisionReason = decision.DecisionReason;
            data.LastConfidence = decision.Confidence;

            decision.Debug.DecisionReason = decision.DecisionReason;
            decision.Debug.FullDecisionTrace = BuildDecisionTrace(data, decision);
        }

        /// <summary>
        /// Get flanking direction (perpendicular to approach vector).
        /// </summary>
        private static Vector3 GetFlankingDirection(Vector3 aiPos, Vector3 playerPos)
        {
            Vector3 toPlayer = (playerPos - aiPos).normalized;
            // Rotating the flat direction by 90° around the vertical axis gives a side vector. The
            // vertical part is dropped, so the result can be shorter than 1 when the player is
            // above or below.
            Vector3 perpendicular = new Vector3(-toPlayer.z, 0f, toPlayer.x); // 90 degree rotation
            // 50/50 chance of flanking left or right
            return UnityEngine.Random.value > 0.5f ? perpendicular : -perpendicular;
        }

        /// <summary>
        /// Generate detailed decision reason for debugging.
        /// </summary>
        private static string GenerateDecisionReason(AwarenessData data, StealthDecision decision)
        {
            if (decision.Flee.ShouldFlee)
            {
                return decision.Flee.IsStrategicRetreat 
                    ? $"Strategic retreat (Health: {data.SelfHealthPercent:P})" 
                    : $"Fleeing (Health: {data.SelfHealthPercent:P})";
            }

            if (decision.ShouldGiveUp)
            {
                return $"Giving up - lost target";
            }

            return data.CurrentState switch
            {
                VanillaAlertness.Unaware => "Unaware - idle",
                VanillaAlertness.Suspicious => decision.CanHear ? "Suspicious - heard sound" : "Suspicious - investigating",
                VanillaAlertness.Alerted => decision.CanSee ? "Alerted - pursuing" : "Alerted - searching",
                VanillaAlertness.Engaged => decision.GroupBehavior.CallForHelp ? "Engaged - calling allies" : "Engaged - attacking",
                _ => "Unknown state"
            };
        }

        /// <summary>
        /// Build full decision trace for debugging.
        /// </summary>
        private static string BuildDecisionTrace(AwarenessData data, StealthDecision decision)
        {
            return $"[State:{data.CurrentState}|Det:{decision.DetectionLevel:F2}|" 
                 + $"Act:{data.CurrentAction}|HP:{data.SelfHealthPercent:P}|" 
                 + $"Flee:{decision.Flee.ShouldFlee}|Allies:{data.NearbyAlliesCount}]";
        }

        /// <summary>
        /// Clean up stale cache entries to prevent memory leaks from destroyed AIs.
        /// Called periodically to remove entries that haven't been accessed in a while.
        /// </summary>
        private static void CleanupStaleCache(int currentFrame)
        {
            var keysToRemove = new List<StableAIKey>();
            
            foreach (var kvp in _evalCache)
            {
                // Remove entries that haven't been evaluated in CACHE_CLEANUP_INTERVAL frames
                if (currentFrame - kvp.Value.LastFullEvalFrame > CACHE_CLEANUP_INTERVAL)
                {
                    keysToRemove.Add(kvp.Key);
                }
            }
            
            foreach (var key in keysToRemove)
            {
                _evalCache.Remove(key);
            }
        }
        
        /// <summary>
        /// Explicitly clear cache for a specific AI instance.
        /// Called when AI is destroyed to immediately free memory.
        /// </summary>
        public static void ClearCache(MonsterAI ai)
        {
            if (ai != null)
            {
                int instanceId = ai.GetInstanceID();
                // Both possible keys are tried, because the creature may have been cached before
                // or after it got a network UID.
                var key = new StableAIKey(0, instanceId);
                
                if (_evalCache.ContainsKey(key))
                {
                    _evalCache.Remove(key);
                }
                
                // Also try with network UID if available
                try
                {
                    var nview = ai.GetComponent<ZNetView>();
                    if (nview != null)
                    {
                        var zdo = nview.GetZDO();
                        if (zdo != null)
                        {
                            var netKey = new StableAIKey((ulong)zdo.m_uid.UserID, instanceId);
                            if (_evalCache.ContainsKey(netKey))
                            {
                                _evalCache.Remove(netKey);
                            }
                        }
                    }
                }
                catch { }
            }
        }
        
        /// <summary>
        /// Clear all caches - call this on world unload to free memory.
        /// </summary>
        public static void ClearAllCaches()
        {
            // Only evaluation results are cleared here. The pending migration list is kept.
            _evalCache.Clear();
        }
    }
}

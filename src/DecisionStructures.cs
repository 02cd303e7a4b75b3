/*
 * Defines the value types an AI evaluation hands back: one directive each for movement, combat,
 * fleeing and group behaviour, plus a debug snapshot. Being structs, they are copied on
 * assignment, so changing a field on a copy leaves the original untouched. Of these, the
 * StartAttack patch reads CombatDirective through the decision's Combat field.
 */
using UnityEngine;

namespace ShadowsOfMidgard
{
    public enum AIBehaviorAction
    {
        Idle,
        Patrol,
        Search,
        Pursue,
        Flee,
        Attack,
        CallForHelp,
        Investigate,
        StrategicRetreat,
        WaitAndWatch
    }

    public struct MovementDirective
    {
        public Vector3 Direction;
        public float Speed;
        public bool ShouldRun;
        /// <summary>
        /// A default MovementDirective has Strategy None, because None is the enum's first member
        /// and so its zero value.
        /// </summary>
        public MovementStrategy Strategy;
    }

    public enum MovementStrategy
    {
        None,
        TowardPlayer,
        TowardLastSeen,
        AwayFromPlayer,
        Flanking,
        Evasive,
        StrategicDist
    }

    /// <summary>
    /// ShouldAttack is the final gate in the StartAttack patch. AggressionLevel reaches its
    /// cooldown through AwarenessData; FavorDefense appears only in its debug log.
    /// </summary>
    public struct CombatDirective
    {
        public bool ShouldAttack;
        public bool ShouldKeepDistance;
        public float OptimalAttackRange;
        public float AggressionLevel;
        public bool FavorDefense;
        public float DamageThreshold;
    }

    public struct FleeDirective
    {
        public bool ShouldFlee;
        public FleeReason Reason;
        public Vector3 FleeTarget;
        public float ReturnWaitTime;
        public float HealthThreshold;
        public bool IsStrategicRetreat;
    }

    public struct GroupBehavior
    {
        public bool CallForHelp;
        public bool CoordinatedAttack;
        public float AlertRadius;
        public int MinAlliesForGroupAction;
    }

    /// <summary>
    /// Unified debug data structure for AI decision traceability.
    /// </summary>
    public struct StealthDebugData
    {
        public float Visibility;
        public float Noise;
        public float Hiding;
        public float Camo;
        public bool CanSee;
        public bool CanHear;
        public bool CanSense;
        /// <summary>
        /// Uses the same four-step scale that the IsAlerted patch reduces to true for Alerted and
        /// Engaged only.
        /// </summary>
        public VanillaAlertness State;
        public float DetectionLevel;
        /// <summary>
        /// The nullable fields default to null, so a snapshot can leave a value unset instead of
        /// reporting zero or false for it.
        /// </summary>
        public Vector3? LastKnownPosition;
        public Vector3? SearchTarget;
        public Vector3? SuggestedDirection;
        public float? SuggestedSpeed;
        public MovementStrategy? Strategy;
        public float? AggressionLevel;
        public float? SelfHealthPercent;
        public float? PlayerHealthPercent;
        public FleeReason? FleeReason;
        public float? FleeThreshold;
        public bool? IsStrategicRetreat;
        public int? NearbyAlliesCount;
        public bool? ShouldCallForHelp;
        public float? AlertRadius;
        public float OverallConfidence;
        public string DecisionReason;
        public string FullDecisionTrace;
    }
}

/*
 * Two plain data holders with public fields and no behaviour. AwarenessData is a creature's
 * running awareness record; the example reads its detection level, state and current action once a
 * second through AwarenessSystem.GetData. StealthDecision gathers sensing flags, a recommended
 * action, movement, combat, flee and group directives, and debug values into one object.
 */
using UnityEngine;

namespace ShadowsOfMidgard
{
    // =========================================================
    // STEALTH TYPES
    // =========================================================

    public class AwarenessData
    {
        // --- Vanilla data ---
        public float DetectionLevel;
        public Vector3 LastKnownPosition = Vector3.zero;
        public float TimeSinceSeen;
        public VanillaAlertness CurrentState;

        // --- Enemy AI Brain data ---
        public AIBehaviorAction CurrentAction;
        public float DesiredSpeed;
        public Vector3 DesiredDirection = Vector3.zero;
        public bool ShouldRun;
        public int NearbyAlliesCount;
        public float TimeUntilNextAllyCall;
        public bool IsPartOfGroup;

        // --- Integration data ---
        public TargetPriority TargetPriority;
        /// <summary>
        /// Starts at float.MaxValue, so any real measured distance compares as nearer until one is
        /// stored.
        /// </summary>
        public float TargetDistance = float.MaxValue;
        /// <summary>
        /// Health as a fraction where 1 is full; both start at 1, so a fresh record reads as
        /// unhurt.
        /// </summary>
        public float PlayerHealthPercent = 1f;
        public float SelfHealthPercent = 1f;
        public float AggressionLevel = 0.5f;

        // --- Fleeing data ---
        public FleeReason CurrentFleeReason;
        public Vector3 FleeDirection = Vector3.zero;
        public float FleeStartHealth = 1f;

        // --- Debug data ---
        public float TimeInCurrentState;
        public float TimeInCurrentAction;
        public float TimeSpentFleeing;
        public string LastDecisionReason = "";
        public float LastConfidence = 0f;
    }

    public class StealthDecision
    {
        // --- Vanilla data ---
        public bool CanSense;
        public bool CanSee;
        public bool CanHear;
        public float SensingConfidence;
        public VanillaAlertness State;

        // --- Enemy AI Brain data ---
        public AIBehaviorAction RecommendedAction;
        public MovementDirective Movement;
        /// <summary>
        /// Nullable, so having no search point stays distinct from a point at the world origin.
        /// </summary>
        public Vector3? SearchTarget;
        public float SearchRadius;
        public bool ShouldSearch;
        public bool ShouldGiveUp;

        // --- Integration data ---
        public TargetPriority TargetPriority;
        public CombatDirective Combat;
        public bool ShouldPursue;

        // --- Fleeing data ---
        public FleeDirective Flee;
        public float FleeConfidence;

        // --- Group data ---
        public GroupBehavior GroupBehavior;
        public float Confidence;

        // --- Debug data ---
        public string DecisionReason;
        public int FrameCounter;
        public StealthDebugData Debug;
        public float DetectionLevel;
    }
}

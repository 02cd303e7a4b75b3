/*
 * Declares the enums the AI code shares. VanillaAlertness has explicit values 0 to 3 because the
 * patches compare states with < as well as ==, so the order Unaware, Suspicious, Alerted, Engaged
 * is part of the logic.
 */
namespace ShadowsOfMidgard
{
    /// <summary>
    /// Maps to vanilla Alertness enum for compatibility.
    /// </summary>
    public enum VanillaAlertness
    {
        Unaware = 0,
        Suspicious = 1,
        Alerted = 2,
        Engaged = 3
    }

    public enum FleeReason
    {
        None,
        HealthCritical,
        StrategicRetreat,
        Overwhelming,
        Grouping
    }

    public enum ArmorMaterial
    {
        Cloth,
        Leather,
        Metal,
        Bone,
        Bark,
        Magic,
        Unknown
    }

    public enum ArmorWeight
    {
        Light,
        Medium,
        Heavy
    }

    public enum TargetPriority
    {
        None,
        Secondary,
        Confirmed,
        Immediate
    }
}

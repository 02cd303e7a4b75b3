/*
 * Holds the stealth tuning model and binds it to BepInEx config entries. LoadGameplayConfig builds
 * a new StealthConfigModel, reads the system toggles, then runs the section loaders, each reading
 * a bound value once and clamping it into a fixed range, and finally publishes the model through
 * Active. LoadUIConfig and LoadDebugConfig instead keep the ConfigEntry objects in static fields.
 * The model's field initializers repeat the defaults passed to Bind.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ShadowsOfMidgard;

/// <summary>
/// Plain data holder; because its initializers equal the Bind defaults, a model built with new()
/// carries the same values a freshly generated config file would yield.
/// </summary>
public class StealthConfigModel
{
	// Detection / Sensing
	public float VisionThreshold = 0.25f;
	public float HearingThreshold = 0.15f;
	public float SuspicionGain = 2.5f;
	public float AlertGain = 3f;
	public float DetectionDecay = 0.5f;
	public float SearchDuration = 4f;
	public float GiveUpTime = 8f;

	// Visibility
	public float LightPenalty = 0.35f;
	public float ShadowBonus = 0.25f;
	public float GrassBonus = 0.2f;
	public float MovementPenalty = 0.8f;
	public float ArmorVisibility = 0.6f;
	public float WeatherVisReduction = 0.2f;
	public float FogVisReduction = 0.3f;

	// Noise
	public float MovementNoise = 0.7f;
	public float ArmorNoise = 0.6f;
	public float CrouchNoiseReduction = 0.6f;
	public float WeatherNoiseReduction = 0.4f;

	// Hiding
	public float BushBonus = 0.4f;
	/// <summary>
	/// Bound under the key "GrassBonus" in the "Hiding" section, separate from the Visibility
	/// section's GrassBonus; the suffix only tells the two fields apart.
	/// </summary>
	public float GrassBonus_Hiding = 0.25f;
	public float CrouchBonus = 0.15f;

	// Camo
	public float BiomeCamo = 0.15f;
	public float ArmorCamo = 0.1f;

	// Awareness Thresholds
	public float SuspiciousThreshold = 0.15f;
	/// <summary>
	/// LoadAwarenessConfig clamps each threshold to 0..1 on its own; nothing here keeps Suspicious
	/// below Alerted below Engaged, so only the defaults 0.15, 0.4 and 0.75 give that order.
	/// </summary>
	public float AlertedThreshold = 0.4f;
	public float EngagedThreshold = 0.75f;

	// Detection Range
	public float MaxVisualRange = 40f;
	public float MaxHearingRange = 25f;
	/// <summary>
	/// Degrees from the facing direction; the loader accepts 15 to 180, and 180 covers a full
	/// circle.
	/// </summary>
	public float VisionConeHalfAngle = 60f;

	// Systems Toggle
	public bool EnableVisibilitySystem = true;
	public bool EnableNoiseSystem = true;
	public bool EnableHidingSystem = true;
	public bool EnableCamoSystem = true;
}

public static class ShadowsOfMidgardConfig
{
	/// <summary>
	/// A new model replaces this on each LoadGameplayConfig call rather than being updated in
	/// place, so a reference taken earlier keeps the old values.
	/// </summary>
	public static StealthConfigModel Active;

	// UI positions (local only)
	public static ConfigEntry<float> UI_EyePosX;
	/// <summary>
	/// These hold the ConfigEntry itself, so reading Value later sees edits made to the entry after
	/// load, unlike gameplay values, which are copied once.
	/// </summary>
	public static ConfigEntry<float> UI_EyePosY;
	public static ConfigEntry<float> UI_NoisePosX;
	public static ConfigEntry<float> UI_NoisePosY;

	// Debug Config
	public static ConfigEntry<bool> DebugVision;
	/// <summary>
	/// In this file these are bound only through LoadGameplayConfig, so they can still be null when
	/// read; readers such as the patch-log summary check ShowPatchSaga for null first.
	/// </summary>
	public static ConfigEntry<bool> DebugAI;
	public static ConfigEntry<bool> ShowPatchSaga;

	/// <summary>
	/// Loads all server-authoritative gameplay settings.
	/// </summary>
	public static StealthConfigModel LoadGameplayConfig(ConfigFile file)
	{
		var cfg = new StealthConfigModel();

		// Systems Toggle
		cfg.EnableVisibilitySystem = file.Bind("Systems", "EnableVisibilitySystem", true, "Enable visibility calculations.").Value;
		// Toggles are read as plain bools with no clamping, and like every gameplay value they are
		// copied from the entry at load time.
		cfg.EnableNoiseSystem = file.Bind("Systems", "EnableNoiseSystem", true, "Enable noise calculations.").Value;
		cfg.EnableHidingSystem = file.Bind("Systems", "EnableHidingSystem", true, "Enable hiding calculations.").Value;
		cfg.EnableCamoSystem = file.Bind("Systems", "EnableCamoSystem", true, "Enable camouflage calculations.").Value;

		// StealthBrain
		LoadStealthBrainConfig(file, cfg);

		// Visibility
		LoadVisibilityConfig(file, cfg);

		// Noise
		LoadNoiseConfig(file, cfg);

		// Hiding
		LoadHidingConfig(file, cfg);

		// Camo
		LoadCamoConfig(file, cfg);

		// Awareness
		LoadAwarenessConfig(file, cfg);

		// Detection Range
		LoadDetectionRangeConfig(file, cfg);

		// Debug
		LoadDebugConfig(file);

		// Store active
		Active = cfg;
		// The returned model is the same instance just stored in Active.
		return cfg;
	}

	/// <summary>
	/// Loads client-side UI settings only.
	/// </summary>
	public static void LoadUIConfig(ConfigFile file)
	{
		UI_EyePosX = file.Bind("UI", "EyePosX", 80f, "Horizontal position of the stealth gem.");
		UI_EyePosY = file.Bind("UI", "EyePosY", 80f, "Vertical position of the stealth gem.");
		UI_NoisePosX = file.Bind("UI", "NoisePosX", 80f, "Horizontal position of the noise meter.");
		UI_NoisePosY = file.Bind("UI", "NoisePosY", 40f, "Vertical position of the noise meter.");
	}

	public static void LoadDebugConfig(ConfigFile file)
	{
		DebugVision = file.Bind("Debug", "EnableVisionDebug", false, "Enable detailed debug logs and overlays for stealth systems.");
		DebugAI = file.Bind("Debug", "EnableAIDebug", false, "Enable detailed AI debug logs (sensing, decisions, movement).");
		ShowPatchSaga = file.Bind("Debug", "ShowPatchSaga", true, "Show the epic patching saga dialog at startup (patch success/fail summary).");
	}

	// ---- Internal loaders ----
	private static void LoadStealthBrainConfig(ConfigFile file, StealthConfigModel cfg)
	{
		// Each loader reads Bind(...).Value once and passes it through Clamp; for example,
		// VisionThreshold 1.4 in the file becomes 1, and SuspicionGain -2 becomes 0.
		cfg.VisionThreshold = Clamp(file.Bind("StealthBrain", "VisionThreshold", 0.25f,
			"Minimum visibility required for AI to see the player. Higher = harder to see.").Value, 0f, 1f);

		cfg.HearingThreshold = Clamp(file.Bind("StealthBrain", "HearingThreshold", 0.15f,
			"Minimum noise required for AI to hear the player. Higher = harder to hear.").Value, 0f, 1f);

		cfg.SuspicionGain = Clamp(file.Bind("StealthBrain", "SuspicionGain", 2.5f,
			"Rate at which suspicion increases when partially detected (heard). Higher = faster detection.").Value, 0f, 5f);

		cfg.AlertGain = Clamp(file.Bind("StealthBrain", "AlertGain", 3f,
			"Rate at which alertness increases when clearly detected (seen). Higher = faster engagement.").Value, 0f, 5f);

		cfg.DetectionDecay = Clamp(file.Bind("StealthBrain", "DetectionDecay", 0.5f,
			"Rate at which detection decays when the player is not sensed. Higher = faster cool-down.").Value, 0f, 5f);

		// Both timers have a floor of 1 second, so 0 in the file yields 1; GiveUpTime is not
		// forced to exceed SearchDuration.
		cfg.SearchDuration = Clamp(file.Bind("StealthBrain", "SearchDuration", 4f,
			"How long AI will search after losing sight (seconds). Default: 4s.").Value, 1f, 30f);

		cfg.GiveUpTime = Clamp(file.Bind("StealthBrain", "GiveUpTime", 8f,
			"How long after losing all signals the AI gives up (seconds). Default: 8s.").Value, 1f, 60f);
	}

	private static void LoadVisibilityConfig(ConfigFile file, StealthConfigModel cfg)
	{
		// LightPenalty may reach 2, while the shadow, grass, weather and fog reductions stay
		// within 0..1 and the movement and armor terms go up to 3.
		cfg.LightPenalty = Clamp(file.Bind("Visibility", "LightPenalty", 0.35f,
			"Visibility modifier in bright light (0-1). Lower = darker overall.").Value, 0f, 2f);

		cfg.ShadowBonus = Clamp(file.Bind("Visibility", "ShadowBonus", 0.25f,
			"Visibility reduction when in shadow. Higher = harder to see in shade.").Value, 0f, 1f);

		cfg.GrassBonus = Clamp(file.Bind("Visibility", "GrassBonus", 0.2f,
			"Visibility reduction when crouching in grass/terrain.").Value, 0f, 1f);

		cfg.MovementPenalty = Clamp(file.Bind("Visibility", "MovementPenalty", 0.8f,
			"Visibility increase from movement speed. Higher = more visible when moving.").Value, 0f, 3f);

		cfg.ArmorVisibility = Clamp(file.Bind("Visibility", "ArmorVisibility", 0.6f,
			"How visible heavy armor makes the player.").Value, 0f, 3f);

		cfg.WeatherVisReduction = Clamp(file.Bind("Visibility", "WeatherVisReduction", 0.2f,
			"Visibility reduction during rain or snow. Higher = harder to see in bad weather.").Value, 0f, 1f);

		cfg.FogVisReduction = Clamp(file.Bind("Visibility", "FogVisReduction", 0.3f,
			"Visibility reduction from fog and mist. Higher = harder to see in fog.").Value, 0f, 1f);
	}

	private static void LoadNoiseConfig(ConfigFile file, StealthConfigModel cfg)
	{
		// Noise sources allow up to 3, but the two reductions are capped at 1.
		cfg.MovementNoise = Clamp(file.Bind("Noise", "MovementNoise", 0.7f,
			"Noise generated by movement. Higher = louder when moving.").Value, 0f, 3f);

		cfg.ArmorNoise = Clamp(file.Bind("Noise", "ArmorNoise", 0.6f,
			"Noise generated by heavy armor. Higher = louder with heavy gear.").Value, 0f, 3f);

		cfg.CrouchNoiseReduction = Clamp(file.Bind("Noise", "CrouchNoiseReduction", 0.6f,
			"Noise reduction when crouching. Higher = quieter when crouched.").Value, 0f, 1f);

		cfg.WeatherNoiseReduction = Clamp(file.Bind("Noise", "WeatherNoiseReduction", 0.4f,
			"Noise reduction during rain/snow. Higher = louder weather masks noise better.").Value, 0f, 1f);
	}

	private static void LoadHidingConfig(ConfigFile file, StealthConfigModel cfg)
	{
		// All three hiding bonuses share the range 0..1.
		cfg.BushBonus = Clamp(file.Bind("Hiding", "BushBonus", 0.4f,
			"Hiding bonus when inside bushes.").Value, 0f, 1f);

		cfg.GrassBonus_Hiding = Clamp(file.Bind("Hiding", "GrassBonus", 0.25f,
			"Hiding bonus when crouched in grass.").Value, 0f, 1f);

		cfg.CrouchBonus = Clamp(file.Bind("Hiding", "CrouchBonus", 0.15f,
			"Hiding bonus when crouching (without other cover).").Value, 0f, 1f);
	}

	private static void LoadCamoConfig(ConfigFile file, StealthConfigModel cfg)
	{
		cfg.BiomeCamo = Clamp(file.Bind("Camo", "BiomeCamo", 0.15f,
			"General camouflage bonus from matching biome.").Value, 0f, 1f);

		cfg.ArmorCamo = Clamp(file.Bind("Camo", "ArmorCamo", 0.1f,
			"Camouflage bonus from armor matching biome.").Value, 0f, 1f);
	}

	private static void LoadAwarenessConfig(ConfigFile file, StealthConfigModel cfg)
	{
		cfg.SuspiciousThreshold = Clamp(file.Bind("Awareness", "SuspiciousThreshold", 0.15f,
			"Detection level at which AI becomes Suspicious (starts investigating).").Value, 0f, 1f);

		cfg.AlertedThreshold = Clamp(file.Bind("Awareness", "AlertedThreshold", 0.4f,
			"Detection level at which AI becomes Alerted (pursues with caution).").Value, 0f, 1f);

		cfg.EngagedThreshold = Clamp(file.Bind("Awareness", "EngagedThreshold", 0.75f,
			"Detection level at which AI becomes Engaged (full combat mode).").Value, 0f, 1f);
	}

	private static void LoadDetectionRangeConfig(ConfigFile file, StealthConfigModel cfg)
	{
		// Ranges are in meters: MaxVisualRange 150 becomes 100, and MaxHearingRange 2 becomes 5.
		cfg.MaxVisualRange = Clamp(file.Bind("DetectionRange", "MaxVisualRange", 40f,
			"Maximum range (meters) at which AI can see the player. Default: 40m.").Value, 5f, 100f);

		cfg.MaxHearingRange = Clamp(file.Bind("DetectionRange", "MaxHearingRange", 25f,
			"Maximum range (meters) at which AI can hear the player. Default: 25m.").Value, 5f, 80f);

		cfg.VisionConeHalfAngle = Clamp(file.Bind("DetectionRange", "VisionConeHalfAngle", 60f,
			"Half-angle (degrees) of AI vision cone. 60 = 120° total FOV. Hearing is omnidirectional.").Value, 15f, 180f);
	}

	private static float Clamp(float v, float min, float max)
	{
		// NaN and both infinities map to min rather than to the nearer bound, so +Infinity for
		// MaxVisualRange gives 5, not 100.
		if (float.IsNaN(v) || float.IsInfinity(v)) return min;
		return Mathf.Clamp(v, min, max);
	}
}

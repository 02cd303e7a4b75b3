using System;
using BepInEx;
using BepInEx.Bootstrap;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using ShadowsOfMidgard;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ShadowsOfMidgard;

/// <summary>
/// The GUID, name and version repeat the constants below; BepInEx attributes need compile-time
/// literals, so a change must be made in both places.
/// </summary>
[BepInPlugin("weldevex.ShadowsOfMidgard", "Shadows of Midgard", "1.0.0")]
public class ShadowsOfMidgard : BaseUnityPlugin {
	public const string ModGUID = "weldevex.ShadowsOfMidgard";
	public const string ModName = "Shadows of Midgard";
	public const string ModVersion = "1.0.0";

	/// <summary>
	/// Descriptive names for each patch class, used in the patch saga log.
	/// </summary>
	private static readonly Dictionary<string, string> PatchDescriptions = new()
	{
	{"BaseAI_StealthBrain_Patch", "BaseAI.CanSenseTarget — stealth detection gate"},
	{"BaseAI_StealthBrain_IsAlerted_Patch", "BaseAI.IsAlerted — unified alertness state"},
	{"BaseAI_SetMoveDir_Patch", "Character.SetMoveDir — state-based movement control"},
	{"Character_Damage_Patch", "Character.Damage — damage awareness boost"},
	{"CharacterOnDamagedPatch", "Character.OnDamaged — hit reaction awareness"},
	{"Humanoid_Attack_Patch", "Humanoid.StartAttack — combat authority gate"},
	{"MonsterAI_StealthBrain_UpdateAI_Patch", "MonsterAI.UpdateAI — behavior execution"},
	{"MonsterAI_StealthBrain_UpdateTarget_Patch", "MonsterAI.UpdateTarget — target acquisition"},
	};

	// Reflection-backed Harmony instance to avoid hard compile-time dependency on a Harmony version
	private object _harmonyInstance;

	private void Awake()
	{
		// The outer catch is a last resort; each phase has its own try so a failure in config or
		// UI still lets patching run.
		try {
			// Log must be assigned first: every later phase and the catch handlers write through
			// it.
			Log = this.Logger;
			Log.LogInfo($"Shadows of Midgard v{ModVersion} awakening from the mists of Ginnungagap...");

			// ═══════════════════════════════════════════════════════
			// PHASE 1: CONFIG
			// ═══════════════════════════════════════════════════════
			try {
				// Runs before patching so ShowPatchSaga and the gameplay settings exist when patch
				// code and the saga summary read them.
				ConfigManager.Load(this.Config);
			} catch (Exception cfgEx) {
				Log.LogWarning($"ConfigManager.Load threw an exception: {cfgEx}");
			}

			// ═══════════════════════════════════════════════════════
			// PHASE 2: UI BOOTSTRAP
			// ═══════════════════════════════════════════════════════
			try {
				StealthUIRoot.Init();
				StealthUIController.Init();

				// Config sync is optional — don't let it crash the mod
				try {
					// Nested inside the UI try so a sync failure is logged on its own and does not
					// skip the UI warning path.
					ConfigSync.Init();
				} catch (Exception syncEx) {
					Log.LogWarning($"ConfigSync.Init threw an exception: {syncEx}");
				}
			} catch (Exception uiEx) {
				Log.LogWarning($"Stealth UI initialization threw an exception: {uiEx}");
			}

			// ═══════════════════════════════════════════════════════
			// PHASE 3: HARMONY PATCHES — THE EPIC SAGA
			// ═══════════════════════════════════════════════════════
			PatchSuccess = new List<string>();
			// Created here as well as in ApplyPatchesWithSaga so PrintPatchSaga never sees null
			// lists when Harmony is missing or its constructor is not found.
			PatchFail = new List<string>();

			// Use reflection to get the Harmony type from loaded assemblies
			Type harmonyType = null;
			// Takes the first loaded assembly that defines HarmonyLib.Harmony; GetType can throw
			// on some dynamic or broken assemblies, so those are skipped.
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
				try {
					harmonyType = asm.GetType("HarmonyLib.Harmony");
					if (harmonyType != null) break;
				} catch { }
			}

			if (harmonyType == null) {
				Log.LogWarning("Harmony not found in loaded assemblies; skipping runtime patching.");
			} else {
				try {
					// Find ctor(string)
					var ctor = harmonyType.GetConstructor(new Type[] { typeof(string) });
					if (ctor != null) {
						// The mod GUID becomes the Harmony id, by which OnDestroy removes only this
						// mod's patches.
						_harmonyInstance = ctor.Invoke(new object[] { ModGUID });
					} else {
						Log.LogWarning("Harmony constructor(string) not found; skipping patching.");
					}

					// Apply the saga — each patch class is announced as it's forged
					ApplyPatchesWithSaga();
				} catch (Exception he) {
					Log.LogWarning($"Failed to initialize Harmony via reflection: {he}");
				}
			}

			Log.LogInfo("Shadows of Midgard loaded successfully. May your steps be silent.");
		} catch (Exception ex) {
			base.Logger.LogError($"{ModName} failed to initialize: {ex}");
		}
	}

	/// <summary>
	/// Scans for all HarmonyPatch attributes in the mod assembly, applies them one at a time,
	/// and summarizes the results in the patch saga.
	/// </summary>
	private void ApplyPatchesWithSaga()
	{
		// With no Harmony instance the saga still prints, reporting zero forged and zero
		// shattered.
		if (_harmonyInstance == null) {
			PrintPatchSaga();
			return;
		}

		// Reset so a repeated call does not count earlier results twice.
		PatchSuccess = new List<string>();
		PatchFail = new List<string>();

		try {
			// Types are read from the live instance so every reflective lookup matches whichever
			// Harmony assembly was loaded.
			var harmonyType = _harmonyInstance.GetType();

			// Find all harmony patch attributes in our assembly
			var patchTypes = typeof(ShadowsOfMidgard).Assembly
				.GetTypes()
				.Where(t => t.Namespace != null && t.Namespace.StartsWith("ShadowsOfMidgard.Patches") && HasHarmonyAttributes(t))
				.ToList();

			// Only types in ShadowsOfMidgard.Patches or a sub-namespace that carry a
			// HarmonyPatch-like attribute are counted and patched.
			Log.LogInfo($"Discovered {patchTypes.Count} Harmony patches. Forging...");

			foreach (var patchType in patchTypes) {
				// Each class is patched in its own try so one failing target does not stop the
				// rest; a failure lands in PatchFail under the type's short name.
				try {
					ApplyPatchType(_harmonyInstance, harmonyType, patchType);
					PatchSuccess.Add(patchType.Name);
				} catch (Exception pex) {
					PatchFail.Add(patchType.Name);
					Log.LogWarning($"✗ {patchType.Name}: {pex.Message}");
					// Log inner exception chain if available
					var inner = pex.InnerException;
					// Reflection wraps the real error in TargetInvocationException, so the inner
					// chain holds the useful message.
					while (inner != null) {
						Log.LogWarning($"    → {inner.Message}");
						inner = inner.InnerException;
					}
				}
			}
		} catch (Exception ex) {
			// A scan failure, such as a type-load error from GetTypes, aborts all patching, but
			// the saga below still prints whatever was gathered.
			Log.LogWarning($"Error while scanning patches: {ex}");
			var inner = ex.InnerException;
			while (inner != null) {
				Log.LogWarning($"  Inner: {inner.Message}");
				inner = inner.InnerException;
			}
		}

		PrintPatchSaga();
	}

	/// <summary>
	/// Applies a single Harmony patch class by creating a processor and calling Patch().
	/// </summary>
	private void ApplyPatchType(object harmonyInstance, Type harmonyType, Type patchType)
	{
		// Use CreateClassProcessor(Type) - this works in both Harmony 1.x and 2.x
		var createProcessMethod = harmonyType.GetMethod(
			"CreateClassProcessor",
			BindingFlags.Public | BindingFlags.Instance,
			null,
			new Type[] { typeof(Type) },
			null
		);

		// Thrown errors are caught by the caller and recorded as a failed patch, not allowed to
		// escape.
		if (createProcessMethod == null) {
			throw new MethodAccessException("CreateClassProcessor method not found on Harmony type");
		}

		// Create the processor
		var classProcessor = createProcessMethod.Invoke(harmonyInstance, new object[] { patchType });
		if (classProcessor == null) {
			throw new InvalidOperationException($"CreateClassProcessor returned null for {patchType.Name}");
		}

		// Call Patch() on the processor
		var patchMethod = classProcessor.GetType().GetMethod(
			"Patch",
			BindingFlags.Public | BindingFlags.Instance,
			null,
			Type.EmptyTypes,
			null
		);

		if (patchMethod == null) {
			throw new MethodAccessException("Patch method not found on PatchClassProcessor");
		}

		// Exceptions from Patch() come back wrapped in TargetInvocationException.
		patchMethod.Invoke(classProcessor, null);
	}

	/// <summary>
	/// Checks if a type has any HarmonyPatch attributes.
	/// </summary>
	private bool HasHarmonyAttributes(Type t)
	{
		try {
			var attrs = t.GetCustomAttributesData();
			// Matches by name substring, case-insensitive, so any Harmony version's attribute
			// types match without a type reference; a user attribute with "HarmonyPatch" in its
			// name would match too.
			return attrs.Any(a => a.AttributeType?.Name != null && a.AttributeType.Name.IndexOf("HarmonyPatch", StringComparison.OrdinalIgnoreCase) >= 0);
		} catch { }
		// Types whose attribute data cannot be read count as unpatched.
		return false;
	}

	/// <summary>
	/// Narrates the epic story of patch performance to the log.
	/// Every successful hook and every shattered one is a chapter.
	/// </summary>
	private void PrintPatchSaga()
	{
		// If the user disabled the Patch Saga in config, print a concise
		// summary instead of the long story.
		if (ShadowsOfMidgardConfig.ShowPatchSaga != null && !ShadowsOfMidgardConfig.ShowPatchSaga.Value) {
			// A null ShowPatchSaga, meaning config never loaded, falls through to the full saga
			// because true is the default.
			Log.LogInfo($"Patch results: {PatchSuccess.Count} succeeded, {PatchFail.Count} failed");
			return;
		}

		Log.LogInfo("══════════════════════════════════════════════════");
		Log.LogInfo("⚔️  Saga of the Patches — As Told by the Skalds  ⚔️");
		Log.LogInfo("══════════════════════════════════════════════════");

		foreach (var success in PatchSuccess) {
			// Classes missing from PatchDescriptions are shown by their type name.
			var name = PatchDescriptions.TryGetValue(success, out var d) ? d : success;
			Log.LogInfo($"  🟢 {name}");
			}

		foreach (var fail in PatchFail) {
			var name = PatchDescriptions.TryGetValue(fail, out var d) ? d : fail;
			Log.LogWarning($"  🔴 {name}");
		}

		Log.LogInfo("──────────────────────────────────────────────────");
		Log.LogInfo($"  Forged: {PatchSuccess.Count}  |  Shattered: {PatchFail.Count}  |  Total: {PatchSuccess.Count + PatchFail.Count}");

		if (PatchFail.Count == 0)
		{
			Log.LogInfo("  All patches stand firm like the roots of Yggdrasil.");
		}
		else
		{
			Log.LogWarning("  Some patches faltered. The ravens whisper of trouble...");
			Log.LogWarning("  Consult the runes (the log above) to uncover the cause.");
		}

		Log.LogInfo("══════════════════════════════════════════════════");
	}

	// ZRoutedRpc exists only once a session starts, after Awake, so registration is retried
	// each frame until it succeeds.
	private void Update()
	{
		if (!ConfigSync.IsRegistered && ZRoutedRpc.instance != null)
			ConfigSync.Init();
	}

	private void OnDestroy()
	{
		try {
			try {
				// Sync shutdown gets its own try so an error there does not skip unpatching.
				ConfigSync.Shutdown();
			} catch (Exception syncEx) {
				Log.LogWarning($"ConfigSync.Shutdown error: {syncEx}");
			}

			if (_harmonyInstance != null) {
				// Use reflection to call UnpatchSelf on the Harmony instance
				var type = _harmonyInstance.GetType();
				// Looked up by name only; NonPublic is included so a non-public UnpatchSelf is
				// still found.
				var unpatch = type.GetMethod("UnpatchSelf", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
				if (unpatch != null) {
					unpatch.Invoke(_harmonyInstance, null);
				} else {
					// Harmony versions without UnpatchSelf remove this mod's patches by its id.
					type.GetMethod("UnpatchAll", new Type[] { typeof(string) })?.Invoke(_harmonyInstance, new object[] { ModGUID });
				}
			}
		} catch (Exception ex) {
			Log.LogWarning($"Error while unpatching Harmony: {ex}");
		}

		Log.LogInfo("Shadows of Midgard unpatched and returned to the halls of Valhalla.");
	}

	// Logger
	public static BepInEx.Logging.ManualLogSource Log;
	// Patch tracking for the epic saga
	private List<string> PatchSuccess;
	private List<string> PatchFail;
}

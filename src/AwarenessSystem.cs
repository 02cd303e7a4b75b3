using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ShadowsOfMidgard;

/// <summary>
/// Tracks AI awareness data including visual sightings and noise heard.
/// </summary>
public static class AwarenessSystem
{
	/// <summary>
	/// Holds strong references to Character keys; entries stay until Cleanup, Clear or ClearAll
	/// removes them.
	/// </summary>
	private static readonly Dictionary<Character, AwarenessData> Data = new();
	/// <summary>
	/// Counted per GetData call, not per frame, so how often cleanup runs depends on how often data
	/// is looked up.
	/// </summary>
	private const int CLEANUP_INTERVAL = 300; // Cleanup every 300 calls to GetData
	private static int _cleanupCounter = 0;

	/// <summary>
	/// Gets or creates AwarenessData for a character.
	/// </summary>
	public static AwarenessData GetData(Character c)
	{
		// A null c makes the dictionary throw; callers must pass a character.
		if (!Data.TryGetValue(c, out var d))
		{
			d = new AwarenessData();
			Data[c] = d;
		}

		// Periodic cleanup
		_cleanupCounter++;
		if (_cleanupCounter >= CLEANUP_INTERVAL)
		{
			_cleanupCounter = 0;
			// Cleanup runs after the entry is added, so an entry for a dead character can be
			// created here and then removed at once.
			Cleanup();
		}

		return d;
	}

	/// <summary>
	/// Clears awareness data for a character.
	/// </summary>
	public static void Clear(Character c)
	{
		if (c != null)
			Data.Remove(c);
	}

	/// <summary>
	/// Enumerates all tracked awareness data.
	/// </summary>
	public static IEnumerable<KeyValuePair<Character, AwarenessData>> GetAllData()
	{
		// This is the live dictionary; callers must not enumerate it while GetData or Cleanup
		// could change it, or enumeration throws.
		return Data;
	}

	/// <summary>
	/// Checks if a character has line of sight to a target using raycast.
	/// </summary>
	public static bool HasLineOfSight(Character c, Player target)
	{
		if (c == null || target == null) return false;
		return RaycastUtils.HasLineOfSight(c.GetEyePoint(), target.transform.position);
	}

	/// <summary>
	/// Removes stale entries for dead characters.
	/// </summary>
	public static void Cleanup()
	{
		// c == null also catches destroyed Unity objects through Unity's overloaded equality.
		var stale = Data.Keys.Where(c => c == null || c.IsDead()).ToList();
		foreach (var key in stale)
			Data.Remove(key);
	}

	/// <summary>
	/// Clears all awareness data.
	/// </summary>
	public static void ClearAll()
	{
		Data.Clear();
	}
}

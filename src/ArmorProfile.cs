/*
 * Classifies an item into an ArmorProfile of weight class, material and camouflage flag, using
 * keywords in the item's name and its armor value. GetProfile runs the three detectors on a new
 * profile, then caches it by name so later lookups with that name return the same shared instance.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace ShadowsOfMidgard;

public class ArmorProfile
{
	public ArmorWeight Weight;
	public ArmorMaterial Material;
	public bool HasCamoTag;
}

public static class ArmorProfileSystem
{
	private static readonly Dictionary<string, ArmorProfile> Cache = new();

	public static ArmorProfile GetProfile(ItemDrop.ItemData item)
	{
		if (item == null || item.m_shared == null) return null;

		var name = item.m_shared.m_name ?? "";
		// The key is the name alone, so items sharing a name reuse the first profile computed even
		// if their armor value differs.
		if (Cache.TryGetValue(name, out var cached))
			return cached;

		var profile = new ArmorProfile();

		// Simple rule: metal vs leather vs cloth
		DetectMaterial(item, profile);

		// Weight rule: armor value thresholds
		DetectWeight(item, profile);

		// Camo rule: biome-specific tags
		DetectCamo(item, profile);

		Cache[name] = profile;
		return profile;
	}

	private static void DetectMaterial(ItemDrop.ItemData item, ArmorProfile profile)
	{
		// Keywords are tested in order, so a name containing both "iron" and "hide" is Metal, and
		// a name matching none is Cloth.
		var lower = item.m_shared.m_name.ToLowerInvariant();

		// Bronze/Iron = Metal, Leather = Leather, Cloth/default = Cloth
		if (lower.Contains("iron") || lower.Contains("bronze") || lower.Contains("metal"))
			profile.Material = ArmorMaterial.Metal;
		else if (lower.Contains("leather") || lower.Contains("hide"))
			profile.Material = ArmorMaterial.Leather;
		else
			profile.Material = ArmorMaterial.Cloth;
	}

	private static void DetectWeight(ItemDrop.ItemData item, ArmorProfile profile)
	{
		float armor = item.m_shared.m_armor;

		// Upper bounds are inclusive: armor 12 is Light, 28 is Medium, 28.5 is Heavy.
		if (armor <= 12f)
			profile.Weight = ArmorWeight.Light;
		else if (armor <= 28f)
			profile.Weight = ArmorWeight.Medium;
		else
			profile.Weight = ArmorWeight.Heavy;
	}

	private static void DetectCamo(ItemDrop.ItemData item, ArmorProfile profile)
	{
		var lower = item.m_shared.m_name.ToLowerInvariant();

		profile.HasCamoTag =
			lower.Contains("forest") ||
			lower.Contains("swamp") ||
			lower.Contains("camo") ||
			lower.Contains("ghillie");
	}
}

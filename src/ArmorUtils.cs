/*
 * Turns equipped items' profiles into two 0..1 scores: a stealth penalty from weight class and a
 * noise level from material, each summed per item and then clamped.
 */
using UnityEngine;
using HarmonyLib;

namespace ShadowsOfMidgard;

public static class ArmorUtils
{
	public static ArmorProfile GetArmorProfile(ItemDrop.ItemData item)
	{
		return ArmorProfileSystem.GetProfile(item);
	}

	public static float GetTotalStealthPenalty(Player player)
	{
		float penalty = 0f;

		// Any equipped item with shared data gets a profile, so non-armor items add to both sums
		// too.
		foreach (var item in player.GetInventory().GetEquippedItems())
		{
			var prof = GetArmorProfile(item);
			if (prof == null) continue;

			switch (prof.Weight)
			{
				case ArmorWeight.Light:
					penalty += 0.1f;
					break;
				case ArmorWeight.Medium:
					penalty += 0.25f;
					break;
				case ArmorWeight.Heavy:
					penalty += 0.45f;
					break;
			}
		}

		// Three Heavy items give 1.35, clamped to 1; a single Light item gives 0.1.
		return Mathf.Clamp01(penalty);
	}

	public static float GetTotalArmorNoise(Player player)
	{
		float noise = 0f;

		foreach (var item in player.GetInventory().GetEquippedItems())
		{
			var prof = GetArmorProfile(item);
			if (prof == null) continue;

			switch (prof.Material)
			{
				case ArmorMaterial.Metal:
					noise += 0.5f;
					break;
				case ArmorMaterial.Leather:
					noise += 0.25f;
					break;
				case ArmorMaterial.Cloth:
					noise += 0.1f;
					break;
				default:
					noise += 0.2f;
					break;
			}
		}

		return Mathf.Clamp01(noise);
	}
}

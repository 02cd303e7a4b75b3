/*
 * Computes a player's camouflage score between 0 and 1 from two terms that GetCamoFactor adds and
 * clamps. The first is how well the biome under the player hides them, and the second is how many
 * equipped camo-tagged items are named for that same biome. Both terms look up the biome
 * separately through GetPlayerBiome. The weights come from the active StealthConfigModel, and the
 * whole score is 0 when that config is missing or camo is switched off.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// CamoSystem - CAMO MODIFIER
    /// Player camouflage from biome and armor material.
    /// </summary>
    public static class CamoSystem
    {
        // Camo-friendly biomes
        private static readonly HashSet<Heightmap.Biome> CamoFriendlyBiomes = new()
        {
            Heightmap.Biome.Meadows,
            Heightmap.Biome.BlackForest,
            Heightmap.Biome.Swamp,
            Heightmap.Biome.Plains,
            Heightmap.Biome.Mistlands
        };

        // Biomes with partial camo
        private static readonly HashSet<Heightmap.Biome> PartialCamoBiomes = new()
        {
            Heightmap.Biome.Mountain
        };

        // Armor material → matching biomes
        private static readonly Dictionary<string, HashSet<Heightmap.Biome>> ArmorBiomeMap = new()
        {
            { "forest", new HashSet<Heightmap.Biome> { Heightmap.Biome.BlackForest, Heightmap.Biome.Meadows } },
            { "swamp", new HashSet<Heightmap.Biome> { Heightmap.Biome.Swamp } },
            { "snow", new HashSet<Heightmap.Biome> { Heightmap.Biome.Mountain, Heightmap.Biome.DeepNorth } },
            { "plains", new HashSet<Heightmap.Biome> { Heightmap.Biome.Plains } },
            { "mist", new HashSet<Heightmap.Biome> { Heightmap.Biome.Mistlands } }
        };

        /// <summary>
        /// With BiomeCamo 0.3 in a Meadows area and ArmorCamo 0.4 with two matching pieces, the sum
        /// is 0.3 + 0.4 × 0.5 = 0.5. The clamp only matters when the configured weights add up to
        /// more than 1.
        /// </summary>
        public static float GetCamoFactor(Player p)
        {
            var cfg = ShadowsOfMidgardConfig.Active;
            if (p == null || cfg == null || !cfg.EnableCamoSystem)
                return 0f;

            float c = 0f;

            c += BiomeMatch(p, cfg);
            c += ArmorMatch(p, cfg);

            c = Mathf.Clamp01(c);

            if (ShadowsOfMidgardConfig.DebugVision.Value)
                Debug.Log($"[Camo] {p.name}: camo={c:F2}");

            return c;
        }

        // ------------------------------
        // COMPONENT FUNCTIONS
        // ------------------------------

        private static Heightmap.Biome GetPlayerBiome(Player p)
        {
            // The 0.02 passed to GetBiome is a Heightmap argument used as given.
            var hm = Heightmap.FindHeightmap(p.transform.position);
            if (hm != null)
                return hm.GetBiome(p.transform.position, 0.02f, false);
            // None is in neither biome set nor in any armor mapping, so a player with no heightmap
            // under them scores 0 on both terms.
            return Heightmap.Biome.None;
        }

        /// <summary>
        /// Biome camo factor: camo-friendly vs partial.
        /// </summary>
        private static float BiomeMatch(Player p, StealthConfigModel cfg)
        {
            var biome = GetPlayerBiome(p);

            if (CamoFriendlyBiomes.Contains(biome))
                return cfg.BiomeCamo;

            // Mountain gives half the biome weight, so a BiomeCamo of 0.3 yields 0.15. DeepNorth
            // and any other unlisted biome give nothing here, though snow-named armor can still
            // match DeepNorth in ArmorMatch.
            if (PartialCamoBiomes.Contains(biome))
                return cfg.BiomeCamo * 0.5f;

            return 0f;
        }

        /// <summary>
        /// Armor material matching the current biome.
        /// </summary>
        private static float ArmorMatch(Player p, StealthConfigModel cfg)
        {
            var biome = GetPlayerBiome(p);
            float matched = 0f;
            int matchCount = 0;

            var equipped = p.GetInventory().GetEquippedItems();
            for (int i = 0; i < equipped.Count; i++)
            {
                // Only items whose armor profile carries the camo tag are examined. Untagged gear
                // never counts, whatever its name.
                var armor = ArmorProfileSystem.GetProfile(equipped[i]);
                if (armor != null && armor.HasCamoTag)
                {
                    // Check if armor shares traits with this biome
                    var armorName = equipped[i].m_shared?.m_name?.ToLowerInvariant() ?? "";
                    
                    bool matchesBiome = false;
                    // An item matches when its lowercased shared name contains a material key and
                    // that key's biome set includes the current biome. The break makes each item
                    // count at most once, even if its name contains several keys.
                    foreach (KeyValuePair<string, HashSet<Heightmap.Biome>> entry in ArmorBiomeMap)
                    {
                        if (armorName.Contains(entry.Key) && entry.Value.Contains(biome))
                        {
                            matchesBiome = true;
                            break;
                        }
                    }

                    if (matchesBiome)
                        matchCount++;
                }
            }

            if (matchCount > 0)
                matched = cfg.ArmorCamo * Mathf.Min(1f, matchCount / 4f); // Up to 4 pieces matter

            return matched;
        }
    }
}

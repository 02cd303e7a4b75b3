/*
 * UI settings always load; gameplay settings load only when no network is running yet or this
 * instance is the server.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ShadowsOfMidgard;

public static class ConfigManager
{
	public static void Load(ConfigFile file)
	{
		ShadowsOfMidgardConfig.LoadUIConfig(file);

		if (ZNet.instance != null && !ZNet.instance.IsServer())
			return;

		ShadowsOfMidgardConfig.LoadGameplayConfig(file);
	}
}

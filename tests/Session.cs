/*
 * Builds a test world around the mod plug-in. The constructor resets the config file and the
 * awareness data, redirects console output into a log, and loads the plug-in through the
 * chainloader. The helpers then add game objects, colliders, the local player, creatures, items, a
 * sun and the network singletons, and Frames advances the engine loop. Dispose undoes the shared
 * global state, so sessions must not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ShadowsOfMidgard;
using UnityEngine;
using Xunit;
using ModPlugin = ShadowsOfMidgard.ShadowsOfMidgard;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShadowsOfMidgard.Tests;

/// <summary>
/// The plug-in loaded through the stand-in loader, as the game loads it, with a small world built
/// around it; disposing unloads the plug-in and destroys the world.
/// </summary>
public sealed class Session : IDisposable
{
    public const float Dt = 1f / 60f;
    public static string ConfigPath => Path.Combine(Paths.ConfigPath, ModPlugin.ModGUID + ".cfg");

    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    private readonly List<GameObject> _world = new List<GameObject>();

    /// <summary>Loads the plug-in; config holds .cfg lines written before the load.</summary>
    public Session(string config = null)
    {
        // The old config is deleted first, so without config text the plug-in starts from whatever
        // it creates on load.
        Directory.CreateDirectory(Paths.ConfigPath);
        File.Delete(ConfigPath);
        if (config != null) File.WriteAllText(ConfigPath, config);
        AwarenessSystem.ClearAll();
        // Console output is captured from this point, including the plug-in's load, and can be
        // read through Log.
        Console.SetOut(_log);
        // Single throws unless the assembly yields exactly one plug-in.
        Plugin = (ModPlugin)Chainloader.LoadPlugins(typeof(ModPlugin).Assembly).Single();
    }

    public ModPlugin Plugin { get; }
    public string Log => _log.ToString();

    /// <summary>A host session (or a client one): ZNet and ZRoutedRpc, as the game starts them.</summary>
    public void StartNetwork(bool server = true, long peer = 1, long serverPeer = 1)
    {
        var net = Add("ZNet", Vector3.zero).AddComponent<ZNet>();
        net.m_isServer = server;
        net.m_peerID = peer;
        new ZRoutedRpc(peer, serverPeer);
    }

    public GameObject Add(string name, Vector3 position, string layer = "Default")
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.position = position;
        _world.Add(go);
        return go;
    }

    public GameObject AddCollider(string name, Vector3 position, float radius, string layer = "Default")
    {
        var go = Add(name, position, layer);
        // The collider's radius is set to the radius given here.
        go.AddComponent<Collider>().radius = radius;
        return go;
    }

    public Player AddPlayer(Vector3 position)
    {
        var go = Add("Player", position, "character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Collider>();
        // The new player becomes the local player, replacing any earlier one.
        Player.m_localPlayer = go.AddComponent<Player>();
        return Player.m_localPlayer;
    }

    public static ItemDrop.ItemData Item(string name, float armor) =>
        new ItemDrop.ItemData { m_equipped = true, m_shared = { m_name = name, m_armor = armor } };

    public static void Equip(Player player, string item, float armor) => player.GetInventory().m_items.Add(Item(item, armor));

    /// <summary>A creature at position facing the given point.</summary>
    public MonsterAI AddCreature(Vector3 position, Vector3 facing, string name = "Greyling")
    {
        var go = Add(name, position, "character");
        // The creature looks along the normalised direction from its position to the facing point.
        go.transform.forward = (facing - position).normalized;
        go.AddComponent<ZNetView>();
        go.AddComponent<Collider>();
        go.AddComponent<Humanoid>();
        return go.AddComponent<MonsterAI>();
    }

    /// <summary>A sun of the given intensity shining straight down.</summary>
    public void SetSun(float intensity)
    {
        var sun = Add("Sun", Vector3.zero).AddComponent<Light>();
        sun.intensity = intensity;
        sun.transform.forward = Vector3.down;
        RenderSettings.sun = sun;
    }

    public void Frames(int count)
    {
        // Each frame advances the loop by a fixed 1/60 s.
        for (int i = 0; i < count; i++) EngineLoop.Step(Dt);
    }

    public void Dispose()
    {
        // The plug-in's manager object is destroyed first, then every object this session added.
        // After that the sun, the RPC instance, the awareness data and the console are reset, so
        // the next session starts clean.
        if (Chainloader.ManagerObject) UnityEngine.Object.Destroy(Chainloader.ManagerObject);
        foreach (var go in _world) UnityEngine.Object.Destroy(go);
        RenderSettings.sun = null;
        ZRoutedRpc.instance = null;
        AwarenessSystem.ClearAll();
        Console.SetOut(_console);
    }
}

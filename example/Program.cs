// The loader's and the game's part, played with the stand-ins in stubs/: loads the plug-in, starts a
// single-player session, drives the frame loop through three phases and unloads the plug-in.
// All stealth logic stays in src/.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using ShadowsOfMidgard;
using UnityEngine;
using UnityEngine.UI;
using ModPlugin = ShadowsOfMidgard.ShadowsOfMidgard;

// 1. The loader loads the plug-in at start-up, before any network exists.
var plugin = Chainloader.LoadPlugins(typeof(ModPlugin).Assembly).Single();

// 2. A single-player session: this process hosts.
var net = new GameObject("ZNet").AddComponent<ZNet>();
new ZRoutedRpc(net.m_peerID, net.m_peerID);
new GameObject("EnvMan").AddComponent<EnvMan>();
var sun = new GameObject("Sun").AddComponent<Light>();
sun.transform.forward = Vector3.down;
RenderSettings.sun = sun;
var ground = new GameObject("Heightmap").AddComponent<Heightmap>();
ground.m_width = 200f;

var player = Spawn<Player>("Player", Vector3.zero, Vector3.forward);
Player.m_localPlayer = player;
foreach (var (item, armor) in new[] { ("Leather tunic", 10f), ("Bronze helmet", 20f), ("Forest cape", 4f) })
    player.GetInventory().m_items.Add(new ItemDrop.ItemData { m_equipped = true, m_shared = { m_name = item, m_armor = armor } });

var creature = Spawn<Humanoid>("Raider", new Vector3(0f, 0f, 25f), Vector3.back);
var ai = creature.gameObject.AddComponent<MonsterAI>();
Spawn<Humanoid>("Scout", new Vector3(3f, 0f, 26f), Vector3.back).gameObject.AddComponent<MonsterAI>();
var bush = new GameObject("Bush") { layer = LayerMask.NameToLayer("vegetation") };
bush.AddComponent<Collider>().radius = 1.2f;

// 3. The frame loop at 60 frames a second.
const int Fps = 60;
Run("a night, crouched in the bush", 5, frame =>
{
    sun.intensity = 0.05f;
    player.m_crouching = true;
});
Run("b day, running at it", 6, frame =>
{
    sun.intensity = 1f;
    player.m_crouching = false;
    player.m_running = true;
    Vector3 toCreature = creature.transform.position - player.transform.position;
    player.SetMoveDir(toCreature.magnitude > 2.5f ? toCreature.normalized : Vector3.zero);
});
Run("c striking it", 5, frame =>
{
    player.SetMoveDir(Vector3.zero);
    if (frame % Fps == 0 && frame < 3 * Fps) creature.Damage(new HitData { m_damage = 30f, m_attacker = player });
});

// 4. Unloading: sync shutdown and patches removed.
UnityEngine.Object.Destroy(plugin.gameObject);
return 0;

// Runs a phase's frames, doing its part before each one, and prints a line each second.
void Run(string phase, int seconds, Action<int> eachFrame)
{
    for (int second = 0; second < seconds; second++)
    {
        for (int frame = 0; frame < Fps; frame++)
        {
            eachFrame(second * Fps + frame);
            EngineLoop.Step(1f / Fps);
        }

        var data = AwarenessSystem.GetData(creature);
        string line = $"[{phase}] dist {Vector3.Distance(player.transform.position, creature.transform.position),5:F1} m"
            + $" | vis {VisibilitySystem.GetVisibility(player):F2} | noise {NoiseSystem.GetNoise(player):F2}"
            + $" | det {data.DetectionLevel:F2} {data.CurrentState,-10} | alerted {ai.IsAlerted(),-5} | senses {ai.CanSenseTarget(player),-5}"
            + $" | action {data.CurrentAction,-16} | attacks {creature.m_attackCount} | health {creature.GetHealth():F0}";
        if (ShadowsOfMidgardConfig.DebugVision.Value)
            line += $" | gem {UnityEngine.Object.FindAnyObjectByType<StealthGem>().GetComponent<Image>().color}"
                + $" | meter {GameObject.Find("NoiseFill").GetComponent<Image>().rectTransform.sizeDelta.x:F1} px";
        Console.WriteLine(line);
    }
}

static T Spawn<T>(string name, Vector3 position, Vector3 facing) where T : Character
{
    var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
    go.transform.position = position;
    go.transform.forward = facing;
    go.AddComponent<ZNetView>();
    go.AddComponent<Collider>();
    return go.AddComponent<T>();
}

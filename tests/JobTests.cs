/*
 * Drives the plug-in end to end through Session, which loads it, writes and reads its config file,
 * starts the network and steps engine frames. Each test sets up the state it needs, runs frames,
 * and reads the results back through the game's own calls. Awareness is read or forced through
 * AwarenessSystem.GetData. Many tests set AwarenessData fields by hand to skip the build-up and
 * check one rule on its own. Every Session is wrapped in using, so it is disposed when its block
 * ends.
 */
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace ShadowsOfMidgard.Tests;

/// <summary>One short test for each job, through the plug-in as the loader and the game join it.</summary>
public class JobTests
{
    /// <summary>
    /// GetData is keyed by the Character component, so the helper fetches that from the MonsterAI's
    /// GameObject.
    /// </summary>
    private static AwarenessData Awareness(MonsterAI ai) => AwarenessSystem.GetData(ai.GetComponent<Character>());

    /// <summary>
    /// Points the creature at the player through the player's ZDO uid, and every test that uses
    /// this helper starts the network first.
    /// </summary>
    private static void Target(MonsterAI ai, Player player) => ai.SetTargetInfo(player.GetComponent<ZNetView>().GetZDO().m_uid);

    [Fact]
    public void Load_WritesEverySectionAndForgesAllPatches()
    {
        // A session with no config text gets a freshly written file, so every section must appear,
        // and the saga must report eight patches applied and none failed.
        using (var session = new Session())
        {
            var cfg = File.ReadAllText(Session.ConfigPath);
            foreach (var section in new[] { "UI", "Systems", "StealthBrain", "Visibility", "Noise", "Hiding", "Camo", "Awareness", "DetectionRange", "Debug" })
                Assert.Contains($"[{section}]", cfg);
            Assert.Contains("Forged: 8  |  Shattered: 0", session.Log);
        }

        // With ShowPatchSaga off, the saga is replaced by a one-line summary with the same counts.
        using (var quiet = new Session("[Debug]\nShowPatchSaga = false\n"))
        {
            Assert.Contains("Patch results: 8 succeeded, 0 failed", quiet.Log);
            Assert.DoesNotContain("Saga of the Patches", quiet.Log);
        }
    }

    [Fact]
    public void Settings_AreReadFromTheFileClampedAndSwitchSystemsOff()
    {
        using var session = new Session("[DetectionRange]\nMaxVisualRange = 500\n[StealthBrain]\nSuspicionGain = NaN\n[Systems]\nEnableNoiseSystem = false\n");
        var cfg = ShadowsOfMidgardConfig.Active;
        // The file's 500 is expected back as 100 and the NaN as 0, so the loader caps the range at
        // 100 and turns an unreadable number into 0.
        Assert.Equal(100f, cfg.MaxVisualRange);
        Assert.Equal(0f, cfg.SuspicionGain);

        // Running in iron mail would make noise, so a reading of exactly 0 after a frame shows
        // that the switched-off noise system never ran.
        var player = session.AddPlayer(Vector3.zero);
        Session.Equip(player, "Iron mail", 40f);
        player.m_running = true;
        player.SetMoveDir(Vector3.forward);
        session.Frames(1);
        Assert.Equal(0f, NoiseSystem.GetNoise(player));
    }

    [Fact]
    public void Sensing_FollowsCoverLightConeWallsAndAlertness()
    {
        using var session = new Session();
        session.StartNetwork();
        // A dim sun, a crouch and a bush of radius 1.2 around the player together keep a creature
        // ten units away from sensing them.
        session.SetSun(0.05f);
        var player = session.AddPlayer(Vector3.zero);
        session.AddCollider("Bush", Vector3.zero, 1.2f);
        var ai = session.AddCreature(new Vector3(0f, 0f, 10f), new Vector3(0f, 0f, 20f));
        player.m_crouching = true;
        session.Frames(1);
        Assert.False(ai.CanSenseTarget(player));

        // Full sun, a running player three units away, and the creature turned toward the origin
        // let it sense the player within one frame.
        RenderSettings.sun.intensity = 1f;
        ai.transform.forward = Vector3.back;
        player.m_crouching = false;
        player.m_running = true;
        player.transform.position = new Vector3(0f, 0f, 3f);
        player.SetMoveDir(Vector3.forward);
        session.Frames(1);
        Assert.True(ai.CanSenseTarget(player));

        // With the player standing still, the wall of radius 1 at z 6.5 sits between the creature
        // at z 10 and the player at z 3, so the creature stays Unaware.
        player.SetMoveDir(Vector3.zero);
        session.AddCollider("Wall", new Vector3(0f, 1f, 6.5f), 1f);
        session.Frames(1);
        Assert.Equal(VanillaAlertness.Unaware, Awareness(ai).CurrentState);
        Assert.False(ai.CanSenseTarget(player));

        // Once Alerted, the creature senses the player even behind the wall, so alertness
        // overrides the checks that failed just above.
        Awareness(ai).CurrentState = VanillaAlertness.Alerted;
        Assert.True(ai.CanSenseTarget(player));
    }

    [Fact]
    public void Awareness_RisesThroughTheStatesThenDecaysAndGivesUp()
    {
        // A DetectionDecay of 0.1 and a GiveUpTime of 3 make the decay and the give-up in the
        // second half reachable within a few hundred frames.
        using var session = new Session("[StealthBrain]\nDetectionDecay = 0.1\nGiveUpTime = 3\n");
        session.StartNetwork();
        session.SetSun(1f);
        var player = session.AddPlayer(Vector3.zero);
        var ai = session.AddCreature(new Vector3(0f, 0f, 10f), Vector3.zero);
        // A run speed of 0 keeps the creature in place, so the player stays ten units away.
        ai.GetComponent<Character>().m_runSpeed = 0f;
        var data = Awareness(ai);

        var risen = new System.Collections.Generic.List<VanillaAlertness>();
        // Records each state the first time it is seen; the loop stops at Engaged or after 60
        // frames, and the assert below needs all four states in order, none skipped.
        for (int frame = 0; frame < 60 && data.CurrentState != VanillaAlertness.Engaged; frame++)
        {
            session.Frames(1);
            if (!risen.Contains(data.CurrentState)) risen.Add(data.CurrentState);
            // On every frame, IsAlerted must agree with the awareness state: true from Alerted
            // upward, false below it.
            Assert.Equal(data.CurrentState >= VanillaAlertness.Alerted, ai.IsAlerted());
        }
        Assert.Equal(new[] { VanillaAlertness.Unaware, VanillaAlertness.Suspicious, VanillaAlertness.Alerted, VanillaAlertness.Engaged }, risen);
        Assert.Same(player, ai.GetTargetCreature());

        // The player moves 200 units behind the creature and out of sight. The target is kept
        // through 170 frames but dropped within 20 more, which brackets where the GiveUpTime of 3
        // runs out under Session's frame step.
        player.transform.position = new Vector3(0f, 0f, -200f);
        session.Frames(170);
        Assert.Same(player, ai.GetTargetCreature());
        Assert.Equal(VanillaAlertness.Engaged, data.CurrentState);
        // Detection falls below EngagedThreshold while the state still reads Engaged, so a falling
        // level alone does not leave Engaged at once.
        Assert.True(data.DetectionLevel < ShadowsOfMidgardConfig.Active.EngagedThreshold);
        session.Frames(20);
        Assert.Null(ai.GetTargetCreature());

        // After 600 more frames, decay has carried the creature all the way back to Unaware, and
        // IsAlerted turns false with it.
        session.Frames(600);
        Assert.Equal(VanillaAlertness.Unaware, data.CurrentState);
        Assert.False(ai.IsAlerted());
    }

    [Fact]
    public void Behaviour_SuspiciousCreaturesInvestigateAndWoundedOnesFlee()
    {
        using var session = new Session();
        session.StartNetwork();
        session.SetSun(1f);
        var player = session.AddPlayer(Vector3.zero);

        // The prowler is made Suspicious at detection 0.35, with a last known position ten units
        // along +z from where it stands.
        var prowler = session.AddCreature(new Vector3(50f, 0f, 0f), new Vector3(60f, 0f, 0f));
        var prowlerBody = prowler.GetComponent<Character>();
        Target(prowler, player);
        var suspicion = Awareness(prowler);
        suspicion.CurrentState = VanillaAlertness.Suspicious;
        suspicion.DetectionLevel = 0.35f;
        suspicion.LastKnownPosition = new Vector3(50f, 0f, 10f);

        // At 20 health and Engaged against a player five units away, this creature should flee
        // rather than fight.
        var wounded = session.AddCreature(new Vector3(0f, 0f, 5f), Vector3.zero);
        var woundedBody = wounded.GetComponent<Character>();
        woundedBody.m_health = 20f;
        Target(wounded, player);
        Awareness(wounded).CurrentState = VanillaAlertness.Engaged;
        Awareness(wounded).DetectionLevel = 1f;

        session.Frames(30);
        Assert.Equal(VanillaAlertness.Suspicious, suspicion.CurrentState);
        // The offset (0, 0, 10) to the last known position points along +z, so the expected
        // velocity is +z at 0.3 times walk speed; a z above 0.2 confirms that it actually moved.
        Assert.Equal(0f, Vector3.Distance(prowlerBody.GetVelocity(), Vector3.forward * 0.3f * prowlerBody.m_walkSpeed), 3);
        Assert.True(prowlerBody.transform.position.z > 0.2f);

        // A move input of length 2 still comes out at magnitude 0.3, so SetMoveDir itself caps
        // speed while the creature is Suspicious.
        prowlerBody.SetMoveDir(Vector3.forward * 2f);
        Assert.Equal(0.3f, prowlerBody.m_moveDir.magnitude, 3);

        // Fleeing from the player at the origin means full run speed along +z, taking it past z 7
        // from its start at 5 within 30 frames.
        Assert.True(woundedBody.m_running);
        Assert.Equal(0f, Vector3.Distance(woundedBody.GetVelocity(), Vector3.forward * woundedBody.m_runSpeed), 3);
        Assert.True(woundedBody.transform.position.z > 7f);
    }

    [Fact]
    public void CombatGate_RefusesBelowAlertedWhileFleeingAndWithinTheCooldown()
    {
        using var session = new Session();
        session.StartNetwork();
        session.SetSun(1f);
        var player = session.AddPlayer(Vector3.zero);
        var ai = session.AddCreature(new Vector3(0f, 0f, 5f), Vector3.zero);
        var body = ai.GetComponent<Humanoid>();
        body.m_runSpeed = 0f;
        Target(ai, player);
        var data = Awareness(ai);

        // A fresh creature is Unaware, so even its first attack is refused.
        Assert.False(body.StartAttack(player, false));

        data.CurrentState = VanillaAlertness.Engaged;
        data.DetectionLevel = 1f;
        data.CurrentFleeReason = FleeReason.HealthCritical;
        // Even when fully Engaged, a HealthCritical flee reason blocks the attack.
        Assert.False(body.StartAttack(player, false));

        data.CurrentFleeReason = FleeReason.None;
        // With the flee cleared, the first attack passes and a second one straight after is
        // refused by the cooldown.
        Assert.True(body.StartAttack(player, false));
        Assert.False(body.StartAttack(player, false));

        // The attack is still refused after 85 frames but allowed after 95, so the cooldown ends
        // between the two under Session's frame step.
        session.Frames(85);
        Assert.False(body.StartAttack(player, false));
        session.Frames(10);
        Assert.True(body.StartAttack(player, false));
    }

    [Fact]
    public void Damage_EngagesTheCreatureTowardItsAttacker()
    {
        using var session = new Session();
        session.StartNetwork();
        session.SetSun(1f);
        var player = session.AddPlayer(new Vector3(0f, 0f, 3f));
        var ai = session.AddCreature(Vector3.zero, player.transform.position);

        // A hit that names an attacker must engage the creature within one frame, at detection 0.8
        // or more, with the attacker's spot, (0, 0, 3), as the last known position.
        ai.GetComponent<Character>().Damage(new HitData { m_damage = 10f, m_attacker = player });
        session.Frames(1);

        var data = Awareness(ai);
        Assert.Equal(VanillaAlertness.Engaged, data.CurrentState);
        Assert.True(data.DetectionLevel >= 0.8f);
        Assert.Equal(player.transform.position, data.LastKnownPosition);
    }

    [Fact]
    public void PackCall_AlertsAwakeAlliesAndLeavesSleepersAlone()
    {
        using var session = new Session();
        session.StartNetwork();
        session.SetSun(1f);
        var player = session.AddPlayer(Vector3.zero);
        // The caller is Engaged eight units from the player, and the ally and the sleeper each
        // stand about 3.6 units from it (3 across and 2 along).
        var caller = session.AddCreature(new Vector3(0f, 0f, 8f), Vector3.zero);
        Target(caller, player);
        Awareness(caller).CurrentState = VanillaAlertness.Engaged;
        Awareness(caller).DetectionLevel = 1f;
        var ally = session.AddCreature(new Vector3(3f, 0f, 10f), new Vector3(3f, 0f, 20f));
        var sleeper = session.AddCreature(new Vector3(-3f, 0f, 10f), new Vector3(-3f, 0f, 20f));
        sleeper.m_sleeping = true;

        // One frame is enough for the call: the awake ally turns Alerted and targets the player,
        // while the sleeper stays Unaware with no target.
        session.Frames(1);

        Assert.Equal(VanillaAlertness.Alerted, Awareness(ally).CurrentState);
        Assert.Same(player, ally.GetTargetCreature());
        Assert.Equal(VanillaAlertness.Unaware, Awareness(sleeper).CurrentState);
        Assert.Null(sleeper.GetTargetCreature());
    }

    [Fact]
    public void Hud_ShowsTheHighestAlertnessAndSavesDraggedPositions()
    {
        using var session = new Session("[Debug]\nEnableVisionDebug = true\n");
        session.AddPlayer(Vector3.zero);
        var calm = session.Add("Calm", Vector3.zero).AddComponent<Humanoid>();
        var wary = session.Add("Wary", Vector3.zero).AddComponent<Humanoid>();
        // The gem shows the most alert creature: one Suspicious creature gives yellow, and once
        // another is Alerted, the colour turns red.
        AwarenessSystem.GetData(calm).CurrentState = VanillaAlertness.Suspicious;
        session.Frames(1);

        var gem = Object.FindAnyObjectByType<StealthGem>();
        Assert.True(gem.gameObject.activeSelf);
        Assert.True(Object.FindAnyObjectByType<NoiseMeter>().gameObject.activeSelf);
        Assert.Equal(Color.yellow, gem.GetComponent<Image>().color);

        AwarenessSystem.GetData(wary).CurrentState = VanillaAlertness.Alerted;
        session.Frames(1);
        Assert.Equal(Color.red, gem.GetComponent<Image>().color);

        var drag = new PointerEventData { delta = new Vector2(10f, -5f) };
        gem.OnDrag(drag);
        gem.OnEndDrag(drag);
        // The file is read back from disk, so OnEndDrag itself must save the dragged position, not
        // just change it in memory.
        var saved = File.ReadAllText(Session.ConfigPath);
        Assert.Contains("EyePosX = 90", saved);
        Assert.Contains("EyePosY = 75", saved);
    }

    [Fact]
    public void ConfigSync_HostBroadcastsEverySettingAndClientsApplyOnlyTheServers()
    {
        using (var host = new Session())
        {
            // Nothing is registered until the network is started and a frame has run.
            Assert.False(ConfigSync.IsRegistered);
            host.StartNetwork();
            host.Frames(1);
            Assert.True(ConfigSync.IsRegistered);
            Assert.Contains("ConfigSync: broadcasted authoritative gameplay config", host.Log);

            string payload = null;
            // Captures the host's reply: a request routed from peer 2 must come back with a name=
            // entry for every public field of StealthConfigModel.
            ZRoutedRpc.instance.Register<string>("SOM_ConfigResponse", (sender, sent) => payload = sent);
            ZRoutedRpc.instance.HandleRoutedRPC(2, "SOM_RequestConfig", "");
            foreach (var field in typeof(StealthConfigModel).GetFields())
                Assert.Contains(field.Name + "=", payload);
        }

        using (var client = new Session())
        {
            // As a client whose server is peer 1, only replies sent by peer 1 may change its
            // settings.
            client.StartNetwork(server: false, peer: 2, serverPeer: 1);
            client.Frames(1);
            var cfg = ShadowsOfMidgardConfig.Active;
            // Peer 3 is not the server, so its range of 12 is dropped, and the empty reply from
            // peer 1 changes nothing, leaving 40.
            ZRoutedRpc.instance.HandleRoutedRPC(3, "SOM_ConfigResponse", "MaxVisualRange=12;");
            ZRoutedRpc.instance.HandleRoutedRPC(1, "SOM_ConfigResponse", "");
            Assert.Equal(40f, cfg.MaxVisualRange);

            // A reply from the server applies each entry, and EnableCamoSystem=0 reads as false.
            ZRoutedRpc.instance.HandleRoutedRPC(1, "SOM_ConfigResponse", "MaxVisualRange=12;EnableCamoSystem=0;");
            Assert.Equal(12f, cfg.MaxVisualRange);
            Assert.False(cfg.EnableCamoSystem);
        }
    }

    [Fact]
    public void Unload_RemovesThePatches()
    {
        using var session = new Session();
        session.StartNetwork();
        var ai = session.AddCreature(Vector3.zero, Vector3.forward);
        Awareness(ai).CurrentState = VanillaAlertness.Engaged;
        Assert.True(ai.IsAlerted());

        // Destroying the plug-in's GameObject runs its OnDestroy at once in this engine, and that
        // must remove the patches, so IsAlerted no longer reflects the forced Engaged state.
        Object.Destroy(session.Plugin.gameObject);
        Assert.False(ai.IsAlerted());
        Assert.Contains("unpatched", session.Log);
    }
}

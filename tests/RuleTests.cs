/*
 * Checks the plug-in's rule values against fixed numbers. Each test builds a small world through
 * Session, changes one input at a time (items, biome, sun, colliders, movement, crouch, weather)
 * and reads the system's result after every change. The awareness test instead sets a creature's
 * state and detection level by hand and runs one engine step.
 */
using UnityEngine;
using Xunit;

namespace ShadowsOfMidgard.Tests;

/// <summary>The rules the jobs rest on: armour, camouflage, the visibility, noise and hiding sums,
/// and the awareness thresholds.</summary>
public class RuleTests
{
    /// <summary>
    /// Weight bands as pinned here: 12 is Light, 12.5 and 28 are Medium, and 28.5 is Heavy, so each
    /// band's upper bound is inclusive.
    /// </summary>
    [Fact]
    public void ArmorProfiles_ReadMaterialWeightAndCamoFromTheItem()
    {
        Assert.Equal(ArmorMaterial.Metal, ArmorProfileSystem.GetProfile(Session.Item("Rule bronze greaves", 5f)).Material);
        Assert.Equal(ArmorMaterial.Leather, ArmorProfileSystem.GetProfile(Session.Item("Rule deer hide cap", 5f)).Material);
        Assert.Equal(ArmorMaterial.Cloth, ArmorProfileSystem.GetProfile(Session.Item("Rule linen shirt", 5f)).Material);

        Assert.Equal(ArmorWeight.Light, ArmorProfileSystem.GetProfile(Session.Item("Rule weight 12", 12f)).Weight);
        Assert.Equal(ArmorWeight.Medium, ArmorProfileSystem.GetProfile(Session.Item("Rule weight 12.5", 12.5f)).Weight);
        Assert.Equal(ArmorWeight.Medium, ArmorProfileSystem.GetProfile(Session.Item("Rule weight 28", 28f)).Weight);
        Assert.Equal(ArmorWeight.Heavy, ArmorProfileSystem.GetProfile(Session.Item("Rule weight 28.5", 28.5f)).Weight);

        Assert.True(ArmorProfileSystem.GetProfile(Session.Item("Rule ghillie hood", 5f)).HasCamoTag);
        Assert.False(ArmorProfileSystem.GetProfile(Session.Item("Rule snow boots", 5f)).HasCamoTag);

        // Profiles are kept by item name. The second lookup, at armour 40, returns the very object
        // built at armour 5, so its weight stays Light.
        var first = ArmorProfileSystem.GetProfile(Session.Item("Rule shared name", 5f));
        Assert.Same(first, ArmorProfileSystem.GetProfile(Session.Item("Rule shared name", 40f)));
        Assert.Equal(ArmorWeight.Light, first.Weight);
    }

    [Fact]
    public void ArmorSums_AddPerItemAndClampToOne()
    {
        using var session = new Session();
        var player = session.AddPlayer(Vector3.zero);
        // Linen at 10 and leather at 20 give 0.35 for both the stealth penalty and the armour
        // noise. The two iron pieces at 30 would push both sums past 1, and both come back as
        // exactly 1.
        Session.Equip(player, "Rule sum linen", 10f);
        Session.Equip(player, "Rule sum leather", 20f);
        Assert.Equal(0.35f, ArmorUtils.GetTotalStealthPenalty(player), 4);
        Assert.Equal(0.35f, ArmorUtils.GetTotalArmorNoise(player), 4);

        Session.Equip(player, "Rule sum iron helm", 30f);
        Session.Equip(player, "Rule sum iron mail", 30f);
        Assert.Equal(1f, ArmorUtils.GetTotalStealthPenalty(player));
        Assert.Equal(1f, ArmorUtils.GetTotalArmorNoise(player));
    }

    [Fact]
    public void Camo_ComesFromTheBiomeAndMatchingTaggedArmor()
    {
        using var session = new Session();
        var player = session.AddPlayer(Vector3.zero);
        var ground = session.Add("Ground", Vector3.zero).AddComponent<Heightmap>();
        // The ground heightmap at the origin, with its default biome, gives 0.15. Mountain gives
        // 0.075.
        Assert.Equal(0.15f, CamoSystem.GetCamoFactor(player), 4);

        ground.m_biome = Heightmap.Biome.Mountain;
        Assert.Equal(0.075f, CamoSystem.GetCamoFactor(player), 4);

        // Both tagged items leave Mountain at 0.075. The pair lifts BlackForest to 0.175.
        Session.Equip(player, "Rule forest cape", 4f);
        Session.Equip(player, "Rule snow cloak", 4f);
        Assert.Equal(0.075f, CamoSystem.GetCamoFactor(player), 4);

        ground.m_biome = Heightmap.Biome.BlackForest;
        Assert.Equal(0.175f, CamoSystem.GetCamoFactor(player), 4);

        // At x = 100 the player is no longer over this ground, and the factor is 0.
        player.transform.position = new Vector3(100f, 0f, 0f);
        Assert.Equal(0f, CamoSystem.GetCamoFactor(player));
    }

    [Fact]
    public void Visibility_SumsLightShadeGrassWeatherMovementAndArmor()
    {
        using var session = new Session();
        var player = session.AddPlayer(Vector3.zero);
        // With no sun set, visibility is 0.325. A straight-down sun at intensity 1 raises it to
        // 0.5.
        Assert.Equal(0.325f, VisibilitySystem.GetVisibility(player), 4);

        session.SetSun(1f);
        Assert.Equal(0.5f, VisibilitySystem.GetVisibility(player), 4);

        Session.Equip(player, "Rule vis leather", 20f);
        // A frame is stepped after setting the move direction so movement is picked up. Walking
        // while in leather at 20 brings the sum to exactly 1.
        player.m_walkSpeed = 3.5f;
        player.SetMoveDir(Vector3.forward);
        session.Frames(1);
        Assert.Equal(1f, VisibilitySystem.GetVisibility(player));

        player.SetMoveDir(Vector3.zero);
        session.Frames(1);
        // A roof collider 5 units overhead and tall grass at the player's feet each subtract from
        // the standing total: 0.5 + 0.15 − 0.25 − 0.2 = 0.2.
        session.AddCollider("Roof", player.transform.position + Vector3.up * 5f, 1f);
        session.AddCollider("Tall grass", player.transform.position, 0.5f);
        Assert.Equal(0.5f + 0.15f - 0.25f - 0.2f, VisibilitySystem.GetVisibility(player), 4);

        player.transform.position = new Vector3(50f, 0f, 0f);
        // The same shapes on the vegetation layer give the same 0.2.
        session.AddCollider("Tree", player.transform.position + Vector3.up * 5f, 1f, "vegetation");
        session.AddCollider("Tall grass", player.transform.position, 0.5f, "vegetation");
        Assert.Equal(0.5f + 0.15f - 0.25f - 0.2f, VisibilitySystem.GetVisibility(player), 4);

        // A "Rain" environment takes visibility to 0.
        session.Add("Weather", Vector3.zero).AddComponent<EnvMan>().m_currentEnvironment.m_name = "Rain";
        Assert.Equal(0f, VisibilitySystem.GetVisibility(player));
    }

    [Fact]
    public void Noise_SumsMovementAndArmorLessCrouchAndWeather()
    {
        using var session = new Session();
        var player = session.AddPlayer(Vector3.zero);
        // Iron mail at 30 while walking gives 0.35 + 0.3 = 0.65. Crouching cuts that to 0.05, and
        // "Snow" to 0.
        Session.Equip(player, "Rule noise iron mail", 30f);
        player.m_walkSpeed = 3.5f;
        player.SetMoveDir(Vector3.forward);
        session.Frames(1);
        Assert.Equal(0.35f + 0.3f, NoiseSystem.GetNoise(player), 4);

        player.m_crouching = true;
        Assert.Equal(0.05f, NoiseSystem.GetNoise(player), 4);

        session.Add("Weather", Vector3.zero).AddComponent<EnvMan>().m_currentEnvironment.m_name = "Snow";
        Assert.Equal(0f, NoiseSystem.GetNoise(player));
    }

    [Fact]
    public void Hiding_SumsNearbyBushAndGrassAndCrouch()
    {
        using var session = new Session();
        var player = session.AddPlayer(Vector3.zero);
        // Crouching alone gives 0.15. One bush 1.5 away adds 0.4, for 0.55.
        player.m_crouching = true;
        Assert.Equal(0.15f, HidingSystem.GetHidingFactor(player), 4);

        session.AddCollider("Bush", new Vector3(1.5f, 0f, 0f), 1f);
        Assert.Equal(0.55f, HidingSystem.GetHidingFactor(player), 4);

        // A grass collider and a second bush raise the total to 0.8.
        session.AddCollider("Grass", new Vector3(-1.5f, 0f, 0f), 1f);
        session.AddCollider("Bush", new Vector3(0f, 0f, 1.5f), 1f);
        Assert.Equal(0.8f, HidingSystem.GetHidingFactor(player), 4);

        // Five units south, no collider is counted, and the total is back to 0.15. A bush on the
        // vegetation layer still counts, for 0.55.
        player.transform.position = new Vector3(0f, 0f, -5f);
        Assert.Equal(0.15f, HidingSystem.GetHidingFactor(player), 4);

        session.AddCollider("Bush", player.transform.position, 1f, "vegetation");
        Assert.Equal(0.55f, HidingSystem.GetHidingFactor(player), 4);
    }

    /// <summary>
    /// Rising thresholds: 0.15 gives Suspicious, 0.5 Alerted, and 0.75 Engaged. On the way down,
    /// Engaged holds at 0.3 but drops to Alerted at 0.27. Alerted holds at 0.08 but drops to
    /// Suspicious at 0.07. Suspicious holds at 0.03. Engaged at 0.01 falls straight to Unaware.
    /// </summary>
    [Theory]
    [InlineData(VanillaAlertness.Unaware, 0.14f, VanillaAlertness.Unaware)]
    [InlineData(VanillaAlertness.Unaware, 0.15f, VanillaAlertness.Suspicious)]
    [InlineData(VanillaAlertness.Unaware, 0.5f, VanillaAlertness.Alerted)]
    [InlineData(VanillaAlertness.Suspicious, 0.75f, VanillaAlertness.Engaged)]
    [InlineData(VanillaAlertness.Engaged, 0.3f, VanillaAlertness.Engaged)]
    [InlineData(VanillaAlertness.Engaged, 0.27f, VanillaAlertness.Alerted)]
    [InlineData(VanillaAlertness.Alerted, 0.08f, VanillaAlertness.Alerted)]
    [InlineData(VanillaAlertness.Alerted, 0.07f, VanillaAlertness.Suspicious)]
    [InlineData(VanillaAlertness.Suspicious, 0.03f, VanillaAlertness.Suspicious)]
    [InlineData(VanillaAlertness.Engaged, 0.01f, VanillaAlertness.Unaware)]
    public void States_FollowTheThresholdsWithHysteresisOnTheWayDown(VanillaAlertness from, float detection, VanillaAlertness expected)
    {
        using var session = new Session();
        // The network is started as host. The player stands 200 units behind a creature that faces
        // away, and one step with zero elapsed time applies the thresholds to the state and level
        // set by hand.
        session.StartNetwork();
        session.AddPlayer(new Vector3(0f, 0f, -200f));
        var ai = session.AddCreature(Vector3.zero, Vector3.forward);
        var data = AwarenessSystem.GetData(ai.GetComponent<Character>());
        data.CurrentState = from;
        data.DetectionLevel = detection;

        EngineLoop.Step(0f);

        Assert.Equal(expected, data.CurrentState);
    }
}

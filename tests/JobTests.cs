using System.IO;
using Xunit;

namespace ShadowsOfMidgard.Tests;

/// <summary>One short test for each job, through the plug-in as the loader and the game join it.</summary>
public class JobTests
{
    [Fact]
    public void Load_WritesEverySectionAndForgesAllPatches()
    {
        using (var session = new Session())
        {
            var cfg = File.ReadAllText(Session.ConfigPath);
            foreach (var section in new[] { "UI", "Systems", "StealthBrain", "Visibility", "Noise", "Hiding", "Camo", "Awareness", "DetectionRange", "Debug" })
                Assert.Contains($"[{section}]", cfg);
            Assert.Contains("Forged: 8  |  Shattered: 0", session.Log);
        }

        using (var quiet = new Session("[Debug]\nShowPatchSaga = false\n"))
        {
            Assert.Contains("Patch results: 8 succeeded, 0 failed", quiet.Log);
            Assert.DoesNotContain("Saga of the Patches", quiet.Log);
        }
    }
}

/*
 * Checks what loading leaves behind: a config file with all nine sections and StunCost at 80,
 * patches on the explosion and on the camera's control text and light switch, the load line in the
 * log, and a running controller.
 */
using System.IO;
using HarmonyLib;
using Poltergeist;
using Xunit;

namespace PoltergeistPlus.Tests;

public class LoadTests : Scene
{
    [Fact]
    public void LoadingSavesEverySettingPatchesAndStartsTheController()
    {
        string cfg = File.ReadAllText(Path.Combine(Root, "config", "PoltergeistPlus.cfg"));
        foreach (string section in new[] { "Night Vision", "Audio", "Music", "Controls", "Debug", "Stun", "Turret", "Landmine", "Player" })
            Assert.Contains($"[{section}]", cfg);
        Assert.Contains("StunCost = 80", cfg);

        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Landmine), "SpawnExplosion")).Prefixes);
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(SpectatorCamController), "UpdateControlText")).Postfixes);
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(SpectatorCamController), "SwitchLight")).Postfixes);
        Assert.Contains("[Info] Poltergeist Plus loaded.", Log);

        // Running: its Update has registered the host's message handlers.
        Assert.NotNull(AbilityController.Instance);
        // Receive is true only when a handler takes the name, so this shows the handlers are
        // registered.
        Assert.True(Host.CustomMessagingManager.Receive("PoltergeistPlus_CostRequest", 1, new byte[] { 1 }));
    }
}

/*
 * Checks the ghost camera's controls panel, the LethalConfig registration, the periodic
 * performance log and the debug log. Panel reads the TMP_Text that UpdateControlText fills; the
 * addon's section is appended after the game's keys and rebuilt whenever a header setting changes.
 * Log is the list of lines written by the plugin's logger, so each check either searches it or
 * counts the lines added after a known point.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;

namespace PoltergeistPlus.Tests;

public class PanelAndLogTests : Scene
{
    /// <summary>
    /// The addon's key lines always close the panel, after its header.
    /// </summary>
    private const string Keys = "\nSecondary Interaction; [R]\nTurn on/off Music; [M]\nSwitch Song; [N]";
    private string Panel => Cam.GetComponent<TMP_Text>().text;

    [Fact]
    public void ControlsPanelGetsTheAddonsSectionEachTimeItIsRebuilt()
    {
        Cam.UpdateControlText(); // the panel opens
        // With the default rainbow header, each letter gets its own colour tag.
        Assert.StartsWith("Controls;\nSwitch Light; [LMB]\nInteract; [E]\n\n<color=#FF0000>P</color>", Panel);
        Assert.EndsWith(Keys, Panel);

        // Changing a header setting rebuilds the panel without another UpdateControlText call.
        Cfg.RainbowHeader.Value = false; // rebuilt at once
        Assert.EndsWith("\n\n<color=#FFD91A>Poltergeist Plus Controls;</color>" + Keys, Panel);
        Cfg.HeaderColorText.Value = "cyan";
        Assert.Contains("<color=#00FFFF>Poltergeist Plus", Panel);
        Cfg.HeaderColorText.Value = "not a colour";
        // A colour text that cannot be parsed falls back to the same default gold as the plain
        // header.
        Assert.Contains("<color=#FFD91A>Poltergeist Plus", Panel);

        Reflect.SetField(Cam, "controlsHidden", true);
        Cam.GetComponent<TMP_Text>().text = "";
        Cam.UpdateControlText();
        // With the controls hidden, the rebuild leaves the cleared panel empty instead of
        // appending the addon's section.
        Assert.Equal("", Panel);
    }

    [Fact]
    public void LethalConfigGetsTheDescriptionAndColourFieldsWhereItIsLoaded()
    {
        // The addon was loaded without it.
        Assert.Contains("[Info] LethalConfig is not installed; the normal config menus are used.", Log);

        // LethalConfig is loaded after the addon has started, so Register is called by hand and
        // the manager is read through reflection.
        System.Type manager = Assembly.Load("LethalConfig").GetType("LethalConfig.LethalConfigManager");
        LethalConfigSupport.Register(Cfg); // what Plugin.Start does
        Assert.StartsWith("Poltergeist Plus:", (string)manager.GetProperty("ModDescription").GetValue(null));
        var items = ((IList)manager.GetField("Items").GetValue(null)).Cast<object>();
        // Only the two colour-text entries get items, in this order, and each one is a hex colour
        // field.
        Assert.Equal(new object[] { Cfg.GlowColorText, Cfg.HeaderColorText },
            items.Select(i => i.GetType().GetProperty("BaseConfigEntry").GetValue(i)));
        Assert.All(items, i => Assert.Equal("HexColorInputFieldConfigItem", i.GetType().Name));
    }

    private static string[] PerformanceLines => Log.Where(l => l.StartsWith("[Info] Performance, last 30s")).ToArray();

    [Fact]
    public void PerformanceLogWritesOneLineEachThirtySecondsWhenOn()
    {
        int before = PerformanceLines.Length;
        Frames(1800);
        // With the log setting off, 1800 frames write nothing.
        Assert.Equal(before, PerformanceLines.Length);

        Cfg.LogPerformance.Value = true;
        Cam.SwitchLight();
        Frames(900); // 15 s with night vision on, then 15 s off
        Cam.SwitchLight();
        // The 900 and 910 frames together pass the thirty-second mark once, so exactly one line is
        // added.
        Frames(910);
        Assert.Equal(before + 1, PerformanceLines.Length);
        Assert.EndsWith("Night vision off: 60 fps, on: 60 fps.", PerformanceLines[^1]);
    }

    [Fact]
    public void DebugLogTellsOfAbilitiesOnlyWhenOn()
    {
        var enemy = Spawn<EnemyAI>("Enemy", new Vector3(0f, 0f, 3f), 19, trigger: true);
        Aim(new Vector3(0f, 0f, 3f));
        // The existing lines are counted first, so that only the lines caused by the press are
        // checked.
        int before = Log.Count;
        Press("r");
        Assert.DoesNotContain(Log.Skip(before), l => l.Contains("[debug]"));

        Cfg.ShowDebugLogs.Value = true;
        // Power is refilled so that the second stun can be afforded after the first press used
        // some of it.
        Power = 100f;
        Press("r");
        Assert.Contains($"[Info] [debug] Host: Stun on object {enemy.NetworkObjectId} (value 3); applying it and telling the other players.", Log);
    }
}

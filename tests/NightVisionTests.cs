/*
 * Checks the ghost light's night-vision mode. Switch clicks the light and waits for the change to
 * finish. The tests then read the light's colour and intensity, the one post-processing Volume and
 * its components, the enabled overlay Graphics, the tint on world lights, and the one-shot sounds.
 * Each helper looks its object up again every time it is read, so every assertion sees the current
 * state. A settings change is expected to take effect within one frame.
 */
using System.Linq;
using Poltergeist;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Xunit;

namespace PoltergeistPlus.Tests;

public class NightVisionTests : Scene
{
    private readonly Light _lamp;
    /// <summary>
    /// The first AudioSource on GhostAudio records the one-shot sounds that the tests inspect.
    /// </summary>
    private static AudioSource Sounds => GhostAudio.Instance.GetComponents<AudioSource>()[0];
    /// <summary>
    /// Single throws unless exactly one Volume exists, so each read also checks that there is only
    /// one.
    /// </summary>
    private static Volume Volume => Object.FindObjectsOfType<Volume>().Single();
    private static T Part<T>() where T : VolumeComponent => Volume.sharedProfile.components.OfType<T>().Single();
    /// <summary>
    /// The names of the enabled overlays are sorted so that creation order does not matter; the
    /// array is empty when every overlay is off.
    /// </summary>
    private static string[] Layers => Object.FindObjectsOfType<Graphic>().Where(g => g.enabled).Select(g => g.name).OrderBy(n => n).ToArray();

    public NightVisionTests()
    {
        _lamp = Make("Lamp", Vector3.zero).AddComponent<Light>();
        // An orange lamp, so that its own colour can be told apart from the tint.
        _lamp.color = new Color(1f, 0.5f, 0f);
        Frames(1);
        // Sounds from the setup frame are cleared so that only sounds caused by Switch are
        // counted.
        Sounds.OneShots.Clear();
    }

    private void Switch()
    {
        Cam.SwitchLight(); // the player clicks
        Frames(20);
    }

    [Fact]
    public void GhostLightTurnsIntoNightVisionAndBack()
    {
        Switch();
        Assert.Equal("9EFF1F", ColorUtility.ToHtmlStringRGB(GhostLight.color));
        var lime = GhostLight.color;
        // These are Rec. 601 luma weights. The intensity must be 5 divided by the tint's luma, so
        // a darker tint gets a stronger light; the check allows 4 decimal places.
        float luma = 0.299f * lime.r + 0.587f * lime.g + 0.114f * lime.b;
        Assert.Equal(5f / luma, GhostLight.intensity, 4);
        Assert.Equal(1f, Volume.weight);
        Assert.True(Volume.enabled);
        Assert.Equal(0.05f, Part<ColorAdjustments>().postExposure.value);
        Assert.Equal(10f, Part<ColorAdjustments>().contrast.value);
        Assert.Equal(0.05f, Part<LiftGammaGain>().gamma.value.w);
        Assert.False(Part<Bloom>().active); // GlowStrength 0
        Assert.Equal(new[] { "Scanlines", "Static", "Vignette" }, Layers); // the wash is too faint to draw
        // World lights take the same tint as the ghost light.
        Assert.Equal(lime, _lamp.color);
        Assert.Equal(("nv_on", 0.6f), (Sounds.OneShots.Single().Clip.name, Sounds.OneShots.Single().VolumeScale));

        Switch();
        Assert.Equal(new Color(1f, 0.5f, 0f), _lamp.color);
        Assert.Equal(0f, Volume.weight);
        Assert.False(Volume.enabled);
        Assert.Empty(Layers);
        Assert.Equal("nv_off", Sounds.OneShots[^1].Clip.name);
    }

    [Fact]
    public void WorldLightsFollowTheNightVisionAndTheirSetting()
    {
        Switch();
        var later = Make("Flashlight", Vector3.zero).AddComponent<Light>();
        // A light made after the switch is tinted only after some frames have passed; 61 frames is
        // enough here.
        Frames(61);
        Assert.Equal(GhostLight.color, later.color);

        Cfg.GlowWorldLights.Value = false;
        Frames(1);
        Assert.Equal(new Color(1f, 0.5f, 0f), _lamp.color);
        // With the setting off, each light gets back the colour it had before the tint, which is
        // white for the light made with default settings.
        Assert.Equal(Color.white, later.color);
    }

    [Fact]
    public void ChangedSettingsRestyleAtOnce()
    {
        // Bloom strength is set before the switch, so Bloom is active as soon as night vision is
        // on.
        Cfg.GlowBloom.Value = 1f;
        Switch();
        Assert.True(Part<Bloom>().active);

        Cfg.GlowColorText.Value = "cyan";
        Frames(1);
        Assert.Equal("00FFFF", ColorUtility.ToHtmlStringRGB(GhostLight.color));
        Assert.Equal(GhostLight.color, _lamp.color);

        // Performance mode removes the overlays and the bloom within one frame, while night vision
        // itself stays on.
        Cfg.PerformanceMode.Value = true;
        Frames(1);
        Assert.Empty(Layers);
        Assert.False(Part<Bloom>().active);
    }

    [Fact]
    public void SoundsOffAndVanillaModeAreRespected()
    {
        Cfg.SoundEffects.Value = false;
        Switch();
        Assert.Empty(Sounds.OneShots);

        // Vanilla mode turns night vision off over the following frames and restores the lamp.
        Patches.vanillaMode = true;
        Frames(20);
        Assert.Equal(0f, Volume.weight);
        Assert.Equal(new Color(1f, 0.5f, 0f), _lamp.color);
    }
}

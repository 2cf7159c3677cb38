using BepInEx.Configuration;
using HarmonyLib;
using Poltergeist;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace PoltergeistPlus;

/*
  A night vision for the ghost's light.

  While Poltergeist's ghost light (on the ghost's camera) is on, the light takes on the night vision
  colour. A priority-10000 global volume adds bloom, exposure and contrast. A screen overlay adds a
  colour wash, a vignette, moving static and scanlines. The world's lights can be tinted as well.
  Optional settings and lookups are guarded, so a missing member only costs that one effect.
*/
internal static class GhostGlow
{
    /// <summary>
    /// Only changes to settings in this section restyle the lights and reload the volume and
    /// overlay parameters.
    /// </summary>
    private const string Section = "Night Vision";
    private static Volume _volume;
    private static VolumeProfile _profile;
    private static Bloom _bloom;
    private static ColorAdjustments _color;
    private static LiftGammaGain _lgg;

    // -- the ghost's eyes: a full-screen wash, a vignette, moving static and scanlines (UI in a
    //    screen-space overlay canvas, so none of it touches the map's image effects)
    private static GameObject _overlayRoot;
    private static Image _wash;
    private static RawImage _vignette;
    private static RawImage _grain;
    private static RawImage _scanlines;
    /// <summary>
    /// -1 never matches a weight, which runs from 0 to 1, so the first UpdateOverlay call is never
    /// skipped.
    /// </summary>
    private static float _overlayShown = -1f;
    private static int _screenHeightUsed = -1;
    private static float _nextGrain;
    private static bool _overlayVisible;
    private const float MinVisibleAlpha = 0.012f; // anything below this just wastes fill-rate

    private static Camera _camera;
    private static Light[] _styledFor;   // the lights last styled
    private static bool _lightsDirty = true;
    private static bool _paramsDirty = true;
    private static Color _appliedColor;
    private static float _nextLightCheck;
    private static bool _warnedLightReset;
    private static float _weight;
    private static bool _volumeEnabled;
    private static bool _worldTinted;
    private static bool _prevActive;

    // the light's on/off state: re-read after Poltergeist's light switch (below) or, if that
    // can't be hooked, every frame
    private static bool _lightStateDirty = true;
    private static bool _lightOn;
    private static bool _wasOn;
    private static bool _polling;
    internal static bool IsOn => _wasOn;

    public static void Init(PluginConfig cfg, ConfigFile file)
    {
        // recolour the ghost's own lights when any of the relevant settings change, not only when
        // the light is switched off and on
        file.SettingChanged += (_, args) =>
        {
            if (args.ChangedSetting.Definition.Section == Section)
            {
                _lightsDirty = true;
                _paramsDirty = true;
            }
        };
    }

    /// <summary>Notice Poltergeist switching its ghost light; without the hook, the state is
    /// polled.</summary>
    public static void Install(Harmony harmony)
    {
        var method = AccessTools.Method(typeof(SpectatorCamController), "SwitchLight");
        // Without the hook, Tick re-reads the light state every frame instead of only after a
        // switch.
        if (method == null)
        {
            _polling = true;
            Plugin.Log.LogWarning("Could not hook Poltergeist's light switch; checking the lights every frame instead.");
            return;
        }
        var postfix = typeof(GhostGlow).GetMethod(nameof(SwitchLightPostfix), BindingFlags.NonPublic | BindingFlags.Static);
        harmony.Patch(method, postfix: new HarmonyMethod(postfix));
    }

    private static void SwitchLightPostfix() => _lightStateDirty = true;

    public static void Tick()
    {
        var cfg = Plugin.ModConfig;
        if (cfg == null) return;
        var camController = SpectatorCamController.instance;
        bool inGame = cfg.GlowEnabled.Value && camController != null && camController.enabled
                      && !PoltergeistBridge.InVanillaMode();

        // re-read the light state whenever the ghost (or the mode) is entered or left
        if (inGame != _prevActive) _lightStateDirty = true;
        if (inGame)
        {
            if (_camera == null) _camera = camController.GetComponent<Camera>();
            Light[] lights = PoltergeistBridge.GetLights(camController);
            if (lights == null)
            {
                _lightOn = false;
            }
            else
            {
                // something else may set the light's colour back; check twice a second, only
                // while our light is on, and re-style it when it has changed
                if (_lightOn && Time.unscaledTime >= _nextLightCheck)
                {
                    _nextLightCheck = Time.unscaledTime + 0.5f;
                    // Only the first light is compared, but any change there restyles them all.
                    // The warning is logged at most once, because the flag is never reset.
                    if (lights.Length > 0 && lights[0] != null && lights[0].color != _appliedColor)
                    {
                        if (!_warnedLightReset)
                        {
                            _warnedLightReset = true;
                            Plugin.Log.LogWarning("The ghost light's color was changed back by something else; re-applying it.");
                        }
                        _lightsDirty = true;
                    }
                }
                // This compares references, so a different array from GetLights is restyled even
                // if it holds the same lights.
                if (_lightsDirty || lights != _styledFor) StyleLights(lights, cfg);

                // Any one enabled light counts as on. While polling, this runs every frame.
                if (_lightStateDirty || _polling)
                {
                    _lightStateDirty = false;
                    _lightOn = false;
                    for (int i = 0; i < lights.Length; i++)
                    {
                        if (lights[i] != null && lights[i].enabled) { _lightOn = true; break; }
                    }
                }
            }
        }
        else
        {
            _lightOn = false;
        }

        bool on = inGame && _lightOn;

        // the world tint follows the night vision and its own setting
        bool tint = on && cfg.GlowWorldLights.Value;
        // tint is true only when lights were found this frame, so StyleLights has run at least
        // once and set _appliedColor. Passing _styledFor keeps the ghost's own lights out of the
        // world tint.
        if (tint != _worldTinted)
        {
            _worldTinted = tint;
            WorldLights.SetActive(tint, _appliedColor, _styledFor);
        }
        else if (_worldTinted)
        {
            WorldLights.Tick();
        }

        // Requiring _prevActive keeps entering or leaving the ghost from logging and playing the
        // sound. Only a switch made while inside does.
        if (inGame && _prevActive && on != _wasOn)
        {
            Plugin.Log.LogInfo("Night vision " + (on ? "on" : "off"));
            if (GhostAudio.Instance != null) GhostAudio.Instance.PlayNightVision(on);
        }
        _prevActive = inGame;
        _wasOn = on;
        // Fade runs first because it sets _overlayVisible for this frame.
        Fade(on);
        if (_overlayVisible) AnimateOverlay();
    }

    /// <summary>Same hue, brightest channel at 100%.</summary>
    private static Color PureColor(Color c)
    {
        // Example: (0.2, 0.5, 0.1) becomes (0.4, 1, 0.2). Black has no hue and gives white.
        float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        return m > 0.0001f ? new Color(c.r / m, c.g / m, c.b / m, 1f) : Color.white;
    }

    private static void StyleLights(Light[] lights, PluginConfig cfg)
    {
        Color endColor = Color.Lerp(Color.white, PureColor(cfg.NightVisionColor), cfg.GlowTint.Value);
        // hold PERCEIVED brightness steady across hues: luma is worth 30% of a red, 59% of a
        // green, 11% of a blue, so a bright-but-green colour could still halve the visible range
        float luma = 0.299f * endColor.r + 0.587f * endColor.g + 0.114f * endColor.b;
        // Example: pure green has luma 0.587, which gives about 1.70 times the intensity. Pure
        // blue (0.114) would need 8.8 and is clamped to 3.5. The lower clamp never dims a colour.
        float hueCompensation = Mathf.Clamp(1f / Mathf.Max(luma, 0.0001f), 1f, 3.5f);
        float intensity = Poltergeist.Poltergeist.Config.LightIntensity.Value * cfg.GlowLightMultiplier.Value * hueCompensation;
        foreach (Light l in lights)
        {
            if (l == null) continue;
            l.color = endColor;
            l.intensity = intensity;
        }
        _appliedColor = endColor;
        _styledFor = lights;
        _lightsDirty = false;
        WorldLights.SetTint(endColor);
    }

    /// <summary>Raise/remove the boost over ~0.25s; the volume is only enabled while it is on or
    /// still has weight.</summary>
    private static void Fade(bool on)
    {
        if (_volume == null)
        {
            // The volume and overlay are built only when night vision first turns on.
            if (!on) return;
            Create(_camera);
        }
        float target = on ? 1f : 0f;
        if (_weight != target)
        {
            // The rate is 4 per second, so a full fade in or out takes 0.25 s.
            _weight = Mathf.MoveTowards(_weight, target, Time.unscaledDeltaTime * 4f);
            _volume.weight = _weight;
        }
        // This must run before UpdateParameters, which clears _paramsDirty. In the other order a
        // settings change would not reach the overlay.
        UpdateOverlay(force: _paramsDirty);
        // The volume stays enabled while the fade-out still has weight.
        bool wantEnabled = on || _weight > 0.001f;
        if (wantEnabled != _volumeEnabled)
        {
            _volume.enabled = wantEnabled;
            _volumeEnabled = wantEnabled;
        }
        // While the volume is off, changed settings stay pending and are applied when it is next
        // enabled.
        if (wantEnabled && _paramsDirty) UpdateParameters();
    }

    /// <summary>A layer in the camera's volume mask (0, "Default", if it's in there), else the
    /// layer of Poltergeist's colour volume, else 0 - never -1 ("Nothing").</summary>
    private static int PickLayer(Camera camera)
    {
        try
        {
            var hd = camera != null ? camera.GetComponent<HDAdditionalCameraData>() : null;
            if (hd != null)
            {
                // HDRP only applies a volume whose layer is in the camera's volume layer mask.
                int mask = hd.volumeLayerMask.value;
                if ((mask & 1) != 0) return 0; // Default
                // Otherwise the lowest set bit wins: a mask of 8 (binary 1000) gives layer 3.
                for (int b = 0; b < 32; b++) if ((mask & (1 << b)) != 0) return b;
            }
        }
        catch { }
        // A failure above falls through to Poltergeist's colour volume, then to 0.
        try
        {
            var colorVol = Poltergeist.Poltergeist.colorVolObject;
            if (colorVol != null) return colorVol.layer;
        }
        catch { }
        return 0;
    }

    private static void Create(Camera camera)
    {
        var go = new GameObject("PoltergeistPlusGlow");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        go.layer = PickLayer(camera);

        _profile = ScriptableObject.CreateInstance<VolumeProfile>();
        _profile.hideFlags = HideFlags.HideAndDontSave;
        // Added without overrides, so nothing takes effect until UpdateParameters or SetOptional
        // overrides a parameter.
        _bloom = _profile.Add<Bloom>(overrides: false);
        _color = _profile.Add<ColorAdjustments>(overrides: false);
        _lgg = _profile.Add<LiftGammaGain>(overrides: false);
        // These fields are looked up by name, so a missing field is skipped. "Quarter" is parsed
        // as an enum value name.
        SetOptional(_bloom, "highQualityFiltering", false);
        SetOptional(_bloom, "highQualityPrefiltering", false);
        SetOptional(_bloom, "resolution", "Quarter");

        _volume = go.AddComponent<Volume>();
        _volume.isGlobal = true;
        _volume.priority = 10000f; // above the game's own volumes
        _volume.sharedProfile = _profile;
        _volume.weight = 0f;
        _weight = 0f;
        _volumeEnabled = true; // components start enabled; Fade takes it from here
        CreateOverlay();
        Plugin.Log.LogInfo($"Night vision created (volume layer {go.layer}).");
        _paramsDirty = true;
    }

    // ------------------------------------------------------------------ the "night vision goggles"

    /// <summary>A full-screen, non-interactive image in the overlay canvas.</summary>
    private static RawImage MakeLayer(string name, Texture2D texture)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.hideFlags = HideFlags.HideAndDontSave;
        go.transform.SetParent(_overlayRoot.transform, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        var layer = go.AddComponent<RawImage>();
        layer.texture = texture;
        layer.raycastTarget = false;
        return layer;
    }

    /// <summary>Dark corners; soft from 45% out so the middle of the screen stays clear.</summary>
    private static Texture2D MakeVignetteTexture()
    {
        const int size = 128;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.HideAndDontSave
        };
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            float u = (x + 0.5f) / size * 2f - 1f, v = (y + 0.5f) / size * 2f - 1f;
            float d = Mathf.Sqrt(u * u + v * v) / 1.4142f; // 0 centre, 1 a corner
            // Alpha is 0 out to d = 0.45 and rises by smoothstep to full at the corners. Example:
            // d = 0.725 gives t = 0.5 and alpha 127.
            float t = Mathf.Clamp01((d - 0.45f) / 0.55f);
            float a = t * t * (3f - 2f * t);
            pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
        }
        tex.SetPixels32(pixels);
        tex.Apply(false, true);
        return tex;
    }

    private static Texture2D MakeGrainTexture()
    {
        const int size = 256;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Point,
            hideFlags = HideFlags.HideAndDontSave
        };
        var pixels = new Color32[size * size];
        for (int i = 0; i < pixels.Length; i++)
        {
            // mostly dark, with the occasional bright speck
            float a = UnityEngine.Random.value;
            // Cubing a uniform value gives a mean alpha of 0.25, and only about 21% of texels
            // exceed half. Example: 0.5 becomes 0.125, alpha 31.
            a = a * a * a;
            pixels[i] = new Color32(255, 255, 255, (byte)(a * 255f));
        }
        tex.SetPixels32(pixels);
        tex.Apply(false, true);
        return tex;
    }

    private static Texture2D MakeScanlineTexture()
    {
        var tex = new Texture2D(1, 4, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Point,
            hideFlags = HideFlags.HideAndDontSave
        };
        // Three rows are clear and one is opaque. With the 4-row repeat and point filtering, this
        // draws one sharp line every 4 screen rows.
        tex.SetPixels32(new Color32[] { new Color32(255, 255, 255, 0), new Color32(255, 255, 255, 0), new Color32(255, 255, 255, 0), new Color32(255, 255, 255, 255) });
        tex.Apply(false, true);
        return tex;
    }

    private static void CreateOverlay()
    {
        _overlayRoot = new GameObject("PoltergeistPlusOverlay");
        UnityEngine.Object.DontDestroyOnLoad(_overlayRoot);
        _overlayRoot.hideFlags = HideFlags.HideAndDontSave;
        var canvas = _overlayRoot.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay; // over the camera image
        canvas.sortingOrder = -1000; // below the game's own overlay canvases

        // the colour wash: one flat colour
        var washGo = new GameObject("Wash", typeof(RectTransform));
        washGo.hideFlags = HideFlags.HideAndDontSave;
        washGo.transform.SetParent(_overlayRoot.transform, false);
        var washRt = (RectTransform)washGo.transform;
        washRt.anchorMin = Vector2.zero;
        washRt.anchorMax = Vector2.one;
        washRt.offsetMin = Vector2.zero;
        washRt.offsetMax = Vector2.zero;
        _wash = washGo.AddComponent<Image>();
        _wash.raycastTarget = false;

        // Children draw in order, so the wash, vignette, static and scanlines stack with the
        // scanlines on top.
        _vignette = MakeLayer("Vignette", MakeVignetteTexture());

        // the static: moving UVs, so it keeps changing
        _grain = MakeLayer("Static", MakeGrainTexture());
        // Its uvRect changes ten times a second. In its own canvas, that rebuilds only the static,
        // not the other layers.
        _grain.gameObject.AddComponent<Canvas>(); // its own sub-canvas

        // scanlines: fixed screen rows, one texel per screen pixel
        _scanlines = MakeLayer("Scanlines", MakeScanlineTexture());

        _overlayRoot.SetActive(false);
        _overlayVisible = false;
    }

    private static void UpdateOverlay(bool force)
    {
        if (_overlayRoot == null) return;
        if (!force && Mathf.Approximately(_weight, _overlayShown)) return;
        _overlayShown = _weight;
        bool display = _weight > 0.001f;
        if (!display)
        {
            if (_overlayRoot.activeSelf) _overlayRoot.SetActive(false);
            _overlayVisible = false;
            return;
        }
        var cfg = Plugin.ModConfig;
        var c = PureColor(cfg.NightVisionColor);
        bool perfMode = cfg.PerformanceMode.Value;
        float washAlpha = _weight * cfg.GlowOverlay.Value;
        // Example at full weight: GlowVignette 0.3 gives 0.6 and reaches 1 at 0.5. GlowGrain 0.4
        // gives 0.2.
        float vignetteAlpha = _weight * Mathf.Clamp01(cfg.GlowVignette.Value * 2f);
        float grainAlpha = _weight * cfg.GlowGrain.Value * 0.5f;
        float scanlinesAlpha = _weight * cfg.GlowScanlines.Value * 0.5f;
        // Layers too faint to see are disabled. In performance mode all of them are, which leaves
        // the root inactive.
        _wash.enabled = !perfMode && washAlpha >= MinVisibleAlpha;
        _vignette.enabled = !perfMode && vignetteAlpha >= MinVisibleAlpha;
        _grain.enabled = !perfMode && grainAlpha >= MinVisibleAlpha;
        _scanlines.enabled = !perfMode && scanlinesAlpha >= MinVisibleAlpha;
        bool anyVisible = _wash.enabled || _vignette.enabled || _grain.enabled || _scanlines.enabled;
        if (_overlayRoot.activeSelf != anyVisible) _overlayRoot.SetActive(anyVisible);
        _overlayVisible = anyVisible;
        if (!anyVisible) return; // nothing left to draw
        _wash.color = new Color(c.r, c.g, c.b, washAlpha);
        _vignette.color = new Color(c.r * 0.12f, c.g * 0.12f, c.b * 0.12f, vignetteAlpha);
        _grain.color = new Color(c.r, c.g, c.b, grainAlpha);
        _scanlines.color = new Color(c.r * 0.2f, c.g * 0.2f, c.b * 0.2f, scanlinesAlpha);
        _screenHeightUsed = -1; // tile for the current screen height without waiting
        FitTextures();
    }

    /// <summary>Tile the textures for the current screen size: the 4-texel scanline texture
    /// repeats every 4 screen rows, one texel per pixel.</summary>
    private static void FitTextures()
    {
        if (_screenHeightUsed == Screen.height) return;
        _screenHeightUsed = Screen.height;
        _scanlines.uvRect = new Rect(0, 0, 1, Screen.height / 4f); // 1 texel ~= 1 physical pixel
        // Example: a 1920 px wide screen is 3.75 repeats of the 256-texel texture at 512 px each,
        // so each texel spans 2 px.
        _grain.uvRect = new Rect(0, 0, Screen.width / 512f, Screen.height / 512f); // "static" keeps a 2 px grain
    }

    /// <summary>Grain jumping position; only while something's on screen.</summary>
    private static void AnimateOverlay()
    {
        if (_grain == null || !_grain.enabled) return;
        float t = Time.unscaledTime;
        if (t < _nextGrain) return;
        _nextGrain = t + 0.1f; // ~10 fps
        // UpdateOverlay re-fits only when it runs in full, so a window resized while fully on is
        // caught here.
        if (_screenHeightUsed != Screen.height) FitTextures();
        var step = _grain.uvRect;
        // With Repeat wrapping, a random offset in 0..1 shifts the whole pattern, and the width
        // and height stay the same.
        step.x = UnityEngine.Random.value;
        step.y = UnityEngine.Random.value;
        _grain.uvRect = step;
    }

    private static void SetOptional(VolumeComponent component, string field, object value)
    {
        try
        {
            // A missing field, value or overrideState leaves the component as it was. A null field
            // value throws and is caught.
            FieldInfo f = component.GetType().GetField(field);
            if (f == null) return;
            object param = f.GetValue(component);
            var valueProp = param.GetType().GetProperty("value");
            var overrideProp = param.GetType().GetProperty("overrideState");
            if (valueProp == null || overrideProp == null) return;
            // An unknown name makes Enum.Parse throw, and the catch below turns that into doing
            // nothing.
            if (value is string s && valueProp.PropertyType.IsEnum) value = Enum.Parse(valueProp.PropertyType, s);
            valueProp.SetValue(param, value);
            overrideProp.SetValue(param, true);
        }
        catch { }
    }

    /// <summary>Bloom/colourgrade/lift values from the settings.</summary>
    private static void UpdateParameters()
    {
        var cfg = Plugin.ModConfig;
        float bloom = cfg.GlowBloom.Value;
        _bloom.active = !cfg.PerformanceMode.Value && bloom > 0.001f; // off in performance mode: half-scale bloom every frame is what the setting exists to avoid
        _bloom.threshold.Override(cfg.GlowThreshold.Value);
        _bloom.intensity.Override(bloom);
        _bloom.scatter.Override(0.7f);
        _bloom.tint.Override(PureColor(cfg.NightVisionColor));
        _color.saturation.Override(0);
        _color.postExposure.Override(cfg.GlowBrightness.Value);
        _color.contrast.Override(10f); // pushes dark tones to black instead of holding the hue in shadow
        SetOptional(_lgg, "gamma", new Vector4(1f, 1f, 1f, cfg.GlowBoost.Value)); // w shifts the gamma of all channels
        _paramsDirty = false;
    }
}

/*
 * Loads the addon under BepInEx, binds its settings and, on request, measures its own cost per
 * frame. Plugin.Awake builds a PluginConfig first, then sets up the ghost light, audio and Harmony
 * patches, hooks config changes and leaves a hidden, persistent AbilityController running.
 * PluginConfig binds every setting, clears orphaned entries and saves, then maps each AbilityType
 * to its cost entry and effect value, which NetSync reads when syncing and applying abilities.
 * Changing a setting in the Stun, Turret, Landmine or Player section asks NetSync to resend the
 * host's costs, and changing a Controls setting refreshes the controls patch. PerfMonitor sums
 * timed spans plus per-frame durations, split by whether the ghost light is on, and logs a summary
 * every 30 seconds while LogPerformance is set.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PoltergeistPlus
{
    /// <summary>
    /// Checking where and how often the Poltergeist Plus addon work costs.
    /// This only runs (and only writes log lines) when "LogPerformance" is turned
    /// on in the config, so it doesn't cost anything in normal play.
    /// </summary>
    internal static class PerfMonitor
    {
        /// <summary>
        /// Checks ModConfig for null so that calls made before Awake has built the config count as
        /// disabled instead of throwing.
        /// </summary>
        private static bool Enabled => Plugin.ModConfig != null && Plugin.ModConfig.LogPerformance.Value;

        /// <summary>Timestamp to pass to End(), or 0 if logging is off.</summary>
        public static long Begin() => Enabled ? Stopwatch.GetTimestamp() : 0L;

        /// <summary>
        /// Adds the elapsed Stopwatch ticks to the current window. A start of 0 means Begin ran
        /// while logging was off, so that span is skipped. Spans from several Begin/End pairs in
        /// one frame all add to the same total.
        /// </summary>
        public static void End(long start)
        {
            if (start != 0L) _addonTicks += Stopwatch.GetTimestamp() - start;
        }

        /// <summary>
        /// Called every frame: collects how long this frame took and whether the
        /// ghost light is on, so we can compare the two states over a while.
        /// </summary>
        public static void Frame()
        {
            // While disabled, only the window start is cleared. Old counters are wiped by Reset
            // once logging is turned back on and the first frame sees the negative start.
            if (!Enabled)
            {
                _windowStart = -1f; // so it starts fresh if turned on later
                return;
            }

            float now = Time.unscaledTime;
            // A negative start means no window is open yet, so this frame opens one with zeroed
            // counters.
            if (_windowStart < 0f)
            {
                Reset();
                _windowStart = now;
            }

            // Unscaled delta, so pausing or slowing game time doesn't change the measured frame
            // durations.
            float dt = Time.unscaledDeltaTime;
            _frames++;
            if (GhostGlow.IsOn)
            {
                _framesOn++;
                _timeOn += dt;
            }
            else
            {
                _framesOff++;
                _timeOff += dt;
            }

            // For example, a window opened at 100 s reports on the first frame at or after 130 s.
            // That frame is already counted, then the counters restart with the window beginning
            // at that frame's time.
            if (now - _windowStart >= WindowSeconds)
            {
                Report();
                Reset();
                _windowStart = now;
            }
        }

        private static float _windowStart = -1f;
        private static long _addonTicks = 0L;
        private static int _frames = 0, _framesOn = 0, _framesOff = 0;
        private static float _timeOn = 0f, _timeOff = 0f;
        /// <summary>
        /// Length of one reporting window in seconds, measured against unscaled time.
        /// </summary>
        private const float WindowSeconds = 30f;
        /// <summary>
        /// Static and never reset, so the explanation after the first report is logged only once
        /// per game run.
        /// </summary>
        private static bool _explained = false;

        private static void Reset()
        {
            _addonTicks = 0L;
            _frames = 0;
            _framesOn = 0;
            _framesOff = 0;
            _timeOn = _timeOff = 0f;
        }

        private static void Report()
        {
            // Total is the sum of frame deltas, not wall-clock time, so it can fall slightly short
            // of the 30-second window.
            float total = _timeOn + _timeOff;
            // Windows with fewer than 10 frames, or no measured time, are dropped without a
            // report. That also keeps the divisions below away from zero.
            if (_frames < 10 || total <= 0f) return;

            // Example: 1800 frames over 30 s gives 60 fps and 16.667 ms per frame.
            double avgFps = _frames / total;
            double frameMs = total * 1000.0 / _frames;
            // Ticks divided by Stopwatch.Frequency give seconds; times 1000 gives milliseconds for
            // the whole window, which is then averaged per frame. For example, 0.5 ms per frame
            // against 16.667 ms is 3.00%.
            double addonMs = _addonTicks * 1000.0 / Stopwatch.Frequency / _frames;
            double pct = addonMs / frameMs * 100.0;

            string nv = "";
            // Separate fps figures appear only when both states have at least 30 frames. If only
            // the off state reached 30, nv stays empty and nothing extra is logged.
            if (_framesOn >= 30 && _framesOff >= 30)
                nv = $" Night vision off: {_framesOff / _timeOff:F0} fps, on: {_framesOn / _timeOn:F0} fps.";
            else if (_framesOn >= 30) nv = " (Night vision was on the whole time.)";

            Plugin.Log.LogInfo(
                $"Performance, last {total:F0}s: {avgFps:F0} fps average. " +
                $"Poltergeist Plus used {addonMs:F3} ms of processor time per frame ({pct:F2}% of a frame).{nv}");

            if (!_explained)
            {
                _explained = true;
                Plugin.Log.LogInfo(
                    "About these numbers: the processor time is measured exactly. The night vision's screen " +
                    "effects run on the graphics card, which isn't included in it, so compare the night vision " +
                    "on/off fps to see their cost (other things in the scene change fps too, so use several readings).");
            }
        }
    }

    /// <summary>
    /// BepInEx loads the two hard dependencies before this plugin and refuses to load it without
    /// them. LethalConfig is optional.
    /// </summary>
    [BepInPlugin("PoltergeistPlus", "Poltergeist Plus", "0.1.0")]
    [BepInDependency("coderCleric.Poltergeist", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Both are assigned in Awake, and the other classes use them through Plugin.
        /// </summary>
        internal static ManualLogSource Log;
        internal static PluginConfig ModConfig;

        /// <summary>
        /// Does nothing until ModConfig exists and ShowDebugLogs is on.
        /// </summary>
        internal static void Debug(string message)
        {
            if (ModConfig != null && ModConfig.ShowDebugLogs.Value) Log.LogInfo("[debug] " + message);
        }

        // Host-sided settings only matter on the host, so when the host changes one
        // we push a fresh copy of the costs to everyone straight away.
        private static readonly string[] HostSections = { "Stun", "Turret", "Landmine", "Player" };

        /// <summary>
        /// Order matters here: ModConfig must exist before GhostGlow.Init receives it and before
        /// any patch or component reads Plugin.ModConfig.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            ModConfig = new PluginConfig(Config);
            // Reads PlusInputs.Instance and throws the result away, so whatever its getter does
            // happens during Awake.
            _ = PlusInputs.Instance;

            GhostGlow.Init(ModConfig, Config);
            GhostAudio.Create();

            var harmony = new Harmony("PoltergeistPlus");
            MinePatches.Install(harmony);
            ControlsPatch.Install(harmony);
            GhostGlow.Install(harmony);

            // Fires for every bound entry that changes at run time, whether it was edited in-game
            // or through LethalConfig.
            Config.SettingChanged += OnSettingChanged;

            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            // DontDestroyOnLoad keeps AbilityController alive across scene loads.
            GameObject host = new GameObject("PoltergeistPlusController");
            host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(host);
            host.AddComponent<AbilityController>();

            Log.LogInfo("Poltergeist Plus loaded.");
        }

        private void Start()
        {
            // Runs in Start rather than Awake, once ModConfig has already been built.
            LethalConfigSupport.Register(ModConfig);
        }

        /// <summary>
        /// Sections are matched by exact name. BroadcastCosts returns early unless this machine is
        /// a listening host, so a client editing a host-sided setting only changes its own local
        /// fallback values.
        /// </summary>
        private static void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            string section = args.ChangedSetting.Definition.Section;
            if (Array.IndexOf(HostSections, section) >= 0) NetSync.BroadcastCosts();
            else if (section == "Controls")
            {
                ControlsPatch.Refresh();
            }
        }
    }

    /// <summary>
    /// The addon's settings, shown in-game under Settings, the same as Poltergeist's.
    /// </summary>
    public class PluginConfig
    {
        /// <summary>
        /// Each helper prefixes the description with its side. A null range leaves the entry
        /// without limits.
        /// </summary>
        private static ConfigDescription Client(string text, AcceptableValueBase range = null) =>
            new ConfigDescription("[Client-sided] " + text, range);

        private static ConfigDescription Host(string text, AcceptableValueBase range = null) =>
            new ConfigDescription("[Host-sided] " + text + " Everyone uses the host's value.", range);

        /// <summary>
        /// Costs are limited to 0 through 1000, and timed effects to 0.1 through 600 seconds.
        /// </summary>
        private static ConfigDescription Cost(string text) => Host(text, new AcceptableValueRange<int>(0, 1000));

        private static ConfigDescription Seconds(string text) => Host(text, new AcceptableValueRange<float>(0.1f, 600f));

        /// <summary>
        /// Each setting is stored under its section and key pair. If a key is renamed, the old line
        /// is left as an orphan, which ClearOrphans then removes before the file is saved again.
        /// </summary>
        public PluginConfig(ConfigFile cfg)
        {
            GlowEnabled = cfg.Bind("Night Vision", "Enabled", true,
                Client("Turns Poltergeist's ghost light (left click) into a night vision look instead of a plain white light."));
            GlowColorText = cfg.Bind("Night Vision", "ColorHex", "9EFF1F",
                Client("The night vision color, as a hex code like 9EFF1F (lime) or a name like lime, green, cyan, purple, red, orange, yellow or white. " +
                    "It colors everything: the lights, the glow, the static, the scanlines and the screen wash. " +
                    "Every color is balanced to be about equally bright."));
            GlowTint = cfg.Bind("Night Vision", "ColorStrength", 1f,
                Client("How strongly the light takes on the night vision color. 0 = plain white light.",
                    new AcceptableValueRange<float>(0f, 1f)));
            GlowWorldLights = cfg.Bind("Night Vision", "TintGameLights", true,
                Client("Also turns the game's own lights (lamps, the sun, flashlights) the night vision color while it is on."));
            GlowLightMultiplier = cfg.Bind("Night Vision", "LightStrength", 1f,
                Client("How strong the light is that lets you see in the dark. 1 = same as Poltergeist's own ghost light. Raise it to see even more.",
                    new AcceptableValueRange<float>(0f, 3f)));
            GlowBoost = cfg.Bind("Night Vision", "DarkBoost", 0.05f,
                Client("Brightens the dark parts of the picture so you can see in the dark, without washing out bright parts. 0 = off.",
                    new AcceptableValueRange<float>(0f, 1f)));
            GlowBrightness = cfg.Bind("Night Vision", "Brightness", 0.05f,
                Client("Extra brightness for the whole picture in exposure steps. Too high washes the picture out to white; try DarkBoost first.",
                    new AcceptableValueRange<float>(-2f, 3f)));
            GlowBloom = cfg.Bind("Night Vision", "GlowStrength", 0f,
                Client("How strongly very bright things glow. 0 = off (cheapest on performance).",
                    new AcceptableValueRange<float>(0f, 3f)));
            GlowThreshold = cfg.Bind("Night Vision", "GlowThreshold", 1f,
                Client("How bright something must be before it glows. Lower = more things glow (and the picture can wash out).",
                    new AcceptableValueRange<float>(0.1f, 3f)));
            GlowVignette = cfg.Bind("Night Vision", "Vignette", 0.35f,
                Client("Dark corners strength.", new AcceptableValueRange<float>(0f, 1f)));
            GlowGrain = cfg.Bind("Night Vision", "Static", 0.05f,
                Client("Night vision static (flickering speckles). 0 = off.",
                    new AcceptableValueRange<float>(0f, 1f)));
            GlowScanlines = cfg.Bind("Night Vision", "Scanlines", 0.12f,
                Client("Fine scanlines across the screen. 0 = off.",
                    new AcceptableValueRange<float>(0f, 1f)));
            GlowOverlay = cfg.Bind("Night Vision", "ColorWash", 0.01f,
                Client("A flat wash of the night vision color over the whole screen. " +
                    "Off by default because it makes the picture look flat; only use it if the light's color isn't showing.",
                    new AcceptableValueRange<float>(0f, 0.8f)));
            PerformanceMode = cfg.Bind("Night Vision", "PerformanceMode", false,
                Client("For low-end computers. Turns off the static, scanlines, dark corners, color wash and glow, " +
                    "which are the parts of the night vision that cost the most. The colored light and the dark boost stay."));

            SoundEffects = cfg.Bind("Audio", "NightVisionSounds", true,
                Client("Play a sound when the night vision turns on or off (and when music is switched off)."));
            SoundVolume = cfg.Bind("Audio", "SoundVolume", 0.6f,
                Client("Volume of those sounds.", new AcceptableValueRange<float>(0f, 1f)));
            MusicVolume = cfg.Bind("Music", "MusicVolume", 0.5f,
                Client("Music volume.", new AcceptableValueRange<float>(0f, 1f)));

            HeaderColorText = cfg.Bind("Controls", "HeaderColorHex", "FFD91A",
                Client("Color of the Poltergeist Plus title in the controls list, as a hex code like FFD91A (yellow) or a name like yellow, red or cyan."));
            RainbowHeader = cfg.Bind("Controls", "RainbowHeader", true,
                Client("If true, every letter of that title gets a different color, making a rainbow."));

            ShowDebugLogs = cfg.Bind("Debug", "ShowDebugLogs", false,
                Client("Writes extra lines to the BepInEx log about abilities and syncing. Useful when testing with friends."));
            LogPerformance = cfg.Bind("Debug", "LogPerformance", false,
                Client("Every 30 seconds, writes one line to the BepInEx log with your average fps and how much processor time the addon used. Only needed for testing."));

            // Power the ghost spends, and how long things stay stunned.
            StunCost = cfg.Bind("Stun", "StunCost", 80, Cost("Power spent per stun."));
            StunTime = cfg.Bind("Stun", "StunTime", 3f, Seconds("Seconds the enemy stays stunned."));
            TurretOffCost = cfg.Bind("Turret", "PesterCost", 45, Cost("Power spent to pester a turret (turn it off). Uses Poltergeist's interact key."));
            TurretOffTime = cfg.Bind("Turret", "PesterTime", 3.5f, Seconds("Seconds a pestered turret stays off."));
            TurretBerserkCost = cfg.Bind("Turret", "AngerCost", 50, Cost("Power spent to anger a turret (berserk)."));
            TurretBerserkTime = cfg.Bind("Turret", "AngerTime", 9f, Seconds("Seconds an angered turret stays berserk."));
            MineOffCost = cfg.Bind("Landmine", "TurnOffCost", 35, Cost("Power spent to pester a landmine (turn it off). Uses Poltergeist's interact key."));
            // Binds with Host instead of Seconds so the range can start at 0, which here means the
            // mine stays off for good.
            MineOffTime = cfg.Bind("Landmine", "TurnOffTime", 10f, Host("Seconds a pestered landmine stays off. 0 = stays off for good.", new AcceptableValueRange<float>(0f, 600f)));
            MineDetonateCost = cfg.Bind("Landmine", "DetonateCost", 40, Cost("Power spent to detonate a landmine."));
            // An integer setting, but ValueOf hands it out as a float for MineDetonate.
            MineGhostDamage = cfg.Bind("Landmine", "GhostDamage", 20, Host("Damage a player takes from a landmine a ghost detonated (no instant kill).", new AcceptableValueRange<int>(0, 100)));
            HealCost = cfg.Bind("Player", "HealCost", 65, Cost("Power spent to heal a player. Uses Poltergeist's interact key."));
            HealAmount = cfg.Bind("Player", "HealAmount", 3, Host("Health given per heal.", new AcceptableValueRange<int>(1, 100)));
            StaminaCost = cfg.Bind("Player", "EnergizeCost", 35, Cost("Power spent to energize a player."));
            StaminaAmount = cfg.Bind("Player", "EnergizeAmount", 0.5f, Host("How much stamina is refilled (0.5 = half a bar).", new AcceptableValueRange<float>(0.05f, 1f)));

            // Clears the orphans before saving, so the rewritten file drops the settings that are
            // no longer bound.
            ClearOrphans(cfg);
            cfg.Save();
        }

        /// <summary>
        /// Uses reflection to look for an OrphanedEntries property and then a field of that name.
        /// If neither is found, or the value isn't an IDictionary, nothing changes. Any exception
        /// is swallowed so that loading the config still finishes.
        /// </summary>
        private static void ClearOrphans(ConfigFile cfg)
        {
            // Empties the config's record of settings that are no longer used.
            try
            {
                object dict = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)?.GetValue(cfg)
                    ?? typeof(ConfigFile).GetField("OrphanedEntries",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)?.GetValue(cfg);
                (dict as System.Collections.IDictionary)?.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Assigned once in the constructor. The cost entries here are the ones that CostEntry and
        /// NetSync's cost messages use.
        /// </summary>
        public ConfigEntry<int> StunCost, TurretOffCost, TurretBerserkCost, MineOffCost, MineDetonateCost, HealCost, StaminaCost;
        public ConfigEntry<float> StunTime, TurretOffTime, TurretBerserkTime, MineOffTime, StaminaAmount;
        public ConfigEntry<int> MineGhostDamage, HealAmount;
        public ConfigEntry<bool> GlowEnabled;
        public ConfigEntry<string> GlowColorText;
        public ConfigEntry<float> GlowLightMultiplier, GlowBrightness, GlowBoost, GlowBloom, GlowThreshold, GlowTint, GlowVignette, GlowGrain, GlowScanlines, GlowOverlay;
        public ConfigEntry<bool> GlowWorldLights, PerformanceMode, SoundEffects, RainbowHeader;
        public ConfigEntry<string> HeaderColorText;
        public ConfigEntry<float> SoundVolume, MusicVolume;
        public ConfigEntry<bool> ShowDebugLogs, LogPerformance;

        // The color settings are text, so they're parsed into a Color at most once
        // per change: the getters run every frame while using the ability.
        private string _nvText;
        private Color _nvColor;
        private string _headerText;
        private Color _headerColor;

        /// <summary>
        /// _nvText starts out null, so the first read parses the text. After that, parsing happens
        /// again only when the stored text differs from the cached text.
        /// </summary>
        public Color NightVisionColor
        {
            get
            {
                string text = GlowColorText.Value;
                if (text != _nvText)
                {
                    _nvText = text;
                    _nvColor = ParseColor(text, new Color(0.62f, 1f, 0.12f, 1f));
                }
                return _nvColor;
            }
        }

        /// <summary>
        /// Caches the header color the same way, with its own fallback color.
        /// </summary>
        public Color HeaderColorValue
        {
            get
            {
                string text = HeaderColorText.Value;
                if (text != _headerText)
                {
                    _headerText = text;
                    _headerColor = ParseColor(text, new Color(1f, 0.85f, 0.1f, 1f));
                }
                return _headerColor;
            }
        }

        /// <summary>
        /// Example: "9EFF1F" is 6 hex digits without a # and becomes "#9EFF1F" before parsing. A
        /// name like "lime" is passed through unchanged. Alpha is always forced to 1, so an 8-digit
        /// code keeps only its color. Text that can't be parsed returns the fallback.
        /// </summary>
        private static Color ParseColor(string text, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            string trimmed = text.Trim();
            if (!trimmed.StartsWith("#") && (trimmed.Length == 6 || trimmed.Length == 8) && IsHex(trimmed))
                trimmed = "#" + trimmed;
            if (ColorUtility.TryParseHtmlString(trimmed, out Color parsed)) return new Color(parsed.r, parsed.g, parsed.b, 1f);
            return fallback;
        }

        /// <summary>
        /// Would return true for empty text, but ParseColor only calls it on 6- or 8-character
        /// strings.
        /// </summary>
        private static bool IsHex(string text)
        {
            foreach (char c in text)
                if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// NetSync iterates every AbilityType value through this method when it builds cost
        /// messages. Any value not listed here falls back to StunCost.
        /// </summary>
        public ConfigEntry<int> CostEntry(AbilityType type)
        {
            switch (type)
            {
                case AbilityType.Stun: return StunCost;
                case AbilityType.TurretOff: return TurretOffCost;
                case AbilityType.TurretBerserk: return TurretBerserkCost;
                case AbilityType.MineOff: return MineOffCost;
                case AbilityType.MineDetonate: return MineDetonateCost;
                case AbilityType.PlayerHeal: return HealCost;
                case AbilityType.PlayerStamina: return StaminaCost;
            }
            return StunCost;
        }

        /// <summary>
        /// The value's meaning depends on the type. It is seconds for Stun, TurretOff,
        /// TurretBerserk and MineOff, and damage for MineDetonate. It is health for PlayerHeal,
        /// which ApplyAbility truncates to int, and a fraction of a stamina bar for PlayerStamina.
        /// </summary>
        public float ValueOf(AbilityType type)
        {
            switch (type)
            {
                case AbilityType.Stun: return StunTime.Value;
                case AbilityType.TurretOff: return TurretOffTime.Value;
                case AbilityType.TurretBerserk: return TurretBerserkTime.Value;
                case AbilityType.MineOff: return MineOffTime.Value;
                case AbilityType.MineDetonate: return MineGhostDamage.Value;
                case AbilityType.PlayerHeal: return HealAmount.Value;
                case AbilityType.PlayerStamina: return StaminaAmount.Value;
            }
            // An unlisted type gets 1.
            return 1f;
        }
    }

}

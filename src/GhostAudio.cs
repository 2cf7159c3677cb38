/*
 * Plays night vision on and off sounds and a looping music playlist for a dead local player, using
 * two flat 2D AudioSources on one hidden, persistent object that Create makes. Awake records which
 * numbered music resources exist and starts coroutines that unpack and load the two sound effects,
 * falling back to generated tones. Update reads the toggle and next-song keys only while the
 * player is dead and not typing or in a menu, and re-reads the music volume four times a second. A
 * track is unpacked from the assembly to a cache file, loaded as a streamed clip and swapped into
 * the music source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Networking;

namespace PoltergeistPlus
{
    /// <summary>
    /// Plays the night vision noise and an optional music loop while the local player is
    /// spectating as a ghost. Both run off the shared <see cref="AudioSource"/> pair in
    /// this object, which survives between rounds via DontDestroyOnLoad.
    ///
    /// Every audio clip is an embedded resource, copied into the BepInEx cache before
    /// it is loaded.
    /// </summary>
    internal class GhostAudio : MonoBehaviour
    {
        /// <summary>
        /// Set by Create; other code reaches the single audio object through it.
        /// </summary>
        public static GhostAudio Instance;

        private static readonly Assembly Asm = typeof(GhostAudio).Assembly;

        /// <summary>
        /// Tracks are numbered 1 to TrackCount, and slot 0 of the resource array is never used, so
        /// a track number indexes the array directly.
        /// </summary>
        private const int TrackCount = 12;

        // Music tracks are fixed names rather than a directory scan, because a library
        // has no directory contents to scan. Gaps are skipped.
        private readonly string[] _trackResources = new string[TrackCount + 1];

        private AudioSource _sfx;
        private AudioSource _music;
        private AudioClip _nvOn, _nvOff;

        /// <summary>
        /// True if at least one track resource existed at Awake; it stays true when tracks later
        /// fail to load.
        /// </summary>
        private bool _anyTrack;
        /// <summary>
        /// The user's on/off choice; it can be true while a clip is still loading.
        /// </summary>
        private bool _musicOn;
        /// <summary>
        /// Blocks a second load from starting, and is cleared only in the load callback.
        /// </summary>
        private bool _loadingTrack;
        /// <summary>
        /// Makes StartMusic resume the paused clip instead of restarting it.
        /// </summary>
        private bool _pausedMidTrack;
        /// <summary>
        /// 1-based number of the last chosen track, where track searches start.
        /// </summary>
        private int _current = 1;
        private float _nextCheck;

        public static void Create()
        {
            var go = new GameObject("PoltergeistPlusAudio");
            DontDestroyOnLoad(go);
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes, and
            // DontDestroyOnLoad keeps it across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            Instance = go.AddComponent<GhostAudio>();
        }

        private void Awake()
        {
            _sfx = MakeSource();
            _music = MakeSource();
            // Only the music source loops; the sfx source plays one-shots.
            _music.loop = true;

            var resources = new HashSet<string>(Asm.GetManifestResourceNames());
            for (int i = 1; i <= TrackCount; i++)
            {
                // Names must match exactly, so track 3 is found only if it is embedded as
                // Audio.music3.mp3.
                string r = "Audio.music" + i + ".mp3";
                _trackResources[i] = resources.Contains(r) ? r : null;
                if (_trackResources[i] != null) _anyTrack = true;
            }
            int found = 0;
            for (int i = 1; i <= TrackCount; i++) if (_trackResources[i] != null) found++;
            Plugin.Log.LogInfo("Audio built into the addon: " + found + " of " + TrackCount + " music tracks, " +
                "NV on sound: " + resources.Contains("Audio.NV_turn_on.mp3") + ", " +
                "NV off sound: " + resources.Contains("Audio.NV_turn_off.mp3"));
            if (!_anyTrack)
                Plugin.Log.LogWarning("No music is built into this addon. Audio resources found: " +
                    string.Join(", ", resources));

            // The goggle sounds fall back to the old plain beeps if their files cannot be read.
            StartCoroutine(LoadSfx(
                "Audio.NV_turn_on.mp3", () => Beep("nv_on", 300f, 1400f, 0.28f), c => _nvOn = c));
            StartCoroutine(LoadSfx(
                "Audio.NV_turn_off.mp3", () => Beep("nv_off", 1200f, 180f, 0.32f), c => _nvOff = c));
        }

        private AudioSource MakeSource()
        {
            var src = gameObject.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;
            src.spatialBlend = 0f;
            // Zero spatial blend and doppler, plus the bypass flags, keep both sources as plain 2D
            // sound that in-game filters and reverb zones do not change.
            src.bypassEffects = true;
            src.bypassListenerEffects = true;
            src.bypassReverbZones = true;
            src.dopplerLevel = 0f;
            return src;
        }

        /// <summary>
        /// Copy an embedded resource to the BepInEx cache, where Unity can load it as a
        /// file. The path is derived from the resource's own name, so every resource can
        /// share one cache folder. The copy is skipped when it is already there at the
        /// exact same length.
        /// </summary>
        private static string Extract(string resourceName)
        {
            using Stream stream = Asm.GetManifestResourceStream(resourceName);
            // A missing resource gives null, which tells callers to skip the track or use the
            // fallback tone.
            if (stream == null) return null;

            string dir = Path.Combine(BepInEx.Paths.CachePath, "PoltergeistPlus");
            Directory.CreateDirectory(dir);
            // Strips the Audio. prefix, so Audio.music3.mp3 is written as music3.mp3. Every name
            // passed here starts with that prefix.
            string path = Path.Combine(dir, resourceName.Substring("Audio.".Length));
            // Only a length mismatch rewrites the file; a cached file of equal length is reused as
            // it is.
            if (!File.Exists(path) || new FileInfo(path).Length != stream.Length)
            {
                using (var file = File.Create(path))
                    stream.CopyTo(file);
            }
            return path;
        }

        public void PlayNightVision(bool on)
        {
            PlaySfx(on ? _nvOn : _nvOff);
        }

        private void PlaySfx(AudioClip clip)
        {
            PluginConfig cfg = Plugin.ModConfig;
            // The clip is null until LoadSfx finishes, and a sound requested before then is
            // dropped.
            if (clip == null || !cfg.SoundEffects.Value) return;
            _sfx.PlayOneShot(clip, cfg.SoundVolume.Value);
        }

        private IEnumerator LoadSfx(string resourceName, Func<AudioClip> fallback, Action<AudioClip> done)
        {
            string path = null;
            // An extraction error is logged and leaves path null, which sends the load to the
            // fallback tone below.
            try { path = Extract(resourceName); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not unpack " + resourceName + ": " + e.Message); }

            AudioClip loaded = null;
            if (path != null)
                yield return Load(path, false, c => loaded = c);

            if (loaded == null)
            {
                Plugin.Log.LogWarning(resourceName + " could not be loaded, using a plain beep instead.");
                loaded = fallback();
            }
            // The callback assigns _nvOn or _nvOff. The two loads run independently, so either can
            // finish first.
            done(loaded);
        }

        // ------------------------------------------------------------------ main loop

        private void Update()
        {
            long t = PerfMonitor.Begin();
            UpdateInner();
            PerfMonitor.End(t);
        }
        private void UpdateInner()
        {
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null) return;

            // While the player is alive, music is paused without the off sound, and
            // _pausedMidTrack lets it resume at the same point after the next death.
            if (!player.isPlayerDead)
            {
                if (_musicOn) StopMusic(false); // the round is over, stop quietly
                return;
            }

            // Typing or an open quick menu also skips the volume refresh below.
            if (player.isTypingChat || player.quickMenuManager.isMenuOpen) return;

            PlusInputs keys = PlusInputs.Instance;
            // Because of the else-if, the toggle wins if both keys are pressed in the same frame.
            if (keys.MusicToggle.WasPressedThisFrame()) ToggleMusic();
            else if (keys.NextSong.WasPressedThisFrame()) SwitchSong();

            float now = Time.unscaledTime;
            if (now >= _nextCheck)
            {
                // Limits the config read to once every 0.25 s of unscaled time, so a changed time
                // scale does not affect it.
                _nextCheck = now + 0.25f;
                _music.volume = Plugin.ModConfig.MusicVolume.Value;
            }
        }

        private void ToggleMusic()
        {
            if (_musicOn) StopMusic(true);
            else StartMusic();
        }

        private void StartMusic()
        {
            if (!_anyTrack)
            {
                HUDManager.Instance.DisplayTip("No Music Found", "This build of the addon has no music inside it.", true, false, "LC_Tip1");
                return;
            }
            _musicOn = true;
            _music.volume = Plugin.ModConfig.MusicVolume.Value;
            // A load is already in progress, and its callback starts playback because _musicOn is
            // now true.
            if (_loadingTrack) return;

            if (_music.clip != null && _pausedMidTrack)
            {
                _music.UnPause();
                _pausedMidTrack = false;
            }
            else if (_music.clip != null)
            {
                // A clip is loaded but was not paused mid-track, for example one that finished
                // loading while music was off, so it starts from the beginning.
                _music.Play();
            }
            else
            {
                // No clip yet, so play the first available track. Offset 0 lets _current itself be
                // picked.
                PlayTrack(FindTrack(_current, 0));
            }
        }

        private void StopMusic(bool withSound)
        {
            _musicOn = false;
            // Only a clip that is actually playing is marked as paused, so a second stop keeps the
            // mark from the first one.
            if (_music.isPlaying)
            {
                _music.Pause();
                _pausedMidTrack = true;
            }
            if (withSound) PlaySfx(_nvOff);
        }

        private void SwitchSong()
        {
            // Presses while music is off or a track is loading are dropped.
            if (!_musicOn || _loadingTrack) return;
            int next = FindTrack(_current, 1);
            if (next < 0) return;
            PlayTrack(next);
        }

        /// <summary>Next available track, scanning upward and wrapping. -1 if there are none.</summary>
        private int FindTrack(int start, int offset)
        {
            for (int step = offset; step < offset + TrackCount; step++)
            {
                // The steps cover every slot once, wrapping around. With start 12 and offset 1,
                // step 1 gives ((12 - 1 + 1) % 12) + 1 = 1, the first track.
                int i = ((start - 1 + step) % TrackCount) + 1;
                if (_trackResources[i] != null) return i;
            }
            return -1;
        }

        private void PlayTrack(int index)
        {
            // -1 means no track is left, so music is turned off quietly.
            if (index < 0) { StopMusic(false); return; }
            _current = index;

            string path = null;
            try { path = Extract(_trackResources[index]); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not unpack " + _trackResources[index] + ": " + e.Message); }
            if (path == null)
            {
                // Clearing the slot removes it from later searches. Each failure clears one slot,
                // so the retries end at -1 once every slot is empty.
                _trackResources[index] = null;
                if (_musicOn) PlayTrack(FindTrack(index, 1));
                return;
            }
            _loadingTrack = true;
            // Music streams (stream true), while sound effects are decoded in full.
            StartCoroutine(Load(path, true, clip =>
            {
                _loadingTrack = false;
                if (clip == null)
                {
                    Plugin.Log.LogWarning("Could not load " + path + ", skipping it.");
                    HUDManager.Instance.DisplayTip("Music Error", "Could not load a song. Check the BepInEx log for details.", true, false, "LC_Tip1");
                    _trackResources[index] = null; // unreadable, do not list it again
                    if (_musicOn) PlayTrack(FindTrack(index, 1));
                    return;
                }
                // The new clip is assigned before the old one is destroyed, so the source never
                // holds a destroyed clip.
                AudioClip previous = _music.clip;
                _music.clip = clip;
                _pausedMidTrack = false;
                if (previous != null) Destroy(previous);
                // If music was turned off during the load, the clip waits, and StartMusic's plain
                // Play branch starts it later.
                if (_musicOn)
                {
                    _music.Play();
                    Plugin.Log.LogInfo("Playing " + clip.name);
                }
            }));
        }

        // ------------------------------------------------------------------ loading

        private static IEnumerator Load(string path, bool stream, Action<AudioClip> done)
        {
            using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.MPEG);
            ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = stream;
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogWarning("Audio load failed for " + path + ": " + request.error);
                done(null);
                yield break;
            }
            AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
            // Names the clip after its cache file, such as music3, which PlayTrack's log line
            // shows.
            clip.name = Path.GetFileNameWithoutExtension(path);
            done(clip);
        }

        /// <summary>A short rising or falling tone, used when a sound file can not be made.</summary>
        private static AudioClip Beep(string name, float startHz, float endHz, float seconds)
        {
            const int rate = 44100;
            // Sample count comes from the duration: 0.28 s at 44100 Hz gives 12348 mono samples.
            int count = (int)(rate * seconds);
            var data = new float[count];
            float phase = 0f;
            for (int i = 0; i < count; i++)
            {
                float t = (float)i / count;
                float hz = Mathf.Lerp(startHz, endHz, t);
                // Phase builds up from each sample's frequency, so the sweep stays continuous as
                // hz changes.
                phase += 2f * Mathf.PI * hz / rate;
                // The envelope is 0 at both ends and 1 in the middle, which avoids clicks. The 0.6
                // exponent widens its peak.
                float envelope = Mathf.Pow(Mathf.Sin(Mathf.PI * t), 0.6f);
                // A fundamental plus a weaker second harmonic. With the 0.5 scale below, each
                // sample stays within 0.4 in magnitude.
                float tone = Mathf.Sin(phase) * 0.6f + Mathf.Sin(phase * 2f) * 0.2f;
                data[i] = tone * envelope * 0.5f;
            }
            var clip = AudioClip.Create(name, count, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}

// Stand-in for Unity's audio (AudioSource, AudioClip) and UnityWebRequest's local-file audio loading.
// Nothing is heard: a source keeps what it plays, at what volume, and where it is in the clip.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { MPEG = 13 }

    public class AudioClip : Object
    {
        private float[] data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels] };

        public bool SetData(float[] source, int offsetSamples)
        {
            Array.Copy(source, 0, data, offsetSamples, Math.Min(source.Length, data.Length - offsetSamples));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        public AudioClip clip { get; set; }
        /// <summary>Seconds into the clip; Play starts it over, UnPause carries on from here.</summary>
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        public readonly List<(AudioClip Clip, float VolumeScale)> OneShots = new();

        public void Play() { time = 0f; isPlaying = clip != null; }
        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = clip != null;
        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f) => OneShots.Add((oneShot, volumeScale));
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandler { }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        public bool streamAudio { get; set; }
        internal AudioClip audioClip;
        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        /// <summary>Reads a file:// address; a missing or empty file fails.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = new Uri(url).LocalPath;
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
            {
                result = Result.ConnectionError;
                error = "Cannot read " + path;
            }
            else
            {
                // The clip gets no samples because the file is never decoded, unlike Unity, which
                // decodes the file into the clip.
                if (downloadHandler is DownloadHandlerAudioClip audio) audio.audioClip = new AudioClip();
                result = Result.Success;
            }
            // The request has already finished when this returns; in Unity a yield on the
            // operation waits over later frames until the download completes.
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest { url = uri, downloadHandler = new DownloadHandlerAudioClip() };
    }
}

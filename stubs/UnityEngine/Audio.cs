// Stand-in for Unity's audio: clips know their length, sources play them in game time. Nothing is
// heard; each sound that starts is written as a line instead.
using System;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public float length { get; }
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;
        internal AudioClip(string name, float length) { this.name = name; this.length = length; }
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public int priority { get; set; } = 128;
        public bool bypassReverbZones { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public bool isPlaying { get; private set; }
        public float time { get; set; }

        public void Play()
        {
            if (clip == null) return;
            time = 0f;
            isPlaying = true;
            Heard(clip, volume);
        }

        public void Stop() { isPlaying = false; time = 0f; }

        public void PlayOneShot(AudioClip c, float volumeScale) { if (c != null) Heard(c, volume * volumeScale); }

        void Heard(AudioClip c, float v)
            => Console.WriteLine("[audio] " + gameObject.name + ": " + c.name + " (" + c.length.ToString("0.00") + " s, volume " + v.ToString("0.00") + ")");

        /// <summary>
        /// Playback time moves only by the dt that each Frames.Step passes in, where Unity plays
        /// clips on its audio thread in real time.
        /// </summary>
        internal void Advance(float dt)
        {
            if (!isPlaying || clip == null) return;
            time += dt;
            if (time < clip.length) return;
            if (loop && clip.length > 0f) time %= clip.length;
            else Stop();
        }
    }
}

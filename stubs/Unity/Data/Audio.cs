// Stand-in for the Unity engine (UnityEngine, UnityEngine.Audio): audio sources that remember what they played, clips, mixer groups.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }

    public sealed class AudioClip : Object
    {
        int _samples, _channels = 1, _frequency = 44100;

        internal AudioClip() { }

        public int samples => _samples;
        public int channels => _channels;
        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, _samples = lengthSamples, _channels = channels, _frequency = frequency };
    }

    // One sound an AudioSource started.
    public struct PlayedSound
    {
        public AudioSource source;
        public AudioClip clip;
        public float volume, pitch, time;
        public bool oneShot;
        public Vector3 position;
    }

    public class AudioSource : Behaviour
    {
        // Every sound any source played since the log was last cleared (sources are often destroyed right after).
        public static readonly List<PlayedSound> log = new();

        // What this source played (Play and PlayOneShot), in order.
        public readonly List<AudioClip> played = new();

        bool _playing, _paused;
        float _startedAt, _pausedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Playing until the clip has run its length at this pitch (forever when looping).
        public bool isPlaying
        {
            get
            {
                if (!_playing || _paused || clip == null) return false;
                if (loop) return true;
                return Time.time - _startedAt < clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch));
            }
        }

        public float time
        {
            get
            {
                if (clip == null || !_playing) return 0f;
                float t = ((_paused ? _pausedAt : Time.time) - _startedAt) * Mathf.Abs(pitch);
                return loop && clip.length > 0 ? t % clip.length : Mathf.Min(t, clip.length);
            }
            set => _startedAt = Time.time - value / Mathf.Max(0.01f, Mathf.Abs(pitch));
        }

        void Record(AudioClip c, float vol, bool oneShot)
        {
            played.Add(c);
            log.Add(new PlayedSound
            {
                source = this, clip = c, volume = vol, pitch = pitch, time = Time.time, oneShot = oneShot,
                position = transform != null ? transform.position : Vector3.zero,
            });
        }

        public void Play()
        {
            if (clip == null || !isActiveAndEnabled) return;
            _playing = true;
            _paused = false;
            _startedAt = Time.time;
            Record(clip, volume, false);
        }

        public void Play(ulong delay) => Play();

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            // Like Unity: a disabled or inactive source plays nothing.
            if (clip == null || !isActiveAndEnabled) return;
            Record(clip, volume * volumeScale, true);
        }

        public void Stop() { _playing = false; _paused = false; }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public class AudioReverbZone : Behaviour
    {
    }

    public class AudioLowPassFilter : Behaviour
    {
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> _floats = new();
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool SetFloat(string name, float value) { _floats[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _floats.TryGetValue(name, out value);
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup() { }
        public AudioMixerGroup(string name, AudioMixer mixer = null) { this.name = name; audioMixer = mixer; }
        public AudioMixer audioMixer { get; set; }
    }
}

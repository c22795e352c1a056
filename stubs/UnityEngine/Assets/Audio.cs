// Stand-in for Unity's audio (AudioClip, AudioSource, AudioListener, filters, AudioSettings, and
// UnityEngine.Audio's AudioMixer/AudioMixerGroup): clips keep their samples, sources keep their settings
// and a play clock in Time.time; no sound is heard.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> _params = new Dictionary<string, float>();
        internal readonly List<AudioMixerGroup> Groups = new List<AudioMixerGroup>();
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool SetFloat(string name, float value) { _params[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _params.TryGetValue(name, out value);
        public bool ClearFloat(string name) => _params.Remove(name);
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var r = new List<AudioMixerGroup>();
            foreach (var g in Groups) if (string.IsNullOrEmpty(subPath) || (g.name ?? "").IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0) r.Add(g);
            return r.ToArray();
        }
    }

    public class AudioMixerGroup : Object
    {
        AudioMixer _mixer;
        public AudioMixer audioMixer { get => _mixer; set { _mixer?.Groups.Remove(this); _mixer = value; value?.Groups.Add(this); } }
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioVelocityUpdateMode { Auto = 0, Fixed = 1, Dynamic = 2 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum AudioReverbPreset { Off = 0, Generic = 1, PaddedCell = 2, Room = 3, Bathroom = 4, Livingroom = 5, Stoneroom = 6, Auditorium = 7, Concerthall = 8, Cave = 9, Arena = 10, Hangar = 11, CarpetedHallway = 12, Hallway = 13, StoneCorridor = 14, Alley = 15, Forest = 16, City = 17, Mountains = 18, Quarry = 19, Plain = 20, ParkingLot = 21, SewerPipe = 22, Underwater = 23, Drugged = 24, Dizzy = 25, Psychotic = 26, User = 27 }
    public enum FFTWindow { Rectangular = 0, Triangle = 1, Hamming = 2, Hanning = 3, Blackman = 4, BlackmanHarris = 5 }

    public sealed class AudioClip : Object
    {
        float[] _data;
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public bool ambisonic => false;
        public bool isReadyToPlay => loadState == AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
            => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var c = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
            // Sans flux, Unity remplit le clip tout de suite par le rappel.
            if (pcmreadercallback != null) { pcmsetpositioncallback?.Invoke(0); pcmreadercallback(c._data); }
            return c;
        }

        // Échantillons entrelacés à partir de offsetSamples (en trames), avec retour au début comme Unity.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            int n = Math.Min(data.Length, _data.Length), start = offsetSamples * channels;
            for (int i = 0; i < n; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("AudioClip.GetData failed; invalid offsetSamples");
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        public bool UnloadAudioData() => true;
    }

    public class AudioSource : Behaviour
    {
        bool _playing, _paused;
        float _start, _pausedAt, _oneShotEnd = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        float _volume = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get => _blend; set => _blend = Mathf.Clamp01(value); }
        float _blend;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool spatialize { get; set; }
        public bool spatializePostEffects { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isVirtual => false;
        // Dernier son joué par PlayOneShot et son volume (pour un hôte qui veut le vérifier).
        public AudioClip lastOneShot { get; private set; }

        float Speed => Math.Max(1e-4f, Math.Abs(pitch));
        float Now => _paused ? _pausedAt : Time.time;
        float Elapsed => (Now - _start) * Speed;

        public bool isPlaying
        {
            get
            {
                bool main = _playing && clip != null && (loop || Elapsed < clip.length);
                if (_playing && !main && !_paused && clip != null) _playing = false;
                return (main && !_paused && Now >= _start) || Time.time < _oneShotEnd;
            }
        }

        // Position de lecture dans le clip, en secondes.
        public float time
        {
            get
            {
                if (!_playing || clip == null || clip.length <= 0f) return 0f;
                float e = Math.Max(0f, Elapsed);
                return loop ? e % clip.length : Math.Min(e, clip.length);
            }
            set { if (clip != null) _start = Now - value / Speed; }
        }
        public int timeSamples
        {
            get => clip != null ? (int)(time * clip.frequency) : 0;
            set { if (clip != null) time = value / (float)clip.frequency; }
        }

        public void Play() { _playing = clip != null; _paused = false; _start = Time.time; }
        public void Play(ulong delay) => PlayDelayed(delay / 44100f);
        public void PlayDelayed(float delay) { _playing = clip != null; _paused = false; _start = Time.time + Math.Max(0f, delay); }
        public void PlayScheduled(double time) => PlayDelayed((float)(time - AudioSettings.dspTime));
        public void Stop() { _playing = false; _paused = false; _oneShotEnd = float.NegativeInfinity; }
        public void Pause() { if (_playing && !_paused) { _paused = true; _pausedAt = Time.time; } }
        public void UnPause() { if (_paused) { _start += Time.time - _pausedAt; _paused = false; } }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            lastOneShot = clip;
            _oneShotEnd = Math.Max(_oneShotEnd, Time.time + clip.length / Speed);
        }

        // Un GameObject temporaire avec une source 3D, détruit à la fin du clip.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.volume = volume;
            src.Play();
            Object.Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
    }

    public static class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
        public static double dspTime => Time.time;
    }

    public class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;
        public float dryLevel { get; set; }
        public float room { get; set; }
        public float roomHF { get; set; }
        public float roomLF { get; set; }
        public float decayTime { get; set; } = 1f;
        public float decayHFRatio { get; set; } = 0.5f;
        public float reflectionsLevel { get; set; } = -10000f;
        public float reflectionsDelay { get; set; }
        public float reverbLevel { get; set; }
        public float reverbDelay { get; set; } = 0.04f;
        public float diffusion { get; set; } = 100f;
        public float density { get; set; } = 100f;
        public float hfReference { get; set; } = 5000f;
        public float lfReference { get; set; } = 250f;
    }

    public class AudioEchoFilter : Behaviour
    {
        public float delay { get; set; } = 500f;
        public float decayRatio { get; set; } = 0.5f;
        public float wetMix { get; set; } = 1f;
        public float dryMix { get; set; } = 1f;
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float highpassResonanceQ { get; set; } = 1f;
    }

    public class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel { get; set; } = 0.5f;
    }
}

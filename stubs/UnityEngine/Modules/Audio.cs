// Stand-in for Unity's audio (Unity can't be had here): AudioClip holding sample data, AudioSource whose play
// position advances with the frame loop, AudioMixerGroup.
using System;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        float[] m_Data = new float[0];   // interleaved samples
        int m_Samples, m_Channels = 1, m_Frequency = 44100;

        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples < 0) throw new ArgumentException("AudioClip.Create: bad length, channels or frequency");
            return new AudioClip { name = name, m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency, m_Data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * m_Channels, n = Math.Min(data.Length, m_Data.Length - at);
            if (at < 0 || n < 0) return false;
            Array.Copy(data, 0, m_Data, at, n);
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * m_Channels, n = Math.Min(data.Length, m_Data.Length - at);
            if (at < 0 || n < 0) return false;
            Array.Copy(m_Data, at, data, 0, n);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, mute;
        public bool playOnAwake = true;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        bool m_Playing, m_Paused;
        float m_Time, m_OneShotLeft;

        public bool isPlaying => (m_Playing && !m_Paused) || m_OneShotLeft > 0f;
        public float time { get => m_Time; set => m_Time = Mathf.Clamp(value, 0f, clip != null ? clip.length : 0f); }

        // Starts from the set time; playing again while playing restarts.
        public void Play()
        {
            if (clip == null || !enabled || !gameObject.activeInHierarchy) return;
            if (m_Playing && !m_Paused) m_Time = 0f;
            m_Playing = true; m_Paused = false;
        }

        public void Stop() { m_Playing = m_Paused = false; m_Time = 0f; m_OneShotLeft = 0f; }
        public void Pause() { if (m_Playing) m_Paused = true; }
        public void UnPause() => m_Paused = false;

        public void PlayOneShot(AudioClip c, float volumeScale = 1f)
        {
            if (c != null && enabled && gameObject.activeInHierarchy) m_OneShotLeft = Mathf.Max(m_OneShotLeft, c.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
        }

        internal override void EngineOnEnable() { if (playOnAwake && clip != null) { m_Time = 0f; Play(); } }
        internal override void EngineOnDisable() => Stop();

        internal override void EngineTick(float dt)
        {
            m_OneShotLeft = Mathf.Max(0f, m_OneShotLeft - dt);
            if (!m_Playing || m_Paused) return;
            if (clip == null || clip.length <= 0f) { Stop(); return; }
            m_Time += dt * pitch;
            float len = clip.length;
            if (m_Time >= len || m_Time < 0f)
            {
                if (loop) m_Time = ((m_Time % len) + len) % len;
                else { m_Playing = false; m_Time = 0f; }
            }
        }
    }
}

// Stand-in for Unity's audio (Unity can't be had here): AudioClip holding sample data, AudioSource whose play
// position advances with the frame loop, AudioMixerGroup.
using System;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14 }

    public sealed class AudioClip : Object
    {
        float[] m_Data = new float[0];   // interleaved samples
        int m_Samples, m_Channels = 1, m_Frequency = 44100;

        public int samples => m_Samples;
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

        /// <summary>
        /// The stream argument is ignored, and the clip always holds all its samples, whereas in
        /// Unity a streamed clip gets its data from a reader callback.
        /// </summary>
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
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        bool m_Playing;
        float m_Time;

        public bool isPlaying => m_Playing;
        public float time { get => m_Time; set => m_Time = Mathf.Clamp(value, 0f, clip != null ? clip.length : 0f); }

        // Starts from the set time; playing again while playing restarts.
        public void Play()
        {
            // Returns with no message, whereas Unity also logs a warning when a disabled audio
            // source is played.
            if (clip == null || !enabled || !gameObject.activeInHierarchy) return;
            if (m_Playing) m_Time = 0f;
            m_Playing = true;
        }

        public void Stop() { m_Playing = false; m_Time = 0f; }

        internal override void EngineOnEnable() { if (playOnAwake && clip != null) { m_Time = 0f; Play(); } }
        internal override void EngineOnDisable() => Stop();

        internal override void EngineTick(float dt)
        {
            if (!m_Playing) return;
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

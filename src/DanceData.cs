using System;

namespace DistractionGrenade;

// The built-in dance "Distraction": 55 frames of 21 channels at 30 fps over a four-beat loop.
// Each channel is keyed once a beat and eased between the keys; the fourth key eases back into
// the first, so the last frame leads into the first.
// Channels: 0-2 left arm direction (right, up, forward), 3 its reach; 4-7 right arm; 8-11 left
// leg; 12-15 right leg; 16 twist (degrees), 17 sway, 18 bounce (shares of the body's travel),
// 19 nod (twice the head's pitch in degrees), 20 tilt (degrees).
internal static class DanceData
{
    public const int FrameCount = 55;
    public const int Channels = 21;

    // One row per channel: its keys on beats 0, 1, 2 and 3.
    private static readonly float[,] Keys =
    {
        // left arm: up and out, out wide, straight up, down in front
        { -0.6f, -1f, -0.3f, -0.5f }, { 0.8f, 0.1f, 1f, -0.3f }, { 0.1f, 0.2f, 0f, 0.6f }, { 1f, 0.95f, 1f, 0.9f },
        // right arm: the same wave two beats later, mirrored
        { 0.3f, 0.5f, 0.6f, 1f }, { 1f, -0.3f, 0.8f, 0.1f }, { 0f, 0.6f, 0.1f, 0.2f }, { 1f, 0.9f, 1f, 0.95f },
        // left leg: steps forward on beat 0
        { -0.15f, -0.08f, -0.08f, -0.08f }, { -0.8f, -1f, -1f, -1f }, { 0.45f, 0f, 0f, 0f }, { 0.8f, 1f, 1f, 1f },
        // right leg: steps forward on beat 2
        { 0.08f, 0.08f, 0.15f, 0.08f }, { -1f, -1f, -0.8f, -1f }, { 0f, 0f, 0.45f, 0f }, { 1f, 1f, 0.8f, 1f },
        // twist, sway
        { 15f, 0f, -15f, 0f }, { -0.08f, 0f, 0.08f, 0f },
        // bounce and nod: filled below from a wave on every beat; tilt
        { 0f, 0f, 0f, 0f }, { 0f, 0f, 0f, 0f }, { 8f, 0f, -8f, 0f },
    };

    // Declared after Keys, which static initialisation needs first.
    public static readonly float[] Frames = Build();

    private static float[] Build()
    {
        var frames = new float[FrameCount * Channels];
        for (int f = 0; f < FrameCount; f++)
        {
            float t = 4f * f / FrameCount;          // beats into the loop
            int beat = (int)t;
            float s = t - beat;
            s = s * s * (3f - 2f * s);              // eased between keys
            for (int ch = 0; ch < Channels; ch++)
                frames[f * Channels + ch] = Keys[ch, beat] + (Keys[ch, (beat + 1) & 3] - Keys[ch, beat]) * s;
            // Dip on every beat, and a nod with it.
            float wave = (float)Math.Cos(2.0 * Math.PI * t);
            frames[f * Channels + 18] = -0.04f * (0.5f + 0.5f * wave);
            frames[f * Channels + 19] = 12f * wave;
        }
        return frames;
    }
}

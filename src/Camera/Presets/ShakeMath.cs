using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    public static class ShakeMath
    {
        /// <summary>
        /// Smooth deterministic value noise in [-1, 1]. Avoids Random.Range so it is
        /// stable across recording and needs no global state (recording determinism).
        /// </summary>
        public static float Noise(float time, int channel)
        {
            // NaN and infinity return 0 before reaching the int cast, where they would give an
            // undefined lattice.
            if (!(float.IsFinite(time)))
                return 0f;

            // The floor is done by hand because (int) truncates toward zero: -0.5 truncates to 0,
            // but the lattice point must be -1.
            int lattice = FloorToInt(time);
            float t = time - lattice;
            float a = Hash(lattice, channel);
            float b = Hash(lattice + 1, channel);
            // Smoothstep keeps the derivative continuous at lattice points.
            float blend = t * t * (3f - 2f * t);
            return a + (b - a) * blend;
        }

        /// <summary>Layered two-octave noise, still smooth and deterministic.</summary>
        public static float Fbm(float time, int channel)
        {
            float a = Noise(time, channel);
            // The second octave uses another channel and a non-integer frequency ratio, so its
            // lattice points do not line up with the first. The weights 2:1 divided by 3 keep the
            // result in [-1, 1].
            float b = Noise(time * 2.17f, channel + 977);
            return (a * 2f + b) / 3f;
        }

        public static float SpeedResponse(float speed, float reference)
        {
            if (speed <= 0f || float.IsNaN(speed))
                return 0f;

            float safeReference = reference <= 0f ? 1f : reference;
            float normalised = speed / safeReference;
            // x / (1 + x) rises toward 1 without reaching it. A speed equal to the reference gives
            // 0.5, and three times the reference gives 0.75.
            return normalised / (1f + normalised);
        }

        public static float AdvanceStepPhase(float phase, float speed, float deltaTime)
        {
            if (deltaTime <= 0f)
                return phase;

            // Walk cadence remains readable; a sprint approaches a sharper run cadence.
            float cyclesPerSecond = 0.55f + 1.9f * SpeedResponse(speed, 2.2f);
            float next = phase + cyclesPerSecond * deltaTime;
            // Subtracting a whole number leaves the fractional phase unchanged, while keeping the
            // float small enough to hold its precision.
            if (next > 4096f)
                next -= 4096f;
            return next;
        }

        private static int FloorToInt(float value)
        {
            int truncated = (int)value;
            return value < truncated ? truncated - 1 : truncated;
        }

        // Murmur-style integer mix -> [-1, 1].
        private static float Hash(int lattice, int channel)
        {
            // The multiplications rely on integer wraparound; the same lattice and channel always
            // give the same hash.
            int h = lattice * 374761393 + channel * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            h = h ^ (int)((uint)h >> 16);
            // The low 24 bits fit exactly in a float mantissa. Dividing by 0xFFFFFF maps them to
            // [0, 1], then to [-1, 1].
            uint positive = unchecked((uint)(h & 0x00FFFFFF));
            return (positive / (float)0x00FFFFFF) * 2f - 1f;
        }
    }
}

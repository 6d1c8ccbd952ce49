// Stand-in for the Unity engine: Random, a seedable xorshift generator. Nothing here is Unity's own code.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] internal uint s0, s1, s2, s3;
        }

        static State current = Seeded(Environment.TickCount);

        public static State state
        {
            get => current;
            set => current = value;
        }

        static State Seeded(int seed)
        {
            // splitmix32 spreads the seed over the four words.
            uint z = (uint)seed;
            uint Next()
            {
                z += 0x9E3779B9u;
                uint r = z;
                r = (r ^ (r >> 16)) * 0x85EBCA6Bu;
                r = (r ^ (r >> 13)) * 0xC2B2AE35u;
                return r ^ (r >> 16);
            }
            return new State { s0 = Next(), s1 = Next(), s2 = Next(), s3 = Next() | 1u };
        }

        public static void InitState(int seed) => current = Seeded(seed);

        static uint NextUInt()
        {
            uint t = current.s0 ^ (current.s0 << 11);
            current.s0 = current.s1;
            current.s1 = current.s2;
            current.s2 = current.s3;
            current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
            return current.s3;
        }

        /// <summary>In [0, 1], both ends included.</summary>
        public static float value => (NextUInt() & 0x7FFFFF) / (float)0x7FFFFF;

        /// <summary>Float range with both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>Int range with the upper end excluded; an empty range returns min.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return minInclusive + (int)(NextUInt() % (uint)(maxExclusive - minInclusive));
        }
    }
}

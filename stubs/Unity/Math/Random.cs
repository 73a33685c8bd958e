// Part of the stand-in for Unity's engine: Random (one shared System.Random).
namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random rng = new System.Random();

        // 0..1, both ends included.
        public static float value => (float)(rng.Next(0, 16777217) / 16777216.0);

        // Both ends included.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // The max is excluded (min itself when the two are equal); a reversed range gives (max, min].
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive) return rng.Next(minInclusive, maxExclusive);
            if (minInclusive > maxExclusive) return rng.Next(maxExclusive + 1, minInclusive + 1);
            return minInclusive;
        }
    }
}

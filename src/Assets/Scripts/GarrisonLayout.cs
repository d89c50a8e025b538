/*
 * Holds a fixed table of six garrison positions on the XZ plane and the wave that unlocks each
 * one. UnlockWave returns int.MaxValue for ids out of range, while X and Z index the table
 * directly.
 */
namespace Pritanor
{
    public static class GarrisonLayout
    {
        public const int Count = 6;
        private static readonly float[] x = { -84, 91, -140, 140, -146, 146 };
        private static readonly float[] z = { 68, 64, -17, -16, -110, -110 };
        private static readonly int[] unlocks = { 3, 3, 10, 10, 17, 17 };
        public static float X(int id) { return x[id]; }
        public static float Z(int id) { return z[id]; }
        public static int UnlockWave(int id) { return id < 0 || id >= Count ? int.MaxValue : unlocks[id]; }
    }
}

/*
 * Turns one of four fixed exit spots, given in the cart's own right and forward axes, into world
 * X/Z offsets for a heading. It also returns the yaw for the cart at that spot, which is always
 * the heading plus 180 degrees.
 */
using System;

namespace LanneRix.Core
{
    public static class CartExit
    {
        public const int Count = 4;

        private static readonly float[] Right = { 0f, 2.6f, -2.6f, 0f };
        private static readonly float[] Forward = { 3.4f, 1.2f, 1.2f, 6f };
        private static readonly float[] Turn = { 180f, 180f, 180f, 180f };

        public static void Offset(int index, float yawDegrees, out float dx, out float dz, out float cartYaw)
        {
            // Out-of-range indexes are clamped rather than rejected: -1 uses spot 0 and 7 uses
            // spot 3.
            int i = index < 0 ? 0 : index >= Count ? Count - 1 : index;
            double yaw = yawDegrees * Math.PI / 180.0;
            double sin = Math.Sin(yaw);
            double cos = Math.Cos(yaw);
            // A 2D rotation of (Right, Forward) by the yaw. At yaw 0 the offset is (Right,
            // Forward); at 90 degrees spot 0 gives dx = 3.4 and dz ≈ 0.
            dx = (float)(Right[i] * cos + Forward[i] * sin);
            dz = (float)(-Right[i] * sin + Forward[i] * cos);
            // The C# remainder keeps the sign, so yaw 90 gives 270, but yaw -300 gives -120 rather
            // than 240.
            cartYaw = (yawDegrees + Turn[i]) % 360f;
        }
    }
}

/*
 * Compares doubles with a tolerance that grows with their magnitudes.
 */
using System;

namespace JaldeMex.ValraRio.Controls
{
    public static class DoubleExtensions
    {
        private const double DoubleEpsilon = 2.220446049250313E-16d;

        public static bool IsCloseTo(this double value1, double value2)
        {
            if (value1 == value2)
            {
                return true;
            }

            // Comparing 0 with 1e-15 gives eps = (0 + 1e-15 + 10) × 2.22e-16 ≈ 2.2e-15, so the
            // delta of −1e-15 counts as close.
            var eps = (Math.Abs(value1) + Math.Abs(value2) + 10.0) * DoubleEpsilon;
            var delta = value1 - value2;
            return -eps < delta && eps > delta;
        }

    }
}

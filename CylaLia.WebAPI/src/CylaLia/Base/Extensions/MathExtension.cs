using System;

namespace CylaLia.Base.Extensions
{
    public static class MathExtension
    {
        /// Whether the two quantities are equal once rounded to decimalPlaces.
        public static bool IsSameRounded(double a, double b, int decimalPlaces) =>
            Math.Round(a, decimalPlaces) == Math.Round(b, decimalPlaces);
    }
}

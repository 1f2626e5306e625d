/*
 * Static helpers: a swap of two doubles through a temporary, and random strings drawn from 36
 * capital letters and digits.
 */
using System;
using System.Linq;

namespace CylaLia.Base.Tools
{
    public static class Utils
    {
        private static readonly Random random = new Random();
        private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        /// Exchanges the two values.
        public static void SwapDoubleVariables(ref double a, ref double b)
        {
            var t = a;
            a = b;
            b = t;
        }

        /// Random capital letters and digits.
        public static string RandomString(int length)
        {
            // Random is not thread-safe, so the shared instance is locked; a negative length
            // throws.
            lock (random) return new string(Enumerable.Range(0, length).Select(i => Chars[random.Next(Chars.Length)]).ToArray());
        }
    }
}

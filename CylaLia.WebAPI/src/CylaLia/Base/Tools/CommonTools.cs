using System;
using System.Linq;

namespace CylaLia.Base.Tools
{
    public class CommonTools
    {
        public static CommonTools Manager { get; } = new CommonTools();

        /// Characters a batch or serial number may not hold: quotes and the semicolon break the WMS's SQL and lists, control characters are scanner framing.
        private static readonly char[] Forbidden = { '\'', '"', ';' };

        public bool IsInteger(double value) => Math.Abs(value % 1) < double.Epsilon;

        /// Throws when the batch or serial number holds a forbidden character.
        public void CheckForbiddenCharacter(string value)
        {
            var found = (value ?? "").FirstOrDefault(c => Forbidden.Contains(c) || char.IsControl(c));
            if (found != default(char))
                throw new Exception("Forbidden character in batch or serial number: " + (char.IsControl(found) ? "#" + (int)found : found.ToString()));
        }
    }
}

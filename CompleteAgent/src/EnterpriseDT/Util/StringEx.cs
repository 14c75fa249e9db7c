/*
 * Wraps ordinal, case-insensitive IndexOf and Equals.
 */
using System;

namespace EnterpriseDT.Util
{
    /// <summary>
    /// Case-insensitive string comparisons.
    /// </summary>
    public static class StringEx
    {
        public static bool IContains(string s, string part)
        {
            // An empty part always counts as contained; a null s throws.
            return s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IEquals(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}

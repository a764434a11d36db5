/*
 * Two string extensions that are exact opposites; both treat null, empty and whitespace-only text,
 * such as "  ", as empty.
 */
using System;

namespace VODRecorder2.Core
{
    public static class StringExpansion
    {
        public static bool IsNotNullOrEmpty(this string value)
        {
            if (String.IsNullOrEmpty(value))
                return false;

            if (value.Trim() == string.Empty)
                return false;

            return true;
        }

        public static bool IsNullOrEmpty(this string value)
        {
            if (String.IsNullOrEmpty(value))
                return true;

            if (value.Trim() == string.Empty)
                return true;

            return false;
        }
    }
}

/*
 * Converts between the "Yes"/"No" item texts and booleans, matching with an ordinal,
 * case-insensitive comparison.
 */
using System;

namespace Dalrenix.Mobile.Xam.Utilities
{
    public static class BooleanUtil
    {
        public const string YesItemText = "Yes";
        public const string NoItemText = "No";

        /// <summary>
        /// Any other text, including null, returns false with value set to false, so callers must
        /// check the return value to tell "No" apart from unrecognized text.
        /// </summary>
        public static bool TryParse(string valueText, out bool value)
        {
            if (string.Equals(valueText, YesItemText, StringComparison.OrdinalIgnoreCase))
            {
                value = true;
                return true;
            }
            else if (string.Equals(valueText, NoItemText, StringComparison.OrdinalIgnoreCase))
            {
                value = false;
                return true;
            }

            value = false;
            return false;
        }

        /// <summary>
        /// Uses the same matching as TryParse but returns null instead of a failure flag. For
        /// example, "yes" gives true and "maybe" gives null.
        /// </summary>
        public static bool? Parse(string valueText)
        {
            if (string.Equals(valueText, YesItemText, StringComparison.OrdinalIgnoreCase))
                return true;
            else if (string.Equals(valueText, NoItemText, StringComparison.OrdinalIgnoreCase))
                return false;

            return null;
        }
    }
}

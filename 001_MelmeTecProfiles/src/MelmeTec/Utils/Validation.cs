/*
 * Validation helpers that return an error message when a value fails a check and null when it
 * passes.
 */
using System;

namespace MelmeTec.Utils
{
    internal class Validation
    {
        internal static string ValidateRange<T>(T value, T lowLimit, T highLimit)
        {
            // Both limits are inclusive, so 5 in the range 1 to 5 returns null.
            if (MathUtils.LessThan(value, lowLimit) || MathUtils.GreaterThan(value, highLimit))
            {
                return String.Format("Value {0} out of range. Should be between {1} and {2}", value, lowLimit, highLimit);
            }

            return null;
        }

        internal static String ValidateEnum<T>(System.Object enumValue)
        {
            // Combined flag values that are not declared as a single member are reported as
            // invalid.
            if (!Enum.IsDefined(typeof(T), enumValue))
            {
                return enumValue + " is not a valid value for " + typeof(T).Name;
            }

            return null;
        }
    }
}

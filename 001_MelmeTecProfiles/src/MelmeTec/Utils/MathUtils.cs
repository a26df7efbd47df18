/*
 * Compares two values of T through Comparer<T>.Default; for equal values, LessThan and GreaterThan
 * both return false.
 */
using System.Collections.Generic;

namespace MelmeTec.Utils
{
    internal static class MathUtils
    {
        internal static bool LessThan<T>(T a, T b)
        {
            return Comparer<T>.Default.Compare(a, b) < 0;
        }

        internal static bool GreaterThan<T>(T a, T b)
        {
            return Comparer<T>.Default.Compare(a, b) > 0;
        }
    }
}

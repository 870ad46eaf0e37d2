/*
 * String helpers for translating text through I18n, formatting doubles with the invariant culture,
 * and parsing any object into a double.
 */
using System;
using IxdeTo;

namespace IxdeTo
{
    public static class TranslationExtensions
    {
        /// <summary>
        /// The text translated, as <see cref="I18n.Tr"/> does it.
        /// </summary>
        public static string Tr(this string text)
        {
            return I18n.Tr(text);
        }

        public static string ToInvariantString(this double num)
        {
            return num.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string ToInvariantString(this double num, string format)
        {
            return num.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static double ToDouble(this object obj, double defaultValue = double.NaN)
        {
            // Commas become dots before an invariant parse, so "1,5" gives 1.5, while "1,000.5"
            // becomes "1.000.5" and falls back to defaultValue.
            if (!double.TryParse(obj.ToString().Replace(',', '.'), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double result))
            {
                result = defaultValue;
            }

            return result;
        }
    }
}

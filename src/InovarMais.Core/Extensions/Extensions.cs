/*
 * Small helpers for formatting dates, testing int ranges and removing diacritics from text.
 */
using System;
using System.Globalization;
using System.Text;

namespace InovarMais.Core.Extensions
{
    public static partial class DateExtensions
    {
        /// <summary>dd-MM-yyyy, zero padded.</summary>
        public static string To_ddmmyyyy_ZeroPadded(this DateTime date)
        {
            // The invariant culture keeps the digits and separators of this format independent of
            // the thread's culture.
            return date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        }
    }

    public static partial class NumberExtensions
    {
        /// <summary>True when the value lies between the two, both included.</summary>
        public static bool Between(this int value, int from, int to)
        {
            // Between(5, 5, 9) is true. When from is greater than to, no value passes.
            return value >= from && value <= to;
        }
    }

    public static partial class StringExtensions
    {
        /// <summary>The text without diacritics ("Apresentação" → "Apresentacao").</summary>
        public static string StripAccents(this string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var builder = new StringBuilder();
            // FormD splits each accented letter into its base letter plus combining marks.
            // Dropping the NonSpacingMark characters removes the accents, and FormC then
            // recomposes what remains.
            foreach (var c in text.Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    builder.Append(c);
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}

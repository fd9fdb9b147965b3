/*
 * Shared base for row models, carrying the IsNewlyInserted flag that the fetch helpers set, plus
 * static helpers that parse timestamps in one fixed ISO 8601 pattern and reshape strings by
 * truncating, collapsing whitespace, escaping quotes and spacing out characters.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Welbetor.Models
{
    public class BaseModel : IDisposable
    {
        /// <summary>
        /// FFFFFFF takes up to seven fraction digits and drops them when they are zero; K takes a Z
        /// or a numeric offset.
        /// </summary>
        protected const string Iso8601Format = "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK";

        public bool IsNewlyInserted { get; set; } = false;

        /// <summary>
        /// A row holds nothing to release; this lets callers scope one with using.
        /// </summary>
        public void Dispose()
        {
        }

        public static DateTimeOffset Iso8601ToDateTime(string iso8601String)
        {
            return DateTimeOffset.ParseExact(iso8601String, Iso8601Format, CultureInfo.InvariantCulture);
        }

        public static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return value;

            // A string longer than maxLength keeps maxLength characters and gains one ellipsis
            // character, so "abcdef" with 3 gives "abc…", four characters in all.
            return value.Length <= maxLength
                ? value
                : $"{value.AsSpan(0, maxLength)}{"…".AsSpan()}";
        }

        public static string TrimAndCollapseWhitespace(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;

            return Regex.Replace(value.Trim(), @"\s+", " ");
        }

        public static string IndexDeQuote(string str)
        {
            // Doubles double quotes and single quotes and deletes backticks, so it's becomes
            // it''s.
            return str.Replace(@"""", @"""""").Replace("'", "''").Replace("`", string.Empty);
        }

        public static string IndexSpacer(string str)
        {
            if (str.Length <= 1) return str;

            // The output has 2n-1 characters, so "abc" becomes "a b c" with no trailing space.
            return string.Create((str.Length * 2) - 1, str, (span, s) =>
            {
                int w = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    span[w++] = s[i];
                    if (i < s.Length - 1)
                    {
                        span[w++] = ' ';
                    }
                }
            });
        }
    }
}

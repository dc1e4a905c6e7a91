using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalraRia.Shepherd.Breeding
{
    /// <summary>
    /// Plain-text escape and split rules for the egg record.
    /// </summary>
    public static class EggCodec
    {
        public const int MaxLength = 1024;
        public const int TrimmedNameLength = 64;
        private const string Version = "v1";
        /// <summary>An egg's fields: version, the two tokens, two parent names, generation, born day, breeder, traits.</summary>
        private const int FieldCount = 9;

        /// <summary>Writes an egg, dropping the traits then trimming the names when it would be too long.</summary>
        public static string Encode(EggRecord egg)
        {
            if (egg == null) throw new ArgumentNullException("egg");
            // First attempt keeps full names and traits; each fallback gives up more until the
            // text fits.
            string escaped = Join(egg, egg.Traits, int.MaxValue);
            if (escaped.Length > MaxLength) escaped = Join(egg, string.Empty, int.MaxValue);
            if (escaped.Length > MaxLength) escaped = Join(egg, string.Empty, TrimmedNameLength);
            // Tokens are never trimmed, so long tokens alone can exceed the limit and throw.
            if (escaped.Length > MaxLength) throw new ArgumentException(
                "The egg's parent tokens do not fit in " + MaxLength + " characters.", "egg");
            return escaped;
        }

        /// <summary>
        /// Reads an egg back; false on empty, oversized or malformed text.
        /// </summary>
        public static bool TryDecode(string text, out EggRecord egg)
        {
            egg = null;
            if (string.IsNullOrEmpty(text) || text.Length > MaxLength) return false;
            List<string> fields = Split(text);
            // Exactly nine fields with the "v1" tag; any other count or tag is rejected rather
            // than guessed.
            if (fields == null || fields.Count != FieldCount || fields[0] != Version) return false;
            int generation, bornDay;
            if (!NonNegative(fields[5], out generation) || !NonNegative(fields[6], out bornDay)) return false;
            egg = new EggRecord(fields[1], fields[2], fields[3], fields[4], generation, bornDay,
                fields[7], fields[8]);
            return true;
        }

        private static string Join(EggRecord egg, string traits, int nameLength)
        {
            var text = new StringBuilder(Version);
            foreach (string field in new[] {
                egg.MotherToken,
                egg.SireToken,
                Trim(egg.MotherName, nameLength),
                Trim(egg.SireName, nameLength),
                egg.Generation.ToString(CultureInfo.InvariantCulture),
                egg.BornDay.ToString(CultureInfo.InvariantCulture),
                Trim(egg.Breeder, nameLength),
                traits })
            {
                // Every field, including the first, is preceded by ';', so "v1" is always field
                // zero.
                text.Append(';');
                foreach (char character in field)
                {
                    // Backslash and semicolon are escaped so a field containing them splits back
                    // unchanged, e.g. "a;b" is written as "a\;b".
                    if (character == '\\' || character == ';') text.Append('\\');
                    text.Append(character);
                }
            }
            return text.ToString();
        }

        private static string Trim(string text, int length)
        {
            // Trimming counts UTF-16 chars, so a cut may split a surrogate pair.
            return text.Length <= length ? text : text.Substring(0, length);
        }

        /// <summary>Null on an incomplete or unknown escape, so a half-written string is never read as a value.</summary>
        private static List<string> Split(string text)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            for (int index = 0; index < text.Length; ++index)
            {
                char character = text[index];
                if (character == '\\')
                {
                    // A trailing or unknown escape makes the whole text unreadable instead of
                    // silently dropping a character.
                    if (index + 1 >= text.Length || (text[index + 1] != '\\' && text[index + 1] != ';')) return null;
                    current.Append(text[++index]);
                }
                else if (character == ';')
                {
                    fields.Add(current.ToString());
                    current.Clear();
                }
                else current.Append(character);
            }
            // The last field has no terminator, so it is added after the loop; "v1" alone yields
            // one field.
            fields.Add(current.ToString());
            return fields;
        }

        /// <summary>Digits only: rejects a sign, spaces and the empty string.</summary>
        private static bool NonNegative(string text, out int value)
        {
            // NumberStyles.None accepts digits only, so the result is never negative; overflow
            // fails the parse.
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }
    }
}

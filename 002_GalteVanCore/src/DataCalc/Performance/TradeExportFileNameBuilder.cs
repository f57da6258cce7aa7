/*
 * Builds a CSV file name from a performance name and a timestamp. Text from the first '(' onward
 * is dropped. The rest is lowercased, and invalid, control and whitespace characters fold into
 * single hyphens. It is capped at 64 characters, with a fallback base when nothing usable remains.
 */
using System;
using System.IO;
using System.Text;

namespace GalteVan.Core.DataCalc.Performance
{
    internal static class TradeExportFileNameBuilder
    {
        private const string DefaultBaseName = "strategy-performance";
        private const int MaxBaseNameLength = 64;
        private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();

        public static string Create(string performanceName, DateTime timestamp)
        {
            string baseName = RemoveParameterList(performanceName);
            baseName = Sanitize(baseName);

            // Trimming after the cut removes any separator left dangling at the end, so the result
            // can be shorter than 64 characters.
            if (baseName.Length > MaxBaseNameLength)
            {
                baseName = baseName
                    .Substring(0, MaxBaseNameLength)
                    .Trim(' ', '.', '-');
            }

            // Catches names with nothing usable in them; for example "(x)" becomes an empty string
            // once the parameter list is removed.
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = DefaultBaseName;
            }

            return $"{baseName}-trades-{timestamp:yyyyMMdd-HHmmss}.csv";
        }

        private static string RemoveParameterList(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return DefaultBaseName;
            }

            int parameterStartIndex = value.IndexOf('(');
            if (parameterStartIndex < 0)
            {
                return value;
            }

            return value[..parameterStartIndex];
        }

        private static string Sanitize(string value)
        {
            StringBuilder builder = new(value.Length);
            bool lastCharacterWasSeparator = false;
            string trimmedValue = value.Trim();

            foreach (char character in trimmedValue)
            {
                // Invariant lowercasing keeps the output independent of the current culture.
                char normalized = Array.IndexOf(InvalidFileNameChars, character) >= 0 ||
                                  char.IsControl(character) ||
                                  char.IsWhiteSpace(character)
                    ? '-'
                    : char.ToLowerInvariant(character);

                // Runs of hyphens, whether in the input or produced above, collapse to one; for
                // example "a  b" becomes "a-b".
                if (normalized == '-')
                {
                    if (!lastCharacterWasSeparator)
                    {
                        builder.Append(normalized);
                    }

                    lastCharacterWasSeparator = true;
                    continue;
                }

                builder.Append(normalized);
                lastCharacterWasSeparator = false;
            }

            return builder.ToString().Trim(' ', '.', '-');
        }
    }
}

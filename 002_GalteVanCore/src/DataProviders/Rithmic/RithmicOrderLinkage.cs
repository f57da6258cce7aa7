/*
 * Derives a group identifier and a comment text for orders that belong together, working from
 * order numbers reported as strings. A native bracket child is grouped by its parent number alone.
 * Otherwise the current number and any listed linked numbers are merged into one sorted set that
 * ignores case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteVan.Core.DataProviders.Rithmic
{
    internal static class RithmicOrderLinkage
    {
        private const string NativeBracketPrefix = "RITHMIC-BRACKET-";
        private const string LinkedOrderPrefix = "RITHMIC-LINKED-";

        public static string BuildGroupId(string orderNumber,
                                          string originalOrderNumber,
                                          string linkedOrderNumbers,
                                          bool originalOrderIsNativeBracket)
        {
            // The native-bracket case wins over linked numbers, but only when a parent number is
            // present, so parent " 123 " gives RITHMIC-BRACKET-123.
            string original = Normalize(originalOrderNumber);
            if (originalOrderIsNativeBracket && original != null)
            {
                return NativeBracketPrefix + original;
            }

            HashSet<string> ids = ParseLinkedOrderNumbers(linkedOrderNumbers);
            string current = Normalize(orderNumber);
            if (current != null)
            {
                ids.Add(current);
            }

            // A lone order yields null. For example, current "B7" with linked "a3;B7" gives the
            // set {a3, B7}, sorted ignoring case, so the result is RITHMIC-LINKED-a3-B7 whatever
            // order the numbers arrive in.
            return ids.Count > 1
                ? LinkedOrderPrefix + string.Join("-", ids.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
                : null;
        }

        public static string BuildNativeBracketComment(string originalOrderNumber)
        {
            string original = Normalize(originalOrderNumber);
            return original != null ? "Parent " + original + " Rithmic native bracket" : null;
        }

        private static HashSet<string> ParseLinkedOrderNumbers(string linkedOrderNumbers)
        {
            return new HashSet<string>((linkedOrderNumbers ?? string.Empty)
                    .Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(Normalize)
                    .Where(value => value != null),
                StringComparer.OrdinalIgnoreCase);
        }

        private static string Normalize(string value)
        {
            return !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
        }
    }
}

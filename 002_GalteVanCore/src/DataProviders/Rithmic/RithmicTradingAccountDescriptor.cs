/*
 * Holds the identity fields of a trading account and builds a display name of the form "connection
 * - account (Broker)", which TryParseSelectionName splits back into its two parts.
 */
using System;

namespace GalteVan.Core.DataProviders.Rithmic
{
    public sealed class RithmicTradingAccountDescriptor
    {
        private const string BrokerSuffix = " (Broker)";
        private const string Separator = " - ";

        public string ConnectionName { get; init; }

        public string AccountId { get; init; }

        public string AccountName { get; init; }

        public string FcmId { get; init; }

        public string IbId { get; init; }

        public string SelectionName => FormatSelectionName(ConnectionName, AccountId);

        public static string FormatSelectionName(string connectionName, string accountId)
        {
            // Blank inputs fall back to "Rithmic" and "Broker", so (null, " 42 ") gives "Rithmic -
            // 42 (Broker)".
            string safeConnection = string.IsNullOrWhiteSpace(connectionName) ? "Rithmic" : connectionName.Trim();
            string safeAccount = string.IsNullOrWhiteSpace(accountId) ? "Broker" : accountId.Trim();
            return safeConnection + Separator + safeAccount + BrokerSuffix;
        }

        public static bool TryParseSelectionName(string selectionName, out string connectionName, out string accountId)
        {
            connectionName = string.Empty;
            accountId = string.Empty;

            // The suffix match ignores case, while the separator search later is ordinal.
            if (string.IsNullOrWhiteSpace(selectionName) ||
                !selectionName.EndsWith(BrokerSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string content = selectionName.Substring(0, selectionName.Length - BrokerSuffix.Length);
            // The last separator is used, so a connection name containing " - " still parses: "A -
            // B - 7 (Broker)" gives connection "A - B" and account "7". A separator at the start,
            // or one with nothing after it, is rejected.
            int separatorIndex = content.LastIndexOf(Separator, StringComparison.Ordinal);
            if (separatorIndex <= 0 || separatorIndex + Separator.Length >= content.Length)
            {
                return false;
            }

            connectionName = content.Substring(0, separatorIndex).Trim();
            accountId = content.Substring(separatorIndex + Separator.Length).Trim();
            // Parts that are only whitespace still fail here, though the out values have already
            // been filled.
            return !string.IsNullOrWhiteSpace(connectionName) && !string.IsNullOrWhiteSpace(accountId);
        }
    }
}

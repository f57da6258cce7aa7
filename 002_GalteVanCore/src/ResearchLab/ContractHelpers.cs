/*
 * Sorts feature names and metadata into live-signal features versus research-only or diagnostic
 * ones. Names are normalized, then checked for any listed token as a substring. The metadata
 * checks first look at the live-safe flag, the bar offset and the role, then apply the name check.
 */
using System;
using System.Linq;

namespace GalteVan.Core.ResearchLab
{
    public sealed class ResearchFeatureSafetyMetadata
    {
        public string Name { get; init; } = string.Empty;
        public string SourceRole { get; init; } = string.Empty;
        public bool IsLiveSafe { get; init; }
        public int AvailabilityOffsetBars { get; init; }
    }

    public static class ResearchFeatureSafety
    {
        private static readonly string[] LookaheadTokens =
        {
            "future", "mfe", "mae", "triplebarrier", "targetbeforestop", "label",
            "outcome", "forward", "lookahead"
        };

        /// <summary>
        /// Matching is by substring, so "stop" also flags "stoploss" and "cost" flags "aftercost".
        /// </summary>
        private static readonly string[] DiagnosticTokens =
        {
            "netaftercost", "aftercost", "cost", "commission", "slippage",
            "robustness", "holdout", "sample", "samples", "winrate", "wins",
            "losses", "profitfactor", "drawdown", "quality", "score", "tradesperday",
            "edgequality", "riskprofile", "suggested", "stop", "target",
            "montecarlo", "walkforward", "warning"
        };

        public static bool ContainsLookaheadFeature(string value)
        {
            string normalized = Normalize(value);
            // A blank or symbol-only value normalizes to empty and is never treated as lookahead.
            return normalized.Length > 0 && LookaheadTokens.Any(normalized.Contains);
        }

        public static bool IsResearchOnlyOrDiagnosticFeature(string value)
        {
            string normalized = Normalize(value);
            if (normalized.Length == 0) return false;
            return LookaheadTokens.Any(normalized.Contains) || DiagnosticTokens.Any(normalized.Contains);
        }

        public static bool IsCandidateMetadataCondition(string key)
        {
            // A blank key counts as metadata, so a caller filtering on this drops it.
            if (string.IsNullOrWhiteSpace(key)) return true;
            string normalized = Normalize(key);
            // "pattern", "note" and "summary" must match the whole normalized key, while the other
            // tokens need only appear inside it.
            return normalized is "pattern" or "note" or "summary" || IsResearchOnlyOrDiagnosticFeature(key);
        }

        public static bool IsLiveSignalFeature(string feature)
        {
            return !string.IsNullOrWhiteSpace(feature) && !IsResearchOnlyOrDiagnosticFeature(feature);
        }

        public static bool IsLiveSignalFeature(ResearchFeatureSafetyMetadata metadata)
        {
            if (metadata == null) return false;
            // A positive offset is rejected. Zero or negative offsets pass this check.
            if (!metadata.IsLiveSafe || metadata.AvailabilityOffsetBars > 0) return false;
            string role = Normalize(metadata.SourceRole);
            // The role is normalized first, so " Diagnostic " matches "diagnostic".
            if (role is "target" or "label" or "future" or "diagnostic" or "metadata") return false;
            return IsLiveSignalFeature(metadata.Name);
        }

        public static bool IsResearchOnlyOrDiagnosticFeature(ResearchFeatureSafetyMetadata metadata)
        {
            // A null entry counts as research-only, the inverse of the live check.
            return metadata == null || !IsLiveSignalFeature(metadata);
        }

        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // For example, "  MFE_pct " becomes "mfepct", which contains "mfe".
            return new string(value.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }
    }
}

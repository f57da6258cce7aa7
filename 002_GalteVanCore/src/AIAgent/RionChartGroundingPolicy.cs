/*
 * Classifies chat messages and cleans up assistant replies by plain substring matching against
 * fixed lowercase phrase lists. Every check trims and lowercases its input first, so a term
 * matches anywhere in the text, including inside a longer word. The message checks decide whether
 * a request asks to read the chart, to inspect fair value gaps without drawing, or to draw. The
 * reply checks strip an echoed transcript and flag replies that plead missing chart data while
 * candles are loaded.
 */
namespace GalteVan.Core.AIAgent;

public static class RionChartGroundingPolicy
{
    private static readonly string[] FairValueGapTerms =
    [
        "fvg", "fvgs", "fair value gap", "fair value gaps", "imbalance", "imbalances"
    ];

    private static readonly string[] ExplicitDrawingTerms =
    [
        "draw", "plot", "mark", "overlay", "add", "place", "paint", "show"
    ];

    private static readonly string[] ChartAnalysisTerms =
    [
        "analyze", "analyse", "analysis", "trend", "bias", "structure", "bullish", "bearish",
        "support", "resistance", "price action", "market structure", "candle", "candles",
        "indicator", "indicators", "fair value gap", "fvg", "imbalance", "optimal trade entry",
        "ote", "standard deviation", "stdv"
    ];

    private static readonly string[] ChartReferenceTerms =
    [
        "chart", "current", "active", "this", "these", "loaded"
    ];

    private static readonly string[] ContradictoryRefusalTerms =
    [
        "do not have live data", "don't have live data", "no live data to provide",
        "cannot access live data", "can't access live data", "unable to access live data",
        "cannot see the chart", "can't see the chart", "do not have access to the chart",
        "don't have access to the chart", "would need more context", "need more context",
        "provide additional details", "provide more context", "please describe the chart",
        "share the key details", "specify what type of structure",
        "check your trading platform",
        "cannot analyze specific charts", "can't analyze specific charts"
    ];

    /// <summary>
    /// Two conditions must both hold: an analysis term, plus a chart-reference word or one of the
    /// inline phrases. For example, "is this bullish" passes through "bullish" and "this", while
    /// "bullish" alone fails. Because "ote", "standard deviation" and "stdv" sit in both lists, any
    /// one of them satisfies both conditions by itself.
    /// </summary>
    public static bool IsDirectChartInspectionRequest(string? message)
    {
        var normalized = Normalize(message);
        if (normalized.Length == 0)
            return false;

        return ContainsAny(normalized, ChartAnalysisTerms)
            && (ContainsAny(normalized, ChartReferenceTerms)
                || ContainsAny(normalized, "bullish or bearish", "bearish or bullish", "current trend",
                    "what is the structure", "what's the structure", "optimal trade entry",
                    "ote", "standard deviation", "stdv"));
    }

    /// <summary>
    /// Any drawing word rules this out, so "show me the fvg" returns false here and true from
    /// HasExplicitDrawingIntent.
    /// </summary>
    public static bool IsReadOnlyFairValueGapInspection(string? message)
    {
        var normalized = Normalize(message);
        return normalized.Length > 0
            && ContainsAny(normalized, FairValueGapTerms)
            && !ContainsAny(normalized, ExplicitDrawingTerms);
    }

    public static bool HasExplicitDrawingIntent(string? message)
    {
        var normalized = Normalize(message);
        return normalized.Length > 0 && ContainsAny(normalized, ExplicitDrawingTerms);
    }

    /// <summary>
    /// Only replies that begin with "User:" are touched. "User: hi Assistant: Hello" becomes
    /// "Hello". With no marker, or nothing after it, the whole trimmed reply is kept, and null
    /// yields an empty string.
    /// </summary>
    public static string RemoveEchoedConversationTranscript(string? response)
    {
        var trimmed = (response ?? string.Empty).Trim();
        if (!trimmed.StartsWith("User:", StringComparison.OrdinalIgnoreCase))
            return trimmed;

        var assistantIndex = trimmed.IndexOf("Assistant:", StringComparison.OrdinalIgnoreCase);
        if (assistantIndex < 0)
            return trimmed;

        var answer = trimmed[(assistantIndex + "Assistant:".Length)..].Trim();
        return answer.Length > 0 ? answer : trimmed;
    }

    /// <summary>
    /// Without candles a refusal is never treated as contradictory.
    /// </summary>
    public static bool ContradictsAvailableChartContext(string? response, bool hasCandles)
    {
        if (!hasCandles)
            return false;

        var normalized = Normalize(response);
        if (normalized.Length == 0)
            return false;

        // The scanned window is a fixed 500-character prefix, not a real sentence boundary.
        var firstSentence = normalized.Length <= 500 ? normalized : normalized[..500];
        return ContainsAny(firstSentence, ContradictoryRefusalTerms);
    }

    private static string Normalize(string? value)
        => (value ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Ordinal matching is enough here because both the input and every listed term are lowercase;
    /// params lets callers pass inline phrases directly.
    /// </summary>
    private static bool ContainsAny(string value, params string[] terms)
        => terms.Any(term => value.Contains(term, StringComparison.Ordinal));
}

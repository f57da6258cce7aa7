namespace GalteVan.Core.DataCalc
{
    /// <summary>
    /// Options a script passes when it makes an indicator (Indicator.cs factories,
    /// ScriptApiV2.GetOrCreateIndicator). The factories pass it through to CreateIndicator; none of
    /// the shipped callers sets an option.
    /// </summary>
    public sealed class ScriptOptions
    {
    }
}

namespace GalteVan.Core.DataCalc.SdkRuntime
{
    /// <summary>
    /// A host of a GalteVan.SDK script. A copy of a host must not share the SDK script's state with
    /// its source, so whoever copies one calls ResetSdkRuntimeAfterClone on the copy.
    /// </summary>
    internal interface ISdkRuntimeHost
    {
        void ResetSdkRuntimeAfterClone();
    }
}

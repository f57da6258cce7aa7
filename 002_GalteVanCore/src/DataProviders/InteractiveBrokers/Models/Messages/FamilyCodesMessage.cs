/*
 * Internal wrapper around a FamilyCode array whose reference is fixed after construction, though
 * its elements stay writable.
 */
using IBApi;

namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    class FamilyCodesMessage
    {
        public FamilyCodesMessage(FamilyCode[] familyCodes)
        {
            FamilyCodes = familyCodes;
        }

        public FamilyCode[] FamilyCodes { get; private set; }
    }
}

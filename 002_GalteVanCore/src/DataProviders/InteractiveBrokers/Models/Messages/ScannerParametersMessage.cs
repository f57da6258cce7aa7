/*
 * Carries scanner parameters as a raw string, stored unparsed in XmlData exactly as received.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    class ScannerParametersMessage
    {
        public ScannerParametersMessage(string data)
        {
            XmlData = data;
        }

        public string XmlData
        {
            get;
            set;
        }
    }
}

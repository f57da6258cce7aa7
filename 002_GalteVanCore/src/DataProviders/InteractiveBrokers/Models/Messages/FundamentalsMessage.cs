/*
 * Carries one string of data, given at construction and replaceable through the setter.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public class FundamentalsMessage
    {
        public FundamentalsMessage(string data)
        {
            Data = data;
        }

        public string Data { get; set; }
    }
}

/*
 * Wraps an IBApi NewsProvider array; its setter is private, so only the constructor assigns it.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    class NewsProvidersMessage
    {
        public NewsProvidersMessage(IBApi.NewsProvider[] newsProviders)
        {
            NewsProviders = newsProviders;
        }

        public IBApi.NewsProvider[] NewsProviders
        {
            get;
            private set;
        }
    }
}

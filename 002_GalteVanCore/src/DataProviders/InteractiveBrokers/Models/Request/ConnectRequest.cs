/*
 * An empty DataContract type that only implements IRequest and carries no data.
 */
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Request
{
    [DataContract]
    public class ConnectRequest : IRequest
    {
    }
}

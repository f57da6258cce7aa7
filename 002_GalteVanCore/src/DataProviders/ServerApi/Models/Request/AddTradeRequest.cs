/*
 * Body for the addTrade and changeTrade POSTs: ServerClient fills it with a test guid, account
 * type, the Trade object and a period number, then serializes it with Json.NET under these
 * camel-case names.
 */
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Market;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.ServerApi.Models.Request;

[DataContract]
public class AddTradeRequest : IRequest
{
    [DataMember(Order = 1, Name = "testGuid")]
    public string TestGuid { get; set; }

    [DataMember(Order = 2, Name = "accountType")]
    public string AccountType { get; set; }

    [DataMember(Order = 3, Name = "trade")]
    public Trade Trade { get; set; }

    [DataMember(Order = 4, Name = "periodNumber")]
    public int PeriodNumber { get; set; }
}

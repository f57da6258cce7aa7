/*
 * Serializable request for historical bars, covering where and what to fetch, the bar size, the
 * date span, session bounds and contract-alias details. The constructor sets defaults so that a
 * request sent without further setup asks for one-minute bars and carries empty strings instead of
 * nulls.
 */
using System;
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.Rithmic.Models.Request
{
    [DataContract]
    public class HistoricalDataRequest : IRequest
    {
        [DataMember]
        public string Exchange { get; set; }
        [DataMember]
        public string Symbol { get; set; }
        [DataMember]
        public string BarType { get; set; }
        [DataMember]
        public int BarValue { get; set; }
        [DataMember]
        public DateTime StartDate { get; set; }
        [DataMember]
        public DateTime EndDate { get; set; }
        [DataMember]
        public bool UseCustomSession { get; set; }
        [DataMember]
        public bool IsContinuousContractAlias { get; set; }
        /// <summary>
        /// OriginalExchange and OriginalSymbol start empty, separate from Exchange and Symbol, and
        /// pair with IsContinuousContractAlias.
        /// </summary>
        [DataMember]
        public string OriginalExchange { get; set; }
        [DataMember]
        public string OriginalSymbol { get; set; }
        [DataMember]
        public int OpenSsm { get; set; }
        [DataMember]
        public int CloseSsm { get; set; }
        /// <summary>
        /// The months of a month series' bars, which are made of the daily bars asked; 0 for
        /// other series.
        /// </summary>
        [DataMember]
        public int BarMonths { get; set; }

        /// <summary>
        /// StartDate, EndDate and BarMonths are not set here, so they keep the DateTime and int
        /// defaults until the caller assigns them.
        /// </summary>
        public HistoricalDataRequest()
        {
            Exchange = string.Empty;
            Symbol = string.Empty;
            BarType = "Minute";
            BarValue = 1;
            UseCustomSession = false;
            IsContinuousContractAlias = false;
            OriginalExchange = string.Empty;
            OriginalSymbol = string.Empty;
            OpenSsm = 0;
            CloseSsm = 0;
        }
    }
}

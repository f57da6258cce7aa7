/*
 * Serializable request for a live bar stream, with the same bar and session fields as the
 * historical request but no date range or alias fields.
 */
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.Rithmic.Models.Request
{
    [DataContract]
    public class LiveDataRequest : IRequest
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
        public bool UseCustomSession { get; set; }
        [DataMember]
        public int OpenSsm { get; set; }
        [DataMember]
        public int CloseSsm { get; set; }

        /// <summary>
        /// These defaults give one-minute bars and empty exchange and symbol strings, so an
        /// unfilled request never carries null text.
        /// </summary>
        public LiveDataRequest()
        {
            Exchange = string.Empty;
            Symbol = string.Empty;
            BarType = "Minute";
            BarValue = 1;
            UseCustomSession = false;
            OpenSsm = 0;
            CloseSsm = 0;
        }
    }
}

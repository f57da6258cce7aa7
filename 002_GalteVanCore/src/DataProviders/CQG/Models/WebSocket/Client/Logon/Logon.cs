using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Logon
{
    /// <summary>
    /// Login credentials
    /// </summary>
    [ProtoContract]
    public class Logon
    {
        /// <summary>
        /// User name
        /// </summary>
        [ProtoMember(1)]
        public string UserName { get; set; }

        /// <summary>
        /// Password
        /// </summary>
        [ProtoMember(2)]
        public string Password { get; set; }

        /// <summary>
        /// Access token
        /// </summary>
        [ProtoMember(14)]
        public string AccessToken { get; set; }

        /// <summary>
        /// Partner token
        /// </summary>
        [ProtoMember(19)]
        public string PartnerToken { get; set; }

        /// <summary>
        /// One-time password
        /// </summary>
        [ProtoMember(3)]
        public string OneTimePassword { get; set; }

        /// <summary>
        /// Private label
        /// </summary>
        [ProtoMember(4)]
        public string PrivateLabel { get; set; }

        /// <summary>
        /// Client application ID
        /// </summary>
        [ProtoMember(5)]
        public string ClientAppId { get; set; }

        /// <summary>
        /// Client version
        /// </summary>
        [ProtoMember(6)]
        public string ClientVersion { get; set; }

        /// <summary>
        /// Drop concurrent session flag
        /// </summary>
        [ProtoMember(7)]
        public bool DropConcurrentSession { get; set; }

        /// <summary>
        /// Maximum collapsing level
        /// </summary>
        [ProtoMember(8)]
        public uint MaxCollapsingLevel { get; set; }

        /// <summary>
        /// Protocol version minor
        /// </summary>
        [ProtoMember(9)]
        public uint ProtocolVersionMinor { get; set; }

        /// <summary>
        /// Protocol version major
        /// </summary>
        [ProtoMember(10)]
        public uint ProtocolVersionMajor { get; set; }

        /// <summary>
        /// Session settings
        /// </summary>
        [ProtoMember(11)]
        public uint SessionSettings { get; set; }

        /// <summary>
        /// Market data bandwidth
        /// </summary>
        [ProtoMember(12)]
        public uint MarketDataBandwidth { get; set; }

        /// <summary>
        /// Dialect ID
        /// </summary>
        [ProtoMember(13)]
        public string DialectId { get; set; }

        /// <summary>
        /// Device fingerprint
        /// </summary>
        [ProtoMember(15)]
        public string Fingerprint { get; set; }

        /// <summary>
        /// Operating system
        /// </summary>
        [ProtoMember(16)]
        public string OperatingSystem { get; set; }

        /// <summary>
        /// Browser
        /// </summary>
        [ProtoMember(17)]
        public string Browser { get; set; }

        /// <summary>
        /// Device model
        /// </summary>
        [ProtoMember(18)]
        public string DeviceModel { get; set; }
    }
}

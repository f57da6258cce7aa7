using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.CQG.Models.Request
{
    /// <summary>
    /// Request to connect to CQG WebSocket API
    /// </summary>
    [DataContract]
    public class ConnectRequest : IRequest
    {
        /// <summary>
        /// Login name
        /// </summary>
        [DataMember(Order = 1, Name = "login")]
        public string Login { get; set; }

        /// <summary>
        /// Password
        /// </summary>
        [DataMember(Order = 2, Name = "password")]
        public string Password { get; set; }

        /// <summary>
        /// Application user name
        /// </summary>
        [DataMember(Order = 3, Name = "app_user_name")]
        public string AppUserName { get; set; }

        /// <summary>
        /// Application password
        /// </summary>
        [DataMember(Order = 4, Name = "app_password")]
        public string AppPassword { get; set; }

        /// <summary>
        /// Client application ID
        /// </summary>
        [DataMember(Order = 5, Name = "client_app_id")]
        public string ClientAppId { get; set; }

        /// <summary>
        /// Private label
        /// </summary>
        [DataMember(Order = 6, Name = "private_label")]
        public string PrivateLabel { get; set; }
    }
}

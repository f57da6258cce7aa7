/*
 * Protobuf-net contract naming a chain order id and an int account id, together with a list of
 * UserAttribute entries and an IsChecked flag.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared
{
    [ProtoContract]
    public class ModifyUserAttributes
    {
        [ProtoMember(1)]
        public string ChainOrderId { get; set; }
        [ProtoMember(2)]
        public int AccountId { get; set; }
        [ProtoMember(3)]
        public List<UserAttribute> UserAttributes { get; set; }
        [ProtoMember(4)]
        public bool IsChecked { get; set; }
    }
}

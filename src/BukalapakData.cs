/*
 * Plain property classes that Newtonsoft.Json fills from the chat service's JSON or writes to it,
 * with property names used as the JSON keys as they stand. The session class holds the
 * access_token that each request in the plug-in's chat API code puts in its query string.
 * PostChatMessage serializes BukalapakDatasType and BukalapakReferencedMessage as a message's
 * types. GetInvoice reads its answer into InvoicePenjual for one transaction or InvoicePembeli for
 * a list. The ping classes share cmd through BukalapakPing and differ only in the data they carry.
 */
using System.Collections.Generic;

namespace BukalapakData
{
    /// <summary>
    /// GetBLInstance takes this type from ChatM.LstSession with "as". When the stored object is of
    /// another type, the lookup gives null, and the requests are built with an empty access_token
    /// value.
    /// </summary>
    public class BukalapakSessionData
    {
        public string access_token { get; set; }
        public string user_id { get; set; }
    }

    public class cUser
    {
        public cUserData data { get; set; }
    }

    public class cUserData
    {
        public string name { get; set; }
    }

    public class GetName
    {
        public GetNameData data { get; set; }
    }

    public class GetNameData
    {
        public List<GetNameUser> users { get; set; }
    }

    public class GetNameUser
    {
        public string name { get; set; }
        public string username { get; set; }
        public GetNameAvatar avatar { get; set; }
    }

    public class GetNameAvatar
    {
        public string url { get; set; }
    }

    /// <summary>
    /// Deserializing a frame as BukalapakPing reads only cmd. Each subclass adds its own
    /// differently shaped data.
    /// </summary>
    public class BukalapakPing
    {
        public string cmd { get; set; }
    }

    public class BukalapakPingRoomServer : BukalapakPing
    {
        public BukalapakPingRoomServerData data { get; set; }
    }

    public class BukalapakPingRoomServerData
    {
        public long last_rm_sv_ts { get; set; }
    }

    public class BukalapakPingValueServer : BukalapakPing
    {
        public BukalapakPingValueServerData data { get; set; }
    }

    public class BukalapakPingValueServerData
    {
        public string key { get; set; }
        public long last_value_sv_ts { get; set; }
    }

    public class BukalapakPingOnlineServer : BukalapakPing
    {
        public BukalapakPingOnlineServerData data { get; set; }
    }

    public class BukalapakPingOnlineServerData
    {
        public long last_ol_sv_ts { get; set; }
    }

    public class BukalapakPingServer : BukalapakPing
    {
        public BukalapakPingServerData data { get; set; }
    }

    public class BukalapakPingServerData
    {
        public long last_acksv { get; set; }
    }

    public class BukalapakDatas
    {
        public string sndr_id { get; set; }
        public string rcvr_id { get; set; }
        public string content { get; set; }
        public long msg_sv_ts { get; set; }
        /// <summary>
        /// Starts as an empty list, so a message whose JSON has no types key still gives a list
        /// rather than null.
        /// </summary>
        public List<BukalapakDatasType> types { get; set; } = new List<BukalapakDatasType>();
    }

    public class BukalapakDatasType
    {
        /// <summary>
        /// WithReply sets type to "reply" together with referenced_message, and SendMessageImage
        /// sets "image". The unset reference_type is null, and PostChatMessage drops nulls, so it
        /// is left out of the request body.
        /// </summary>
        public string type { get; set; }
        public string reference_type { get; set; }
        public BukalapakReferencedMessage referenced_message { get; set; }
    }

    public class BukalapakReferencedMessage
    {
        public string id { get; set; }
        /// <summary>
        /// Initialized so that WithReply can add a reply type without a null check. It is
        /// serialized as [] when no replyType is given, because PostChatMessage omits only nulls.
        /// </summary>
        public List<BukalapakDatasType> types { get; set; } = new List<BukalapakDatasType>();
    }

    public class Produk
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Image { get; set; }
        public string Url { get; set; }
        public string Price { get; set; }
        /// <summary>
        /// Nullable, so a product whose stock is absent keeps null instead of 0.
        /// </summary>
        public int? Stock { get; set; }
        public string Notes { get; set; }
    }

    public class InvoicePenjual
    {
        /// <summary>
        /// A single object, matching the per-transaction answer that GetInvoice reads when its flag
        /// is false.
        /// </summary>
        public InvDatum data { get; set; }
    }

    public class InvoicePembeli
    {
        /// <summary>
        /// A list, matching the invoices answer that GetInvoice reads when its flag is true.
        /// Reading one shape into the other class fails, and GetInvoice then returns null.
        /// </summary>
        public List<InvDatum> data { get; set; }
    }

    public class InvDatum
    {
        public long id { get; set; }
        /// <summary>
        /// transaction_id is text while id and invoice_id are numbers.
        /// </summary>
        public string transaction_id { get; set; }
        public long invoice_id { get; set; }
        public string state { get; set; }
        public List<InvItem> items { get; set; }
        public InvAmount amount { get; set; }
    }

    public class InvItem
    {
        public int quantity { get; set; }
        public string name { get; set; }
        public long price { get; set; }
        public InvStuff stuff { get; set; }
    }

    public class InvStuff
    {
        public InvImage image { get; set; }
        public InvProduct product { get; set; }
    }

    public class InvImage
    {
        /// <summary>
        /// Null when the JSON has no large_urls key.
        /// </summary>
        public List<string> large_urls { get; set; }
    }

    public class InvProduct
    {
        public string url { get; set; }
    }

    public class InvAmount
    {
        public InvBuyer buyer { get; set; }
    }

    public class InvBuyer
    {
        public long total { get; set; }
        public InvBuyerDetails details { get; set; }
    }

    public class InvBuyerDetails
    {
        public long delivery { get; set; }
    }
}

/*
 * Handles each text frame that arrives on one account's chat WebSocket. The frame is parsed as a
 * JSON array, and only its first element's cmd is acted on. HEARTBEATSERVER, ROOMSERVER,
 * VALUESERVER and ONLINESERVER are control frames: each is answered by sending a matching
 * acknowledgement array back through the shared client, echoing the server's timestamp. DELIVER
 * carries a chat message. It is acknowledged, deduplicated by msg_sv_ts in processedTimestamps,
 * HTML-decoded and mapped to BukalapakDatas. It is then published through RabbitContact when its
 * sender differs from sndr_idvalidasi, or through RabbitAccount when the sender matches, in which
 * case pending ListPsnRbt entries are matched and consumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ChatManagerShared;
using Newtonsoft.Json;
using Websocket.Client;
using Serilog;
using BukalapakData;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System.Web;

namespace ChatBukalapak
{
    public partial class Bukalapak
    {
        /// <summary>
        /// Because this is async void, callers cannot await it. Several frames can be in flight at
        /// once: a heartbeat waits up to five seconds and a VALUESERVER frame waits half a second,
        /// so acknowledgements may go out after those of later frames. All of these concurrent
        /// calls share processedTimestamps, ListPsnRbt and client.
        /// </summary>
        private async void PesanMasuk(ResponseMessage message, Account account)
        {
            // Step is a breadcrumb that the catch block logs. It holds the last value assigned
            // before a failure, not the failing line. For example, an exception inside GetInvoice
            // on an incoming transaction logs "step 6", because 6 is the last value set before
            // that call.
            int Step = 0;
            try
            {
                Step = 1;

                // Only the text payload of the frame is used. Nothing else on the ResponseMessage
                // is read.
                string msg = message.Text;

                Step = 2;

                // Parsing to dynamic keeps every field of the frame reachable by name, including
                // fields the typed models do not declare, such as the types entries read further
                // down.
                dynamic JsonMsgArray = JsonConvert.DeserializeObject<dynamic>(msg);
                // Only the first element of the incoming array is handled. Any further commands
                // packed into the same frame are ignored.
                dynamic JsonMsg = JsonMsgArray?[0];

                // When the element or its cmd field is missing, cmd is null. None of the branches
                // below match, so the frame is dropped silently.
                string cmd = (string)JsonMsg?.cmd;

                // The command checks are separate if statements rather than else-if. They still
                // act as a switch, because cmd can equal only one literal.
                if (cmd == "HEARTBEATSERVER")
                {
                    Random random = new Random();
                    // Next(1, 6) returns 1 through 5, so the wait is one of 1000, 2000, 3000, 4000
                    // or 5000 milliseconds; a roll of 3 gives 3000.
                    int delayInSeconds = random.Next(1, 6) * 1000; // Delay 1-5 detik
                    // The heartbeat reply is sent only after this randomized wait, so it never
                    // answers immediately.
                    await Task.Delay(delayInSeconds);

                    // The reply is wrapped in a list so that it serializes as a one-element JSON
                    // array, the same array shape this method reads from incoming frames.
                    List<object> storageMsgResponeServer = new List<object>();
                    Step = 50;
                    BukalapakPing BukalapakPingHeartBeatServer = new BukalapakPing
                    {
                        cmd = "HEARTBEATCLIENT"
                    };

                    storageMsgResponeServer.Add(BukalapakPingHeartBeatServer);

                    // The serialized text is the whole frame that is written to the socket.
                    string pesan = JsonConvert.SerializeObject(storageMsgResponeServer);
                    Step = 51;
                    // client is the shared WebSocket client for this instance. Every
                    // acknowledgement in this method goes out through it.
                    client.Send(pesan);

                }



                if (cmd == "ROOMSERVER")
                {
                    // The ROOMSERVER payload sits under data, and its timestamp is echoed back
                    // unchanged.
                    dynamic JsonMsgData = JsonMsg?.data;

                    List<object> storageMsgResponeServer = new List<object>();
                    Step = 52;
                    // The acknowledgement copies last_rm_sv_ts from the incoming data. If data or
                    // that field is absent, casting null to long throws, and the catch logs step
                    // 52.
                    var pingRoomServer = new BukalapakPingRoomServer
                    {
                        cmd = "ACKROOMSERVER",
                        data = new BukalapakPingRoomServerData
                        {
                            last_rm_sv_ts = (long)JsonMsgData?.last_rm_sv_ts
                        }
                    };

                    storageMsgResponeServer.Add(pingRoomServer);

                    string pesan = JsonConvert.SerializeObject(storageMsgResponeServer);
                    Step = 53;
                    client.Send(pesan);
                }


                // VALUESERVER frames are acknowledged only for a fixed set of keys. Any other key
                // produces no reply.
                if (cmd == "VALUESERVER")
                {
                    // A fixed half-second pause comes before this acknowledgement, so it is sent
                    // at least 500 ms after the frame arrived.
                    await Task.Delay(500);
                    // data carries both the key being reported and its last_value_sv_ts, and both
                    // are echoed back.
                    dynamic JsonMsgData = JsonMsg?.data;

                    // List to store JSON messages
                    List<object> jsonMessages = new List<object>();


                    // Only these six key names are acknowledged. For any other key the list stays
                    // empty, and the send below is skipped.
                    if (JsonMsgData?.key == "num_unseen_by_prtnr" ||
                        JsonMsgData?.key == "last_dlvrd_to_prtnr" ||
                        JsonMsgData?.key == "last_seen_by_prtnr" ||
                        JsonMsgData?.key == "num_unseen_by_user" ||
                        JsonMsgData?.key == "last_dlvrd_to_user" ||
                        JsonMsgData?.key == "last_seen_by_user")
                    {
                        // This chain only records which key was seen in Step. Nothing else differs
                        // between the keys, and Step is overwritten with 61 before the
                        // acknowledgement is built.
                        if (JsonMsgData?.key == "num_unseen_by_prtnr")
                        {
                            Step = 54;
                        }
                        else if (JsonMsgData?.key == "last_dlvrd_to_prtnr")
                        {
                            Step = 55;
                        }
                        else if (JsonMsgData?.key == "last_seen_by_prtnr")
                        {
                            Step = 57;
                        }
                        else if (JsonMsgData?.key == "num_unseen_by_user")
                        {
                            Step = 58;
                        }
                        else if (JsonMsgData?.key == "last_dlvrd_to_user")
                        {
                            Step = 59;
                        }
                        else if (JsonMsgData?.key == "last_seen_by_user")
                        {
                            Step = 60;
                        }


                        // Every accepted key leads to the same ACKVALUESERVER shape, carrying the
                        // key string and its timestamp.
                        Step = 61;
                        // Casting a missing last_value_sv_ts to long throws, and the catch then
                        // logs step 61.
                        var pingValueServer = new BukalapakPingValueServer
                        {
                            cmd = "ACKVALUESERVER",
                            data = new BukalapakPingValueServerData
                            {
                                key = (string)JsonMsgData?.key,
                                last_value_sv_ts = (long)JsonMsgData?.last_value_sv_ts
                            }
                        };

                        // Add the JSON message to the list
                        jsonMessages.Add(pingValueServer);
                    }


                    // Combine the messages into a JSON array string
                    if (jsonMessages.Count > 0)
                    {
                        // At most one acknowledgement is ever added above, so the serialized array
                        // holds exactly one element whenever this branch runs.
                        string combinedMessages = JsonConvert.SerializeObject(jsonMessages);

                        // Send the combined JSON messages through the WebSocket
                        Step = 61;
                        // The list is created fresh for each frame, so clearing it afterwards has
                        // no effect on later frames.
                        client.Send(combinedMessages);

                        // Clear the list for next use
                        jsonMessages.Clear();
                    }


                }

                // ONLINESERVER works like ROOMSERVER: it echoes last_ol_sv_ts from data in an
                // ACKONLINESERVER array.
                if (cmd == "ONLINESERVER")
                {
                    dynamic JsonMsgData = JsonMsg?.data;

                    List<object> storageMsgResponeServer = new List<object>();
                    Step = 62;
                    // A missing data or last_ol_sv_ts makes the long cast throw, and the catch
                    // logs step 62.
                    var pingOnlineServer = new BukalapakPingOnlineServer
                    {
                        cmd = "ACKONLINESERVER",
                        data = new BukalapakPingOnlineServerData
                        {
                            last_ol_sv_ts = (long)JsonMsgData?.last_ol_sv_ts
                        }
                    };

                    storageMsgResponeServer.Add(pingOnlineServer);

                    string pesan = JsonConvert.SerializeObject(storageMsgResponeServer);
                    Step = 63;
                    client.Send(pesan);
                }

                // Every frame passes this point, whatever its command, so a non-DELIVER frame that
                // fails afterwards is logged as step 3.
                Step = 3;
                // Kondisi DELIVER dari chat Bukalapak
                if (cmd == "DELIVER")
                {
                    // This list holds the single ACKSERVER element that acknowledges the delivered
                    // message.
                    List<object> storageMsgResponeServer = new List<object>();

                    // Access the JSON properties
                    Step = 4;
                    dynamic JsonMsgData = JsonMsg?.data;
                    Step = 5;
                    // ACKSERVER echoes sv_ts from the top level of the frame, not from data. A
                    // frame without sv_ts throws here, and the catch logs step 5.
                    var pingServer = new BukalapakPingServer
                    {
                        cmd = "ACKSERVER",
                        data = new BukalapakPingServerData
                        {
                            last_acksv = (long)JsonMsg?.sv_ts
                        }
                    };

                    storageMsgResponeServer.Add(pingServer);

                    string pesanPing = JsonConvert.SerializeObject(storageMsgResponeServer);
                    Step = 6;
                    // The acknowledgement goes out before the duplicate check below, so a
                    // re-delivered message is still acknowledged even though it is not processed
                    // again.
                    client.Send(pesanPing);

                    // msg_sv_ts, read as a string, is the deduplication key. Two deliveries
                    // carrying the same value count as the same message, and only the first one
                    // reaches publishing. This method only adds to processedTimestamps and never
                    // removes from it.
                    string msg_sv_ts = JsonMsg?.data?.msg_sv_ts;

                    // Check for duplicate by timestamp
                    if (processedTimestamps.Contains(msg_sv_ts))
                    {
                        // Pesan sudah diterima sebelumnya, keluar dari proses menerima pesan
                        return;
                    }

                    // Simpan timestamp pesan yang telah diterima
                    processedTimestamps.Add(msg_sv_ts);

                    // types stays as raw dynamic JSON, because the branches below read fields such
                    // as products, id and transaction_id straight from it.
                    dynamic types = JsonMsgData?.types;
                    // The content is HTML-decoded and written back into the dynamic object before
                    // it is re-serialized. This way the typed BukalapakDatas receives plain text,
                    // for example "a &amp; b" becomes "a & b". Both the published text and the
                    // text matched against ListPsnRbt depend on this decoding.
                    string teks = HttpUtility.HtmlDecode((string)JsonMsgData?.content);
                    // Assigning to the dynamic object overwrites content in place, so the
                    // serialization on the next line carries the decoded text.
                    JsonMsgData.content = teks;

                    // The JSON round trip maps the dynamic data onto the typed BukalapakDatas
                    // model. Fields the model lacks are dropped from pesan, but they are still
                    // available through types and JsonMsgData.
                    string json = JsonConvert.SerializeObject(JsonMsgData);

                    // pesan is the object handed to RabbitContact and RabbitAccount. Some branches
                    // change its types list temporarily between publishes.
                    BukalapakDatas pesan = JsonConvert.DeserializeObject<BukalapakDatas>(json);

                    // The static Equals compares the sender id with sndr_idvalidasi. When they
                    // differ, the message is logged as "From" and published with RabbitContact.
                    // When they match, it takes the "Send to" branch and is published with
                    // RabbitAccount.
                    if (!Equals(pesan?.sndr_id, sndr_idvalidasi))
                    {
                        // These default to empty strings, so the message is still published
                        // without sender details when GetName returns null.
                        string senderName = "";
                        string senderProfile = "";
                        string senderUrl = "";

                        // sndr_id must parse as a long. A non-numeric value throws here, the
                        // message is dropped after being acknowledged, and the catch logs step 6.
                        GetName nm = await GetName(account.Id.ToString(), long.Parse(pesan.sndr_id));
                        // Sender details are taken only from a non-null result. Any failure inside
                        // GetName itself surfaces as an exception logged with step 6.
                        if (nm != null)
                        {
                            // Only the first user entry is read. An empty users array throws here,
                            // and the message is not published.
                            senderName = nm.data.users[0].name;
                            senderProfile = nm.data.users[0].avatar.url;
                            // The profile address is built by appending the returned username to a
                            // fixed profile path.
                            senderUrl = "https://www.bukalapak.com/u/" + nm.data.users[0].username;

                        }


                        // Check if types is not empty
                        if (types?.Count > 0)
                        {
                            // Access the first element's type
                            string type = types[0].type;
                            // A message whose types hold more than one entry takes this branch,
                            // and only the first entry's type is inspected. Here, product messages
                            // publish no separate text, whereas the single-entry branch below also
                            // publishes the text after each product.
                            if (types?.Count > 1)
                            {
                                // A products entry publishes one product payload for each item in
                                // its products array.
                                if (type == "products")
                                {

                                    // This starting value is replaced on every loop pass, so an
                                    // empty products array publishes nothing.
                                    Produk PesanProduks = new Produk();
                                    // products is read from the raw JSON because the typed pesan
                                    // does not expose it.
                                    dynamic ListProduk = types[0].products;
                                    // When the products field is missing, this branch publishes
                                    // nothing at all, not even the text.
                                    if (ListProduk != null)
                                    {
                                        // Iterate through "products"
                                        foreach (var item in ListProduk)
                                        {
                                            // Each product is logged with the sender id and the
                                            // product name.
                                            Logger.Debug(string.Format("From : {0} - Product [{1}]", pesan.sndr_id, item?.name));
                                            // Only id, name and url are taken from the item. Image
                                            // and Stock stay null, and Price and Notes are empty
                                            // strings, so consumers receive no price or stock
                                            // data.
                                            PesanProduks = new()
                                            {
                                                Id = item?.id,
                                                Name = item?.name,
                                                Image = null,
                                                Url = item?.url,
                                                Price = "",
                                                Stock = null,
                                                Notes = ""
                                            };
                                            Step = 7;

                                            // RabbitContact takes the product JSON as its third
                                            // argument and the order JSON as its fourth. Whichever
                                            // one is unused is passed as an empty string.
                                            await RabbitContact(pesan, account, Newtonsoft.Json.JsonConvert.SerializeObject(PesanProduks), "", senderName, senderProfile, senderUrl);

                                        }


                                    }
                                }
                                else if (type == "transaction")
                                {
                                    // Access first item inside "transaction"
                                    long idInv = JsonMsgData?.types[0].id;

                                    // With false, the result is read as InvoicePenjual, whose data
                                    // is a single invoice. The "Send to" path passes true instead
                                    // and gets an InvoicePembeli whose data is a list. A null
                                    // result publishes nothing for this message.
                                    InvoicePenjual? inv = await GetInvoice(idInv, account.Id.ToString(), long.Parse(pesan.sndr_id), false);
                                    if (inv != null)
                                    {
                                        // The invoice is used only if its id equals the id taken
                                        // from the message. On a mismatch neither the order card
                                        // nor the text is published.
                                        if (idInv == inv.data.id)
                                        {
                                            // Every invoice item becomes one dictionary in this
                                            // list, which is later embedded in the order payload.
                                            List<Dictionary<string, object?>> ProductList = new List<Dictionary<string, object?>>();

                                            // For each item, the quantity, name, price, first
                                            // large image address and product address are copied.
                                            inv.data.items.ForEach(product =>
                                            {
                                                // The img value indexes large_urls[0] directly, so
                                                // an item with a null or empty large_urls list
                                                // throws inside the lambda and the whole message is
                                                // dropped.
                                                Dictionary<string, object?> ProductData = new Dictionary<string, object?>{
                                        {"Jumlah", product.quantity},
                                        {"Nama", product.name},
                                        {"harga", product.price},
                                        {"img", product.stuff.image.large_urls[0] != null ? product.stuff.image.large_urls[0] : ""},
                                        {"url", product.stuff.product.url !=null ? product.stuff.product.url : ""}};
                                                ProductList.Add(ProductData);
                                            });

                                            // The cover image comes from the first item's first
                                            // large image, or is an empty string when that list is
                                            // null. At least one item is required, or indexing
                                            // items[0] throws.
                                            string gbr = inv.data.items[0].stuff.image.large_urls != null ? inv.data.items[0].stuff.image.large_urls[0] : "";

                                            // The image is described as a file record with only
                                            // Filename set. OriginalName and FileSize are left
                                            // empty.
                                            Dictionary<string, object?> ImgContact = new Dictionary<string, object?>{
                                        {"Filename", gbr  != null ? gbr  : ""},
                                        {"OriginalName", ""},
                                        {"FileSize", ""}
                                        };

                                            // foto and items are themselves JSON strings inside
                                            // this dictionary, so they arrive double-encoded. For
                                            // example, items becomes a string such as
                                            // "[{\"Jumlah\":2,...}]" rather than a nested array.
                                            // diskon is null, pajak is "0" and mata_uang is the
                                            // fixed "Rp " prefix.
                                            Dictionary<string, object?> OrderObjObsalin = new Dictionary<string, object?>{
                                        {"foto", Newtonsoft.Json.JsonConvert.SerializeObject(ImgContact)},
                                        {"items", Newtonsoft.Json.JsonConvert.SerializeObject(ProductList)},
                                        {"nama_produk", inv.data.items[0].name},
                                        {"id_pesanan", idInv},
                                        {"total_harga", inv.data.amount.buyer.total},
                                        {"diskon", null},
                                        {"jumlah_produk", inv.data.items[0].quantity},
                                        {"status_order", inv.data.state},
                                        {"mata_uang", "Rp "},
                                        {"ongkir", inv.data.amount.buyer.details.delivery},
                                        {"pajak", "0"},
                                        {"url_invoice", $"https://www.bukalapak.com/payment/invoices/{inv.data.invoice_id}"}};

                                            // The log shows transaction_id, while the match above
                                            // was made on the numeric id.
                                            Logger.Debug($"From : {pesan.sndr_id} - Invoice [{inv.data.transaction_id}]");
                                            // The order card is published with an empty product
                                            // payload and the order JSON in the fourth position.
                                            await RabbitContact(pesan, account, "", Newtonsoft.Json.JsonConvert.SerializeObject(OrderObjObsalin), senderName, senderProfile, senderUrl);

                                            // Any text sent together with the invoice is published
                                            // as a second, separate message after the card.
                                            if (pesan.content != null & pesan.content != "")
                                            {
                                                Logger.Debug("From : " + pesan.sndr_id + " - " + pesan.content);
                                                // Clearing types makes this second publish a plain
                                                // text message. types is not restored, because pesan
                                                // is not published again for this delivery.
                                                pesan.types = new List<BukalapakDatasType>();

                                                await RabbitContact(pesan, account, "", "", senderName, senderProfile, senderUrl);
                                            }
                                        }
                                    }

                                }
                                else
                                {
                                    // Any other first type in a multi-entry message is published
                                    // once as plain text, with no product or order payload.
                                    Step = 8;
                                    Logger.Debug("From : " + pesan.sndr_id + " - " + pesan.content);
                                    await RabbitContact(pesan, account, "", "", senderName, senderProfile, senderUrl);

                                }
                            }
                            else
                            {
                                // This is the single-entry case. It builds products and invoices
                                // the same way as above, but publishes the text once for each
                                // product.
                                if (type == "products")
                                {

                                    Produk PesanProduks = new Produk();
                                    dynamic ListProduk = types[0].products;
                                    if (ListProduk != null)
                                    {
                                        // Iterate through "products"
                                        foreach (var item in ListProduk)
                                        {
                                            // The log line is identical to the multi-entry product
                                            // branch.
                                            Logger.Debug(string.Format("From : {0} - Product [{1}]", pesan.sndr_id, item?.name));
                                            PesanProduks = new()
                                            {
                                                Id = item?.id,
                                                Name = item?.name,
                                                Image = null,
                                                Url = item?.url,
                                                Price = "",
                                                Stock = null,
                                                Notes = ""
                                            };
                                            // Step 9 distinguishes single-entry products from step
                                            // 7 in the logs.
                                            Step = 9;

                                            // The product payload is published first, followed by
                                            // the text when there is any.
                                            await RabbitContact(pesan, account, Newtonsoft.Json.JsonConvert.SerializeObject(PesanProduks), "", senderName, senderProfile, senderUrl);

                                            // With three products and a non-empty text, this loop
                                            // publishes six messages, alternating product and
                                            // text, with the same text each time.
                                            if (pesan.content != null & pesan.content != "")
                                            {
                                                Logger.Debug("From : " + pesan.sndr_id + " - " + pesan.content);
                                                // types is saved so it can be put back after the
                                                // text-only publish.
                                                var productTypes = pesan.types;
                                                pesan.types = new List<BukalapakDatasType>();

                                                await RabbitContact(pesan, account, "", "", senderName, senderProfile, senderUrl);
                                                // Restoring types makes the next loop pass publish
                                                // its product with the original types list in place.
                                                pesan.types = productTypes;
                                            }
                                        }
                                    }
                                }
                                else if (type == "transaction")
                                {
                                    // Access first item inside "transaction"
                                    long idInv = JsonMsgData?.types[0].id;

                                    // This behaves the same as the multi-entry transaction branch:
                                    // the invoice is fetched by the numeric id and published only
                                    // when the ids match.
                                    InvoicePenjual? inv = await GetInvoice(idInv, account.Id.ToString(), long.Parse(pesan.sndr_id), false);
                                    if (inv != null)
                                    {
                                        // A mismatch silently drops both the card and the text.
                                        if (idInv == inv.data.id)
                                        {
                                            List<Dictionary<string, object?>> ProductList = new List<Dictionary<string, object?>>();

                                            inv.data.items.ForEach(product =>
                                            {
                                                Dictionary<string, object?> ProductData = new Dictionary<string, object?>{
                                        {"Jumlah", product.quantity},
                                        {"Nama", product.name},
                                        {"harga", product.price},
                                        {"img", product.stuff.image.large_urls[0] != null ? product.stuff.image.large_urls[0] : ""},
                                        {"url", product.stuff.product.url !=null ? product.stuff.product.url : ""}};
                                                ProductList.Add(ProductData);
                                            });

                                            string gbr = inv.data.items[0].stuff.image.large_urls != null ? inv.data.items[0].stuff.image.large_urls[0] : "";

                                            Dictionary<string, object?> ImgContact = new Dictionary<string, object?>{
                                        {"Filename", gbr  != null ? gbr  : ""},
                                        {"OriginalName", ""},
                                        {"FileSize", ""}
                                        };

                                            Dictionary<string, object?> OrderObjObsalin = new Dictionary<string, object?>{
                                        {"foto", Newtonsoft.Json.JsonConvert.SerializeObject(ImgContact)},
                                        {"items", Newtonsoft.Json.JsonConvert.SerializeObject(ProductList)},
                                        {"nama_produk", inv.data.items[0].name},
                                        {"id_pesanan", idInv},
                                        {"total_harga", inv.data.amount.buyer.total},
                                        {"diskon", null},
                                        {"jumlah_produk", inv.data.items[0].quantity},
                                        {"status_order", inv.data.state},
                                        {"mata_uang", "Rp "},
                                        {"ongkir", inv.data.amount.buyer.details.delivery},
                                        {"pajak", "0"},
                                        {"url_invoice", $"https://www.bukalapak.com/payment/invoices/{inv.data.invoice_id}"}};

                                            Logger.Debug($"From : {pesan.sndr_id} - Invoice [{inv.data.transaction_id}]");
                                            // As in the multi-entry branch, the card is published
                                            // first and any text is published separately
                                            // afterwards.
                                            await RabbitContact(pesan, account, "", Newtonsoft.Json.JsonConvert.SerializeObject(OrderObjObsalin), senderName, senderProfile, senderUrl);

                                            if (pesan.content != null & pesan.content != "")
                                            {
                                                Logger.Debug("From : " + pesan.sndr_id + " - " + pesan.content);
                                                pesan.types = new List<BukalapakDatasType>();

                                                await RabbitContact(pesan, account, "", "", senderName, senderProfile, senderUrl);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Image and other single-entry types from the contact are
                                    // published as plain messages, with no payload built here.
                                    Step = 10;
                                    Logger.Debug("From : " + pesan.sndr_id + " - " + pesan.content);
                                    await RabbitContact(pesan, account, "", "", senderName, senderProfile, senderUrl);

                                }
                            }
                        }
                        else
                        {
                            // A message whose types is missing or empty is plain text and is
                            // published once.
                            Step = 11;
                            Logger.Debug("From : " + pesan.sndr_id + " - " + pesan.content);
                            await RabbitContact(pesan, account, "", "", senderName, senderProfile, senderUrl);


                        }

                    }


                    else if (Equals(pesan.sndr_id, sndr_idvalidasi))
                    {

                        // Check if types is not empty
                        if (types?.Count > 0)
                        {
                            // Access the first element's type
                            string type = types[0].type;
                            // The "Send to" side mirrors the contact side. Here, multi-entry
                            // messages can also consume pending ListPsnRbt entries.
                            if (types?.Count > 1)
                            {
                                if (type == "products")
                                {

                                    Produk PesanProduks = new Produk();
                                    dynamic ListProduk = types[0].products;
                                    if (ListProduk != null)
                                    {
                                        // Iterate through "products"
                                        foreach (var item in ListProduk)
                                        {
                                            // These logs use the receiver id instead of the sender
                                            // id.
                                            Logger.Debug(string.Format("Send to : {0} - Product [{1}]", pesan.rcvr_id, item?.name));
                                            PesanProduks = new()
                                            {
                                                Id = item?.id,
                                                Name = item?.name,
                                                Image = null,
                                                Url = item?.url,
                                                Price = "",
                                                Stock = null,
                                                Notes = ""
                                            };
                                            // Step 12 marks the multi-entry product path on the
                                            // "Send to" side.
                                            Step = 12;

                                            // A pending entry matches when its IdTo equals the
                                            // receiver, its IdFrom equals the account id as a
                                            // string, and its Pesan equals the decoded content
                                            // exactly. FirstOrDefault picks the earliest match in
                                            // list order.
                                            ListRabbit? matchedSend = ListPsnRbt.FirstOrDefault((e) =>
                                                e.IdTo == pesan.rcvr_id && e.IdFrom == account.Id.ToString() && e.Pesan == pesan.content);

                                            if (matchedSend != null)
                                            {
                                                // On a match, the entry's IdAgent, IdPesan and
                                                // dariCRM are passed on and the product payload is
                                                // left out. In this case only the message itself is
                                                // published.
                                                await RabbitAccount(pesan, account, "", "", matchedSend.IdAgent, matchedSend.IdPesan, matchedSend.dariCRM);
                                                // Removing the entry consumes it. Two queued
                                                // identical texts to the same receiver are matched
                                                // one at a time by two echoes, in list order.
                                                ListPsnRbt.Remove(matchedSend);
                                            }
                                            else
                                            {
                                                // Without a match, the product payload is published
                                                // with agent "0", message id 0 and dariCRM false.
                                                await RabbitAccount(pesan, account, Newtonsoft.Json.JsonConvert.SerializeObject(PesanProduks), "", "0", 0, false);
                                            }

                                        }


                                    }
                                }
                                else if (type == "transaction")
                                {
                                    // Access first item inside "transaction"
                                    string idInv = JsonMsgData?.types[0].transaction_id;

                                    // The session is only checked for null. If it is missing, the
                                    // invoice is never fetched and nothing is published.
                                    var session = GetBLInstance(account.Id.ToString());
                                    if (session != null)
                                    {
                                        // The transaction id is a string in the raw JSON and must
                                        // parse as a long. The receiver id is passed as the
                                        // counterpart, and true selects the list-shaped result.
                                        InvoicePembeli? inv = await GetInvoice(long.Parse(idInv), account.Id.ToString(), long.Parse(pesan.rcvr_id), true);
                                        if (inv != null)
                                        {
                                            // An empty data list publishes nothing.
                                            if (inv.data.Count > 0)
                                            {
                                                foreach (InvDatum datas in inv.data)
                                                {
                                                    // Each datum whose transaction_id equals the
                                                    // message's id as a string is published as its own
                                                    // order card. This branch publishes no separate
                                                    // text.
                                                    if (idInv == datas.transaction_id)
                                                    {
                                                        List<Dictionary<string, object?>> ProductList = new List<Dictionary<string, object?>>();

                                                        datas.items.ForEach(product =>
                                                        {
                                                            Dictionary<string, object?> ProductData = new Dictionary<string, object?>{
                                                        {"Jumlah", product.quantity},
                                                        {"Nama", product.name},
                                                        {"harga", product.price},
                                                        {"img", product.stuff.image.large_urls[0] != null ? product.stuff.image.large_urls[0] : ""},
                                                        {"url", product.stuff.product.url !=null ? product.stuff.product.url : ""}};
                                                            ProductList.Add(ProductData);
                                                        });

                                                        // The first item of the datum supplies the cover
                                                        // image, and it must exist.
                                                        string gbr = datas.items[0].stuff.image.large_urls != null ? datas.items[0].stuff.image.large_urls[0] : "";

                                                        Dictionary<string, object?> ImgContact = new Dictionary<string, object?>{
                                                        {"Filename", gbr  != null ? gbr  : ""},
                                                        {"OriginalName", ""},
                                                        {"FileSize", ""}
                                                        };

                                                        // This has the same layout as the contact-side order
                                                        // payload, except that id_pesanan holds the string
                                                        // transaction id instead of a numeric id.
                                                        Dictionary<string, object?> OrderObjObsalin = new Dictionary<string, object?>{
                                                        {"foto", Newtonsoft.Json.JsonConvert.SerializeObject(ImgContact)},
                                                        {"items", Newtonsoft.Json.JsonConvert.SerializeObject(ProductList)},
                                                        {"nama_produk", datas.items[0].name},
                                                        {"id_pesanan", idInv},
                                                        {"total_harga", datas.amount.buyer.total},
                                                        {"diskon", null},
                                                        {"jumlah_produk", datas.items[0].quantity},
                                                        {"status_order", datas.state},
                                                        {"mata_uang", "Rp "},
                                                        {"ongkir", datas.amount.buyer.details.delivery},
                                                        {"pajak", "0"},
                                                        {"url_invoice", $"https://www.bukalapak.com/payment/invoices/{datas.invoice_id}"}};

                                                        Logger.Debug($"Send to : {pesan.rcvr_id} - Invoice [{datas.transaction_id}]");

                                                        // Order cards sent this way never consult ListPsnRbt
                                                        // and always carry agent "0", message id 0 and
                                                        // dariCRM false.
                                                        await RabbitAccount(pesan, account, "", Newtonsoft.Json.JsonConvert.SerializeObject(OrderObjObsalin), "0", 0, false);
                                                    }
                                                }
                                            }

                                        }
                                    }


                                }
                                else
                                {
                                    // A multi-entry message of any other type goes through the
                                    // same pending-entry matching as plain text.
                                    Step = 13;
                                    Logger.Debug("Send to : " + pesan.rcvr_id + " - " + pesan.content);


                                    // The match is made on the decoded content, so a queued text
                                    // must equal the delivered text after HTML decoding.
                                    ListRabbit? matchedSend = ListPsnRbt.FirstOrDefault((e) =>
                                        e.IdTo == pesan.rcvr_id && e.IdFrom == account.Id.ToString() && e.Pesan == pesan.content);

                                    if (matchedSend != null)
                                    {
                                        await RabbitAccount(pesan, account, "", "", matchedSend.IdAgent, matchedSend.IdPesan, matchedSend.dariCRM);
                                        ListPsnRbt.Remove(matchedSend);
                                    }
                                    else
                                    {
                                        await RabbitAccount(pesan, account, "", "", "0", 0, false);
                                    }


                                }
                            }
                            else
                            {
                                // In a single-entry message, an image looks up its pending entry
                                // by a fixed marker in Pesan rather than by the content.
                                if (type == "image")
                                {
                                    Step = 14;
                                    Logger.Debug("Send to : " + pesan.rcvr_id + " - Image");
                                    // Only IdTo and IdFrom vary here. The marker string must
                                    // appear exactly in the queued entry's Pesan.
                                    ListRabbit? matchedSend = ListPsnRbt.FirstOrDefault((e) =>
                                         e.IdTo == pesan.rcvr_id && e.IdFrom == account.Id.ToString() && e.Pesan == "[-|<=bukalapak=>|-]");

                                    if (matchedSend != null)
                                    {
                                        // A matched image publishes the entry's agent and message
                                        // ids and then removes the entry.
                                        await RabbitAccount(pesan, account, "", "", matchedSend.IdAgent, matchedSend.IdPesan, matchedSend.dariCRM);
                                        ListPsnRbt.Remove(matchedSend);
                                    }
                                    else
                                    {
                                        await RabbitAccount(pesan, account, "", "", "0", 0, false);
                                    }


                                }
                                else if (type == "products")
                                {
                                    // For each product item, a pending entry is looked up first.
                                    Step = 15;
                                    Produk PesanProduks = new Produk();
                                    dynamic ListProduk = types[0].products;
                                    if (ListProduk != null)
                                    {
                                        // Iterate through "products"
                                        foreach (var item in ListProduk)
                                        {
                                            Logger.Debug(string.Format("Send to : {0} - Product [{1}]", pesan.rcvr_id, item?.name));
                                            PesanProduks = new()
                                            {
                                                Id = item?.id,
                                                Name = item?.name,
                                                Image = null,
                                                Url = item?.url,
                                                Price = "",
                                                Stock = null,
                                                Notes = ""
                                            };
                                            // The lookup runs again on every item, so each product
                                            // in a list can consume a different queued entry that
                                            // carries the same content.
                                            ListRabbit? matchedSend = ListPsnRbt.FirstOrDefault((e) =>
                                                    e.IdTo == pesan.rcvr_id && e.IdFrom == account.Id.ToString() && e.Pesan == pesan.content);

                                            if (matchedSend != null)
                                            {

                                                // A match publishes only the message with the
                                                // entry's ids. Neither the product payload nor a
                                                // separate text is sent.
                                                await RabbitAccount(pesan, account, "", "", matchedSend.IdAgent, matchedSend.IdPesan, matchedSend.dariCRM);
                                                ListPsnRbt.Remove(matchedSend);
                                            }
                                            else
                                            {
                                                // Without a match, the product payload is published
                                                // with default ids.
                                                await RabbitAccount(pesan, account, Newtonsoft.Json.JsonConvert.SerializeObject(PesanProduks), "", "0", 0, false);

                                                // The text follows only on the unmatched path,
                                                // published once for each product item, with types
                                                // cleared and then restored as on the contact side.
                                                if (pesan.content != null & pesan.content != "")
                                                {
                                                    Logger.Debug("Send to : " + pesan.rcvr_id + " - " + pesan.content);
                                                    var productTypes = pesan.types;
                                                    pesan.types = new List<BukalapakDatasType>();

                                                    await RabbitAccount(pesan, account, "", "", "0", 0, false);
                                                    pesan.types = productTypes;
                                                }
                                            }

                                        }
                                    }
                                }
                                else if (type == "transaction")
                                {
                                    // Access first item inside "transaction"
                                    string idInv = JsonMsgData?.types[0].transaction_id;

                                    // Unlike the multi-entry branch, no session check happens
                                    // first. The invoice is fetched straight away using the parsed
                                    // transaction id.
                                    InvoicePembeli? inv = await GetInvoice(long.Parse(idInv), account.Id.ToString(), long.Parse(pesan.rcvr_id), true);


                                    // Both a null result and a null data list publish nothing.
                                    if (inv?.data != null)
                                    {
                                        if (inv.data.Count > 0)
                                        {
                                            foreach (InvDatum datas in inv.data)
                                            {
                                                // Every datum with the same transaction_id yields
                                                // its own card, followed by the text when there is
                                                // any.
                                                if (idInv == datas.transaction_id)
                                                {
                                                    List<Dictionary<string, object?>> ProductList = new List<Dictionary<string, object?>>();

                                                    datas.items.ForEach(product =>
                                                    {
                                                        Dictionary<string, object?> ProductData = new Dictionary<string, object?>{
                                                        {"Jumlah", product.quantity},
                                                        {"Nama", product.name},
                                                        {"harga", product.price},
                                                        {"img", product.stuff.image.large_urls[0] != null ? product.stuff.image.large_urls[0] : ""},
                                                        {"url", product.stuff.product.url !=null ? product.stuff.product.url : ""}};
                                                        ProductList.Add(ProductData);
                                                    });

                                                    string gbr = datas.items[0].stuff.image.large_urls != null ? datas.items[0].stuff.image.large_urls[0] : "";

                                                    Dictionary<string, object?> ImgContact = new Dictionary<string, object?>{
                                                        {"Filename", gbr  != null ? gbr  : ""},
                                                        {"OriginalName", ""},
                                                        {"FileSize", ""}
                                                        };

                                                    Dictionary<string, object?> OrderObjObsalin = new Dictionary<string, object?>{
                                                        {"foto", Newtonsoft.Json.JsonConvert.SerializeObject(ImgContact)},
                                                        {"items", Newtonsoft.Json.JsonConvert.SerializeObject(ProductList)},
                                                        {"nama_produk", datas.items[0].name},
                                                        {"id_pesanan", idInv},
                                                        {"total_harga", datas.amount.buyer.total},
                                                        {"diskon", null},
                                                        {"jumlah_produk", datas.items[0].quantity},
                                                        {"status_order", datas.state},
                                                        {"mata_uang", "Rp "},
                                                        {"ongkir", datas.amount.buyer.details.delivery},
                                                        {"pajak", "0"},
                                                        {"url_invoice", $"https://www.bukalapak.com/payment/invoices/{datas.invoice_id}"}};

                                                    Logger.Debug($"Send to : {pesan.rcvr_id} - Invoice [{datas.transaction_id}]");
                                                    // This order card is published with default ids.
                                                    // ListPsnRbt is not consulted for outgoing invoices.
                                                    await RabbitAccount(pesan, account, "", Newtonsoft.Json.JsonConvert.SerializeObject(OrderObjObsalin), "0", 0, false);

                                                    if (pesan.content != null & pesan.content != "")
                                                    {
                                                        Logger.Debug("Send to : " + pesan.rcvr_id + " - " + pesan.content);
                                                        // types is cleared for the text publish and not
                                                        // restored, because the loop may still run for
                                                        // another matching datum. Any later card in that
                                                        // loop is then published with an empty types list.
                                                        pesan.types = new List<BukalapakDatasType>();

                                                        await RabbitAccount(pesan, account, "", "", "0", 0, false);
                                                    }

                                                }
                                            }
                                        }

                                    }
                                }
                                else
                                {
                                    // Any other single-entry type is treated as text and matched
                                    // against pending entries by its content.
                                    Step = 16;
                                    Logger.Debug("Send to : " + pesan.rcvr_id + " - " + pesan.content);
                                    // A match passes the queued agent and message ids on and
                                    // removes the entry. Otherwise defaults are used.
                                    ListRabbit? matchedSend = ListPsnRbt.FirstOrDefault((e) =>
                                            e.IdTo == pesan.rcvr_id && e.IdFrom == account.Id.ToString() && e.Pesan == pesan.content);

                                    if (matchedSend != null)
                                    {
                                        await RabbitAccount(pesan, account, "", "", matchedSend.IdAgent, matchedSend.IdPesan, matchedSend.dariCRM);
                                        ListPsnRbt.Remove(matchedSend);
                                    }
                                    else
                                    {
                                        await RabbitAccount(pesan, account, "", "", "0", 0, false);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A "Send to" message without types is plain text and goes through the
                            // same matching on receiver, account and content.
                            Step = 17;
                            Logger.Debug("Send to : " + pesan.rcvr_id + " - " + pesan.content);
                            // Content is compared with ==, so case or whitespace differences
                            // between the queued text and the delivered text prevent a match.
                            ListRabbit? matchedSend = ListPsnRbt.FirstOrDefault((e) =>
                                e.IdTo == pesan.rcvr_id && e.IdFrom == account.Id.ToString() && e.Pesan == pesan.content);

                            if (matchedSend != null)
                            {
                                await RabbitAccount(pesan, account, "", "", matchedSend.IdAgent, matchedSend.IdPesan, matchedSend.dariCRM);
                                ListPsnRbt.Remove(matchedSend);
                            }
                            else
                            {
                                await RabbitAccount(pesan, account, "", "", "0", 0, false);
                            }
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                // This catch is the only handler for the whole frame. An exception that escapes an
                // async void method has no awaiting caller and is rethrown on the synchronization
                // context. Only the step and the exception message are logged; the frame and the
                // stack trace are not.
                Logger.Error($"PesanMasuk step {Step}: {ex.Message}");
            }
        }
    }
}

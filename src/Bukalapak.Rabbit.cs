/*
 * Talks to the Bukalapak REST API for one account's session, and turns chat events into JSON
 * RabbitMQ messages for the web inbox queue. GetName and GetInfo look up the session through
 * GetBLInstance, send a GET with the access token, and return the deserialized body. If anything
 * fails they log it and return null. RabbitAccountFailed, RabbitContact and RabbitAccount each
 * fill a RabbitMsg with Campaign, CampaignResult and CampaignContact parts and publish it to the
 * queue named ChatM.Queue_Web plus "-" plus the domain. They share ChatM's static connection and
 * channel: RabbitAccountFailed opens them when needed, while the static publishers use them as
 * they find them. RabbitAccountBOT wraps bot replies into a message and hands them to
 * RabbitAccount.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Websocket.Client;
using Newtonsoft.Json;
using Serilog;
using Serilog.Core;
using System.Net.Http;
using System.Collections.Generic;
using RabbitMQ.Client;
using System.Text;
using System.Timers;
using Timer = System.Timers.Timer;
using ChatManagerShared;
using Campaign = ChatManagerShared.Campaign;
using System.Linq;

namespace ChatBukalapak
{
    public partial class Bukalapak
    {
        /// <summary>
        /// Written as the ChannelId of records built by RabbitAccountFailed. The static publishers
        /// write the same value as a literal because they cannot read this instance field.
        /// </summary>
        public int ToolId = 1492;

        /// <summary>
        /// Default per-instance session object. The request methods here do not read it; they fetch
        /// the session for the given account id through GetBLInstance instead.
        /// </summary>
        public BukalapakData.BukalapakSessionData Session = new BukalapakData.BukalapakSessionData();
        /// <summary>
        /// Static, so every instance shares it. RabbitContact forwards incoming text to Inbox only
        /// while this is non-null and the account has BotActive equal to 1.
        /// </summary>
        public static Chatbot Bot = null;

        public Chatbot Bot2 = null;

        /// <summary>
        /// Receives AddMessage calls from RabbitContact under the bot condition above. Because it
        /// is static, all instances feed the same object.
        /// </summary>
        public static AxInbox Inbox = null;

        /// <summary>
        /// Created unsignaled, so any WaitOne on it blocks until Set is called. It is static and
        /// readonly, and all instances share it.
        /// </summary>
        public static readonly ManualResetEvent ExitEvent = new ManualResetEvent(false);
        public static DateTime lastEmail = DateTime.Now;
        public static int emailCount = 0;
        /// <summary>
        /// The instance methods log their errors here. The static RabbitContact and RabbitAccount
        /// write their errors to the console instead.
        /// </summary>
        public static Logger Logger = null;

        /// <summary>
        /// Fetches up to ten chat messages exchanged with partner idTujuan, newest first and sent
        /// before the current UTC time, and returns them deserialized as BukalapakData.GetName.
        /// Errors are logged and not rethrown, so the result is null whenever the request fails and
        /// callers must check for it.
        /// </summary>
        public async Task<dynamic> GetName(string idAkun, long idTujuan)
        {
            // Records the last phase reached so the log line shows where a failure happened: 1 is
            // building the request, 2 is sending it and 3 is reading the body.
            int Step = 0;

            dynamic Hasil = null;

            // Looked up outside the try block. A null session is not rejected;
            // session?.access_token is then null, and string.Format writes that as an empty token
            // in the query.
            var session = GetBLInstance(idAkun);
            try
            {
                Step = 1;
                using var client = new HttpClient();

                // Kondisi Tanggal Terakhir
                DateTime dtNow = DateTime.Now;
                // Converted to UTC before formatting so the literal Z suffix below matches the
                // value.
                dtNow = dtNow.ToUniversalTime();

                // The colons are written as * and replaced afterwards because ':' in a .NET custom
                // format means the current culture's time separator. The replacement guarantees
                // literal colons, giving the shape yyyy-MM-ddTHH:mm:ss.fffZ.
                string startDate = dtNow.ToString("yyyy-MM-ddTHH*mm*ss.fffZ").Replace("*", ":");

                // startDate goes into before=, so only messages older than now are returned. With
                // order=desc and limit=10 that yields the ten latest.
                using var request = new HttpRequestMessage(HttpMethod.Get, string.Format(ApiUrl + "/chat/messages?access_token={0}&before={1}&order=desc&limit=10&partner_id={2}", session?.access_token, startDate, idTujuan));
                request.Headers.Add("Host", "api.bukalapak.com");
                request.Headers.Add("Cookie", "<BUKALAPAK_COOKIE>");
                Step = 2;
                using var response = await client.SendAsync(request);
                // A new HttpClient is created and disposed on every call. EnsureSuccessStatusCode
                // throws for any non-2xx status, which sends control to the catch block with a
                // message naming the status.
                response.EnsureSuccessStatusCode();


                Step = 3;
                if (response.IsSuccessStatusCode)
                {
                    var res = await response.Content.ReadAsStringAsync();
                    if (res != null)
                    {
                        BukalapakData.GetName nm = JsonConvert.DeserializeObject<BukalapakData.GetName>(res);
                        Hasil = nm;
                    }
                }
            }
            catch (Exception ex)
            {
                // An HTTP 401 surfaces through EnsureSuccessStatusCode with a message containing
                // "Unauthorized", so the lowercase match turns it into a session-expired log. All
                // other errors log the step and the message.
                if (ex.Message.ToLower().Contains("unauthorized"))
                {
                    Logger.Error("Session Expired. please update your session");
                }
                else
                {
                    Logger.Error($"GetName Step {Step} : {ex.Message}");
                }
            }
            // Still null when any step threw or the body was null.
            return Hasil;
        }

        /// <summary>
        /// Calls the /me endpoint with the account's access token and returns the body deserialized
        /// as BukalapakData.cUser, or null after logging if any step fails. It follows the same
        /// request, step and error handling pattern as GetName.
        /// </summary>
        public async Task<dynamic> GetInfo(string idAkun)
        {
            int Step = 0;

            dynamic Hasil = null;

            var session = GetBLInstance(idAkun);
            try
            {
                Step = 1;
                using var client = new HttpClient();

                using var request = new HttpRequestMessage(HttpMethod.Get, string.Format(ApiUrl + "/me?access_token={0}", session?.access_token));
                request.Headers.Add("Host", "api.bukalapak.com");
                request.Headers.Add("Cookie", "<BUKALAPAK_COOKIE>");
                Step = 2;
                using var response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();


                Step = 3;
                if (response.IsSuccessStatusCode)
                {
                    var res = await response.Content.ReadAsStringAsync();
                    if (res != null)
                    {
                        BukalapakData.cUser nm = JsonConvert.DeserializeObject<BukalapakData.cUser>(res);
                        Hasil = nm;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.ToLower().Contains("unauthorized"))
                {
                    Logger.Error("Session Expired. please update your session");
                }
                else
                {
                    Logger.Error($"GetInfo Step {Step} : {ex.Message}");
                }
            }
            return Hasil;
        }

        /// <summary>
        /// Static and shared by all instances. RabbitAccount uses it as the ChannelNm of non-CRM
        /// records whenever it is not empty, and falls back to "Bukalapak" otherwise.
        /// </summary>
        public static string currentName = "";

        /// <summary>
        /// Created with a 2000 ms interval but disabled, so its Elapsed event does not fire until
        /// Enabled is set or Start is called.
        /// </summary>
        private readonly Timer TimerAntrian = new Timer
        {
            Interval = 2000,
            Enabled = false
        };
        public List<ListRabbit> ListPsnRbt = new List<ListRabbit>();

        /// <summary>
        /// Being a HashSet, adding a timestamp that is already present leaves the set unchanged and
        /// Add returns false.
        /// </summary>
        private HashSet<string> processedTimestamps = new HashSet<string>();

        /// <summary>
        /// Publishes an Account record with Source "Failed" for a message that could not be
        /// delivered to 'to' in conversation cvrId. errorMsg becomes the Detail subject and message
        /// becomes the body. It opens ChatM's shared connection and channel when needed, so it can
        /// run before the static publishers. Errors are logged, not rethrown.
        /// </summary>
        public async Task RabbitAccountFailed(string to, string cvrId, string message, long accountId, bool tipeText, long msgId, string errorMsg)
        {
            int Step = 0;

            try
            {
                Step = 1;
                // AutomaticRecoveryEnabled lets the client reconnect a dropped connection. The
                // factory is built on every call, but it is used only when the shared connection
                // is missing or closed.
                var factory = new ConnectionFactory()
                {
                    HostName = ChatM.Cfg.Rabbit_HostName,
                    Port = ChatM.Rabbit_Port,
                    UserName = ChatM.Rabbit_UserName,
                    Password = ChatM.Rabbit_Password,
                    VirtualHost = "/",
                    AutomaticRecoveryEnabled = true
                };

                Step = 2;
                // Opens the shared connection and channel in ChatM only when they are missing or
                // closed, and otherwise publishes on the open ones. The static RabbitContact and
                // RabbitAccount publish on ChatM._channel and do not open one themselves, so one
                // must already exist before they run.
                if (ChatM._connection == null || !ChatM._connection.IsOpen) ChatM._connection = factory.CreateConnection();

                Step = 3;
                if (ChatM._channel == null || ChatM._channel.IsClosed) ChatM._channel = ChatM._connection.CreateModel();

                Step = 4;

                // Declares the queue durable, non-exclusive and not auto-deleted, with
                // x-message-ttl from ChatM.RabbitExpired so unconsumed messages expire.
                // Redeclaring is harmless when the arguments match; RabbitMQ refuses a declaration
                // whose arguments differ from the existing queue and closes the channel.
                var argm = new Dictionary<string, object>();
                argm.Add("x-message-ttl", ChatM.RabbitExpired);
                ChatM._channel.QueueDeclare(ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, true, false, false, argm);

                Step = 5;
                RabbitMsg LstQueue = new RabbitMsg();
                Campaign Data = new Campaign();
                CampaignResult Detail = new CampaignResult();
                CampaignContact Contact = new CampaignContact();

                try
                {
                    // Data.Id carries msgId through to the consumer; the remaining Campaign fields
                    // get fixed values.
                    Step = 6;
                    Data.Id = msgId;
                    Data.Name = null;
                    Data.Desc = "";
                    Data.Status = 0;
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    Data.ChannelId = ToolId;
                    Data.ChannelNm = "Bukalapak";
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    Data.Body = "";
                    Data.BodyText = "";
                    Data.BodyHtml = "";
                    Data.Attachment = "[]";
                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";


                    Step = 7;
                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    Detail.Subject = errorMsg;
                    // Type 1 for text and 3 otherwise. 3 is the same code RabbitContact and
                    // RabbitAccount use for image messages.
                    Detail.BodyType = !tipeText ? 3 : 1;
                    Detail.Body = message;
                    Detail.Status = 1;
                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    Detail.ProcessBy = accountId;
                    Detail.Note = null;


                    Step = 8;
                    Contact.Id = 0;
                    Contact.Name = null;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;

                    Step = 9;
                    LstQueue.Id = IdGenerator2.NextId();
                    LstQueue.TenantId = ChatM.CurrentUser.TenantId;
                    LstQueue.Secret = ChatM.CurrentUser.Secret;
                    LstQueue.Cmd = "Account";
                    // Cmd "Account" with Source "Failed" sets this record apart from the "Success"
                    // records of RabbitAccount and the "Contact"/"InboxCRM" records of
                    // RabbitContact.
                    LstQueue.Source = "Failed";
                    LstQueue.SenderId = null;
                    LstQueue.SenderName = "";
                    LstQueue.ToId = to;
                    LstQueue.CvrId = cvrId;
                    LstQueue.ToName = null;
                    LstQueue.Data = Data;
                    LstQueue.Detail = Detail;
                    LstQueue.Created = DateTime.Now.ToUniversalTime();
                    LstQueue.Contact = Contact;
                }
                catch (Exception ex)
                {
                    // A failure while filling the record is only logged. Execution continues to
                    // the publish below with whichever fields were set before the exception.
                    Logger.Error($"RabbitAccountFailed step {Step} : {ex.Message}");
                }

                Step = 99;
                // Publishing to the default exchange "" with the queue name as routing key
                // delivers straight to the queue declared above. No basic properties are passed,
                // and the body is the UTF-8 JSON of the whole RabbitMsg.
                ChatM._channel.BasicPublish(exchange: "", routingKey: ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(LstQueue)));
            }
            catch (Exception ex)
            {
                Logger.Error($"RabbitAccountFailed step {Step} : {ex.Message}");
            }
        }

        /// <summary>
        /// Publishes an incoming customer message as a Contact record with Source "InboxCRM", from
        /// sndr_id to rcvr_id. PesanProduk and PesanTransaksi supply the HTML for product and
        /// transaction messages, and senderProfile becomes the Detail subject. senderName and
        /// senderUrl fill the contact. When the bot is on for the account, the text also goes to
        /// Inbox before publishing.
        /// </summary>
        public static async Task RabbitContact(BukalapakData.BukalapakDatas message, Account account, string PesanProduk, string PesanTransaksi, string senderName, string senderProfile, string senderUrl)
        {
            int Step = 0;
            try
            {
                // Step starts at 4 so the numbers match the same phases in RabbitAccountFailed,
                // whose steps 1 to 3 open the connection. If ChatM._channel is null or closed,
                // QueueDeclare throws and the error is printed with step 4.
                Step = 4;
                var argm = new Dictionary<string, object>();
                argm.Add("x-message-ttl", ChatM.RabbitExpired);
                ChatM._channel.QueueDeclare(ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, true, false, false, argm);

                Step = 5;
                RabbitMsg LstQueue = new RabbitMsg();
                Campaign Data = new Campaign();
                CampaignResult Detail = new CampaignResult();
                CampaignContact Contact = new CampaignContact();

                try
                {
                    Step = 6;
                    Data.Id = 0;
                    Data.Name = null;
                    Data.Desc = "";
                    Data.Status = 0;
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    Data.ChannelId = 1492;
                    Data.ChannelNm = "Bukalapak";
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    Data.Body = "";

                    // idAlias is the server timestamp written as a decimal string; it serves as
                    // the message's alias in BodyText.
                    var idAlias = $"{message.msg_sv_ts}";
                    // A reply reference is looked for in types[0], then in types[1]; a match
                    // appends the marker [-|<=IdAlias=>|-] and the referenced message id. For
                    // example, msg_sv_ts 5000000 with types text then reply to id 42 gives
                    // "5000000[-|<=IdAlias=>|-]42". Without a reply type, BodyText is just
                    // "5000000". A null referenced_message leaves nothing after the marker.
                    if (message.types.Count > 0)
                    {
                        if (message.types[0].type == "reply")
                        {
                            Data.BodyText = $"{idAlias}[-|<=IdAlias=>|-]{message.types[0].referenced_message?.id}";
                        }
                        else if (message.types.Count > 1)
                        {
                            if (message.types[1].type == "reply")
                            {
                                Data.BodyText = $"{idAlias}[-|<=IdAlias=>|-]{message.types[1].referenced_message?.id}";
                            }
                            else
                            {
                                Data.BodyText = $"{idAlias}";
                            }
                        }
                        else
                        {
                            Data.BodyText = $"{idAlias}";
                        }
                    }
                    else
                    {
                        Data.BodyText = $"{idAlias}";
                    }

                    Data.BodyHtml = "";
                    Data.Attachment = "[]";
                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";

                    Step = 7;
                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    Detail.Subject = senderProfile;
                    Detail.BodyType = 1;
                    Detail.Status = 1;

                    // Classification uses only the first type. With two or more types, Status
                    // becomes 11, and image, products, transaction or anything else set BodyType
                    // to 3, 11, 14 or 1. Image bodies are JSON such as {"Filename":"<content>"}.
                    // Products and transactions put their HTML in Data.BodyHtml and assign no
                    // Detail.Body. Example: types image then reply give Status 11, BodyType 3 and
                    // a reply suffix in BodyText.
                    var msgType = message?.types;
                    if (msgType.Count > 0)
                    {
                        var msgTypeType = msgType[0].type;
                        if (msgType.Count > 1)
                        {
                            Detail.Status = 11;

                            if (msgTypeType == "image")
                            {
                                Detail.BodyType = 3;
                                var ImgContact = new Dictionary<string, object>();
                                ImgContact.Add("Filename", message?.content);
                                Detail.Body = JsonConvert.SerializeObject(ImgContact);
                            }
                            else if (msgTypeType == "products")
                            {
                                Detail.BodyType = 11;
                                Data.BodyHtml = PesanProduk;
                            }
                            else if (msgTypeType == "transaction")
                            {
                                Detail.BodyType = 14;
                                Data.BodyHtml = PesanTransaksi;
                            }
                            else
                            {
                                Detail.Body = message?.content;
                            }
                        }
                        else
                        {
                            // With exactly one type the same mapping applies, except that reply
                            // sets Status 11 with the content as body. Any other single type
                            // assigns no Detail.Body here.
                            if (msgTypeType == "image")
                            {
                                Detail.BodyType = 3;
                                var ImgContact = new Dictionary<string, object>();
                                ImgContact.Add("Filename", message?.content);
                                Detail.Body = JsonConvert.SerializeObject(ImgContact);
                            }
                            else if (msgTypeType == "products")
                            {
                                Detail.BodyType = 11;
                                Data.BodyHtml = PesanProduk;
                            }
                            else if (msgTypeType == "transaction")
                            {
                                Detail.BodyType = 14;
                                Data.BodyHtml = PesanTransaksi;
                            }
                            else if (msgTypeType == "reply")
                            {
                                Detail.Status = 11;
                                Detail.Body = message?.content;
                            }
                        }
                    }
                    else
                    {
                        // No types at all: the content is the body, with BodyType 1 and Status 1
                        // as set above.
                        Detail.Body = message?.content;
                    }

                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    Detail.ProcessBy = account.Id;
                    Detail.Note = null;

                    Step = 8;
                    Contact.Id = 0;
                    // An empty senderName falls back to the sender id; a null senderName is not
                    // equal to "" and stays null. senderUrl is handled the same way for ExtId,
                    // with null as the fallback.
                    Contact.Name = senderName != "" ? senderName : message?.sndr_id;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = senderUrl != "" ? senderUrl : null;
                    Contact.Username = null;
                    Contact.AccesHash = null;

                    Step = 9;
                    LstQueue.Id = IdGenerator2.NextId();
                    LstQueue.TenantId = ChatM.CurrentUser.TenantId;
                    LstQueue.Secret = ChatM.CurrentUser.Secret;
                    LstQueue.Cmd = "Contact";
                    LstQueue.Source = "InboxCRM";
                    LstQueue.SenderId = message?.sndr_id;
                    LstQueue.SenderName = null;
                    LstQueue.ToId = message?.rcvr_id;
                    LstQueue.ToName = null;
                    LstQueue.Data = Data;
                    LstQueue.Detail = Detail;

                    // From Milliseconds to DateTime ***
                    DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // msg_sv_ts is read as microseconds, and dividing by 1000 gives milliseconds
                    // since the Unix epoch. For example, 5000000 becomes 5000 ms, five seconds
                    // after the epoch. The base is already UTC, so ToUniversalTime leaves it
                    // unchanged.
                    dateTime = dateTime.AddMilliseconds((double)message.msg_sv_ts / 1000).ToUniversalTime();
                    LstQueue.Created = dateTime;

                    LstQueue.Contact = Contact;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"RabbitContact step {Step} : {ex.Message}");
                    // Returning here means a record that failed to build is not published.
                    return;
                }

                Step = 98;

                // This runs before the publish, so an exception from AddMessage is caught by the
                // outer handler and the record is not published. The inbox receives Detail.Body
                // when it is non-empty and Data.Body, which is "" here, otherwise. The entry is
                // always labelled as text.
                if (Bot != null && account.BotActive == 1)
                {
                    Inbox.AddMessage(LstQueue.SenderId, LstQueue.SenderName, Detail.Body != null && Detail.Body != "" ? Detail.Body : Data.Body, "text");
                }

                Step = 99;
                ChatM._channel.BasicPublish(exchange: "", routingKey: ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(LstQueue)));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"RabbitContact step {Step} : {ex.Message}");
            }
        }

        /// <summary>
        /// Publishes an outgoing message from the account as an Account record with Source
        /// "Success". It shares RabbitContact's BodyText and type mapping. It differs in that the
        /// contact name is the receiver id, AgentId goes into Detail.Note and msgId into Data.Id,
        /// and nothing is forwarded to Inbox. Like RabbitContact, it needs ChatM._channel open.
        /// </summary>
        public static async Task RabbitAccount(BukalapakData.BukalapakDatas message, Account account, string PesanProduk, string PesanTransaksi, string AgentId = "0", long msgId = 0, bool dariCRM = false)
        {
            int Step = 0;
            try
            {
                Step = 4;
                var argm = new Dictionary<string, object>();
                argm.Add("x-message-ttl", ChatM.RabbitExpired);
                ChatM._channel.QueueDeclare(ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, true, false, false, argm);

                Step = 5;
                RabbitMsg LstQueue = new RabbitMsg();
                Campaign Data = new Campaign();
                CampaignResult Detail = new CampaignResult();
                CampaignContact Contact = new CampaignContact();

                try
                {
                    Step = 6;
                    Data.Id = msgId;
                    Data.Name = null;
                    Data.Desc = "";
                    Data.Status = 0;
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    Data.ChannelId = 1492;
                    // For CRM messages the channel name is always "Bukalapak"; otherwise it is
                    // currentName, unless that is empty.
                    Data.ChannelNm = !dariCRM ? (currentName != "" ? currentName : "Bukalapak") : "Bukalapak";
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    Data.Body = "";

                    var idAlias = $"{message.msg_sv_ts}";
                    if (message.types.Count > 0)
                    {
                        if (message.types[0].type == "reply")
                        {
                            Data.BodyText = $"{idAlias}[-|<=IdAlias=>|-]{message.types[0].referenced_message?.id}";
                        }
                        else if (message.types.Count > 1)
                        {
                            if (message.types[1].type == "reply")
                            {
                                Data.BodyText = $"{idAlias}[-|<=IdAlias=>|-]{message.types[1].referenced_message?.id}";
                            }
                            else
                            {
                                Data.BodyText = $"{idAlias}";
                            }
                        }
                        else
                        {
                            Data.BodyText = $"{idAlias}";
                        }
                    }
                    else
                    {
                        Data.BodyText = $"{idAlias}";
                    }

                    Data.BodyHtml = "";
                    Data.Attachment = "[]";
                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";

                    Step = 7;
                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    Detail.Subject = "";
                    Detail.BodyType = 1;
                    Detail.Status = 1;

                    var msgType = message?.types;
                    if (msgType.Count > 0)
                    {
                        var msgTypeType = msgType[0].type;

                        if (msgType.Count > 1)
                        {
                            Detail.Status = 11;

                            if (msgTypeType == "image")
                            {
                                Detail.BodyType = 3;
                                var ImgContact = new Dictionary<string, object>();
                                ImgContact.Add("Filename", message?.content);
                                Detail.Body = JsonConvert.SerializeObject(ImgContact);
                            }
                            else if (msgTypeType == "products")
                            {
                                Detail.BodyType = 11;
                                Data.BodyHtml = PesanProduk;
                            }
                            else if (msgTypeType == "transaction")
                            {
                                Detail.BodyType = 14;
                                Data.BodyHtml = PesanTransaksi;
                            }
                            else
                            {
                                Detail.Body = message?.content;
                            }
                        }
                        else
                        {
                            if (msgTypeType == "image")
                            {
                                Detail.BodyType = 3;
                                var ImgContact = new Dictionary<string, object>();
                                ImgContact.Add("Filename", message?.content);
                                Detail.Body = JsonConvert.SerializeObject(ImgContact);
                            }
                            else if (msgTypeType == "products")
                            {
                                Detail.BodyType = 11;
                                Data.BodyHtml = PesanProduk;
                            }
                            else if (msgTypeType == "transaction")
                            {
                                Detail.BodyType = 14;
                                Data.BodyHtml = PesanTransaksi;
                            }
                            else if (msgTypeType == "reply")
                            {
                                Detail.Status = 11;
                                Detail.Body = message?.content;
                            }
                            else if (msgTypeType == "gray")
                            {
                                Detail.Body = message?.content;
                            }
                        }
                    }
                    else
                    {
                        Detail.Body = message?.content;
                    }

                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    Detail.ProcessBy = account.Id;
                    // AgentId defaults to "0" when the caller gives none.
                    Detail.Note = AgentId;

                    Step = 8;
                    Contact.Id = 0;
                    Contact.Name = message?.rcvr_id;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;

                    Step = 9;
                    LstQueue.Id = IdGenerator2.NextId();
                    LstQueue.TenantId = ChatM.CurrentUser.TenantId;
                    LstQueue.Secret = ChatM.CurrentUser.Secret;
                    LstQueue.Cmd = "Account";
                    LstQueue.Source = "Success";
                    LstQueue.SenderId = message?.sndr_id;
                    LstQueue.SenderName = null;
                    LstQueue.ToId = message?.rcvr_id;
                    LstQueue.ToName = null;
                    LstQueue.Data = Data;
                    LstQueue.Detail = Detail;

                    // From Milliseconds to DateTime ***
                    DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    dateTime = dateTime.AddMilliseconds((double)message.msg_sv_ts / 1000).ToUniversalTime();
                    LstQueue.Created = dateTime;

                    LstQueue.Contact = Contact;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"RabbitAccount step {Step} : {ex.Message}");
                    return;
                }

                Step = 99;
                ChatM._channel.BasicPublish(exchange: "", routingKey: ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(LstQueue)));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"RabbitAccount step {Step} : {ex.Message}");
            }
        }

        /// <summary>
        /// Publishes the bot's message to "to" as an Account record of the account, through
        /// RabbitAccount: a text record for TipeMsg "text", else an image record of urlFile.
        /// </summary>
        public async Task RabbitAccountBOT(string to, dynamic msg, Account account, string TipeMsg = "text", string urlFile = "https://inbox.example/Inbox/img/product-not-found.png")
        {
            int Step = 0;
            try
            {
                Step = 1;
                // msg_sv_ts is built as Unix milliseconds times 1000 to match the microsecond
                // scale RabbitAccount divides back. For example, 1234 ms becomes 1234000, which
                // yields a Created time 1.234 s after the epoch and BodyText "1234000". sndr_id is
                // the session's user_id for this account, or null when there is no session.
                var message = new BukalapakData.BukalapakDatas
                {
                    sndr_id = GetBLInstance(account.Id.ToString())?.user_id,
                    rcvr_id = to,
                    content = TipeMsg == "text" ? Convert.ToString(msg) : urlFile,
                    msg_sv_ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000
                };
                // Any TipeMsg other than "text" adds a single image type. RabbitAccount then sets
                // BodyType 3 and wraps urlFile as {"Filename": urlFile}, and BodyText stays the
                // bare timestamp.
                if (TipeMsg != "text")
                {
                    message.types.Add(new BukalapakData.BukalapakDatasType { type = "image" });
                }

                Step = 2;
                // Empty product and transaction HTML is passed, and the defaults leave AgentId
                // "0", msgId 0 and dariCRM false, so ChannelNm follows currentName. RabbitAccount
                // catches its own errors, so the catch below only sees failures from building the
                // message.
                await RabbitAccount(message, account, "", "");
            }
            catch (Exception ex)
            {
                Logger.Error($"RabbitAccountBOT step {Step} : {ex.Message}");
            }
        }
    }
}

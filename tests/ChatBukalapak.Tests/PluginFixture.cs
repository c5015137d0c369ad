/*
 * Shared setup for the plug-in tests. PluginFixture is created once for the "plugin" collection.
 * It starts the server process on a free loopback port, fills ChatM's static settings and RabbitMQ
 * channel, and declares the queue whose records the tests read. Server output lines are collected
 * by the process's async reader under a lock. Published messages are drained from the queue only
 * when a test asks, and they pile up in Records, so a record stays available to later matches.
 * PluginTest gives each test its own account id and plug-in, and stops that plug-in in Dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ChatBukalapak;
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChatBukalapak.Tests
{
    /// <summary>
    /// Every class marked [Collection("plugin")] shares one PluginFixture instance, so the server
    /// and queue are set up once for all of them.
    /// </summary>
    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }

    /// <summary>
    /// The host's part for the tests: the stand-in chat service on a free loopback port, ChatM
    /// filled as the host fills it, and the RabbitMQ queue that the plug-in publishes to.
    /// </summary>
    public class PluginFixture : IDisposable
    {
        /// <summary>
        /// Has no trailing slash; ChatM.Cfg.BaseUrl adds one.
        /// </summary>
        public readonly string BaseUrl;
        private readonly Process Server;
        /// <summary>
        /// Written from the process output thread and read by tests, so every access locks on the
        /// list.
        /// </summary>
        private readonly List<string> Lines = new List<string>();
        /// <summary>
        /// Holds every record drained so far, from all tests; callers tell theirs apart by
        /// Detail.ProcessBy.
        /// </summary>
        private readonly List<JObject> Records = new List<JObject>();
        private readonly IConnection Reader;
        private readonly IModel ReaderChannel;
        private readonly string Queue;
        /// <summary>
        /// Starts at 100, so the first id handed out is 101; distinct ids keep session files and
        /// records from colliding between tests.
        /// </summary>
        private long NextAccountId = 100;

        public PluginFixture()
        {
            // Port 0 makes the OS choose a free port; the listener is stopped to release it before
            // the server binds to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";

            var start = new ProcessStartInfo("dotnet", $"BukalapakServer.dll --urls {BaseUrl} --HeartbeatSeconds 1")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            Server = Process.Start(start);
            // The handler is attached before BeginOutputReadLine so no early line is missed;
            // stderr is read too, so its pipe is drained, but its lines are thrown away.
            Server.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Lines) Lines.Add(e.Data); };
            Server.BeginOutputReadLine();
            Server.BeginErrorReadLine();
            // Waits up to 30 seconds for the server's startup line before any test talks to it.
            WaitLine(0, l => l.Contains("Now listening on"), 30);

            ChatM.Cfg = new AppConfig { Rabbit_HostName = "127.0.0.1", Rabbit_Domain = "test", BaseUrl = BaseUrl + "/" };
            // A new GUID for each run keeps the queue apart from any other run on the same broker.
            ChatM.Queue_Web = "bukalapak-tests-" + Guid.NewGuid().ToString("N");
            ChatM.CurrentUser = new AppUser { Email = "agent@inbox.example", TenantId = 7, Secret = "secret" };
            // Ends with "/" because the session path is built by string concatenation.
            ChatM.PathSessions = Directory.CreateTempSubdirectory("sessions").FullName + "/";
            var factory = new ConnectionFactory { HostName = "127.0.0.1", UserName = "guest", Password = "guest" };
            ChatM._connection = factory.CreateConnection();
            ChatM._channel = ChatM._connection.CreateModel();

            // For example "bukalapak-tests-<guid>-test": Queue_Web, a dash, then Rabbit_Domain.
            Queue = ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain;
            Reader = factory.CreateConnection();
            ReaderChannel = Reader.CreateModel();
            // Durable, not exclusive, not auto-deleted, with a TTL of ChatM.RabbitExpired;
            // RabbitMQ refuses to redeclare a queue with different arguments, so any other
            // declaration of this queue must match.
            ReaderChannel.QueueDeclare(Queue, true, false, false, new Dictionary<string, object> { { "x-message-ttl", ChatM.RabbitExpired } });
        }

        public long NewAccountId() => Interlocked.Increment(ref NextAccountId);

        public int LineCount
        {
            get { lock (Lines) return Lines.Count; }
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it without holding the lock.
        /// </summary>
        public List<string> LinesFrom(int from)
        {
            lock (Lines) return Lines.Skip(from).ToList();
        }

        /// <summary>Waits for a line that the stand-in server printed after line "from".</summary>
        public string WaitLine(int from, Func<string, bool> match, int seconds = 15)
        {
            string found = null;
            // Each poll runs the match on a fresh snapshot and keeps the first line that matches.
            Wait(() => (found = LinesFrom(from).FirstOrDefault(match)) != null, seconds);
            return found;
        }

        /// <summary>Every record published so far that matches.</summary>
        public List<JObject> Published(Func<JObject, bool> match)
        {
            BasicGetResult result;
            // With autoAck on, each BasicGet removes one message; the loop stops when it returns
            // null because the queue is empty.
            while ((result = ReaderChannel.BasicGet(Queue, true)) != null)
            {
                Records.Add(JObject.Parse(Encoding.UTF8.GetString(result.Body.ToArray())));
            }
            // Matches over everything drained so far, not only the records just taken off the
            // queue.
            return Records.Where(match).ToList();
        }

        /// <summary>Waits for a published record that matches.</summary>
        public JObject Record(Func<JObject, bool> match, int seconds = 15)
        {
            JObject found = null;
            Wait(() => (found = Published(match).FirstOrDefault()) != null, seconds);
            return found;
        }

        public static void Wait(Func<bool> done, int seconds = 15)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before the deadline, so one that already holds returns at
            // once; otherwise it polls every 100 ms and fails with "timed out".
            while (!done())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>Sends a chat message through the stand-in service with a user's token.</summary>
        public JObject Post(string token, string partner, string content, string types = "[]")
        {
            // JsonConvert.ToString quotes and escapes the content; partner and types are inserted
            // as they are, so types must already be a valid JSON array.
            var body = $"{{\"partner_id\":\"{partner}\",\"content\":{JsonConvert.ToString(content)},\"types\":{types}}}";
            var response = new HttpClient().PostAsync($"{BaseUrl}/chat/messages?access_token={token}", new StringContent(body, Encoding.UTF8, "application/json")).Result;
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        public void Dispose()
        {
            // Deletes the test queue, then kills the server together with any child processes.
            ReaderChannel.QueueDelete(Queue);
            Reader.Dispose();
            Server.Kill(true);
        }
    }

    /// <summary>
    /// Starts one plug-in per test, under an account id of its own, as the host does, and stops
    /// it after the test.
    /// </summary>
    [Collection("plugin")]
    public abstract class PluginTest : IDisposable
    {
        protected readonly PluginFixture Fixture;
        protected Account Account;
        protected Bukalapak Plugin;
        /// <summary>
        /// xunit makes a new test class instance for each test, so this is the server line count at
        /// that test's start.
        /// </summary>
        protected readonly int From;

        protected PluginTest(PluginFixture fixture)
        {
            Fixture = fixture;
            From = fixture.LineCount;
        }

        protected long AccountId => Account.Id;

        /// <summary>
        /// Each call makes a new account and overwrites Account and Plugin, so a test that calls it
        /// twice must keep the earlier values itself.
        /// </summary>
        protected Bukalapak Start(string token = "seller-token", int intervalMin = 0, int intervalMax = 0)
        {
            Account = new Account { Id = Fixture.NewAccountId(), Name = "Toko Maju Jaya", Channel = "Bukalapak", BotName = "Asisten", BotEngine = "BotpressCloud" };
            // The account and its plug-in entry are registered before Start, in the order the host
            // uses.
            ChatM.Accounts.Add(Account);
            ChatM.LstPlugin.Add(new ChatM.ListPlugins { idAkun = Account.Id.ToString() });
            Plugin = new Bukalapak { ApiUrl = Fixture.BaseUrl, ApiUrlImage = Fixture.BaseUrl + "/images", WsUrl = Fixture.BaseUrl.Replace("http", "ws") + "/palaver/websocket" };
            var session = new ChatM.ChatSessions
            {
                account = Account,
                data = JsonConvert.SerializeObject(new { access_token = token, user_id = "1001" }),
                IntervalMin = intervalMin,
                IntervalMax = intervalMax
            };
            // Called off xunit's context, which would hold each test until the async void Start ends.
            Task.Run(() => Plugin.Start(Account, JsonConvert.SerializeObject(session))).Wait();
            // Returned so a test can keep an earlier plug-in after calling Start again.
            return Plugin;
        }

        /// <summary>Queues a message for the plug-in to send, as the inbox does.</summary>
        protected void Queue(string source, string to, string body, long id, string attachment = "[]", string dataBody = "", string idAlias = null)
        {
            // ProcessBy is set to this test's account id, so the records the plug-in publishes for
            // the item pass the filters in Record and Records; Detail.Id is id + 1, and idAlias
            // travels in Campaign.Name.
            ChatM.MsgQueues.Add(new RabbitMsg
            {
                Source = source,
                ToId = to,
                Created = DateTime.UtcNow,
                Data = new Campaign { Id = id, ChannelId = 1492, Attachment = attachment, Body = dataBody, Name = idAlias, ColumnExcel = "text" },
                Detail = new CampaignResult { Id = id + 1, ProcessBy = AccountId, Body = body, Note = "agent-7" }
            });
        }

        protected JObject Record(string cmd, Func<JObject, bool> match) =>
            Fixture.Record(r => (string)r["Cmd"] == cmd && (long)r["Detail"]["ProcessBy"] == AccountId && match(r));

        /// <summary>
        /// Does not wait; it sees only what has been published by the time it runs.
        /// </summary>
        protected List<JObject> Records(Func<JObject, bool> match) =>
            Fixture.Published(r => (long)r["Detail"]["ProcessBy"] == AccountId && match(r));

        public void Dispose()
        {
            // Skipped when Start was never called or the test already stopped the account, which
            // removes it from ChatM.Accounts.
            if (Plugin != null && ChatM.Accounts.Contains(Account))
            {
                Plugin.Stop(Account);
            }
        }
    }
}

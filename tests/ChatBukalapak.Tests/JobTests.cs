/*
 * Drives the Bukalapak plug-in end to end. Each test calls PluginTest.Start for a new account,
 * then feeds the plug-in in one of three ways: it posts chat messages over HTTP with a buyer or
 * seller token, injects raw frames with Plugin.client.StreamFakeMessage, or adds items to
 * ChatM.MsgQueues. Results are read back from two places: lines the server process prints, read
 * from index From so output from earlier tests is skipped, and JSON records published to RabbitMQ,
 * filtered by Cmd and by this test's account id. ChatM and several Bukalapak members are static,
 * so the tests run one at a time.
 */
using System.Net.WebSockets;
using ChatManagerShared;
using Newtonsoft.Json.Linq;
using Websocket.Client;
using Xunit;

namespace ChatBukalapak.Tests
{
    /// <summary>One test a job, through the plug-in as its host joins it.</summary>
    public class JobTests : PluginTest
    {
        /// <summary>
        /// The base constructor takes the server's current line count, so every WaitLine here sees
        /// only output printed during this test.
        /// </summary>
        public JobTests(PluginFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void Start_writes_the_session_registers_it_connects_and_reads_the_account_name()
        {
            // currentName is static and may hold a value from an earlier test, so it is cleared
            // first; the wait at the end can then only pass if this Start sets it again.
            Bukalapak.currentName = "";
            Start();

            // The session file is named from the plug-in name and account id, under the temporary
            // directory the fixture put in ChatM.PathSessions.
            Assert.Contains("seller-token", File.ReadAllText($"{ChatM.PathSessions}ChatBukalapak-{AccountId}.json"));
            Assert.Equal("seller-token", Bukalapak.GetBLInstance(AccountId.ToString()).access_token);
            Assert.True(Plugin.client.IsRunning);
            // The name is set after Start returns, so it is polled for up to 15 seconds rather
            // than asserted at once.
            PluginFixture.Wait(() => Bukalapak.currentName == "Toko Maju Jaya");
        }

        [Fact]
        public async Task Control_frames_get_their_acknowledgements()
        {
            Start();
            using var buyer = new ClientWebSocket();
            await buyer.ConnectAsync(new Uri(Fixture.BaseUrl.Replace("http", "ws") + "/palaver/websocket?access_token=buyer-token"), default);
            // Lines starting "recv 1001:" are the ones to check, 1001 being the user_id that Start
            // writes into the session; a second user connecting must draw an ACKONLINESERVER.
            Fixture.WaitLine(From, l => l.StartsWith("recv 1001:") && l.Contains("ACKONLINESERVER"));

            // The acknowledgement below must echo this exact msg_sv_ts value as last_rm_sv_ts.
            long ts = (long)Fixture.Post("buyer-token", "1001", "Halo")["data"]["msg_sv_ts"];
            Fixture.WaitLine(From, l => l.StartsWith("recv 1001:") && l.Contains($"\"last_rm_sv_ts\":{ts}") && l.Contains("ACKROOMSERVER"));
            Fixture.WaitLine(From, l => l.StartsWith("recv 1001:") && l.Contains("\"key\":\"num_unseen_by_user\"") && l.Contains("ACKVALUESERVER"));
            // The fixture starts the server with a one-second heartbeat, so a HEARTBEATCLIENT is
            // due well within the wait.
            Fixture.WaitLine(From, l => l.StartsWith("recv 1001:") && l.Contains("HEARTBEATCLIENT"));

            Plugin.client.StreamFakeMessage(ResponseMessage.TextMessage("[{\"cmd\":\"VALUESERVER\",\"data\":{\"key\":\"typing_by_prtnr\",\"last_value_sv_ts\":41}}]"));
            Plugin.client.StreamFakeMessage(ResponseMessage.TextMessage("[{\"cmd\":\"VALUESERVER\",\"data\":{\"key\":\"last_seen_by_prtnr\",\"last_value_sv_ts\":42}}]"));
            Fixture.WaitLine(From, l => l.Contains("\"key\":\"last_seen_by_prtnr\",\"last_value_sv_ts\":42"));
            // The typing frame went in first, so once the last_seen acknowledgement shows up, this
            // 700 ms pause gives any late typing acknowledgement time to appear before its absence
            // is asserted.
            Thread.Sleep(700);
            Assert.DoesNotContain(Fixture.LinesFrom(From), l => l.Contains("typing_by_prtnr"));
        }

        [Fact]
        public void A_buyers_text_is_acknowledged_and_published_once_as_a_Contact_record()
        {
            Start();
            // The ampersand and angle brackets check that the text reaches the record unescaped.
            Fixture.Post("buyer-token", "1001", "Ukuran L & M <ready>?");

            var record = Record("Contact", r => (string)r["Detail"]["Body"] == "Ukuran L & M <ready>?");
            Assert.Equal("2002", (string)record["SenderId"]);
            Assert.Equal("Budi Santoso", (string)record["Contact"]["Name"]);
            Assert.Equal("http://127.0.0.1:5080/file/budi.png", (string)record["Detail"]["Subject"]);
            Assert.Equal("https://www.bukalapak.com/u/budisantoso", (string)record["Contact"]["ExtId"]);
            Fixture.WaitLine(From, l => l.StartsWith("recv 1001:") && l.Contains("ACKSERVER"));

            // A Contact record's BodyText holds the message's server timestamp, reused here as
            // msg_sv_ts in a replayed DELIVER frame whose content is HTML-escaped.
            string ts = (string)record["Data"]["BodyText"];
            string deliver = "[{\"cmd\":\"DELIVER\",\"sv_ts\":5,\"data\":{\"msg_sv_ts\":" + ts + ",\"sndr_id\":\"2002\",\"rcvr_id\":\"1001\",\"content\":\"Ukuran L &amp; M &lt;ready&gt;?\",\"types\":[]}}]";
            Plugin.client.StreamFakeMessage(ResponseMessage.TextMessage(deliver));
            // This later post works as a barrier: waiting for its record gives the replayed frame
            // time to be handled before the count below.
            Fixture.Post("buyer-token", "1001", "sesudahnya");
            Record("Contact", r => (string)r["Detail"]["Body"] == "sesudahnya");
            Assert.Single(Records(r => (string)r["Data"]["BodyText"] == ts));
        }

        [Fact]
        public void A_buyers_products_and_transaction_messages_are_published_with_their_fields()
        {
            Start();
            Fixture.Post("buyer-token", "1001", "Dua ini", "[{\"type\":\"products\",\"products\":[{\"id\":\"p-11\",\"name\":\"Kaos Polos Hitam\",\"url\":\"http://127.0.0.1:5080/p/kaos\"},{\"id\":\"p-12\",\"name\":\"Kaos Polos Putih\"}]}]");
            // The first BodyType 11 record must be p-11, and the next wait finds p-12, so each
            // product becomes its own record, in order.
            var product = JObject.Parse((string)Record("Contact", r => (int)r["Detail"]["BodyType"] == 11)["Data"]["BodyHtml"]);
            Record("Contact", r => (int)r["Detail"]["BodyType"] == 11 && ((string)r["Data"]["BodyHtml"]).Contains("p-12"));
            Assert.Equal("p-11", (string)product["Id"]);
            Assert.Equal("Kaos Polos Hitam", (string)product["Name"]);
            Assert.Equal("http://127.0.0.1:5080/p/kaos", (string)product["Url"]);

            // A transaction type with empty content; the fields checked below are expected to come
            // from the server's data for transaction 7001.
            Fixture.Post("buyer-token", "1001", "", "[{\"type\":\"transaction\",\"id\":7001}]");
            var order = JObject.Parse((string)Record("Contact", r => (int)r["Detail"]["BodyType"] == 14)["Data"]["BodyHtml"]);
            Assert.Equal(7001, (long)order["id_pesanan"]);
            Assert.Equal("Kaos Polos Hitam", (string)order["nama_produk"]);
            Assert.Equal(115000, (long)order["total_harga"]);
            Assert.Equal(15000, (long)order["ongkir"]);
            Assert.Equal(2, (int)order["jumlah_produk"]);
            Assert.Equal("paid", (string)order["status_order"]);
            Assert.Equal("https://www.bukalapak.com/payment/invoices/9001", (string)order["url_invoice"]);
            // items is a JSON string inside the card, so it is parsed a second time.
            Assert.Equal(50000, (long)JArray.Parse((string)order["items"])[0]["harga"]);
        }

        [Fact]
        public async Task An_agents_reply_with_an_image_reaches_the_service_and_echoes_as_Success_records()
        {
            Start();
            Queue("OutboxCRM", "2002", "Ready kak, ini fotonya", 555, "[{\"Filename\":\"sample.png\",\"OriginalName\":\"sample.png\"}]");

            // One queued item with text and an attachment yields two records: the text, and the
            // image with BodyType 3.
            var text = Record("Account", r => (string)r["Detail"]["Body"] == "Ready kak, ini fotonya");
            var image = Record("Account", r => (int)r["Detail"]["BodyType"] == 3);
            foreach (var record in new[] { text, image })
            {
                Assert.Equal("Success", (string)record["Source"]);
                Assert.Equal("agent-7", (string)record["Detail"]["Note"]);
                // Note is copied from CampaignResult.Note and Data.Id from Campaign.Id, as Queue
                // sets them.
                Assert.Equal(555, (long)record["Data"]["Id"]);
            }
            string url = (string)JObject.Parse((string)image["Detail"]["Body"])["Filename"];
            Assert.StartsWith(Fixture.BaseUrl + "/file/", url);
            // Byte-for-byte equality with the local sample shows the image was uploaded and can be
            // fetched back from the URL in the record.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "files", "sample.png")), await new HttpClient().GetByteArrayAsync(url));
        }

        [Fact]
        public void A_bot_reply_is_sent_with_the_bots_name_in_front()
        {
            Start();
            // The bot payload goes in Data.Body; Body itself is left empty.
            Queue("BotpressCloud", "2002", "", 0, dataBody: "{\"type\":\"text\",\"payload\":{\"text\":\"Selamat datang\"}}");

            // BotName "Asisten" comes from the Account that Start builds, followed by ": ".
            Record("Account", r => (string)r["Detail"]["Body"] == "Asisten: Selamat datang");
        }

        [Fact]
        public void A_campaign_message_is_sent_through_the_outbox()
        {
            Start();
            Queue("Campaign", "2002", "Promo akhir tahun", 777);

            var record = Record("Account", r => (string)r["Detail"]["Body"] == "Promo akhir tahun");
            Assert.Equal(777, (long)record["Data"]["Id"]);
            Assert.Equal("agent-7", (string)record["Detail"]["Note"]);
        }

        [Fact]
        public void A_send_that_the_service_refuses_is_published_as_Failed()
        {
            Start();
            // The connection is kept so the test can check that a failed send does not replace it.
            var connection = ChatM._connection;
            Queue("OutboxCRM", "2002", "lampiran rusak", 555, "{\"Filename\":\"sample.png\"}");
            Queue("OutboxCRM", "9999", "ke orang yang tak ada", 556);

            // Record returns the first Failed record, so this also checks that the item with the
            // object-shaped attachment, queued first, gives no Failed record ahead of the unknown
            // partner's.
            var record = Record("Account", r => (string)r["Source"] == "Failed");
            Assert.Same(connection, ChatM._connection);
            Assert.Equal("9999", (string)record["ToId"]);
            Assert.Equal("ke orang yang tak ada", (string)record["Detail"]["Body"]);
            Assert.Contains("partner not found", (string)record["Detail"]["Subject"]);
            // ChannelId 1492 is the value Queue puts in Campaign.
            Assert.Equal(1492, (int)record["Data"]["ChannelId"]);
            Assert.Equal("Bukalapak", (string)record["Data"]["ChannelNm"]);
        }

        [Fact]
        public void A_session_that_the_service_does_not_know_sends_the_session_expired_notice()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Console is process-wide, so it is captured here and restored in finally even if an
            // assertion fails.
            Console.SetOut(output);
            try
            {
                Start("expired-token");
                PluginFixture.Wait(() => output.ToString().Contains($"Session expired notice: account {AccountId}"));

                // The account's own transaction card, when the invoice lookup fails.
                PluginFixture.Wait(() => output.ToString().Contains("please update your session"));
                // A frame from 1001, the account itself, carrying a transaction reference.
                Plugin.client.StreamFakeMessage(ResponseMessage.TextMessage("[{\"cmd\":\"DELIVER\",\"sv_ts\":6,\"data\":{\"msg_sv_ts\":6,\"sndr_id\":\"1001\",\"rcvr_id\":\"2002\",\"content\":\"\",\"types\":[{\"type\":\"transaction\",\"transaction_id\":\"7001\"}]}}]"));
                // Splitting on the text gives two parts for one occurrence and three for two, so
                // more than 2 means the card produced a second notice.
                PluginFixture.Wait(() => output.ToString().Split("please update your session").Length > 2);
                // The pause lets any further processing of the frame print before the check below.
                Thread.Sleep(500);
                Assert.DoesNotContain("PesanMasuk step", output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public async Task UpdateBot_RabbitAccountBOT_Stop_and_Delete()
        {
            var first = Start();
            var firstAccount = Account;
            // A second Start makes a new account and replaces Account and Plugin, so the first
            // plug-in and its account are kept aside.
            Start();
            first.Stop(firstAccount);
            Assert.False(first.client.IsRunning);
            // Stopping the first plug-in must leave the second one's client running.
            Assert.True(Plugin.client.IsRunning);

            Account.BotActive = 1;
            Plugin.UpdateBot(Account);
            PluginFixture.Wait(() => Bukalapak.Bot != null && Plugin.Bot2 != null);
            Account.BotActive = 0;
            Plugin.UpdateBot(Account);
            // Disabling is checked at once, without a wait, so UpdateBot must clear both bots
            // before it returns.
            Assert.Null(Bukalapak.Bot);
            Assert.Null(Plugin.Bot2);

            await Plugin.RabbitAccountBOT("2002", "Terima kasih", Account);
            var text = Record("Account", r => (string)r["Detail"]["Body"] == "Terima kasih");
            // Sent as the account: from 1001 to the partner.
            Assert.Equal("1001", (string)text["SenderId"]);
            Assert.Equal("2002", (string)text["ToId"]);
            await Plugin.RabbitAccountBOT("2002", "", Account, "image", "http://127.0.0.1:5080/file/sample.png");
            Record("Account", r => (string)r["Detail"]["Body"] == "{\"Filename\":\"http://127.0.0.1:5080/file/sample.png\"}");

            Plugin.Stop(Account);
            Assert.False(Plugin.client.IsRunning);
            // Stop removes the account from ChatM.Accounts, so Dispose skips its own Stop for this
            // test.
            Assert.DoesNotContain(Account, ChatM.Accounts);
            Assert.Null(Bukalapak.GetBLInstance(AccountId.ToString()));
            Plugin.Delete(Account);
            Assert.DoesNotContain(ChatM.LstPlugin, p => p.idAkun == AccountId.ToString());
        }
    }
}

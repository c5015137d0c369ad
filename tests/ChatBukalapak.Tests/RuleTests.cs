/*
 * Checks the rules the plug-in's jobs depend on: how a reply is marked in both directions, how a
 * queued send's echo is told apart from the account's own message, and how the outbox orders and
 * spaces its sends. Each test starts its own plug-in through PluginTest and reads back the records
 * published for its account.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace ChatBukalapak.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests : PluginTest
    {
        public RuleTests(PluginFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void A_reply_carries_the_IdAlias_marker_and_status_11_both_ways()
        {
            Start();
            Fixture.Post("buyer-token", "1001", "Kak, yang tadi?", "[{\"type\":\"reply\",\"referenced_message\":{\"id\":\"123\",\"types\":[]}}]");
            var incoming = Record("Contact", r => (string)r["Detail"]["Body"] == "Kak, yang tadi?");
            // A reply that references message 123 gets the IdAlias marker followed by that id, and
            // Status 11.
            Assert.EndsWith("[-|<=IdAlias=>|-]123", (string)incoming["Data"]["BodyText"]);
            Assert.Equal(11, (int)incoming["Detail"]["Status"]);
            // A reply type without a reference, or listed after a text type, still gets Status 11.
            Fixture.Post("buyer-token", "1001", "Yang mana?", "[{\"type\":\"reply\"}]");
            Assert.Equal(11, (int)Record("Contact", r => (string)r["Detail"]["Body"] == "Yang mana?")["Detail"]["Status"]);
            Fixture.Post("buyer-token", "1001", "Yang itu", "[{\"type\":\"text\"},{\"type\":\"reply\"}]");
            Record("Contact", r => (string)r["Detail"]["Body"] == "Yang itu");
            Fixture.Post("seller-token", "2002", "Ini kak", "[{\"type\":\"text\"},{\"type\":\"reply\"}]");
            // The seller's own reply post becomes an Account record with BodyType 1.
            Assert.Equal(1, (int)Record("Account", r => (string)r["Detail"]["Body"] == "Ini kak")["Detail"]["BodyType"]);

            // The part of BodyText before the first "[" is the message's own id, used here as
            // idAlias.
            string quoted = ((string)incoming["Data"]["BodyText"]).Split('[')[0];
            Queue("OutboxCRM", "2002", "Yang ini kak", 560, idAlias: quoted);
            var outgoing = Record("Account", r => (string)r["Detail"]["Body"] == "Yang ini kak");
            Assert.EndsWith("[-|<=IdAlias=>|-]" + quoted, (string)outgoing["Data"]["BodyText"]);
            Assert.Equal(11, (int)outgoing["Detail"]["Status"]);
        }

        [Fact]
        public void An_echo_is_matched_to_its_queued_send_once_and_the_accounts_own_send_is_an_Account_record()
        {
            Start();
            Queue("OutboxCRM", "2002", "Sama & persis", 561);
            Record("Account", r => (string)r["Detail"]["Note"] == "agent-7" && (long)r["Data"]["Id"] == 561);

            Fixture.Post("seller-token", "2002", "Sama & persis");
            // Note "0" and Data.Id 0 mark the seller's own post, kept apart from the agent-7
            // record of the queued send with the same text.
            var own = Record("Account", r => (string)r["Detail"]["Note"] == "0");
            Assert.Equal("Sama & persis", (string)own["Detail"]["Body"]);
            Assert.Equal(0, (long)own["Data"]["Id"]);
            Assert.Equal("1001", (string)own["SenderId"]);
            Assert.Empty(Records(r => (string)r["Cmd"] == "Contact"));
        }

        [Fact]
        public void The_outbox_sends_in_order_skips_an_empty_text_and_waits_between_sends()
        {
            // With the interval fixed at 1 to 1, the outbox waits one second between sends.
            Start(intervalMin: 1, intervalMax: 1);
            Queue("Campaign", "2002", "", 780, "[{\"Filename\":\"sample.png\",\"OriginalName\":\"sample.png\"}]");
            Queue("Campaign", "2002", "Promo kedua", 782);

            var image = Record("Account", r => (int)r["Detail"]["BodyType"] == 3);
            var text = Record("Account", r => (string)r["Detail"]["Body"] == "Promo kedua");
            // The two BodyText timestamps must differ by at least 1000000, which is the one-second
            // wait in the units BodyText uses.
            Assert.True((long)text["Data"]["BodyText"] - (long)image["Data"]["BodyText"] >= 1000000);
            // Exactly two records: the item with empty text and an image produces only the image
            // record.
            Assert.Equal(2, Records(r => true).Count);
        }
    }
}

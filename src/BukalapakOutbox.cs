using System;
using System.Collections.Generic;
using System.Threading.Channels;
using System.Threading.Tasks;
using ChatManagerShared;

namespace ChatBukalapak
{
    /// <summary>
    /// The campaign outbox: keeps campaign messages in the order they came and sends them one at a
    /// time in the background through SendCampaignMessage, waiting a random IntervalMin to
    /// IntervalMax seconds between two sends so that a campaign does not flood the chat service.
    /// </summary>
    public class BukalapakOutbox
    {
        private class OutboxMessage
        {
            public List<IdNama> Recipients;
            public List<string> Texts;
            public List<ObsalinFile> Files;
            public long CampaignId;
            public long CampaignResultId;
            public long AccountId;
        }

        private readonly Bukalapak Plugin;
        private readonly int IntervalMin;
        private readonly int IntervalMax;
        private readonly Channel<OutboxMessage> Messages = Channel.CreateUnbounded<OutboxMessage>();
        private bool SentBefore = false;

        public BukalapakOutbox(Bukalapak plugin, int intervalMin, int intervalMax)
        {
            Plugin = plugin;
            IntervalMin = intervalMin;
            IntervalMax = intervalMax;
            Task.Run(SendLoop);
        }

        /// <summary>
        /// Queues a campaign message: each recipient gets the texts, then the files. The two
        /// booleans are accepted and have no behaviour.
        /// </summary>
        public void AddMessage(List<IdNama> recipients, List<string> texts, List<ObsalinFile> files, bool isBroadcast, bool isCampaign, long campaignId, long campaignResultId, long accountId, string created)
        {
            Messages.Writer.TryWrite(new OutboxMessage { Recipients = recipients, Texts = texts, Files = files, CampaignId = campaignId, CampaignResultId = campaignResultId, AccountId = accountId });
        }

        private async Task SendLoop()
        {
            await foreach (var message in Messages.Reader.ReadAllAsync())
            {
                foreach (var recipient in message.Recipients)
                {
                    foreach (var text in message.Texts)
                    {
                        if (!string.IsNullOrEmpty(text))
                        {
                            await Send(message, recipient.Id, text, "", "text");
                        }
                    }
                    foreach (var file in message.Files)
                    {
                        await Send(message, recipient.Id, file.Filename, file.Caption, "image");
                    }
                }
            }
        }

        private async Task Send(OutboxMessage message, string to, string media, string caption, string tipe)
        {
            int Step = 0;
            try
            {
                Step = 1;
                if (SentBefore)
                {
                    await Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(IntervalMin, IntervalMax + 1)));
                }
                SentBefore = true;

                Step = 2;
                await Plugin.SendCampaignMessage(message.AccountId.ToString(), to, media, caption, tipe, message.CampaignId, message.CampaignResultId);
            }
            catch (Exception ex)
            {
                Bukalapak.Logger.Error($"BukalapakOutbox step {Step} : {ex.Message}");
            }
        }
    }
}

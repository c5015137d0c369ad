/*
 * Delivers this account's queued outgoing chat messages on each tick. It takes the entries in the
 * shared ChatM.MsgQueues whose channel is ToolId and whose ProcessBy is this account, removes each
 * one, and handles it by Source. Campaign messages go to Outbox with their attachment links.
 * BotpressCloud messages carry a webhook JSON body that is turned into text or image sends by
 * payload type. Any other source is sent as text and then as one image per attachment. Campaign
 * and the other non-bot sources also append ListRabbit records to ListPsnRbt.
 */
using Websocket.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client;
using Newtonsoft.Json;
using ChatManagerShared;
using static ChatManagerShared.ChatM;
using Serilog;
namespace ChatBukalapak
{
    public partial class Bukalapak
    {
        /// <summary>
        /// Timer handler for the outgoing queue. The timer is stopped on entry and always restarted
        /// in the finally block, so ticks never overlap while earlier sends are still being
        /// awaited. Start's timer handler awaits the returned task.
        /// </summary>
        private async Task OnTimerAntrian(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // Step marks how far the tick got. The catch block prints it with the exception text,
            // so for example "step 7" points at parsing the attachment JSON.
            int Step = 0;
            RabbitMsg? CurrentMsg = null;
            try
            {
                Step = 1;
                TimerAntrian.Stop();

                Step = 2;
                // ToList takes a snapshot, so removing entries from MsgQueues inside the loop does
                // not break the enumeration. Null entries are filtered out before Data and Detail
                // are read. Entries for other channels or accounts stay in the queue.
                List<RabbitMsg> ListOnlyMyMsg = ChatM.MsgQueues.Where(x => x != null).Where(x => x.Data.ChannelId == ToolId && x.Detail.ProcessBy == Account.Id).ToList();

                foreach (var ToSend in ListOnlyMyMsg)
                {
                    CurrentMsg = ToSend;
                    // Each entry is removed just before it is processed. The catch sits outside
                    // the loop, so an exception ends the whole tick. Entries later in the snapshot
                    // have not been removed yet and are picked up on the next tick, but the entry
                    // being processed is already out of the queue.
                    ChatM.MsgQueues.Remove(ToSend);
                    Step = 3;
                    var AntrianQ = ToSend.Data;
                    var campaignResult = ToSend.Detail;
                    Step = 5;
                    // Outbox.AddMessage takes lists of recipients and texts, so the single body
                    // and single recipient are wrapped in one-element lists.
                    List<string> MsgText = new List<string>() { campaignResult.Body };
                    List<IdNama> idNama = new List<IdNama>() { new IdNama(ToSend.ToId, ToSend.ToName) };
                    List<ObsalinFile> obsalinFile = new List<ObsalinFile>();
                    Step = 6;
                    List<string> ListTextAttachment = new List<string>();
                    if (!String.IsNullOrEmpty(AntrianQ.Attachment))
                    {
                        Step = 7;
                        // Attachment holds a JSON array of UploadFile.
                        var Attachments = JsonConvert.DeserializeObject<UploadFile[]>(AntrianQ.Attachment);
                        foreach (var Attachment in Attachments)
                        {
                            // The link is BaseUrl, then "file/", then the stored name. BaseUrl
                            // needs its own trailing slash; without it, the host part and "file/"
                            // run together.
                            obsalinFile.Add(new ObsalinFile() { Filename = ChatM.Cfg.BaseUrl + "file/" + Attachment.Filename, Caption = "" });
                            // Every attachment yields the same marker text, whatever its
                            // original name.
                            ListTextAttachment.Add("[-|<=bukalapak=>|-]");
                        }
                    }
                    Step = 8;
                    // Campaign messages are not sent over the socket here; they are queued in
                    // Outbox instead. Inside this branch Source is "Campaign", so every dariCRM
                    // flag set below evaluates to false.
                    if (ToSend.Source == "Campaign")
                    {
                        Outbox.AddMessage(idNama, MsgText, obsalinFile,
                            false, true, AntrianQ.Id, campaignResult.Id, campaignResult.ProcessBy, ToSend.Created.ToString());

                        // One record covers the body. IdAgent falls back to "0" when Note is null,
                        // and IdFrom is the ProcessBy account id as text.
                        ListPsnRbt.Add(new ListRabbit() { IdTo = ToSend.ToId, IdFrom = ToSend.Detail.ProcessBy.ToString(), IdAgent = ToSend.Detail.Note == null ? "0" : ToSend.Detail.Note, IdPesan = AntrianQ.Id, Pesan = campaignResult.Body, dariCRM = ToSend.Source == "OutboxCRM" });

                        // Each attachment adds one more record carrying the shared marker text.
                        // For example, two attachments give three records for this message.
                        if (ListTextAttachment.Count > 0)
                        {
                            foreach (var lstatc in ListTextAttachment)
                            {
                                ListPsnRbt.Add(new ListRabbit() { IdTo = ToSend.ToId, IdFrom = ToSend.Detail.ProcessBy.ToString(), IdAgent = ToSend.Detail.Note == null ? "0" : ToSend.Detail.Note, IdPesan = AntrianQ.Id, Pesan = lstatc, dariCRM = ToSend.Source == "OutboxCRM" });
                            }
                        }

                    }
                    else
                    {
                        // The attachment links built above are not used on this path; only the
                        // webhook payload is sent. No ListPsnRbt record is added for this source.
                        if (ToSend.Source == "BotpressCloud")
                        {
                            BotCloudWebhook? Bpc = JsonConvert.DeserializeObject<BotCloudWebhook>(ToSend.Data.Body);
                            if (Bpc != null)
                            {
                                if (Bpc.payload != null)
                                {
                                    // The account named by ProcessBy supplies BotName, which
                                    // prefixes the text replies.
                                    Account? gacc = ChatM.Accounts.Where(cf => cf.Id == campaignResult.ProcessBy).FirstOrDefault();

                                    // Each case sends only when the payload fields it reads are
                                    // non-null, and unknown types send nothing. Audio, video and
                                    // file are sent as text lines carrying their URL, not as
                                    // media. The file case also requires title, although the text
                                    // it sends leaves title out.
                                    switch (Bpc.type)
                                    {
                                        case "text":
                                            if (Bpc.payload.text != null)
                                            {
                                                // The reply context comes from Data in every send:
                                                // Name is the alias, DataLookupBy equal to "1" sets
                                                // isFromAccount, Tags is replyMsg and ColumnExcel is
                                                // replyType.
                                                await SendMessageText(gacc.BotName + ": " + Bpc.payload.text.ToString(), ToSend.ToId, ToSend.Detail.ProcessBy.ToString(), IdAlias: ToSend.Data.Name, isFromAccount: ToSend.Data.DataLookupBy == "1", replyMsg: ToSend.Data.Tags, replyType: ToSend.Data.ColumnExcel);
                                            }
                                            break;
                                        case "image":
                                            if (Bpc.payload.imageUrl != null)
                                            {
                                                await SendMessageImage(Bpc.payload.imageUrl.ToString(), ToSend.ToId, ToSend.Detail.ProcessBy.ToString(), IdAlias: ToSend.Data.Name, isFromAccount: ToSend.Data.DataLookupBy == "1", replyMsg: ToSend.Data.Tags, replyType: ToSend.Data.ColumnExcel);
                                            }
                                            break;
                                        case "audio":
                                            if (Bpc.payload.audioUrl != null)
                                            {
                                                await SendMessageText(gacc.BotName + ": Audio \n" + Bpc.payload.audioUrl.ToString(), ToSend.ToId, ToSend.Detail.ProcessBy.ToString(), IdAlias: ToSend.Data.Name, isFromAccount: ToSend.Data.DataLookupBy == "1", replyMsg: ToSend.Data.Tags, replyType: ToSend.Data.ColumnExcel);
                                            }
                                            break;
                                        case "video":
                                            if (Bpc.payload.videoUrl != null)
                                            {
                                                await SendMessageText(gacc.BotName + ": Video \n" + Bpc.payload.videoUrl.ToString(), ToSend.ToId, ToSend.Detail.ProcessBy.ToString(), IdAlias: ToSend.Data.Name, isFromAccount: ToSend.Data.DataLookupBy == "1", replyMsg: ToSend.Data.Tags, replyType: ToSend.Data.ColumnExcel);
                                            }
                                            break;
                                        case "file":
                                            if (Bpc.payload.fileUrl != null && Bpc.payload.title != null)
                                            {
                                                await SendMessageText(gacc.BotName + ": File \n" + Bpc.payload.fileUrl.ToString(), ToSend.ToId, ToSend.Detail.ProcessBy.ToString(), IdAlias: ToSend.Data.Name, isFromAccount: ToSend.Data.DataLookupBy == "1", replyMsg: ToSend.Data.Tags, replyType: ToSend.Data.ColumnExcel);
                                            }
                                            break;
                                        case "carousel":
                                            if (Bpc.payload.items != null)
                                            {
                                                // Items are joined with a newline between blocks.
                                                // Two items give "- T1\nS1\nU1\n\n- T2\nS2\nU2\n";
                                                // the trailing empty string adds nothing.
                                                string itemCarousels = "";
                                                string itemCarousel = "";
                                                foreach (var item in Bpc.payload.items)
                                                {
                                                    itemCarousel = "- " + item.title.ToString() + "\n" + item.subtitle.ToString() + "\n" + item.imageUrl.ToString() + "\n" + "";
                                                    itemCarousels += (itemCarousels == "" ? itemCarousel : "\n" + itemCarousel);
                                                }
                                                if (itemCarousels != "")
                                                {
                                                    // The three zeros fill the positional parameters
                                                    // that the named-argument calls elsewhere leave at
                                                    // their defaults. The last four arguments are the
                                                    // same reply context.
                                                    await SendMessageText(gacc.BotName + ": \n" + itemCarousels, ToSend.ToId, ToSend.Detail.ProcessBy.ToString(), 0, 0, 0, ToSend.Data.Name, ToSend.Data.DataLookupBy == "1", ToSend.Data.Tags, ToSend.Data.ColumnExcel);
                                                }
                                            }
                                            break;
                                        case "card":
                                            if (Bpc.payload.imageUrl != null)
                                            {
                                                await SendMessageImage(Bpc.payload.imageUrl.ToString(), ToSend.ToId, ToSend.Detail.ProcessBy.ToString(), IdAlias: ToSend.Data.Name, isFromAccount: ToSend.Data.DataLookupBy == "1", replyMsg: ToSend.Data.Tags, replyType: ToSend.Data.ColumnExcel);
                                            }
                                            break;
                                        case "location":
                                            if (Bpc.payload.address != null && Bpc.payload.latitude != null && Bpc.payload.longitude != null)
                                            {
                                                // The link is built only from latitude and longitude
                                                // with zoom 20. The address must be present, but it
                                                // is not included in the text.
                                                string linkMap = $"https://maps.google.com/maps?q={Bpc.payload.latitude.ToString()},{Bpc.payload.longitude.ToString()}&z=20";
                                                await SendMessageText(gacc.BotName + ": " + linkMap, ToSend.ToId, ToSend.Detail.ProcessBy.ToString(), 0, 0, 0, ToSend.Data.Name, ToSend.Data.DataLookupBy == "1", ToSend.Data.Tags, ToSend.Data.ColumnExcel);
                                            }
                                            break;
                                        case "choice":
                                            if (Bpc.payload.options != null)
                                            {
                                                string TextChoices = "";
                                                string TextChoice = "";
                                                foreach (var item in Bpc.payload.options)
                                                {
                                                    // A label "Ya" with value "1" yields "- Ya" followed
                                                    // by an indented line telling the user to type "1".
                                                    TextChoice = "- " + item.label.ToString() + "\n" + $"    ketik \"{item.value.ToString()}\"";
                                                    TextChoices += (TextChoices == "" ? TextChoice : "\n" + TextChoice);
                                                }
                                                if (TextChoices != "")
                                                {
                                                    // A null payload.text becomes an empty string
                                                    // through the null-conditional, so the message still
                                                    // starts with the bot name.
                                                    await SendMessageText(gacc.BotName + ": " + Bpc.payload.text?.ToString() + "\n" + TextChoices, ToSend.ToId, ToSend.Detail.ProcessBy.ToString(), IdAlias: ToSend.Data.Name, isFromAccount: ToSend.Data.DataLookupBy == "1", replyMsg: ToSend.Data.Tags, replyType: ToSend.Data.ColumnExcel);
                                                }
                                            }
                                            break;
                                        default:
                                            break;
                                    }

                                }
                            }
                        }
                        else
                        {
                            // Any other source records one bus entry, and one more per remaining
                            // attachment marker. When the body is empty, the first attachment marker
                            // takes its place, and that marker is then removed so it is not counted
                            // twice.
                            ListPsnRbt.Add(new ListRabbit() { IdTo = ToSend.ToId, IdFrom = ToSend.Detail.ProcessBy.ToString(), IdAgent = ToSend.Detail.Note == null ? "0" : ToSend.Detail.Note, IdPesan = AntrianQ.Id, Pesan = campaignResult.Body == "" ? ListTextAttachment.FirstOrDefault() : campaignResult.Body, dariCRM = ToSend.Source == "OutboxCRM" });

                            if (ListTextAttachment.Count > 0 && campaignResult.Body == "")
                            {
                                ListTextAttachment.Remove(ListTextAttachment.FirstOrDefault());
                            }
                            foreach (var lstatc in ListTextAttachment)
                            {
                                ListPsnRbt.Add(new ListRabbit() { IdTo = ToSend.ToId, IdFrom = ToSend.Detail.ProcessBy.ToString(), IdAgent = ToSend.Detail.Note == null ? "0" : ToSend.Detail.Note, IdPesan = AntrianQ.Id, Pesan = lstatc, dariCRM = ToSend.Source == "OutboxCRM" });
                            }

                            // Clearing Body after sending means Body is always empty by the next
                            // check. The attachment loop therefore runs whenever there are
                            // attachments. This also changes the Detail object of the
                            // already-removed entry.
                            if (campaignResult.Body != "")
                            {
                                await SendMessageText(campaignResult.Body, ToSend.ToId, ToSend.Detail.ProcessBy.ToString(), 0, 0, 0, ToSend.Data.Name, ToSend.Data.DataLookupBy == "1", ToSend.Data.Tags, ToSend.Data.ColumnExcel);
                                campaignResult.Body = "";
                            }

                            if (obsalinFile.Count > 0 && campaignResult.Body == "")
                            {
                                Step = 13;
                                foreach (var Attachment in obsalinFile)
                                {
                                    Step = 16;
                                    // Every attachment is sent as an image, whatever its file
                                    // type, after any body text.
                                    await SendMessageImage(Attachment.Filename, ToSend.ToId, ToSend.Detail.ProcessBy.ToString(), 0, 0, 0, ToSend.Data.Name, ToSend.Data.DataLookupBy == "1", ToSend.Data.Tags, ToSend.Data.ColumnExcel);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is only printed, not rethrown, so the finally block still restarts
                // the timer.
                System.Console.WriteLine($"OnTimerAntrian step {Step} : {ex.Message}");
            }
            finally
            {
                try
                {
                    // Start sits in a nested finally, so the timer is restarted even if this Stop
                    // call throws.
                    TimerAntrian.Stop();
                }
                catch
                {

                }
                finally
                {
                    TimerAntrian.Start();
                }
            }
        }
    }
}

// Stand-in for the host's shared library (ChatManagerShared): the host's records, with the
// fields that the plug-in sets or reads.
namespace ChatManagerShared
{
    public class RabbitMsg
    {
        public long Id { get; set; }
        public long TenantId { get; set; }
        public string Secret { get; set; }
        public string Cmd { get; set; }
        public string Source { get; set; }
        public string SenderId { get; set; }
        public string SenderName { get; set; }
        public string ToId { get; set; }
        public string CvrId { get; set; }
        public string ToName { get; set; }
        public Campaign Data { get; set; }
        public CampaignResult Detail { get; set; }
        public DateTime Created { get; set; }
        public CampaignContact Contact { get; set; }
    }

    public class Campaign
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public int Status { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int ChannelId { get; set; }
        public string ChannelNm { get; set; }
        public string AccountIds { get; set; }
        public string ListIds { get; set; }
        public string Tags { get; set; }
        public string Subject { get; set; }
        public int ShortLink { get; set; }
        public int BodyType { get; set; }
        public string Body { get; set; }
        public string BodyText { get; set; }
        public string BodyHtml { get; set; }
        public string Attachment { get; set; }
        public string DataExcel { get; set; }
        public string DataLookupBy { get; set; }
        public string ColumnExcel { get; set; }
    }

    public class CampaignResult
    {
        public long Id { get; set; }
        public long CampaignId { get; set; }
        public long ContactId { get; set; }
        public string Subject { get; set; }
        public int BodyType { get; set; }
        public string Body { get; set; }
        public int Status { get; set; }
        public string Tags { get; set; }
        public int IsRead { get; set; }
        public DateTime? ReadDate { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Sent { get; set; }
        public DateTime Up { get; set; }
        public long ProcessBy { get; set; }
        public string Note { get; set; }
    }

    public class CampaignContact
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string ExtId { get; set; }
        public string Username { get; set; }
        public string AccesHash { get; set; }
    }

    public static class IdGenerator2
    {
        private static long LastId;
        private static readonly object Gate = new object();

        public static long NextId()
        {
            lock (Gate)
            {
                LastId = Math.Max(LastId + 1, DateTime.UtcNow.Ticks);
                return LastId;
            }
        }
    }

    public class ListRabbit
    {
        public string IdTo { get; set; }
        public string IdFrom { get; set; }
        public string IdAgent { get; set; }
        public long IdPesan { get; set; }
        public string Pesan { get; set; }
        public bool dariCRM { get; set; }
    }

    public class IdNama
    {
        public IdNama(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class ObsalinFile
    {
        public string Filename { get; set; }
        public string Caption { get; set; }
    }

    public class UploadFile
    {
        public string Filename { get; set; }
        public string OriginalName { get; set; }
    }

    public class BotCloudWebhook
    {
        public string type { get; set; }
        public BotCloudPayload payload { get; set; }
    }

    public class BotCloudPayload
    {
        public string text { get; set; }
        public string imageUrl { get; set; }
        public string audioUrl { get; set; }
        public string videoUrl { get; set; }
        public string fileUrl { get; set; }
        public string title { get; set; }
        public string address { get; set; }
        public string latitude { get; set; }
        public string longitude { get; set; }
        public List<BotCloudItem> items { get; set; }
        public List<BotCloudOption> options { get; set; }
    }

    public class BotCloudItem
    {
        public string title { get; set; }
        public string subtitle { get; set; }
        public string imageUrl { get; set; }
    }

    public class BotCloudOption
    {
        public string label { get; set; }
        public string value { get; set; }
    }
}

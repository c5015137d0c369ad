using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BukalapakData;
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ChatBukalapak
{
    public partial class Bukalapak
    {
        /// <summary>
        /// The session that Start registered in ChatM.LstSession under the account id, or null.
        /// </summary>
        public static BukalapakSessionData GetBLInstance(string idAkun)
        {
            return ChatM.LstSession.TryGetValue(idAkun, out var session) ? session as BukalapakSessionData : null;
        }

        /// <summary>
        /// Sends a text to the partner "to" with the account's session. A refused or failed send
        /// is published as a "Failed" record.
        /// </summary>
        public async Task SendMessageText(string message, string to, string idAkun, long campaignId = 0, long campaignResultId = 0, long processBy = 0, string IdAlias = null, bool isFromAccount = false, string replyMsg = null, string replyType = null)
        {
            int Step = 0;
            try
            {
                Step = 1;
                await PostChatMessage(idAkun, to, message, WithReply(new List<BukalapakDatasType>(), IdAlias, replyType));
            }
            catch (Exception ex)
            {
                Logger.Error($"SendMessageText step {Step} : {ex.Message}");
                await RabbitAccountFailed(to, campaignResultId.ToString(), message, processBy != 0 ? processBy : long.Parse(idAkun), true, campaignId, ex.Message);
            }
        }

        /// <summary>
        /// Fetches the file at url, uploads it to ApiUrlImage and sends the uploaded image's URL to
        /// the partner "to" as an image message. A refused or failed send is published as a
        /// "Failed" record.
        /// </summary>
        public async Task SendMessageImage(string url, string to, string idAkun, long campaignId = 0, long campaignResultId = 0, long processBy = 0, string IdAlias = null, bool isFromAccount = false, string replyMsg = null, string replyType = null)
        {
            int Step = 0;
            try
            {
                Step = 1;
                using var http = new HttpClient();
                var file = await http.GetByteArrayAsync(url);

                Step = 2;
                var form = new MultipartFormDataContent();
                form.Add(new ByteArrayContent(file), "file", Path.GetFileName(new Uri(url).LocalPath));
                using var response = await http.PostAsync($"{ApiUrlImage}?access_token={GetBLInstance(idAkun)?.access_token}", form);
                response.EnsureSuccessStatusCode();

                Step = 3;
                string imageUrl = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["data"]["url"];
                var types = new List<BukalapakDatasType> { new BukalapakDatasType { type = "image" } };
                await PostChatMessage(idAkun, to, imageUrl, WithReply(types, IdAlias, replyType));
            }
            catch (Exception ex)
            {
                Logger.Error($"SendMessageImage step {Step} : {ex.Message}");
                await RabbitAccountFailed(to, campaignResultId.ToString(), url, processBy != 0 ? processBy : long.Parse(idAkun), false, campaignId, ex.Message);
            }
        }

        /// <summary>
        /// With flag false, the one transaction with that id (InvoicePenjual); with flag true, the
        /// account's invoices with the partner (InvoicePembeli). Returns null on any failure,
        /// which is only logged.
        /// </summary>
        public async Task<dynamic> GetInvoice(long id, string idAkun, long partnerId, bool flag)
        {
            int Step = 0;

            dynamic Hasil = null;

            var session = GetBLInstance(idAkun);
            try
            {
                Step = 1;
                using var http = new HttpClient();
                string url = flag
                    ? $"{ApiUrl}/invoices?access_token={session?.access_token}&partner_id={partnerId}"
                    : $"{ApiUrl}/transactions/{id}?access_token={session?.access_token}";

                Step = 2;
                using var response = await http.GetAsync(url);
                response.EnsureSuccessStatusCode();

                Step = 3;
                var res = await response.Content.ReadAsStringAsync();
                if (flag)
                {
                    Hasil = JsonConvert.DeserializeObject<InvoicePembeli>(res);
                }
                else
                {
                    Hasil = JsonConvert.DeserializeObject<InvoicePenjual>(res);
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
                    Logger.Error($"GetInvoice Step {Step} : {ex.Message}");
                }
            }
            return Hasil;
        }

        /// <summary>
        /// Posts one chat message to the send-message endpoint; throws with the service's answer
        /// when it refuses the message.
        /// </summary>
        private async Task PostChatMessage(string idAkun, string to, string content, List<BukalapakDatasType> types)
        {
            using var http = new HttpClient();
            var body = JsonConvert.SerializeObject(new { partner_id = to, content, types }, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            using var response = await http.PostAsync($"{ApiUrl}/chat/messages?access_token={GetBLInstance(idAkun)?.access_token}", new StringContent(body, Encoding.UTF8, "application/json"));
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {await response.Content.ReadAsStringAsync()}");
            }
        }

        /// <summary>
        /// When IdAlias is set, adds the "reply" entry that quotes that message.
        /// </summary>
        private static List<BukalapakDatasType> WithReply(List<BukalapakDatasType> types, string IdAlias, string replyType)
        {
            if (!string.IsNullOrEmpty(IdAlias))
            {
                var referenced = new BukalapakReferencedMessage { id = IdAlias };
                if (!string.IsNullOrEmpty(replyType))
                {
                    referenced.types.Add(new BukalapakDatasType { type = replyType });
                }
                types.Add(new BukalapakDatasType { type = "reply", referenced_message = referenced });
            }
            return types;
        }
    }
}

/*
 * Sends one campaign message through the text or image sender chosen by a type string, passing the
 * account id both as given and converted to a long.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using BukalapakData;
using ChatBukalapak;
using ChatManagerShared;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client.Events;
using Serilog;
using Websocket.Client;
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace ChatBukalapak
{
    public partial class Bukalapak
    {      
        public async Task SendCampaignMessage(string accountId, string to, dynamic media, string caption, string tipe, long campaignId, long campaignResultId)
        {
            // Matching is exact and case-sensitive; any other type sends nothing and completes
            // without error.
            if (tipe == "text")
            {
                // Convert.ToInt64 throws on a non-numeric accountId, so nothing is sent.
                await SendMessageText(media, to, accountId, campaignId, campaignResultId, Convert.ToInt64(accountId));
            }
            else if (tipe == "image")
            {
                await SendMessageImage(media, to, accountId, campaignId, campaignResultId, Convert.ToInt64(accountId));
            }
        }
    }
}

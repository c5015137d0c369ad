/*
 * Runs one chat account's lifecycle over a WebSocket connection. Start builds the session, outbox,
 * inbox and optional bot, connects, and feeds each received message to PesanMasuk. A queue timer
 * calls OnTimerAntrian without overlapping runs. Process exit, assembly unload and Ctrl+C all
 * signal the shared ExitEvent. Stop and Delete undo the event hooks, the timer and the client,
 * then remove this account from the shared lists; UpdateBot rebuilds or clears the bot while the
 * account runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Runtime.Loader;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Serilog.Extensions.Logging;
using Websocket.Client;

namespace ChatBukalapak
{
    using BukalapakData;
    using static ChatManagerShared.ChatM;
    public partial class Bukalapak
    {
        /// <summary>
        /// Created in Start and disposed in Stop or Delete, so neither of those may run before
        /// Start has reached step 5.
        /// </summary>
        public IWebsocketClient client;
        public ChatManagerShared.Account Account;
        public BukalapakOutbox Outbox;
        public string ApiUrl = "https://api.bukalapak.com";
        public string ApiUrlImage = "https://api.bukalapak.com/images";
        public string WsUrl = "wss://c5.bukalapak.com/palaver/websocket";
        /// <summary>
        /// Holds the session's user_id, copied in Start just before the client is built.
        /// </summary>
        public string sndr_idvalidasi;
        /// <summary>
        /// Kept in a field so a later Start can unsubscribe the exact delegate it added to
        /// TimerAntrian.Elapsed.
        /// </summary>
        private System.Timers.ElapsedEventHandler TimerAntrianTick;
        /// <summary>
        /// The three static handlers only log and set ExitEvent; the wait at the end of Start
        /// observes that event.
        /// </summary>
        private static void CurrentDomainOnProcessExit(object sender, EventArgs eventArgs)
        {
            Logger.Warning("Exiting process");
            ExitEvent.Set();
        }

        private static void DefaultOnUnloading(AssemblyLoadContext assemblyLoadContext)
        {
            Logger.Warning("Unloading process");
            ExitEvent.Set();
        }

        private static void ConsoleOnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            Logger.Warning("Canceling process");
            // Cancelling the event keeps the runtime from ending the process at once; shutdown
            // goes through ExitEvent instead.
            e.Cancel = true;
            ExitEvent.Set();
        }

        public async void Start(ChatManagerShared.Account account, string session)
        {
            // Step records how far Start got, so the catch block's log names the stage that threw.
            var Step = 0;
            try
            {
                Logger = ChatManagerShared.ChatM.GetSerilogsPlugin("Bukalapak", account.Name);
                Step = 1;
                var logFactory = new SerilogLoggerFactory(Logger);

                AppDomain.CurrentDomain.ProcessExit += CurrentDomainOnProcessExit;
                AssemblyLoadContext.Default.Unloading += DefaultOnUnloading;
                Console.CancelKeyPress += ConsoleOnCancelKeyPress;

                Account = account;

                var ckSession = Newtonsoft.Json.JsonConvert.DeserializeObject<ChatManagerShared.ChatM.ChatSessions>(session);
                // The raw session JSON is saved as ChatBukalapak-{id}.json under PathSessions,
                // keyed by the id inside the session rather than by the account argument.
                File.WriteAllText($"{ChatManagerShared.ChatM.PathSessions}ChatBukalapak-{ckSession.account.Id}.json", session);

                // An instance already registered for this account id is reused; only when none
                // exists is one deserialized from the session's data field and added to
                // LstSession.
                Session = GetBLInstance(account.Id.ToString());
                if (Session == null)
                {
                    Session = JsonConvert.DeserializeObject<BukalapakData.BukalapakSessionData>(ckSession.data);
                    ChatManagerShared.ChatM.LstSession.Add(account.Id.ToString(), Session);
                }

                // The outbox gets the session's minimum and maximum send intervals.
                Outbox = new BukalapakOutbox(this, ckSession.IntervalMin, ckSession.IntervalMax);
                Inbox = new ChatManagerShared.AxInbox(this);

                Step = 2;
                Logger.Debug("|=======================|");
                Logger.Debug("|    CHAT BUKALAPAK     |");
                Logger.Debug("|=======================|");
                if (account.BotActive == 1)
                {
                    Logger.Debug("{0} | Init bot...", account.Name);
                    Bot = new ChatManagerShared.Chatbot(this, account.BotName, account.BotEngine, account.BotEndpoint, account.BotChannel, account.BotUsername, account.BotPassword, account.BotOptions, account.Channel);
                    var Hsl = await Bot.BotInit();
                    // Bot and Bot2 point to the same instance, and it is assigned even when
                    // BotInit reports an error.
                    Bot2 = Bot;
                    if (Hsl.IsError)
                        Logger.Error("{0} | {1}", account.Name, Hsl.ErrMsg);
                    else
                        Logger.Debug("{0} | {1}", account.Name, Hsl.Output);
                }

                Step = 3;
                var logger = logFactory.CreateLogger<WebsocketClient>();

                Func<ClientWebSocket> factory = () =>
                {
                    // Keep-alive pings go out every 5 seconds to hold the socket open.
                    var cws = new ClientWebSocket
                    {
                        Options =
                        {
                            KeepAliveInterval = TimeSpan.FromSeconds(5),
                        }
                    };
                    return cws;
                };

                Step = 4;
                // The access token travels in the query string, so a session whose token has
                // expired fails at the handshake.
                var url = new Uri(WsUrl + "?access_token=" + Session.access_token + "&client_version=20210302&is_staff=false");
                sndr_idvalidasi = Session.user_id;
                Step = 5;
                client = new WebsocketClient(url, logger, factory)
                {
                    Name = account.Name,
                    ReconnectTimeout = TimeSpan.FromSeconds(150),
                    ErrorReconnectTimeout = null
                };
                Step = 6;
                client.ReconnectionHappened.Subscribe(async info =>
                {
                    Logger.Information("Reconnection happened, type: {type}, url: {url}", info.Type, client.Url);
                });
                Step = 7;
                client.DisconnectionHappened.Subscribe(info =>
                {
                    if (info.Exception != null)
                    {
                        // A 404 where the upgrade status 101 was expected is treated as an expired
                        // session; any other disconnect with an exception is only logged.
                        if (info.Exception.Message.Contains("The server returned status code '404' when status code '101' was expected."))
                        {
                            Logger.Warning("Session Expired");
                            ChatManagerShared.ChatM.SendInfoSessionExpired(account);

                            // Notification emails are throttled: the first goes out at once, later
                            // ones only when more than 6 hours have passed since lastEmail. For
                            // example, a mail at 08:00 blocks repeats until after 14:00.
                            if (emailCount == 0)
                            {
                                emailCount++;
                                lastEmail = DateTime.Now;
                                ChatManagerShared.EmailHelper.SendNotifSessionExpire(ChatManagerShared.ChatM.CurrentUser.Email, ChatManagerShared.ChatM.CurrentUser, account);
                            }
                            else
                            {
                                var hours = lastEmail.AddHours(6);
                                if (hours < DateTime.Now)
                                {
                                    emailCount++;
                                    lastEmail = DateTime.Now;
                                    ChatManagerShared.EmailHelper.SendNotifSessionExpire(ChatManagerShared.ChatM.CurrentUser.Email, ChatManagerShared.ChatM.CurrentUser, account);
                                }
                            }
                        }
                        else
                        {

                            Logger.Warning("Disconnection happened, type: {type}", info.Type);
                        }
                    }
                });

                Step = 8;

                client.MessageReceived.Subscribe(msg =>
                {
                    PesanMasuk(msg, account);
                });
                Step = 9;
                // Blocks until the connection attempt completes, so the timer below starts only
                // after the socket is started.
                client.Start().Wait();
                Step = 10;
                // isDone acts as a guard: a tick that fires while OnTimerAntrian is still awaited
                // is skipped rather than queued, so queue runs never overlap.
                bool isDone = true;
                // A second Start on the same instance replaces the handler of the first.
                TimerAntrian.Elapsed -= TimerAntrianTick;
                TimerAntrianTick = async (sender, e) =>
                {
                    if (isDone)
                    {
                        isDone = false;
                        await OnTimerAntrian(sender, e);
                        isDone = true;
                    }
                };
                TimerAntrian.Elapsed += TimerAntrianTick;
                TimerAntrian.Start();
                Step = 11;
                // currentName changes only when GetInfo returns a user; otherwise the previous
                // value stays.
                BukalapakData.cUser nm = await GetInfo(account.Id.ToString());
                if (nm != null)
                {
                    currentName = nm.data.name;
                }

                Step = 12;
                // Waits up to 10 seconds for an exit signal and then returns; the connection and
                // timer keep running after Start ends.
                ExitEvent.WaitOne(10 * 1000);
            }
            catch (Exception ex)
            {
                Logger.Error($"Start step {Step}: {ex.Message}");
            }
        }

        public void Stop(ChatManagerShared.Account account)
        {
            var Step = 0;
            try
            {
                Step = 1;
                // Shutdown order: stop the timer first so no tick sends on a disposed client, then
                // unhook the static handlers, then dispose the socket.
                TimerAntrian.Stop();
                AppDomain.CurrentDomain.ProcessExit -= CurrentDomainOnProcessExit;
                AssemblyLoadContext.Default.Unloading -= DefaultOnUnloading;
                Console.CancelKeyPress -= ConsoleOnCancelKeyPress;
                client.Dispose();
                Step = 2;
                ChatManagerShared.ChatM.Accounts.Remove(account);
                Step = 3;
                // Only the session entry is removed here, and the plugin entry stays; Delete does
                // the opposite.
                var sessions = ChatManagerShared.ChatM.LstSession.Where(x => x.Key == account.Id.ToString()).ToList();
                // sessions is a list and never null, so the Remove is always attempted; Remove on a
                // missing key simply returns false.
                if (sessions != null) ChatManagerShared.ChatM.LstSession.Remove(account.Id.ToString());
                Console.WriteLine("Stop account {0}", account.Name);
            }
            catch (Exception ex) { Logger.Error($"Stop step {Step}: {ex.Message}"); }
        }

        public void Delete(ChatManagerShared.Account account)
        {
            var Step = 0;
            try
            {
                Step = 1;
                TimerAntrian.Stop();
                AppDomain.CurrentDomain.ProcessExit -= CurrentDomainOnProcessExit;
                AssemblyLoadContext.Default.Unloading -= DefaultOnUnloading;
                Console.CancelKeyPress -= ConsoleOnCancelKeyPress;
                client.Dispose();
                Step = 2;
                ChatManagerShared.ChatM.Accounts.Remove(account);
                Step = 3;
                // Only the first plugin whose idAkun matches is removed, and the session entry in
                // LstSession is left in place.
                var plugin = ChatManagerShared.ChatM.LstPlugin.Where(x => x.idAkun == account.Id.ToString()).FirstOrDefault();
                if (plugin != null) ChatManagerShared.ChatM.LstPlugin.Remove(plugin);
                Console.WriteLine("Stop account {0}", account.Name);
            }
            catch (Exception ex) { Logger.Error($"Delete step {Step}: {ex.Message}"); }
        }

        public async void UpdateBot(ChatManagerShared.Account account)
        {
            var Step = 0;
            try
            {
                Step = 1;
                // The bot is rebuilt from the account's current settings each time, so calling
                // this after any bot setting changes applies the new values.
                if (account.BotActive == 1)
                {
                    Logger.Debug("{0} | Init bot...", account.Name);
                    Bot = new ChatManagerShared.Chatbot(this, account.BotName, account.BotEngine, account.BotEndpoint, account.BotChannel, account.BotUsername, account.BotPassword, account.BotOptions, account.Channel);
                    var Hsl = await Bot.BotInit();
                    Bot2 = Bot;
                    if (Hsl.IsError)
                        Logger.Error("{0} | {1}", account.Name, Hsl.ErrMsg);
                    else
                        Logger.Debug("{0} | {1}", account.Name, Hsl.Output);
                }
                else
                {
                    // Clearing both references turns off bot handling for any code that reads Bot
                    // or Bot2.
                    Bot = null;
                    Bot2 = null;
                    Logger.Debug("{0} | Successfully deactivated bot", account.Name);
                }
            }
            catch (Exception ex) { Logger.Error($"UpdateBot step {Step}: {ex.Message}"); }
        }
    }
}

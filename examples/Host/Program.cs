// Example host: does the host program's part for one account. It fills ChatM from
// settings.json, opens RabbitMQ, starts the plug-in, then reads commands from standard input:
// a JSON RabbitMsg is queued for sending; "stop", "delete", "bot 1", "bot 0" and
// "botsay TO TEXT" call the plug-in.
using ChatBukalapak;
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;

// The settings path is the first command-line argument, or settings.json beside the executable
// when no argument is given. A missing integer setting makes its (int) cast throw at startup,
// while a missing string setting just gives null.
var settings = JObject.Parse(File.ReadAllText(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json")));
ChatM.Cfg = new AppConfig { Rabbit_HostName = (string)settings["Rabbit_HostName"], Rabbit_Domain = (string)settings["Rabbit_Domain"], BaseUrl = (string)settings["BaseUrl"] };
ChatM.Rabbit_Port = (int)settings["Rabbit_Port"];
ChatM.Rabbit_UserName = (string)settings["Rabbit_UserName"];
ChatM.Rabbit_Password = (string)settings["Rabbit_Password"];
ChatM.RabbitExpired = (int)settings["RabbitExpired"];
ChatM.Queue_Web = (string)settings["Queue_Web"];
ChatM.CurrentUser = settings["CurrentUser"].ToObject<AppUser>();
ChatM.PathSessions = (string)settings["PathSessions"];
// The sessions folder is created before the plug-in starts. CreateDirectory does nothing when the
// folder already exists.
Directory.CreateDirectory(ChatM.PathSessions);

var account = settings["Account"].ToObject<Account>();
ChatM.Accounts.Add(account);

// The connection and channel are opened and stored in ChatM before Start is called, so they are
// already set when the plug-in runs.
var factory = new ConnectionFactory { HostName = ChatM.Cfg.Rabbit_HostName, Port = ChatM.Rabbit_Port, UserName = ChatM.Rabbit_UserName, Password = ChatM.Rabbit_Password };
ChatM._connection = factory.CreateConnection();
ChatM._channel = ChatM._connection.CreateModel();

var plugin = new Bukalapak { ApiUrl = (string)settings["ApiUrl"], ApiUrlImage = (string)settings["ApiUrlImage"], WsUrl = (string)settings["WsUrl"] };
ChatM.LstPlugin.Add(new ChatM.ListPlugins { idAkun = account.Id.ToString() });
// The Session object is flattened to compact JSON text in data, and the whole ChatSessions is then
// serialized again. Start therefore receives data as a JSON string nested inside JSON.
var session = new ChatM.ChatSessions { account = account, data = settings["Session"].ToString(Formatting.None), IntervalMin = (int)settings["IntervalMin"], IntervalMax = (int)settings["IntervalMax"] };
plugin.Start(account, JsonConvert.SerializeObject(session));

string line;
// The loop ends when standard input reaches its end, because ReadLine then returns null.
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    // Lines are trimmed first, so a JSON message may have leading spaces.
    if (line.StartsWith("{"))
    {
        ChatM.MsgQueues.Add(JsonConvert.DeserializeObject<RabbitMsg>(line));
    }
    else if (line == "stop")
    {
        plugin.Stop(account);
    }
    else if (line == "delete")
    {
        plugin.Delete(account);
    }
    else if (line == "bot 1" || line == "bot 0")
    {
        // Commands must match exactly after trimming, so "bot 2" or "Bot 1" matches no branch and
        // is ignored, like any other unknown line.
        account.BotActive = line == "bot 1" ? 1 : 0;
        plugin.UpdateBot(account);
    }
    else if (line.StartsWith("botsay "))
    {
        // Splitting into at most three parts keeps the text's own spaces: "botsay 42 hi there"
        // gives "42" and "hi there". "botsay 42" has no third part and sends "".
        var parts = line.Split(' ', 3);
        // The call is awaited, so the next command is not read until it finishes.
        await plugin.RabbitAccountBOT(parts[1], parts.Length > 2 ? parts[2] : "", account);
    }
}

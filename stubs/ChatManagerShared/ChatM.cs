// Stand-in for the host's shared library (ChatManagerShared): the host program's static state
// that the plug-in reads, with only the members that the plug-in calls. The host fills it.
using RabbitMQ.Client;
using Serilog;

namespace ChatManagerShared
{
    public static class ChatM
    {
        public class ListPlugins
        {
            public string idAkun { get; set; }
        }

        public class ChatSessions
        {
            public Account account { get; set; }
            public string data { get; set; }
            public int IntervalMin { get; set; }
            public int IntervalMax { get; set; }
        }

        public static string PathSessions = "";
        public static Dictionary<string, object> LstSession = new Dictionary<string, object>();
        public static List<ListPlugins> LstPlugin = new List<ListPlugins>();
        public static List<Account> Accounts = new List<Account>();
        public static AppUser CurrentUser = new AppUser();
        public static AppConfig Cfg = new AppConfig();
        public static int Rabbit_Port = 5672;
        public static string Rabbit_UserName = "guest";
        public static string Rabbit_Password = "guest";
        public static IConnection _connection;
        public static IModel _channel;
        public static int RabbitExpired = 86400000;
        public static string Queue_Web = "inbox";
        public static List<RabbitMsg> MsgQueues = new List<RabbitMsg>();

        public static Serilog.Core.Logger GetSerilogsPlugin(string plugin, string accountName)
        {
            return new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] " + plugin + " " + accountName + ": {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
        }

        // The host tells its web inbox that the account's session has expired; the stand-in
        // only writes the notice to the console.
        public static void SendInfoSessionExpired(Account account)
        {
            Console.WriteLine($"Session expired notice: account {account.Id} {account.Name}");
        }
    }

    public class AppUser
    {
        public string Email { get; set; }
        public long TenantId { get; set; }
        public string Secret { get; set; }
    }

    public class AppConfig
    {
        public string Rabbit_HostName { get; set; } = "127.0.0.1";
        public string Rabbit_Domain { get; set; } = "local";
        public string BaseUrl { get; set; } = "";
    }
}

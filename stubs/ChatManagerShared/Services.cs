// Stand-in for the host's shared library (ChatManagerShared): the inbox, chatbot and e-mail
// services. The bot engine and the mail service are outside services; these stand-ins log what
// they are handed and report success, and nothing is sent anywhere.
namespace ChatManagerShared
{
    public class Account
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Channel { get; set; }
        public int BotActive { get; set; }
        public string BotName { get; set; }
        public string BotEngine { get; set; }
        public string BotEndpoint { get; set; }
        public string BotChannel { get; set; }
        public string BotUsername { get; set; }
        public string BotPassword { get; set; }
        public string BotOptions { get; set; }
    }

    public class AxInbox
    {
        public AxInbox(object plugin)
        {
        }

        public void AddMessage(string senderId, string senderName, string text, string type)
        {
            Console.WriteLine($"Inbox bot message from {senderId}: [{type}] {text}");
        }
    }

    public class BotResult
    {
        public bool IsError { get; set; }
        public string ErrMsg { get; set; }
        public string Output { get; set; }
    }

    public class Chatbot
    {
        private readonly string Name;
        private readonly string Engine;

        public Chatbot(object plugin, string name, string engine, string endpoint, string channel, string username, string password, string options, string accountChannel)
        {
            Name = name;
            Engine = engine;
        }

        public Task<BotResult> BotInit()
        {
            return Task.FromResult(new BotResult { Output = $"Bot {Name} ({Engine}) ready" });
        }
    }

    public static class EmailHelper
    {
        public static void SendNotifSessionExpire(string email, AppUser user, Account account)
        {
            Console.WriteLine($"Session expired e-mail to {email}: account {account.Name}");
        }
    }
}

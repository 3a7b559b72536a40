using RabbitMQ.Client;

namespace ChatManagerShared
{
    /// <summary>
    /// The host's shared state, set by the start before any plug-in runs.
    /// </summary>
    public static class ChatM
    {
        public static Config Cfg;
        public static Tenant CurrentUser;
        /// <summary>The channel every plug-in publishes its inbox records on.</summary>
        public static IModel _channel;
        public static string Queue_Web;
        /// <summary>The x-message-ttl, in milliseconds, of the inbox queue.</summary>
        public static int RabbitExpired;
        public static List<Account> Accounts = new List<Account>();
        /// <summary>The messages the host has queued for sending.</summary>
        public static List<RabbitMsg> MsgQueues = new List<RabbitMsg>();
        /// <summary>The messages sent and not yet echoed back by the gateway.</summary>
        public static List<ListRabbit> ListPsnRbtWa = new List<ListRabbit>();

        /// <summary>The inbox's body types.</summary>
        public enum EBodyType
        {
            ACText = 1,
            ACAudio = 2,
            ACPhoto = 3,
            ACVideo = 4,
            ACDocument = 5,
            ACSticker = 7,
            ACLocation = 9,
            ACOrder = 10,
            ACProduct = 11,
            ACContact = 12,
            ACContactArray = 13,
            ACInteractive = 14,
            ACPolling = 15
        }

        public enum ECampaignStatus
        {
            ACDelivered = 1,
            ACReply = 11
        }

        public enum BodyTypes
        {
            Text = EBodyType.ACText,
            File = EBodyType.ACDocument
        }

        public class Produk
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Image { get; set; }
            public string Url { get; set; }
            public string Price { get; set; }
            public string Stock { get; set; }
            public string Notes { get; set; }
        }

        /// <summary>A chatbot's reply: its type and a payload whose fields depend on the type.</summary>
        public class BotCloudWebhook
        {
            public string type { get; set; }
            public dynamic payload { get; set; }
        }

        public class ChatSessions
        {
            public Account account { get; set; }
        }
    }
}

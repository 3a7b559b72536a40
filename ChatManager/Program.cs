using System.Text;
using ChatManagerShared;
using ChatWhatsApp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace ChatManager
{
    /// <summary>
    /// The host's part: reads the settings into ChatM, opens RabbitMQ, feeds the send queue into
    /// ChatM.MsgQueues, starts a WhatsApp plug-in for each account of Channel 1 and passes the
    /// typed commands on to them.
    /// </summary>
    public static class Program
    {
        public static readonly Dictionary<long, ChatPlugin> Plugins = new Dictionary<long, ChatPlugin>();
        /// <summary>The name of the queue the host's sends arrive on, before "-" and Rabbit_Domain.</summary>
        public static string Queue_Send;

        public static void Main(string[] args)
        {
            Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json"));
            Connect();
            StartAccounts();
            Console.WriteLine("Commands, one a line: Stop|Delete|UpdateBot <account JSON>");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    Command(line);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{line} : {ex.Message}");
                }
            }
            WhatsApp.ExitEvent.WaitOne();
        }

        public static void Load(string path)
        {
            var settings = JObject.Parse(File.ReadAllText(path));
            ChatM.Cfg = settings["Cfg"].ToObject<Config>();
            ChatM.CurrentUser = settings["CurrentUser"].ToObject<Tenant>();
            ChatM.Queue_Web = (string)settings["Queue_Web"];
            Queue_Send = (string)settings["Queue_Send"];
            ChatM.RabbitExpired = (int)settings["RabbitExpired"];
            ChatM.Accounts = settings["Accounts"].ToObject<List<Account>>();
        }

        /// <summary>
        /// Opens the channel the plug-ins publish on, and consumes the send queue into
        /// ChatM.MsgQueues on a channel of its own.
        /// </summary>
        public static void Connect()
        {
            var connection = new ConnectionFactory { HostName = ChatM.Cfg.Rabbit_Host }.CreateConnection();
            ChatM._channel = connection.CreateModel();
            var channel = connection.CreateModel();
            string queue = Queue_Send + "-" + ChatM.Cfg.Rabbit_Domain;
            channel.QueueDeclare(queue, true, false, false, null);
            var consumer = new EventingBasicConsumer(channel);
            consumer.Received += (sender, e) =>
            {
                var message = JsonConvert.DeserializeObject<RabbitMsg>(Encoding.UTF8.GetString(e.Body.Span));
                lock (ChatM.MsgQueues)
                    ChatM.MsgQueues.Add(message);
            };
            channel.BasicConsume(queue, true, consumer);
        }

        public static void StartAccounts()
        {
            foreach (var account in ChatM.Accounts.Where(x => x.Channel == 1))
            {
                var plugin = new ChatPlugin(account);
                Plugins[account.Id] = plugin;
                plugin.Start(JsonConvert.SerializeObject(new ChatM.ChatSessions { account = account }));
            }
        }

        /// <summary>
        /// One typed command, "Stop", "Delete" or "UpdateBot" and an account JSON, for that
        /// account's plug-in; UpdateBot first brings the host's account up to date.
        /// </summary>
        public static void Command(string line)
        {
            string[] words = line.Trim().Split(' ', 2);
            if (words.Length < 2 || Plugins.Count == 0)
                return;
            var account = JsonConvert.DeserializeObject<Account>(words[1]);
            var plugin = account != null && Plugins.ContainsKey(account.Id) ? Plugins[account.Id] : Plugins.Values.First();
            switch (words[0])
            {
                case "Stop":
                    plugin.Stop(words[1]);
                    break;
                case "Delete":
                    plugin.Delete(words[1]);
                    break;
                case "UpdateBot":
                    var known = ChatM.Accounts.FirstOrDefault(x => x.Id == account?.Id);
                    if (known != null)
                    {
                        known.BotActive = account.BotActive;
                        known.BotName = account.BotName;
                    }
                    plugin.UpdateBot(words[1]);
                    break;
            }
        }
    }
}

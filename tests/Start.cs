/*
 * Boots the host once per test process and listens on the inbox queue, collecting every published
 * record in memory. EnsureRunning must run before any helper, since they all rely on the settings
 * it loads and the channel it opens. Wait helpers poll until a condition holds or fail after a
 * timeout. Other helpers make messages arrive through the gateway, queue messages for sending,
 * upload files and find the resulting records. All test classes share this state, which is why
 * parallel runs are disabled for the assembly.
 */
using System.Text;
using ChatManager;
using ChatManagerShared;
using ChatWhatsApp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChatWhatsApp.Tests
{
    /// <summary>
    /// Runs the start (ChatManager's Program) in this process with tests/settings.json, on the
    /// gateway stand-in and RabbitMQ that ./services starts, and reads what it publishes.
    /// </summary>
    public sealed class Start
    {
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Appended to by the consumer thread and read by tests, so every access locks it.
        /// EnsureRunning uses it as its lock as well.
        /// </summary>
        private static readonly List<RabbitMsg> published = new List<RabbitMsg>();
        private static IModel channel;

        public static void EnsureRunning()
        {
            lock (published)
            {
                // A non-null channel means the host is already started, so later test classes
                // reuse it.
                if (channel != null)
                    return;
                Program.Load(Path.Combine(AppContext.BaseDirectory, "settings.json"));
                channel = new ConnectionFactory { HostName = ChatM.Cfg.Rabbit_Host }.CreateConnection().CreateModel();
                string web = ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain;
                // Declared with the same x-message-ttl as the host uses, because RabbitMQ refuses
                // a redeclaration with different arguments.
                channel.QueueDeclare(web, true, false, false, new Dictionary<string, object> { { "x-message-ttl", ChatM.RabbitExpired } });
                // Both queues are purged so records from earlier runs cannot match.
                channel.QueuePurge(web);
                channel.QueueDeclare(Program.Queue_Send + "-" + ChatM.Cfg.Rabbit_Domain, true, false, false, null);
                channel.QueuePurge(Program.Queue_Send + "-" + ChatM.Cfg.Rabbit_Domain);
                var consumer = new EventingBasicConsumer(channel);
                consumer.Received += (sender, e) =>
                {
                    lock (published)
                        published.Add(JsonConvert.DeserializeObject<RabbitMsg>(Encoding.UTF8.GetString(e.Body.Span)));
                };
                // Messages are auto-acknowledged, since the records are only collected.
                channel.BasicConsume(web, true, consumer);

                // The order matters: connect first, then start the accounts, then wait until every
                // channel-1 account has an open session.
                Program.Connect();
                Program.StartAccounts();
                Until(() => ChatM.Accounts.Where(x => x.Channel == 1).All(x => WhatsApp._lstUser.ContainsKey(x.Id.ToString())), "every session open");
            }
        }

        public static void Until(Func<bool> done, string what, int seconds = 10)
        {
            // Checks every 100 ms and fails the assertion once the deadline passes.
            for (var end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(100))
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
        }

        /// <summary>The records published on the inbox queue that match, after a wait for the first.</summary>
        public static List<RabbitMsg> Published(Func<RabbitMsg, bool> match, int count = 1)
        {
            List<RabbitMsg> found = null;
            Until(() =>
            {
                lock (published)
                    found = published.Where(match).ToList();
                // Returns every match, not just the first count, so callers can assert on
                // duplicates.
                return found.Count >= count;
            }, "the inbox record");
            return found;
        }

        public static bool Any(Func<RabbitMsg, bool> match)
        {
            // An absence cannot be awaited, so it waits a fixed 2.5 seconds before looking.
            Thread.Sleep(2500);
            lock (published)
                return published.Any(match);
        }

        /// <summary>
        /// Gives "62" followed by nine random digits, such as 62123456789.
        /// </summary>
        public static string Number() => "62" + Random.Shared.NextInt64(100000000, 999999999);

        public static HttpResponseMessage Post(string path, object data)
        {
            return Http.PostAsync(ChatM.Cfg.BaseUrl + path, new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json")).Result;
        }

        public static string Get(string path) => Http.GetStringAsync(ChatM.Cfg.BaseUrl + path).Result;

        public static JArray List(string path) => JArray.Parse(Get(path));

        /// <summary>The sends the stand-in kept for this number, after a wait for count of them.</summary>
        public static List<JToken> Sent(string to, int count)
        {
            List<JToken> found = null;
            Until(() => (found = List("sent").Where(x => (string)x["to"] == to).ToList()).Count >= count, "the sends to " + to);
            return found;
        }

        /// <summary>Makes a message arrive for the account through the stand-in; returns its key id.</summary>
        public static string Arrive(long accountId, string from, string messageType, object content, bool fromMe = false, string participant = null, string jid = null)
        {
            // A dashless uppercase GUID, returned so the test can find the record whose BodyText
            // starts with it.
            string id = Guid.NewGuid().ToString("N").ToUpper();
            // Without a group jid, the chat jid is built from the sender's number.
            jid ??= from + "@s.whatsapp.net";
            var response = Post("message/" + accountId, new
            {
                id = jid,
                pushName = "Budi",
                messageType,
                key = new { remoteJid = jid, fromMe, id, participant },
                message = new Dictionary<string, object> { { messageType, content } }
            });
            Assert.True(response.IsSuccessStatusCode, response.ReasonPhrase);
            return id;
        }

        /// <summary>
        /// Finds the inbox record by the message key id that BodyText starts with, and expects
        /// exactly one.
        /// </summary>
        public static RabbitMsg Contact(string keyId) => Published(x => x.Cmd == "Contact" && x.Data.BodyText.StartsWith(keyId)).Single();

        /// <summary>Queues a message for sending as the host's web app does.</summary>
        public static RabbitMsg Queue(string source, long accountId, string to, string body, string attachment = "[]", string note = "7")
        {
            // Data.Id is a fresh id so that echoes can be matched to this message. Note defaults
            // to "7", which the success echo reports as the agent.
            var message = new RabbitMsg
            {
                Id = IdGenerator2.NextId(),
                Cmd = "Send",
                Source = source,
                ToId = to,
                ToName = "Budi",
                Data = new Campaign { Id = IdGenerator2.NextId(), ChannelId = 1, Body = body, Attachment = attachment },
                Detail = new CampaignResult { Id = 5, Body = body, ProcessBy = accountId, Note = note },
                Contact = new CampaignContact()
            };
            // Uses the default exchange, where the routing key is the queue name itself.
            channel.BasicPublish("", Program.Queue_Send + "-" + ChatM.Cfg.Rabbit_Domain, null, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));
            return message;
        }

        /// <summary>A file uploaded to the inbox web app, as an Attachment names it.</summary>
        public static UploadFile Uploaded(string name, string mimeType)
        {
            // Uploads "bytes of" plus the name, base64-encoded, and blocks on the result. A failed
            // upload yields "", which would then fail the parse below.
            string file = new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", mimeType, Convert.ToBase64String(Encoding.UTF8.GetBytes("bytes of " + name)), name, true).Result;
            return new UploadFile { Filename = (string)JObject.Parse(file)["Filename"], OriginalName = name };
        }
    }

    public class StartTests
    {
        public StartTests() => Start.EnsureRunning();

        [Fact]
        public void StartOpensAGatewaySessionForEachAccountOfTheChannel()
        {
            foreach (var account in ChatM.Accounts.Where(x => x.Channel == 1))
            {
                Assert.True(ChatPlugin.lstWa.ContainsKey(account.Id.ToString()));
                // These ids are skipped because later state depends on test order: by now
                // HostCommandTests may have stopped or deleted them.
                if (account.Id == 14 || account.Id == 15)
                    continue; // stopped and deleted by HostCommandTests
                // Expects the gateway user id to be the account id followed by ":1" and the user
                // suffix.
                Assert.Equal(account.Id + ":1@s.whatsapp.net", WhatsApp._lstUser[account.Id.ToString()].user.id);
                Assert.Equal(account.Name, WhatsApp._lstUser[account.Id.ToString()].user.name);
            }
            Assert.False(ChatPlugin.lstWa.ContainsKey("16"));
        }
    }
}

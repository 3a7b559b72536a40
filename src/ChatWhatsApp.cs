/*
 * Connects one WhatsApp account to a gateway service and moves messages between it and the chat
 * manager. Start opens a socket.io-style websocket to the gateway, answers its handshake and
 * pings, and asks it to start the session. The gateway's connection event stores a session token
 * in _lstUser, keyed by account id, and the send and group calls put that token in their URL,
 * while the media call uses the token carried on the message. Incoming message events go to the
 * inbox, and this number's own sends are matched against the queue of messages sent from the chat
 * manager. AxOutbox drains campaign messages one at a time through sendMessage, AxInbox forwards
 * messages to the chatbot, and the remaining classes are the JSON shapes the gateway's payloads
 * are read into.
 */
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using Serilog.Core;
using System.Net.Http;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using System.Web;
using Websocket.Client;




namespace ChatWhatsApp
{
    public partial class WhatsApp
    {
        internal static readonly HttpClient Http = new HttpClient();

        /// <summary>The gateway's HTTP address; its socket is at WsUrl.</summary>
        private static string GatewayUrl => "http://" + ChatM.Cfg.ObsalinWaUrl;

        public AxOutbox Outbox;
        private Account account;
        private WebsocketClient socket;

        /// <summary>
        /// Opens the account's session on the gateway, over Engine.IO 4 on a websocket, and starts
        /// draining the send queue. waSession is the ChatSessions JSON the gateway starts with.
        /// </summary>
        public void Start(Account account, string waSession)
        {
            // Logger is set here only when nothing has set it before, so a logger supplied by the
            // host is kept; otherwise it falls back to debug-level console output.
            if (Logger == null)
                Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
            this.account = account;
            // The outbox is created before the socket opens, and its constructor already starts
            // the background sender.
            Outbox = new AxOutbox(this);
            socket = new WebsocketClient(new Uri(WsUrl));
            // Engine.IO packets: '0{...}' is the open packet, answered with '40' to join the
            // default namespace, and the gateway's '40' acknowledges that, so only then is the
            // start event sent with the session JSON. '2' is a ping that must be answered with '3'
            // or the gateway closes the connection, and '42' carries an event as a JSON array of
            // name and payload. Other packets are ignored.
            socket.MessageReceived.Subscribe(msg =>
            {
                // msg.Text is null for binary frames, and the empty string falls through every
                // branch.
                string text = msg.Text ?? "";
                if (text.StartsWith("0{"))
                    socket.Send("40");
                else if (text.StartsWith("40"))
                    socket.Send("42[\"start\"," + waSession + "]");
                else if (text == "2")
                    socket.Send("3");
                else if (text.StartsWith("42"))
                    OnEvent(JArray.Parse(text.Substring(2)));
            });
            socket.Start();
            // Stop removes this same handler, so a Start after a Stop subscribes it only once.
            TimerAntrian.Elapsed += OnTimerAntrian;
            TimerAntrian.Start();
            // Also stores the account again and may create the chatbot.
            UpdateBot(account);
        }

        /// <summary>
        /// This is async void so the socket callback can fire it without awaiting, and an exception
        /// escaping it would reach no caller, so everything is caught below. Events other than
        /// connection and message are ignored.
        /// </summary>
        private async void OnEvent(JArray gatewayEvent)
        {
            try
            {
                switch ((string)gatewayEvent[0])
                {
                    case "connection":
                        var connection = gatewayEvent[1].ToObject<WaConnection>();
                        // The lock guards the shared session map, and a reconnect overwrites the
                        // account's earlier entry.
                        lock (_lstUser)
                            _lstUser[account.Id.ToString()] = connection;
                        Logger.Information($"WhatsApp {account.Id} session open as {connection.user.id} ({connection.user.name})");
                        break;
                    case "message":
                        await OnMessage(gatewayEvent[1].ToObject<WhatsappMessage>());
                        break;
                }
            }
            catch (Exception ex)
            {
                // gatewayEvent[0] is the event name, and a payload that fails ToObject or
                // OnMessage ends up here and is only logged.
                Logger.Error($"WhatsApp {account.Id} event {gatewayEvent[0]} : {ex.Message}");
            }
        }

        /// <summary>
        /// An incoming message goes to the inbox; an echo of one this number sent is reported with
        /// the agent and message id it was queued with, or with none when sent from the phone.
        /// </summary>
        private async Task OnMessage(WhatsappMessage message)
        {
            string tipeMsg = message.messageType;
            if (!message.key.fromMe)
            {
                await RabbitContact(message, account, tipeMsg);
                return;
            }
            var content = message.message;
            // Text may arrive in either field, and conversation wins when both are set.
            string text = content.conversation ?? content.extendedTextMessage?.text;
            // These are the candidates the queued entry's Pesan is matched against: the text
            // itself; for a document, its file name or the marker; for any other content, the
            // marker alone. For example, a sent 'invoice.pdf' document matches an entry whose
            // Pesan is 'invoice.pdf' or the marker.
            var pesan = text != null ? new[] { text }
                : content.documentMessage != null ? new[] { content.documentMessage.fileName, "[-|<=WhatsApp=>|-]" }
                : new[] { "[-|<=WhatsApp=>|-]" };
            // The recipient is the part of message.id before '@', so '12345@host' gives '12345',
            // and it must equal the queued IdTo exactly.
            var entry = TakeQueued(account.Id.ToString(), message.id.Split('@')[0], pesan);
            if (entry == null)
                await RabbitAccount(message, account, tipeMsg);
            else
                await RabbitAccount(message, account, tipeMsg, entry.IdAgent, entry.IdPesan, entry.dariCRM);
        }

        /// <summary>Removes and returns the oldest message queued from accountId to a number with one of these texts.</summary>
        private static ListRabbit TakeQueued(string accountId, string to, params string[] pesan)
        {
            // The lock makes find-and-remove a single step, so two echoes of the same text to the
            // same number take two different entries, first in list order. Null entries are
            // skipped, and null is returned when nothing matches.
            lock (ChatM.ListPsnRbtWa)
            {
                var entry = ChatM.ListPsnRbtWa.FirstOrDefault(x => x != null && x.IdFrom == accountId && x.IdTo == to && pesan.Contains(x.Pesan));
                if (entry != null)
                    ChatM.ListPsnRbtWa.Remove(entry);
                return entry;
            }
        }

        /// <summary>
        /// Serializes with Newtonsoft, so anonymous objects keep their property names as written
        /// and null members are sent as null. The caller disposes the response.
        /// </summary>
        internal static Task<HttpResponseMessage> PostJson(string url, object data)
        {
            return Http.PostAsync(url, new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// Sends through the gateway session of accountId. A send the gateway refuses, or that
        /// can't reach it, is reported with RabbitAccountFailed.
        /// </summary>
        public async Task sendMessage(string accountId, string body, string to, string caption, string type, string fileName = null)
        {
            string error;
            try
            {
                // A missing session is turned into an exception so that it takes the same failure
                // path as a gateway refusal.
                if (!_lstUser.ContainsKey(accountId))
                    throw new InvalidOperationException($"account {accountId} has no gateway session");
                using var response = await PostJson($"{GatewayUrl}/send/{_lstUser[accountId].token}", new { to, body, caption, type, fileName });
                var reply = JsonConvert.DeserializeObject<JObject>(await response.Content.ReadAsStringAsync());
                // Success needs both a 2xx status and status true in the reply body, so a 2xx
                // reply without status, or with status false, counts as refused.
                if (response.IsSuccessStatusCode && (bool?)reply?["status"] == true)
                    return;
                // The gateway's own message is preferred over the HTTP reason phrase. An empty
                // body gives a null reply, so the reason phrase is used, while a body that is not
                // JSON throws in DeserializeObject and its exception message becomes the error.
                error = (string)reply?["message"] ?? response.ReasonPhrase;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            Logger.Error($"sendMessage {type} to {to} : {error}");
            // A failed send is taken out of the queue by its body alone, so no later echo can
            // match it.
            var entry = TakeQueued(accountId, to, body);
            // accountId must parse as a long, and this runs outside the try, so a non-numeric id
            // faults the returned task. The flag is true only for type 'text', and IdPesan is 0
            // when nothing was queued.
            await RabbitAccountFailed(to, body, long.Parse(accountId), type == "text", entry != null ? entry.IdPesan : 0, error);
        }

        /// <summary>The gateway's group record of jid as JSON, or null.</summary>
        public static async Task<string> GetGrup(string accountId, string jid)
        {
            try
            {
                // An account without a session throws from the map lookup, which is caught and
                // gives null just like a non-2xx reply. The jid is escaped because it sits in the
                // path, so '@' becomes '%40'.
                using var response = await Http.GetAsync($"{GatewayUrl}/group/{_lstUser[accountId].token}/{Uri.EscapeDataString(jid)}");
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
            }
            catch (Exception ex)
            {
                Logger.Error($"GetGrup {jid} : {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Fetches the message's media from the gateway and uploads it to the inbox web app under
        /// the message's id. Returns the upload's JSON {Filename, OriginalName, FileSize}, or null.
        /// </summary>
        public static async Task<string> DownloadMedia(WhatsappMessage message)
        {
            try
            {
                // The whole message is posted as JSON. The reply must carry mimetype and data, and
                // a missing key passes null to the upload call.
                using var response = await PostJson($"{GatewayUrl}/media/{message.token}", message);
                if (!response.IsSuccessStatusCode)
                    return null;
                var media = JObject.Parse(await response.Content.ReadAsStringAsync());
                // key.id names the uploaded file, and an empty result from the upload counts as
                // failure.
                string file = await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", (string)media["mimetype"], (string)media["data"], message.key.id, true);
                return file != "" ? file : null;
            }
            catch (Exception ex)
            {
                Logger.Error($"DownloadMedia {message.key.id} : {ex.Message}");
                return null;
            }
        }

        public void Stop(Account account)
        {
            // The handler is removed as well as the timer stopped, so a later Start, which
            // subscribes again, does not run it twice per tick.
            TimerAntrian.Elapsed -= OnTimerAntrian;
            TimerAntrian.Stop();
            // socket is null if Start never ran.
            socket?.Dispose();
            // Once the session is removed, sendMessage and GetGrup fail for this account.
            lock (_lstUser)
                _lstUser.Remove(account.Id.ToString());
            Logger.Information($"WhatsApp {account.Id} stopped");
        }

        /// <summary>Logs the account out: the gateway ends its WhatsApp session.</summary>
        public void Delete(Account account)
        {
            // The logout event is written immediately and Wait blocks until it is sent, because
            // Stop disposes the socket right after. With no socket, the ?. skips both the send and
            // the Wait.
            socket?.SendInstant("42[\"logout\"]").Wait();
            Stop(account);
        }

        /// <summary>
        /// Takes the host's current account, and sets up the chatbot when the account's bot is
        /// active and there is none yet.
        /// </summary>
        public void UpdateBot(Account account)
        {
            this.account = account;
            // The bot is built once: a later call with the bot inactive keeps the existing Bot and
            // Inbox, and a later call with it active does not rebuild them.
            if (account.BotActive == 1 && Bot == null)
            {
                Bot = new Chatbot(ChatM.Cfg.BotUrl);
                Inbox = new AxInbox(Bot);
            }
        }
    }

    /// <summary>The chatbot that incoming messages are handed to.</summary>
    public class Chatbot
    {
        /// <summary>
        /// Every AxInbox post goes to this URL as given.
        /// </summary>
        public readonly string Url;

        public Chatbot(string url)
        {
            Url = url;
        }
    }

    /// <summary>Hands incoming messages to the chatbot, in the background.</summary>
    public class AxInbox
    {
        private readonly Chatbot bot;

        public AxInbox(Chatbot bot)
        {
            this.bot = bot;
        }

        /// <summary>
        /// This is async void, so callers can neither await it nor see failures. A non-2xx reply
        /// throws in EnsureSuccessStatusCode and, like a network error, is only logged, and the
        /// message is not retried.
        /// </summary>
        public async void AddMessage(string senderId, string senderName, string text, string type)
        {
            try
            {
                using var response = await WhatsApp.PostJson(bot.Url, new { senderId, senderName, text, type });
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                WhatsApp.Logger.Error($"AxInbox {senderId} : {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Sends campaign messages through its WhatsApp in the background, in the order they came:
    /// to each recipient each non-empty body as text, then each attachment.
    /// </summary>
    public class AxOutbox
    {
        /// <summary>
        /// Holds the arguments of one AddMessage call. The lists are kept by reference, so changes
        /// the caller makes to them before Send reaches the message are seen.
        /// </summary>
        private record Message(List<IdNama> To, List<string> Body, List<NoboxFile> Attachments, long IdAgent);

        private readonly WhatsApp wa;
        /// <summary>
        /// The channel is unbounded, so TryWrite in AddMessage never waits. Nothing in this class
        /// completes the writer, so Send keeps waiting for more messages.
        /// </summary>
        private readonly Channel<Message> queue = Channel.CreateUnbounded<Message>();

        public AxOutbox(WhatsApp wa)
        {
            this.wa = wa;
            // There is a single consumer task, so messages are sent strictly one after another.
            Task.Run(Send);
        }

        public void AddMessage(List<IdNama> To, List<string> Body, List<NoboxFile> Attachments, bool isAPI, long IdMessage, long IdCampaign, long IdAgent)
        {
            queue.Writer.TryWrite(new Message(To, Body, Attachments, IdAgent));
        }

        private async Task Send()
        {
            // Each send is awaited before the next, which keeps the order: all of recipient A's
            // bodies and then its attachments, then recipient B.
            await foreach (var m in queue.Reader.ReadAllAsync())
            {
                // An exception abandons the rest of that message, including later recipients, and
                // the loop goes on with the next message.
                try
                {
                    // IdAgent is what sendMessage uses as the key into the session map and, when a
                    // send fails, parses as the account id.
                    string agent = m.IdAgent.ToString();
                    foreach (var to in m.To)
                    {
                        foreach (var body in m.Body.Where(b => !string.IsNullOrEmpty(b)))
                            await wa.sendMessage(agent, body, to.Id, "", "text");
                        foreach (var attachment in m.Attachments)
                        {
                            // The type rule of the send queue: png, jpg and jpeg go as images, mp4
                            // as video, anything else as its extension with the file's name.
                            string ext = attachment.Filename.Split('.').Last();
                            // The extension is the text after the last dot and the test is
                            // case-sensitive, so 'photo.JPG' gives 'JPG' and falls to the last
                            // branch with type 'JPG'. A name with no dot gives the whole name as
                            // the type.
                            if (ext == "png" || ext == "jpg" || ext == "jpeg")
                                await wa.sendMessage(agent, attachment.Filename, to.Id, attachment.Caption, "image");
                            else if (ext == "mp4")
                                await wa.sendMessage(agent, attachment.Filename, to.Id, attachment.Caption, "video", attachment.Name.Split("." + ext)[0]);
                            else
                                await wa.sendMessage(agent, attachment.Filename, to.Id, attachment.Caption, ext,
                                    attachment.Name == "[-|<=WhatsApp=>|-]" ? attachment.Filename.Split("." + ext)[0] : attachment.Name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    WhatsApp.Logger.Error($"AxOutbox : {ex.Message}");
                }
            }
        }
    }
    /// <summary>
    /// The payload of the connection event: token addresses the account's session in the send and
    /// group calls, and user is logged when the session opens.
    /// </summary>
    public class WaConnection
    {
        public string token { get; set; }
        public User user { get; set; }
        /// <summary>
        /// Left untyped, so any JSON shape deserializes into it.
        /// </summary>
        public dynamic ppUrl { get; set; }
    }
    public class User
    {
        public string id { get; set; }
        public string name { get; set; }
    }


    /// <summary>
    /// fromMe decides whether OnMessage treats the message as a contact's or as this number's own
    /// send, and id names the uploaded media file.
    /// </summary>
    public class Key
    {
        public string remoteJid { get; set; }
        public bool fromMe { get; set; }
        public string id { get; set; }
        public string participant { get; set; }
    }



    

    /// <summary>
    /// Each field stays null unless the gateway's JSON carries that key. OnMessage reads
    /// conversation, extendedTextMessage and documentMessage from here.
    /// </summary>
    public class MessageContent
    {
        public string conversation { get; set; }
        public ImageMessage imageMessage { get; set; }
        public VideoMessage videoMessage { get; set; }
        public DocumentMessage documentMessage { get; set; }
        public StickerMessage stickerMessage { get; set; }
        public ContactMessage contactMessage { get; set; }
        public ContactsArrayMessage contactsArrayMessage { get; set; }
        public AudioMessage audioMessage { get; set; }
        public LocationMessage locationMessage { get; set; }
        public ProductMessage productMessage { get; set; }
        public OrderMessage orderMessage { get; set; }
        public InteractiveMessage interactiveMessage { get; set; }
        public PollCreationMessageV3 pollCreationMessageV3 { get; set; }
        public SenderKeyDistributionMessage senderKeyDistributionMessage { get; set; }
        public ExtendedTextMessage extendedTextMessage { get; set; }
        public DocumentWithCaptionMessage documentWithCaptionMessage { get; set; }
        public MessageContextInfo messageContextInfo { get; set; }
    }
    /// <summary>
    /// token addresses the gateway session in DownloadMedia, id is what OnMessage matches queued
    /// sends by, and messageType is passed on unchanged to the Rabbit reports.
    /// </summary>
    public class WhatsappMessage
    {
        public string token { get; set; }
        public string id { get; set; }
        public string pushName { get; set; }
        public string messageType { get; set; }
        public string text { get; set; }
        public Key key { get; set; }
        public MessageContent message { get; set; }
        
    }
    /// <summary>
    /// fileLength and mediaKeyTimestamp are strings, so the gateway's values bind whether they are
    /// sent as JSON numbers or as text.
    /// </summary>
    public class ImageMessage
    {
        public string url { get; set; }
        public string mimetype { get; set; }
        public string caption { get; set; }
        public string fileSha256 { get; set; }
        public string fileLength { get; set; }
        public int height { get; set; }
        public int width { get; set; }
        public string mediaKey { get; set; }
        public string fileEncSha256 { get; set; }
        public string directPath { get; set; }
        public string mediaKeyTimestamp { get; set; }
        public string jpegThumbnail { get; set; }
        public string scansSidecar { get; set; }
        public int[] scanLengths { get; set; }
        public string midQualityFileSha256 { get; set; }
        public ContextInfo contextInfo { get; set; }
    }
    public class VideoMessage
    {
        public string url { get; set; }
        public string mimetype { get; set; }
        public string fileSha256 { get; set; }
        public string fileLength { get; set; }
        public int seconds { get; set; }
        public string mediaKey { get; set; }
        public string caption { get; set; }
        public int height { get; set; }
        public int width { get; set; }
        public string fileEncSha256 { get; set; }
        public string directPath { get; set; }
        public string mediaKeyTimestamp { get; set; }
        public string jpegThumbnail { get; set; }
        public string streamingSidecar { get; set; }
        public ContextInfo contextInfo { get; set; }
    }
    /// <summary>
    /// thumbnailHeight and thumbnailWidth are nullable, so an absent value stays null, while an
    /// absent pageCount reads as 0.
    /// </summary>
    public class DocumentMessage
    {
       
        public string url { get; set; }
        public string mimetype { get; set; }
        public string fileSha256 { get; set; }
        public string fileLength { get; set; }
        public int pageCount { get; set; }
        public string mediaKey { get; set; }
        public string fileName { get; set; }
        public string fileEncSha256 { get; set; }
        public string directPath { get; set; }
        public string mediaKeyTimestamp { get; set; }
        public string thumbnailDirectPath { get; set; }
        public string thumbnailSha256 { get; set; }
        public string thumbnailEncSha256 { get; set; }
        public string jpegThumbnail { get; set; }
        public int? thumbnailHeight { get; set; }
        public int? thumbnailWidth { get; set; }
        public string caption { get; set; }
        public ContextInfo contextInfo { get; set; }

    }
    /// <summary>
    /// Nests a full MessageContent, so a document with a caption keeps its documentMessage one
    /// level down and OnMessage, which checks only the outer one, matches it by the marker alone.
    /// </summary>
    public class DocumentWithCaptionMessage
    {
        public MessageContent  message { get; set; }
    }

    /// <summary>
    /// Marks a message as an answer: StanzaId is the id of the quoted message.
    /// </summary>
    public class ContextInfo
    {
        /// <summary>
        /// These PascalCase names still bind camelCase keys such as stanzaId, because Newtonsoft
        /// falls back to a case-insensitive match.
        /// </summary>
        public string StanzaId { get; set; }
        /// <summary>
        /// The quoted message is itself a full MessageContent, so quotes can nest.
        /// </summary>
        public MessageContent QuotedMessage { get; set; }
    }
    public class ExtendedTextMessage
    {
        public string text { get; set; }
        public ContextInfo contextInfo { get; set; }
    }
    public class AudioMessage
    {
        public string url { get; set; }
        public string mimetype { get; set; }
        public ContextInfo contextInfo { get; set; }
    }
    public class StickerMessage
    {
        public string url { get; set; }
        public string mimetype { get; set; }
        public ContextInfo contextInfo { get; set; }
    }
    public class ContactMessage
    {
        public string displayName { get; set; }
        public string vcard { get; set; }
        public ContextInfo contextInfo { get; set; }
    }
    public class ContactsArrayMessage
    {
        public string displayName { get; set; }
        /// <summary>
        /// Each contact reuses the single-contact shape, including its own contextInfo.
        /// </summary>
        public List<ContactMessage> contacts { get; set; }
        public ContextInfo contextInfo { get; set; }
    }
    public class LocationMessage
    {
        public double degreesLatitude { get; set; }
        public double degreesLongitude { get; set; }
        public string name { get; set; }
        public string address { get; set; }
        public string jpegThumbnail { get; set; }
        public ContextInfo contextInfo { get; set; }
    }
    public class ProductMessage
    {
        public Product product { get; set; }
        public ContextInfo contextInfo { get; set; }
    }
    public class Product
    {
        public ProductImage productImage { get; set; }
        public string productId { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        /// <summary>The price times 1000, as text.</summary>
        public string priceAmount1000 { get; set; }
    }
    public class ProductImage
    {
        public string mimetype { get; set; }
        public string jpegThumbnail { get; set; }
    }
    public class OrderMessage
    {
        public string thumbnail { get; set; }
        public int itemCount { get; set; }
        public string orderTitle { get; set; }
        /// <summary>The total times 1000, as text.</summary>
        public string totalAmount1000 { get; set; }
        public string totalCurrencyCode { get; set; }
        public ContextInfo contextInfo { get; set; }
    }
    public class InteractiveMessage
    {
        public InteractiveHeader header { get; set; }
        public InteractiveBody body { get; set; }
        public NativeFlowMessage nativeFlowMessage { get; set; }
        public ContextInfo contextInfo { get; set; }
    }
    public class InteractiveHeader
    {
        public string jpegThumbnail { get; set; }
    }
    public class InteractiveBody
    {
        public string text { get; set; }
    }
    public class NativeFlowMessage
    {
        public List<NativeFlowButton> buttons { get; set; }
    }
    /// <summary>
    /// One button of an order or payment message: its name and its parameters as a JSON text.
    /// </summary>
    public class NativeFlowButton
    {
        public string name { get; set; }
        public string buttonParamsJson { get; set; }
    }
    public class PollCreationMessageV3
    {
        public string name { get; set; }
        public List<PollOption> options { get; set; }
        public int selectableOptionsCount { get; set; }
        public ContextInfo contextInfo { get; set; }
    }
    public class PollOption
    {
        public string optionName { get; set; }
    }
    /// <summary>
    /// Has no members, so any fields under this key are dropped when read.
    /// </summary>
    public class SenderKeyDistributionMessage
    {
    }
    public class MessageContextInfo
    {
        public DeviceListMetadata deviceListMetadata { get; set; }
    }
    public class DeviceListMetadata
    {
        public string recipientKeyHash { get; set; }
    }
    /// <summary>
    /// The gateway's group record; data is null for a group it does not know.
    /// </summary>
    public class Group
    {
        public GroupData data { get; set; }
    }
    public class GroupData
    {
        public string subject { get; set; }
        public string desc { get; set; }
    }
}

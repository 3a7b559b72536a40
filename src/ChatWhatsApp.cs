using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog.Core;
using System.Net.Http;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Web;
using Websocket.Client;




namespace ChatWhatsApp
{
    public partial class WhatsApp
    {
    }
    /// <summary>
    /// Gateway session details: the token and the account user it belongs to.
    /// </summary>
    public class WaConnection
    {
        public string token { get; set; }
        public User user { get; set; }
        /// <summary>
        /// Declared dynamic, so any JSON shape deserializes here, a string or an object alike;
        /// callers must check the runtime type before use.
        /// </summary>
        public dynamic ppUrl { get; set; }
    }
    public class User
    {
        public string id { get; set; }
        public string name { get; set; }
    }


    /// <summary>
    /// Identifies a message and its sender. remoteJid is the chat, participant is the sender inside
    /// a group, and fromMe marks messages sent by this session.
    /// </summary>
    public class Key
    {
        public string remoteJid { get; set; }
        public bool fromMe { get; set; }
        public string id { get; set; }
        public string participant { get; set; }
    }



    

    /// <summary>
    /// Each member matches one JSON property name. Members absent from the payload stay null, so
    /// readers must null-check every attachment type before use.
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
        public NotMe_MessageContextInfo messageContextInfo { get; set; }
    }
    /// <summary>
    /// One incoming message. Both text and message.conversation can carry plain text, so callers
    /// may need to check both.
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
    public class ImageMessage
    {
        public string url { get; set; }
        public string mimetype { get; set; }
        public string caption { get; set; }
        public string fileSha256 { get; set; }
        /// <summary>
        /// Kept as a string rather than a number, so a length too big for int still deserializes
        /// instead of throwing.
        /// </summary>
        public string fileLength { get; set; }
        /// <summary>
        /// Non-nullable, so a payload without this field deserializes as 0; a 0 here does not mean
        /// the image is empty.
        /// </summary>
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
        /// <summary>
        /// Nullable, unlike height and width on images, so a missing thumbnail size stays null
        /// rather than becoming 0.
        /// </summary>
        public int? thumbnailHeight { get; set; }
        public int? thumbnailWidth { get; set; }
        public string caption { get; set; }
        public ContextInfo contextInfo { get; set; }

    }
    public class DocumentWithCaptionMessage
    {
        /// <summary>
        /// Holds a complete nested MessageContent, so a captioned document arrives one level
        /// deeper, at message.documentWithCaptionMessage.message.documentMessage, rather than at
        /// message.documentMessage.
        /// </summary>
        public MessageContent  message { get; set; }
    }
}

/*
 * Holds the data records the host, its plug-ins and the tests pass around, mostly as JSON on
 * RabbitMQ queues. An account describes one channel session, and a RabbitMsg wraps one queue
 * record. That record carries a Campaign in Data, a CampaignResult in Detail and a CampaignContact
 * in Contact. UploadFile and NoboxFile describe files, ListRabbit tracks a sent message until its
 * echo arrives, and Config and Tenant hold settings and credentials read at start.
 */
namespace ChatManagerShared
{
    /// <summary>
    /// One host account. The tests open a gateway session for each account whose Channel is 1,
    /// keyed by Id as a string, and hand incoming messages to the bot when BotActive is 1.
    /// </summary>
    public class Account
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int Channel { get; set; }
        public int BotActive { get; set; }
        public string BotName { get; set; }
    }

    /// <summary>
    /// One record on a RabbitMQ queue: the inbox records this plug-in publishes and the
    /// messages the host queues for sending.
    /// </summary>
    public class RabbitMsg
    {
        public long Id { get; set; }
        public long TenantId { get; set; }
        public string Secret { get; set; }
        /// <summary>
        /// The tests use "Send" for queued outgoing messages, "Contact" for incoming inbox records
        /// and "Account" for echoes and failures. For echoes and failures, Source is "Success" or
        /// "Failed".
        /// </summary>
        public string Cmd { get; set; }
        public string Source { get; set; }
        public string SenderId { get; set; }
        public string SenderName { get; set; }
        public string ToId { get; set; }
        public string ToName { get; set; }
        public Campaign Data { get; set; }
        /// <summary>
        /// In the tests, Detail.ProcessBy holds the account id. Detail.Note holds the agent id, or
        /// "0" for a message sent from the phone.
        /// </summary>
        public CampaignResult Detail { get; set; }
        public CampaignContact Contact { get; set; }
        public DateTime Created { get; set; }
    }

    public class Campaign
    {
        public enum Statuses { Queued }

        public long Id { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public int Status { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int ChannelId { get; set; }
        public string ChannelNm { get; set; }
        public string AccountIds { get; set; }
        public string ListIds { get; set; }
        public string Tags { get; set; }
        public string Subject { get; set; }
        public int ShortLink { get; set; }
        public int BodyType { get; set; }
        /// <summary>
        /// Data.BodyText of an inbox record starts with the message's key id, so the tests can find
        /// the record by that id.
        /// </summary>
        public string Body { get; set; }
        public string BodyText { get; set; }
        public string BodyHtml { get; set; }
        /// <summary>
        /// A JSON array of UploadFile entries. The tests send "[]" when there are no files.
        /// </summary>
        public string Attachment { get; set; }
        public string DataExcel { get; set; }
        public string DataLookupBy { get; set; }
        public string ColumnExcel { get; set; }
    }

    public class CampaignResult
    {
        public enum Statuses { Sending }

        public long Id { get; set; }
        public long CampaignId { get; set; }
        public long ContactId { get; set; }
        public string Subject { get; set; }
        public int BodyType { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// The tests expect 1 for a plain message and 11 for a reply to a quoted message, matching
        /// ChatM.ECampaignStatus.
        /// </summary>
        public int Status { get; set; }
        public string Tags { get; set; }
        public int IsRead { get; set; }
        public DateTime? ReadDate { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Sent { get; set; }
        public DateTime Up { get; set; }
        public long ProcessBy { get; set; }
        public string Note { get; set; }
    }

    /// <summary>A recipient of a broadcast.</summary>
    public class Broadcast
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string ExtId { get; set; }
        public string Username { get; set; }
        public string AccesHash { get; set; }
    }

    /// <summary>
    /// Adds no members, so it serializes exactly like Broadcast.
    /// </summary>
    public class CampaignContact : Broadcast
    {
    }

    public class IdNama
    {
        public string Id { get; set; }
        public string Nama { get; set; }

        /// <summary>
        /// Both values are stored as given, with no checks.
        /// </summary>
        public IdNama(string id, string nama)
        {
            Id = id;
            Nama = nama;
        }
    }

    /// <summary>A file to send: its public URL, caption and display name.</summary>
    public class NoboxFile
    {
        public string Filename { get; set; }
        public string Caption { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A file stored by the inbox web app, as a message's Attachment lists it.</summary>
    public class UploadFile
    {
        public string Filename { get; set; }
        public string OriginalName { get; set; }
    }

    /// <summary>
    /// A message queued for sending, kept until the gateway echoes it back (or refuses it), so
    /// the echo can be reported with its agent and message id.
    /// </summary>
    public class ListRabbit
    {
        public string IdTo { get; set; }
        public string IdFrom { get; set; }
        public string IdAgent { get; set; }
        /// <summary>
        /// The message id, matched against the echo so the echo can report it.
        /// </summary>
        public long IdPesan { get; set; }
        public string Pesan { get; set; }
        public bool dariCRM { get; set; }
    }

    public class Config
    {
        public string Rabbit_Host { get; set; }
        /// <summary>
        /// Suffixed with a dash to every queue name, so that several domains can share one broker.
        /// </summary>
        public string Rabbit_Domain { get; set; }
        /// <summary>
        /// Ends with a slash in use, since paths such as "file/" + Filename are appended to it
        /// directly.
        /// </summary>
        public string BaseUrl { get; set; }
        public string ObsalinWaUrl { get; set; }
        public string BotUrl { get; set; }
    }

    public class Tenant
    {
        public long TenantId { get; set; }
        public string Secret { get; set; }
    }
}

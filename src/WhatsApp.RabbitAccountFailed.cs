/*
 * Builds a notice that an account failed to send a message and publishes it as JSON to a RabbitMQ
 * queue named from Queue_Web and Cfg.Rabbit_Domain. The queue is declared with a message TTL
 * before publishing, then the notice is filled in: placeholder campaign data, a result carrying
 * the error text and original body, an empty contact, and sender details looked up from _lstUser.
 * The rest of the class holds shared static state: the connection dictionary keyed by account id,
 * the socket.io URL, the logger, the bot and inbox references, and an exit event.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Serilog;
using Websocket.Client;
using static ChatManagerShared.ChatM;
using System.Threading;
using Account = ChatManagerShared.Account;
using System.Net.Mail;

namespace ChatWhatsApp
{
    public partial class WhatsApp
    {
        public async Task RabbitAccountFailed(string to, string message, long accountId, bool tipeText, long msgId, string errorMsg)
        {
            // Both catch blocks log this marker, so an error message shows how far the method got.
            var step = 0;
            try
            {
                step = 4;
                Dictionary<string, Object> args = new Dictionary<string, Object>();
                args.Add("x-message-ttl", RabbitExpired);
                // Declaring the queue is idempotent when the arguments match an existing queue; if
                // they differ, the broker rejects the declare, the outer catch logs step 4, and
                // nothing is published.
                _channel.QueueDeclare(Queue_Web + "-" + Cfg.Rabbit_Domain, durable: true, exclusive: false, autoDelete: false, args);

                step = 5;
                RabbitMsg rx = new RabbitMsg();
                Campaign campaign = new Campaign();
                CampaignResult campaignResult = new CampaignResult();
                CampaignContact campaignContact = new CampaignContact();
                // A failure while filling the message is logged here, but the publish at step 99
                // still runs with whatever fields were already set.
                try
                {
                    if (_lstUser.ContainsKey(accountId.ToString()))
                    {
                        // Keeps only the part of the user id before the first colon, so "628123:5"
                        // becomes "628123". If the account is not in _lstUser, the sender fields
                        // keep their defaults.
                        rx.SenderId = _lstUser[accountId.ToString()].user.id.Split(':')[0];
                        rx.SenderName = _lstUser[accountId.ToString()].user.name;
                    }
                    step = 6;
                    //campaign
                    campaign.Id = msgId;
                    campaign.Name = null;
                    campaign.Desc = "";
                    campaign.Status = (int)Campaign.Statuses.Queued;
                    campaign.Start = DateTime.Now.ToUniversalTime();
                    campaign.End = DateTime.Now.ToUniversalTime();
                    campaign.ChannelId = 1;
                    campaign.ChannelNm = "WhatsApp";
                    campaign.AccountIds = "0";
                    campaign.ListIds = "0";
                    campaign.Tags = "";
                    campaign.Subject = "";
                    campaign.ShortLink = 0;
                    campaign.BodyType = 0;
                    campaign.Body = "";
                    campaign.BodyText = "";
                    campaign.BodyHtml = "";
                    campaign.Attachment = "[]";
                    campaign.DataExcel = null;
                    campaign.DataLookupBy = null;
                    campaign.ColumnExcel = "";

                    step = 7;
                    //campaignResult
                    campaignResult.Id = 0;
                    campaignResult.CampaignId = 0;
                    campaignResult.ContactId = 0;
                    // The error text travels in Subject, and the original message text or file
                    // reference goes in Body.
                    campaignResult.Subject = errorMsg;
                    // When tipeText is true the body type is Text; otherwise it is File.
                    campaignResult.BodyType = tipeText ? (int)BodyTypes.Text : (int)BodyTypes.File;
                    campaignResult.Body = message;
                    campaignResult.Status = (int)CampaignResult.Statuses.Sending;
                    campaignResult.Tags = "";
                    campaignResult.IsRead = 0;
                    campaignResult.ReadDate = null;
                    campaignResult.Created = DateTime.Now.ToUniversalTime();
                    campaignResult.Sent = null;
                    campaignResult.Up = DateTime.Now.ToUniversalTime();
                    campaignResult.ProcessBy = accountId;
                    campaignResult.Note = null;

                    step = 8;
                    campaignContact.Id = 0;
                    campaignContact.Name = null;
                    campaignContact.Phone = null;
                    campaignContact.Email = null;
                    campaignContact.ExtId = null;
                    campaignContact.Username = null;
                    campaignContact.AccesHash = null;

                    step = 9;
                    // Each notice gets a fresh id from the generator, even when the same msgId
                    // fails again.
                    rx.Id = IdGenerator2.NextId();
                    rx.TenantId = CurrentUser.TenantId;
                    rx.Secret = CurrentUser.Secret;
                    rx.Cmd = "Account";
                    rx.Source = "Failed";
                    rx.ToId = to;
                    rx.ToName = null;
                    rx.Data = campaign;
                    rx.Detail = campaignResult;
                    rx.Created = DateTime.Now.ToUniversalTime();
                    rx.Contact = campaignContact;
                }
                catch (Exception err)
                {
                    Logger.Error($"RabbitAccountFailed step {step} : {err.Message}", "Error");
                }

                step = 99;
                // The empty exchange name means the default exchange, which routes by queue name,
                // so the message lands in the queue declared above; no basic properties are
                // passed.
                _channel.BasicPublish("", Queue_Web + "-" + Cfg.Rabbit_Domain, null, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(rx)));
            }
            catch (Exception ex)
            {
                Logger.Error($"RabbitAccountFailed step {step} : {ex.Message}", "Error");
            }
        }

        public static Chatbot Bot = null;

        public static AxInbox Inbox = null;

        /// <summary>
        /// Starts unsignaled; threads waiting on it block until it is set.
        /// </summary>
        public static readonly ManualResetEvent ExitEvent = new ManualResetEvent(false);
        public int ToolId = 1;
        /// <summary>
        /// Matches only accounts whose channel equals ToolId, which is 1 by default.
        /// </summary>
        bool IsThisChannel(Account x) => x.Channel == ToolId;
        public static DateTime lastEmail = DateTime.Now;
        public static int emailCount = 0;
        public static Serilog.Core.Logger Logger = null;
        /// <summary>
        /// Fires every 2000 ms once enabled, but it is created disabled.
        /// </summary>
        private readonly System.Timers.Timer TimerAntrian = new System.Timers.Timer { Interval = 2000, Enabled = false };

        /// <summary>
        /// Uses Engine.IO protocol 4 over the websocket transport; the URL ends with "sid=", so a
        /// session id must be appended before connecting.
        /// </summary>
        public static string WsUrl = "ws://" + Cfg.ObsalinWaUrl + "/socket.io/?EIO=4&transport=websocket&sid=";

        /// <summary>
        /// Keyed by account id as a string, the same key RabbitAccountFailed uses to find sender
        /// details.
        /// </summary>
        public static Dictionary<string, WaConnection> _lstUser = new Dictionary<string, WaConnection>();
    }
}

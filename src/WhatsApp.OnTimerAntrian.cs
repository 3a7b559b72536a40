/*
 * Drains the shared in-memory message queue on a timer and sends each queued item out through this
 * WhatsApp channel. For each account on this channel it takes the items whose channel is ToolId
 * and whose processing account is that account, and removes each one under a lock before handling
 * it. It then routes the item by Source. Campaign items are handed to Outbox.AddMessage.
 * BotpressCloud items carry a webhook body that is turned into sendMessage calls according to its
 * type. Any other source is sent as text followed by its attachments. The Campaign route and the
 * other-source route also append log entries to ChatM.ListPsnRbtWa.
 */
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ChatWhatsApp
{
    public partial class WhatsApp
    {
        /// <summary>
        /// Runs on each TimerAntrian elapse. The timer is stopped first and restarted in the
        /// finally block, so it resumes even after a failure. An exception anywhere in the loops
        /// ends the rest of this pass and is only logged, and items removed from the queue but not
        /// yet sent are not put back.
        /// </summary>
        public async void OnTimerAntrian(object sender, System.Timers.ElapsedEventArgs args)
        {
            // step records the last stage reached, so the error log shows roughly where a pass
            // failed.
            int step = 0;
            try
            {
                step = 1;
                // Stopping before any work keeps another Elapsed event from starting a second pass
                // over the same queue while this one is suspended on sendMessage awaits.
                TimerAntrian.Stop();
                List<RabbitMsg> rmList = new List<RabbitMsg>();
                step = 2;
                // ToList takes a snapshot, so changes to ChatM.Accounts while this method is
                // suspended on an await don't break the enumeration.
                foreach (var akun in ChatM.Accounts.Where(x => x.Channel == ToolId).ToList())
                {
                    // Null entries are filtered out before Data is read. The ToList snapshot is
                    // what lets the Remove below change MsgQueues without invalidating this loop.
                    foreach(var thisRabbit in ChatM.MsgQueues.Where(x => x != null).Where(x => x.Data.ChannelId == this.ToolId && x.Detail.ProcessBy == akun.Id).ToList())
                    {
                        // The message is removed before it is sent. Every WhatsApp's timer drains
                        // the queue, so one that another pass already removed is skipped. A failed
                        // removal is only logged and sending goes on, so that message may be
                        // picked up again on the next pass.
                        try { lock (ChatM.MsgQueues) { if (!ChatM.MsgQueues.Remove(thisRabbit)) continue; } } catch (Exception) { Logger.Error($"OnTimerAntrian step {step} : Can't remove message queue"); }
                        // Data holds the message id, the attachment JSON and, for bot items, the
                        // raw webhook body. Detail holds the text body, the sending account
                        // (ProcessBy) and Note, which is used as the agent id.
                        step = 3; var msgQueue = thisRabbit.Data;
                        CampaignResult campaignResult = thisRabbit.Detail;

                        step = 5;
                        // Wrapped in lists because Outbox.AddMessage takes lists of recipients,
                        // bodies and attachments.
                        List<string> body = new List<string>() { campaignResult.Body };
                        List<IdNama> To = new List<IdNama>() { new IdNama(thisRabbit.ToId, thisRabbit.ToName) };
                        List<NoboxFile> attachments = new List<NoboxFile>();
                        // Stays empty unless the other-source route finds the coordinate separator
                        // in Body.
                        string mapLink = "";
                        step = 6; List<string> filePesan = new List<string>();
                        if (!string.IsNullOrEmpty(msgQueue.Attachment))
                        {
                            step = 7;
                            foreach (UploadFile f in JsonConvert.DeserializeObject<UploadFile[]>(msgQueue.Attachment))
                            {
                                attachments.Add(new NoboxFile()
                                {
                                    Filename = ChatM.Cfg.BaseUrl + "file/" + f.Filename,
                                    Caption = "",
                                    Name = (f.OriginalName != null && f.OriginalName != "") ? f.OriginalName : "[-|<=WhatsApp=>|-]",
                                });
                                // filePesan collects the same display names, in the same order as
                                // attachments.
                                filePesan.Add((f.OriginalName != null && f.OriginalName != "") ? f.OriginalName : "[-|<=WhatsApp=>|-]");
                            }
                        }
                        step = 8;
                        // Campaign route: the message is queued in Outbox rather than sent here.
                        // One log entry is added for the body and one for each attachment name,
                        // and all of them share IdPesan msgQueue.Id.
                        if (thisRabbit.Source == "Campaign")
                        {
                            Outbox.AddMessage(
                                To: To,
                                Body: body,
                                Attachments: attachments,
                                isAPI: false,
                                IdMessage: msgQueue.Id,
                                IdCampaign: campaignResult.Id,
                                IdAgent: campaignResult.ProcessBy);

                            // A null Note is logged as agent "0".
                            ChatM.ListPsnRbtWa.Add(new ListRabbit
                            {
                                IdTo = thisRabbit.ToId,
                                IdFrom = thisRabbit.Detail.ProcessBy.ToString(),
                                IdAgent = thisRabbit.Detail.Note == null ? "0" : thisRabbit.Detail.Note,
                                IdPesan = msgQueue.Id,
                                Pesan = campaignResult.Body,
                                dariCRM = thisRabbit.Source == "OutboxCRM"
                            });
                            if(filePesan.Count() > 0)
                            {
                                foreach (var pesan in filePesan)
                                {
                                    ChatM.ListPsnRbtWa.Add(new ListRabbit
                                    {
                                        IdTo = thisRabbit.ToId,
                                        IdFrom = thisRabbit.Detail.ProcessBy.ToString(),
                                        IdAgent = thisRabbit.Detail.Note == null ? "0" : thisRabbit.Detail.Note,
                                        IdPesan = msgQueue.Id,
                                        Pesan = pesan,
                                        dariCRM = thisRabbit.Source == "OutboxCRM"
                                    });
                                }
                            }
                        }
                        else if (thisRabbit.Source == "BotpressCloud")
                        {
                            // BotpressCloud route: Data.Body is parsed as a webhook, and only
                            // items with both an object and a payload are handled. A type not
                            // listed below reaches default and sends nothing.
                            ChatM.BotCloudWebhook d = JsonConvert.DeserializeObject<ChatM.BotCloudWebhook>(thisRabbit.Data.Body);
                            if (d != null && d.payload != null)
                            {
                                // Looks up the processing account so that its BotName can prefix
                                // text replies. For example, BotName "Bot" and text "Hi" send
                                // "Bot: Hi".
                                var a = ChatM.Accounts.Where(p => { return p.Id == campaignResult.ProcessBy; }).FirstOrDefault();
                                switch (d.type)
                                {
                                    case "text":
                                        if (d.payload.text != null)
                                        {
                                            await sendMessage(campaignResult.ProcessBy.ToString(), a.BotName + ": " + d.payload.text.ToString(), thisRabbit.ToId, "", "text");
                                        }
                                        break;
                                    case "image":
                                        if (d.payload.imageUrl != null)
                                        {
                                            await sendMessage(campaignResult.ProcessBy.ToString(), d.payload.imageUrl.ToString(), thisRabbit.ToId, "", "image");
                                        }
                                        break;
                                    case "audio":
                                        if (d.payload.audioUrl != null)
                                        {
                                            // The extension is the text after the last dot and is
                                            // passed as the message type. For example,
                                            // ".../voice.ogg" gives "ogg". A URL with no dot
                                            // yields the whole string.
                                            var fileName = d.payload.audioUrl.ToString().Split('.');
                                            var ext = fileName[fileName.Length - 1];
                                            await sendMessage(campaignResult.ProcessBy.ToString(), d.payload.audioUrl.ToString(), thisRabbit.ToId, "", ext);
                                        }
                                        break;
                                    case "video":
                                        if (d.payload.videoUrl != null)
                                        {
                                            await sendMessage(campaignResult.ProcessBy.ToString(), d.payload.videoUrl.ToString(), thisRabbit.ToId, "", "video");
                                        }
                                        break;
                                    case "file":
                                        if (d.payload.fileUrl != null && d.payload.title != null)
                                        {
                                            // For example, title "report.pdf" gives ext "pdf" and
                                            // a name of "report", which is the text before the
                                            // first ".pdf".
                                            string title = d.payload.title.ToString();
                                            var fileName = title.Split('.');
                                            var ext = fileName[fileName.Length - 1];
                                            await sendMessage(campaignResult.ProcessBy.ToString(), d.payload.fileUrl.ToString(), thisRabbit.ToId, "", ext, title.Split("." + ext)[0]);
                                        }
                                        break;
                                    case "carousel":
                                        if (d.payload.items != null)
                                        {
                                            // Each item becomes "- title\nsubtitle\nimageUrl\n",
                                            // and items are joined by an extra newline, so there
                                            // is a blank line between items. A null subtitle or
                                            // imageUrl leaves an empty line.
                                            string finalText = "";
                                            string itemText = "";
                                            foreach (dynamic i in d.payload.items)
                                            {
                                                itemText = "- " + i.title.ToString() + "\n" + i.subtitle?.ToString() + "\n" + i.imageUrl?.ToString() + "\n";
                                                finalText += (finalText == "" ? itemText : ("\n" + itemText));
                                            }
                                            if (finalText != "")
                                            {
                                                await sendMessage(campaignResult.ProcessBy.ToString(), a.BotName + ": \n" + finalText, thisRabbit.ToId, "", "text");
                                            }
                                        }
                                        break;
                                    case "card":
                                        if (d.payload.imageUrl != null)
                                        {
                                            await sendMessage(campaignResult.ProcessBy.ToString(), d.payload.imageUrl.ToString(), thisRabbit.ToId, "", "image");
                                        }
                                        break;
                                    case "location":
                                        if (d.payload.address != null && d.payload.latitude != null && d.payload.longitude != null)
                                        {
                                            // Latitude and longitude are formatted into a maps URL
                                            // at zoom 20. The address must be present but is not
                                            // included in the text.
                                            string addressMap = "https://maps.google.com/maps?q={0},{1}&z=20";
                                            string coordinat = string.Format(addressMap, d.payload.latitude.ToString(), d.payload.longitude.ToString());
                                            await sendMessage(campaignResult.ProcessBy.ToString(), a.BotName + ": " + coordinat, thisRabbit.ToId, "", "text");
                                        }
                                        break;
                                    case "choice":
                                        if (d.payload.options != null)
                                        {
                                            string finalText = "";
                                            string eachText = "";
                                            // Each option becomes "- label\n    ketik \"value\"".
                                            // For example, label "Yes" and value "1" give "- Yes\n
                                            // ketik \"1\"". Options are joined with a newline and
                                            // placed after payload.text.
                                            foreach (dynamic i in d.payload.options)
                                            {
                                                string itemText = "- " + i.label.ToString() + "\n";
                                                string value = "    ketik \"{0}\"";
                                                eachText = itemText + string.Format(value, i.value.ToString());
                                                finalText += (finalText == "" ? eachText : ("\n" + eachText));
                                            }
                                            if (finalText != "")
                                            {
                                                await sendMessage(campaignResult.ProcessBy.ToString(), a.BotName + ": " + d.payload.text.ToString() + "\n" + finalText, thisRabbit.ToId, "", "text");
                                            }
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                        else
                        {
                            if (campaignResult.Body.Contains("[-{=||=}-]"))
                            {
                                var textBody = campaignResult.Body.Split("[-{=||=}-]",StringSplitOptions.None);
                                if (textBody.Count() > 0)
                                {
                                    mapLink = $"https://maps.google.com/maps?q={textBody[0]},{textBody[1]}&z=21";
                                }
                            }
                            if (campaignResult.Body != "")
                            {
                                // When a map link was built, the logged Pesan is the link instead
                                // of the raw body, and the separator is appended to Note in
                                // IdAgent.
                                ChatM.ListPsnRbtWa.Add(new ListRabbit
                                {
                                    IdTo = thisRabbit.ToId,
                                    IdFrom = thisRabbit.Detail.ProcessBy.ToString(),
                                    IdAgent = thisRabbit.Detail.Note == null ? "0" : (mapLink != "" ? thisRabbit.Detail.Note+"[-{=||=}-]": thisRabbit.Detail.Note),
                                    IdPesan = msgQueue.Id,
                                    Pesan = campaignResult.Body == "" ? filePesan.FirstOrDefault() : (mapLink != "" ? mapLink : campaignResult.Body),
                                    dariCRM = thisRabbit.Source == "OutboxCRM"
                                });
                            }
                            if(filePesan.Count() > 0)
                            {
                                filePesan.Remove(filePesan.FirstOrDefault());
                            }
                            if (campaignResult.Body != "")
                            {
                                // The text is sent before any attachment, so the recipient sees
                                // the body first.
                                await sendMessage(campaignResult.ProcessBy.ToString(), (mapLink != "" ? mapLink : campaignResult.Body), thisRabbit.ToId, "", "text");
                            }
                            // Clearing Body also changes the CampaignResult object held in the
                            // queue item's Detail. From here on, the attachment block depends only
                            // on whether attachments exist.
                            campaignResult.Body = "";
                            if (attachments.Count() > 0 && campaignResult.Body == "")
                            {
                                // A single log entry with the marker string stands for the whole
                                // set of attachments, however many there are.
                                ChatM.ListPsnRbtWa.Add(new ListRabbit
                                {
                                    IdTo = thisRabbit.ToId,
                                    IdFrom = thisRabbit.Detail.ProcessBy.ToString(),
                                    IdAgent = thisRabbit.Detail.Note == null ? "0" : thisRabbit.Detail.Note,
                                    IdPesan = msgQueue.Id,
                                    Pesan = "[-|<=WhatsApp=>|-]",
                                    dariCRM = thisRabbit.Source == "OutboxCRM"
                                });
                                step = 13;
                                foreach (var attachment in attachments)
                                {
                                    // The type is taken from the URL's last extension, and the
                                    // match is case-sensitive. png, jpg and jpeg are sent as image
                                    // and mp4 as video. An upper-case "PNG" or any other extension
                                    // goes to default, where the extension itself is the type.
                                    var fileName = attachment.Filename.Split('.');
                                    if (fileName.Length > 0) 
                                    {
                                        var ext = fileName[fileName.Length - 1];
                                        switch (ext)
                                        {
                                            case "png":
                                            case "jpg":
                                            case "jpeg":
                                                await sendMessage(campaignResult.ProcessBy.ToString(), attachment.Filename, thisRabbit.ToId, attachment.Caption, "image");
                                                break;
                                            case "mp4":
                                                await sendMessage(campaignResult.ProcessBy.ToString(), attachment.Filename, thisRabbit.ToId, attachment.Caption,
                                                 "video", attachment.Name.Split("." + ext)[0]);
                                                break;
                                            default:
                                                // With no original name, the name sent is the URL
                                                // text before ".ext". For example,
                                                // ".../file/abc.pdf" gives ".../file/abc". Otherwise
                                                // the original name is passed unchanged.
                                                if (attachment.Name == "[-|<=WhatsApp=>|-]")
                                                {
                                                    await sendMessage(campaignResult.ProcessBy.ToString(), attachment.Filename, thisRabbit.ToId, attachment.Caption,
                                                        ext, attachment.Filename.Split("." + ext)[0]);
                                                }
                                                else
                                                {
                                                    await sendMessage(campaignResult.ProcessBy.ToString(), attachment.Filename, thisRabbit.ToId, attachment.Caption,
                                                    ext, attachment.Name);
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Logger.Error($"OnTimerAntrian step {step} : {e.Message}"); }
            finally { try { TimerAntrian.Stop(); } catch { } finally { TimerAntrian.Start(); } }
        }
    }
}

/*
 * Turns one incoming WhatsApp message into a "Contact" RabbitMsg and publishes it on the web
 * queue, using the channel and settings that Program.Load and Program.Connect put into ChatM. The
 * message is built in four parts: Data carries the caption, the message id (plus the quoted id for
 * replies) and a type-specific JSON in BodyHtml; Detail carries the body type, the text or
 * uploaded media descriptor, and the reply or delivered status; Contact carries the sender name;
 * LstQueue wraps them with tenant, sender and recipient. After filling, the message may be handed
 * to the bot inbox, then it is published. An error while filling is logged and publishing still
 * happens, while any other error is logged by the outer handler.
 */
using ChatManagerShared;
using Serilog;
using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Collections.Generic;
using RabbitMQ.Client;
using Task = System.Threading.Tasks.Task;

namespace ChatWhatsApp
{
    public partial class WhatsApp
    {


        /// <summary>
        /// tipeMsg picks which sub-message of message.message is read, and it must name the
        /// populated one, because most branches dereference that property without a null check. The
        /// account supplies the Id for the group lookup, ProcessBy and the _lstUser key, and its
        /// BotActive flag gates the bot handoff. Exceptions are logged and never reach the caller.
        /// </summary>
        public static async Task RabbitContact(WhatsappMessage message, Account account, string tipeMsg)
        {
            // Step is raised only at stage boundaries, and both catch blocks print it. A failure
            // inside the group lookup therefore logs as step 6, and a failure while declaring the
            // queue logs as step 0.
            int Step = 0;
            try
            {
                // x-message-ttl is the RabbitMQ per-queue message lifetime in milliseconds, taken
                // from the RabbitExpired setting. Messages not consumed within it are dropped by
                // the broker.
                var args = new Dictionary<string, object>();
                args.Add("x-message-ttl", ChatM.RabbitExpired);
                // The queue is declared on every call so it exists before the publish at step 99.
                // It is durable, non-exclusive and not auto-deleted. RabbitMQ refuses a
                // redeclaration whose arguments differ from those of the existing queue, so
                // changing RabbitExpired against an existing queue makes this throw into the outer
                // catch, and nothing is published.
                ChatM._channel.QueueDeclare(ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, true, false, false, args);

                Step = 5;
                // The four objects are created before the inner try so the publish after it still
                // has a LstQueue when filling fails halfway. Fields not reached keep whatever
                // defaults their types give them.
                RabbitMsg LstQueue = new RabbitMsg();
                Campaign Data = new Campaign();
                CampaignResult Detail = new CampaignResult();
                CampaignContact Contact = new CampaignContact();
                bool isReply = false;
                var grp = new Group();
                // Errors in this block are logged with the current Step, and control then falls
                // through to the bot handoff and the publish.
                try
                {
                    Step = 6;
                    Data.Id = 0;
                    Data.Name = null;

                    // A participant on the message key marks a group message, and only group
                    // messages get a Desc.
                    bool isGroup = message.key.participant != null;
                    if (isGroup)
                    {
                        var groupId = account.Id;
                        // The lookup is keyed by the account's Id as a string together with
                        // message.id. A null result leaves grp as the Group created above.
                        var groupMeta = await GetGrup(groupId.ToString(), message.id);
                        if(groupMeta != null)
                        {
                            grp = JsonConvert.DeserializeObject<Group>(groupMeta);
                            if(grp.data != null)
                            {
                                Data.Desc = "grup[-|<=GrupWA=>|-]" + JsonConvert.SerializeObject(new Dictionary<string, Object>
                                {
                                    {"Author", message.key.participant.Split('@')[0]},
                                    {"Desc", grp.data.desc},
                                });
                            }
                            
                        }
                    }
                    else
                    {
                        Data.Desc = null;
                    }

                    Data.Status = 0;
                    // Start and End are the same UTC moment, since an incoming message has no
                    // campaign window.
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    // ChannelId 1 matches the Channel == 1 filter that Program.StartAccounts uses
                    // to pick the WhatsApp accounts.
                    Data.ChannelId = 1;
                    Data.ChannelNm = "WhatsApp";
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    // Only image, video and document-with-caption messages put their caption in
                    // Data.Body. Every other type, plain text included, gets "" here and keeps its
                    // text in Detail.Body. A missing caption stays null.
                    Data.Body = (tipeMsg == "documentWithCaptionMessage") ? message.message.documentWithCaptionMessage.message.documentMessage.caption : (tipeMsg == "imageMessage") ? message.message.imageMessage.caption : (tipeMsg == "videoMessage") ? message.message.videoMessage.caption : "";
                    // The inbox reads these body types. Text and any unlisted type fall back to
                    // ACText. The interactive branch below can reset this to ACText.
                    Detail.BodyType = (tipeMsg == "audioMessage") ? (int)ChatM.EBodyType.ACAudio : (tipeMsg == "imageMessage") ? (int)ChatM.EBodyType.ACPhoto : 
                        (tipeMsg == "videoMessage") ? (int)ChatM.EBodyType.ACVideo : (tipeMsg == "documentMessage" || tipeMsg == "documentWithCaptionMessage") ? (int)ChatM.EBodyType.ACDocument :
                        (tipeMsg == "stickerMessage") ? (int)ChatM.EBodyType.ACSticker : (tipeMsg == "locationMessage") ? (int)ChatM.EBodyType.ACLocation : (tipeMsg == "orderMessage") ? (int)ChatM.EBodyType.ACOrder : (tipeMsg == "productMessage") ? (int)ChatM.EBodyType.ACProduct :
                        (tipeMsg == "contactMessage") ? (int)ChatM.EBodyType.ACContact : (tipeMsg == "contactsArrayMessage") ? (int)ChatM.EBodyType.ACContactArray : (tipeMsg == "interactiveMessage") ? (int)ChatM.EBodyType.ACInteractive : (tipeMsg == "pollCreationMessageV3") ? (int)ChatM.EBodyType.ACPolling : (int)ChatM.EBodyType.ACText;
                    // BodyText starts as the message's own key id, and the switch below appends
                    // the quoted message's id when the message is a reply.
                    Data.BodyText = message.key.id;
                    // Each case sets isReply only when the sub-message has a contextInfo with a
                    // QuotedMessage. Key id "A1" quoting stanza "B2" gives
                    // "A1[-|<=IdAlias=>|-]B2".
                    switch (tipeMsg)
                    {
                        case "extendedTextMessage":
                            if (message.message.extendedTextMessage.contextInfo != null && message.message.extendedTextMessage.contextInfo.QuotedMessage != null)
                            {
                                isReply = true;
                                Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + message.message.extendedTextMessage.contextInfo.StanzaId;
                            }
                            break;
                        case "imageMessage":
                            if (message.message.imageMessage.contextInfo != null && message.message.imageMessage.contextInfo.QuotedMessage != null)
                            {
                                isReply = true;
                                Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + message.message.imageMessage.contextInfo.StanzaId;
                            }
                            break;
                        case "videoMessage":
                            if (message.message.videoMessage.contextInfo != null && message.message.videoMessage.contextInfo.QuotedMessage != null)
                            {
                                isReply = true;
                                Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + message.message.videoMessage.contextInfo.StanzaId;
                            }
                            break;
                        case "documentMessage":
                            if (message.message.documentMessage.contextInfo != null && message.message.documentMessage.contextInfo.QuotedMessage != null)
                            {
                                isReply = true;
                                Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + message.message.documentMessage.contextInfo.StanzaId;
                            }
                            break;
                        case "documentWithCaptionMessage":
                            // Here the document and its contextInfo sit one level deeper, inside
                            // the wrapper's own message.
                            if (message.message.documentWithCaptionMessage.message.documentMessage.contextInfo != null && message.message.documentWithCaptionMessage.message.documentMessage.contextInfo.QuotedMessage != null)
                            {
                                isReply = true;
                                Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + message.message.documentWithCaptionMessage.message.documentMessage.contextInfo.StanzaId;
                            }
                            break;
                        case "stickerMessage":
                            if (message.message.stickerMessage.contextInfo != null && message.message.stickerMessage.contextInfo.QuotedMessage != null)
                            {
                                isReply = true;
                                Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + message.message.stickerMessage.contextInfo.StanzaId;
                            }
                            break;
                        case "contactMessage":
                            if (message.message.contactMessage.contextInfo != null && message.message.contactMessage.contextInfo.QuotedMessage != null)
                            {
                                isReply = true;
                                Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + message.message.contactMessage.contextInfo.StanzaId;
                            }
                            break;
                        case "contactsArrayMessage":
                            if (message.message.contactsArrayMessage.contextInfo != null && message.message.contactsArrayMessage.contextInfo.QuotedMessage != null)
                            {
                                isReply = true;
                                Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + message.message.contactsArrayMessage.contextInfo.StanzaId;
                            }
                            break;
                        case "audioMessage":
                            if (message.message.audioMessage.contextInfo != null && message.message.audioMessage.contextInfo.QuotedMessage != null)
                            {
                                isReply = true;
                                Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + message.message.audioMessage.contextInfo.StanzaId;
                            }
                            break;
                        case "locationMessage":
                            if (message.message.locationMessage.contextInfo != null && message.message.locationMessage.contextInfo.QuotedMessage != null)
                            {
                                isReply = true;
                                Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + message.message.locationMessage.contextInfo.StanzaId;
                            }
                            break;
                        case "productMessage":
                            if (message.message.productMessage.contextInfo != null && message.message.productMessage.contextInfo.QuotedMessage != null)
                            {
                                isReply = true;
                                Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + message.message.productMessage.contextInfo.StanzaId;
                            }
                            break;
                        case "orderMessage":
                            if (message.message.orderMessage.contextInfo != null && message.message.orderMessage.contextInfo.QuotedMessage != null)
                            {
                                isReply = true;
                                Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + message.message.orderMessage.contextInfo.StanzaId;
                            }
                            break;
                        case "interactiveMessage":
                            if (message.message.interactiveMessage.contextInfo != null && message.message.interactiveMessage.contextInfo.QuotedMessage != null)
                            {
                                isReply = true;
                                Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + message.message.interactiveMessage.contextInfo.StanzaId;
                            }
                            break;
                        case "pollCreationMessageV3":
                            if (message.message.pollCreationMessageV3.contextInfo != null && message.message.pollCreationMessageV3.contextInfo.QuotedMessage != null)
                            {
                                isReply = true;
                                Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + message.message.pollCreationMessageV3.contextInfo.StanzaId;
                            }
                            break;
                        // "conversation" and any unlisted type land here, so they are never marked
                        // as replies and each one writes a debug line. The log shows
                        // message.messageType, which is not necessarily the same as tipeMsg.
                        default:
                            Logger.Debug($"RabbitContact Step {Step} : Unexpected message type: {message.messageType}");
                            break;
                    }
                    // "" is the default. Only location, order, product, contact, contacts array,
                    // interactive and poll messages replace it with their own content.
                    Data.BodyHtml = "";
                    if (tipeMsg=="locationMessage")
                    {
                        if (message.message.locationMessage == null)
                        {
                            Data.BodyHtml = null;
                        }
                        else
                        {
                            Dictionary<string, Object> MsgLokasi = new Dictionary<string, Object>();
                            MsgLokasi.Add("lat", message.message.locationMessage.degreesLatitude);
                            MsgLokasi.Add("lng", message.message.locationMessage.degreesLongitude);
                            // loc is "name - address". A missing address gives "name - ", and a
                            // null name gives " - address".
                            MsgLokasi.Add("loc", message.message.locationMessage.name + " - " + (message.message.locationMessage.address != null ? message.message.locationMessage.address : ""));
                            // The thumbnail is uploaded through ApiHelper with the message key id
                            // passed along. With no thumbnail, "file" is null.
                            MsgLokasi.Add("file", message.message.locationMessage.jpegThumbnail != null ? await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", "image/jpeg", message.message.locationMessage.jpegThumbnail, message.key.id, true) : null);
                            Data.BodyHtml = JsonConvert.SerializeObject(MsgLokasi);
                        }
                        
                    }
                    else if(tipeMsg == "orderMessage")
                    {
                        Dictionary<String, Object> MsgOrder = new Dictionary<string, Object>();
                        // A missing thumbnail is sent as "", and the helper's result is then
                        // tested against "" to choose between the upload and the placeholder.
                        string foto = await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", "image/jpeg", message.message.orderMessage.thumbnail != null ? message.message.orderMessage.thumbnail : "", "", true);
                        if(foto != "")
                        {
                            MsgOrder.Add("foto", foto);
                        }
                        else
                        {
                            // foto is itself JSON text, so under "foto" the BodyHtml holds a
                            // string containing JSON, in the same form as a successful upload
                            // result.
                            foto = JsonConvert.SerializeObject(new Dictionary<string, object> 
                            { { "Filename", "https://id.obsalin.ai/Inbox/img/image-not-found.jpg" }, { "OriginalName", "" }, { "FileSize", "" } });
                            MsgOrder.Add("foto", foto);
                        }
                        // totalAmount1000 is the amount times 1000, so "150000000" becomes 150000.
                        // double.Parse follows the current culture and throws on null or
                        // non-numeric text, which ends filling at step 6.
                        double totalHarga = double.Parse(message.message.orderMessage.totalAmount1000);
                        totalHarga /= 1000;
                        MsgOrder.Add("harga", totalHarga);
                        MsgOrder.Add("uang", message.message.orderMessage.totalCurrencyCode);
                        MsgOrder.Add("jumlah", message.message.orderMessage.itemCount);
                        MsgOrder.Add("nama", message.message.orderMessage.orderTitle);
                        Data.BodyHtml = JsonConvert.SerializeObject(MsgOrder);
                    }
                    else if (tipeMsg == "productMessage")
                    {
                        ChatM.Produk TDetail = new ChatM.Produk();
                        var mimeType = message.message.productMessage.product.productImage.mimetype;
                        var fileBase64 = message.message.productMessage.product.productImage.jpegThumbnail;
                        // FromBase64String throws a FormatException on malformed Base64, so a bad
                        // thumbnail stops filling before the upload call.
                        var fileBytes = Convert.FromBase64String(fileBase64);
                        // The upload result is parsed as JSON, and its Filename is joined to
                        // Cfg.BaseUrl with "upload/" and no other separator. BaseUrl "X/" and
                        // Filename "a.jpg" give "X/upload/a.jpg", so BaseUrl needs its trailing
                        // slash.
                        dynamic Json = JsonConvert.DeserializeObject<dynamic>(await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", mimeType, fileBase64, "", true));
                        // priceAmount1000 "25000000" gives 25000. Price is stored through
                        // ToString, so the current culture decides the decimal separator for
                        // fractional prices.
                        var hargaProduk = double.Parse(message.message.productMessage.product.priceAmount1000);
                        hargaProduk /= 1000;
                        TDetail = new ChatM.Produk()
                        {
                            Id = message.message.productMessage.product.productId,
                            Name = message.message.productMessage.product.title,
                            Image = string.Format("{0}upload/{1}", ChatM.Cfg.BaseUrl, Json.Filename),
                            Url = null,
                            Price = hargaProduk.ToString(),
                            Stock = null,
                            Notes = (message.message.productMessage.product.description != null) ? message.message.productMessage.product.description : "-"
                        };
                        Data.BodyHtml = JsonConvert.SerializeObject(TDetail);
                    }
                    else if (tipeMsg == "contactMessage")
                    {
                        // The contact card is passed on as raw vCard text.
                        Data.BodyHtml = message.message.contactMessage.vcard;
                    }
                    else if (tipeMsg == "contactsArrayMessage")
                    {
                        var listVcard = message.message.contactsArrayMessage.contacts.Select(x => x.vcard);
                        // BodyHtml becomes a JSON array of vCards, then a separator, then the
                        // first contact's display name. An empty contacts list throws at [0].
                        Data.BodyHtml = JsonConvert.SerializeObject(listVcard) + "[-<=|[]|=>-]" + message.message.contactsArrayMessage.contacts[0].displayName;
                    }
                    else if (tipeMsg == "interactiveMessage")
                    {
                        Dictionary<string, Object> MsgInteract = new Dictionary<string, Object>();
                        // Only the first button is read. Its name chooses the branch below, and
                        // its parameters JSON supplies every value.
                        var paramsJson = message.message.interactiveMessage.nativeFlowMessage.buttons[0].buttonParamsJson;
                        dynamic JDetail = JsonConvert.DeserializeObject<dynamic>(paramsJson);
                        // Currency and reference id are added for every button name, and for three
                        // of the branches they are the whole map.
                        MsgInteract.Add("mata_uang", JDetail.currency);
                        MsgInteract.Add("id_pesanan", JDetail.reference_id);
                        
                        if (message.message.interactiveMessage.nativeFlowMessage.buttons[0].name == "review_and_pay")
                        {
                            // The header thumbnail goes through the same upload-or-placeholder
                            // step as the order message.
                            var fotoUpload = await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", "image/jpeg", message.message.interactiveMessage.header.jpegThumbnail != null ? message.message.interactiveMessage.header.jpegThumbnail : "", "", true);
                            if(fotoUpload != "")
                            {
                                MsgInteract.Add("foto", fotoUpload);
                            }
                            else
                            {
                                fotoUpload = JsonConvert.SerializeObject(new Dictionary<string, object> 
                                { { "Filename", "https://id.obsalin.ai/Inbox/img/image-not-found.jpg" }, { "OriginalName", "" }, { "FileSize", "" } });
                                MsgInteract.Add("foto", fotoUpload);
                            }
                            JObject orderDetail = JDetail.order;
                            if (orderDetail.ContainsKey("discount"))
                            {
                                // Each money field is value divided by offset, so value 5000 with
                                // offset 100 gives 50. When a key is absent, no entry is added. An
                                // offset of 0 yields Infinity or NaN rather than an exception,
                                // because the division is done in double.
                                var orderData = (double)JDetail.order.discount.value / (double)JDetail.order.discount.offset;
                                MsgInteract.Add("diskon", orderData);
                            }
                            if (orderDetail.ContainsKey("shipping"))
                            {
                                var orderData = (double)JDetail.order.shipping.value / (double)JDetail.order.shipping.offset;
                                MsgInteract.Add("ongkir", orderData);
                            }
                            if (orderDetail.ContainsKey("tax"))
                            {
                                var orderData = (double)JDetail.order.tax.value / (double)JDetail.order.tax.offset;
                                MsgInteract.Add("pajak", orderData);
                            }
                            List<Dictionary<string, Object>> lstProduk = new List<Dictionary<string, object>>();
                            string namaProduk = null;
                            var totalProduk = 0;
                            // For items A (quantity 2) and B (quantity 1), jumlah_produk is 3 and
                            // nama_produk is "A, B". Each entry's harga is amount.value /
                            // amount.offset, exactly as the item gives it.
                            foreach (var item in JDetail.order.items)
                            {
                                var qty = (int)item.quantity;
                                totalProduk += qty;
                                var hrg = (double)item.amount.value / (double)item.amount.offset;
                                namaProduk = (namaProduk != null) ? namaProduk + ", " + item.name : item.name;
                                Dictionary<string, Object> temporary = new Dictionary<string, object>();
                                temporary.Add("Nama", item.name);
                                temporary.Add("Jumlah", item.quantity);
                                temporary.Add("harga", hrg);
                                lstProduk.Add(temporary);
                            }
                            // items is stored as JSON text, so it arrives as a string inside the
                            // BodyHtml JSON.
                            MsgInteract.Add("items", JsonConvert.SerializeObject(lstProduk));
                            MsgInteract.Add("nama_produk", namaProduk);
                            MsgInteract.Add("jumlah_produk", totalProduk);
                            MsgInteract.Add("status_order", JDetail.order.status);
                            // The order total is taken from total_amount, not summed from the
                            // items, so it can differ from the item prices.
                            var orderValue = (double)JDetail.total_amount.value / (double)JDetail.total_amount.offset;
                            MsgInteract.Add("total_harga", orderValue);
                        }
                        else if (message.message.interactiveMessage.nativeFlowMessage.buttons[0].name == "review_order")
                        {
                            string bodyData = JDetail.order.status;
                            // Underscores are turned into spaces, so "preparing_to_ship" becomes
                            // "preparing to ship" and can match the StartsWith checks below. The
                            // order status is written back into JDetail, which serves only to
                            // build Detail.Body.
                            JDetail.order.status = (bodyData.Contains("_")) ? bodyData.Replace("_", " ") : JDetail.order.status;
                            // Status updates are shown as plain text, which overrides
                            // ACInteractive.
                            Detail.BodyType = (int)ChatM.EBodyType.ACText;
                            Detail.Body = (message.message.interactiveMessage.body == null) ? "Status: " + JDetail.order.status : "Status: " + JDetail.order.status + "\n" + message.message.interactiveMessage.body.text;
                            Logger.Debug("From : " + message.id.Split('@')[0] + " - " + Detail.Body);
                            // The status line alone decides which localization key replaces it.
                            // Any body text after the newline is kept. An unmatched status stays
                            // as the literal "Status: ..." text.
                            if (Detail.Body.StartsWith("Status: preparing to ship"))
                            {
                                Detail.Body = Detail.Body.Replace("Status: preparing to ship", "Site.Inbox.StatusPreparing");
                            }
                            else if (Detail.Body.StartsWith("Status: payment requested"))
                            {
                                Detail.Body = Detail.Body.Replace("Status: payment requested", "Site.Inbox.StatusPayRequest");
                            }
                            else if (Detail.Body.StartsWith("Status: shipped"))
                            {
                                Detail.Body = Detail.Body.Replace("Status: shipped", "Site.Inbox.StatusShipped");
                            }
                            else if (Detail.Body.StartsWith("Status: delivered"))
                            {
                                Detail.Body = Detail.Body.Replace("Status: delivered", "Site.Inbox.StatusDelivered");
                            }
                            else if (Detail.Body.StartsWith("Status: canceled"))
                            {
                                Detail.Body = Detail.Body.Replace("Status: canceled", "Site.Inbox.StatusCanceled");
                            }
                        }
                        else if (message.message.interactiveMessage.nativeFlowMessage.buttons[0].name == "payment_status")
                        {
                            // "captured" is reported as "paid", so it maps to
                            // Site.Inbox.PaymentPaid below.
                            JDetail.payment_status = (JDetail.payment_status == "captured") ? "paid" : JDetail.payment_status;
                            Detail.BodyType = (int)ChatM.EBodyType.ACText;
                            Detail.Body = (message.message.interactiveMessage.body == null) ? "Payment: " + JDetail.payment_status : "Payment: " + JDetail.payment_status + "\n" + message.message.interactiveMessage.body.text;
                            Logger.Debug("From : " + message.id.Split('@')[0] + " - " + Detail.Body);
                            // Only paid and pending become localization keys. Any other payment
                            // status stays as literal "Payment: ..." text, and the body text after
                            // the newline is kept in every case.
                            if (Detail.Body.StartsWith("Payment: paid"))
                            {
                                Detail.Body = Detail.Body.Replace("Payment: paid", "Site.Inbox.PaymentPaid");
                            }
                            else if (Detail.Body.StartsWith("Payment: pending"))
                            {
                                Detail.Body = Detail.Body.Replace("Payment: pending", "Site.Inbox.PaymentPending");
                            }
                        }
                        else if (message.message.interactiveMessage.nativeFlowMessage.buttons[0].name == "payment_method")
                        {
                            Detail.BodyType = (int)ChatM.EBodyType.ACText;
                            // The whole body is replaced by the key, so any body text on the
                            // message is dropped.
                            Detail.Body = "Site.Inbox.OrderConfirm";
                            Logger.Debug("From : " + message.id.Split('@')[0] + " - Order confirmed");
                        }
                        // For the review_order, payment_status and payment_method buttons, the map
                        // holds only currency and reference id. Other button names produce the
                        // same two-key map with the body type left at ACInteractive.
                        Data.BodyHtml = JsonConvert.SerializeObject(MsgInteract);
                    }
                    else if (tipeMsg == "pollCreationMessageV3")
                    {
                        Dictionary<string, Object> MsgPolling = new Dictionary<string, Object>();
                        // The options are serialized in whatever shape the message model gives
                        // them, alongside the poll name and how many options may be chosen.
                        MsgPolling.Add("poll_name", message.message.pollCreationMessageV3.name);
                        MsgPolling.Add("poll_options", message.message.pollCreationMessageV3.options);
                        MsgPolling.Add("poll_selectable_options_count", message.message.pollCreationMessageV3.selectableOptionsCount);
                        Data.BodyHtml = JsonConvert.SerializeObject(MsgPolling);
                    }
                    // These campaign fields have no meaning for a single received message and are
                    // given fixed empty values.
                    Data.Attachment = "[]";
                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";

                    Step = 7;
                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    Detail.Subject = "";
                    // Only these six types carry a downloadable file, and for them Detail.Body
                    // becomes a file descriptor JSON. A null from DownloadMedia means nothing was
                    // fetched.
                    if (tipeMsg == "imageMessage" || tipeMsg == "videoMessage" || tipeMsg == "documentMessage" || tipeMsg == "audioMessage" || tipeMsg == "documentWithCaptionMessage" || tipeMsg == "stickerMessage")
                    {
                        var fileAttach = await DownloadMedia(message);
                        if (fileAttach != null)
                        {
                            if (tipeMsg == "documentMessage")
                            {
                                // The descriptor is parsed so its OriginalName can be overwritten
                                // with the file name from the message. If parsing yields null,
                                // Detail.Body stays unset.
                                dynamic arfile = JsonConvert.DeserializeObject<dynamic>(fileAttach);
                                if (arfile != null)
                                {
                                    arfile.OriginalName = message.message.documentMessage.fileName;
                                    Detail.Body = JsonConvert.SerializeObject(arfile);
                                }
                            }
                            else if (tipeMsg == "documentWithCaptionMessage")
                            {
                                dynamic arfile = JsonConvert.DeserializeObject<dynamic>(fileAttach);
                                if (arfile != null)
                                {
                                    arfile.OriginalName = message.message.documentWithCaptionMessage.message.documentMessage.fileName;
                                    Detail.Body = JsonConvert.SerializeObject(arfile);
                                }
                            }
                            else
                            {
                                // Image, video, audio and sticker descriptors are stored exactly
                                // as DownloadMedia returned them.
                                Detail.Body = fileAttach;
                            }
                            
                        }
                        else if (tipeMsg == "stickerMessage")
                        {
                            // A failed sticker download gets its own placeholder image, with empty
                            // name and size.
                            var tempData = new Dictionary<string, Object>();
                            tempData.Add("Filename", "https://id.obsalin.ai/Inbox/img/sticker-not-support.png");
                            tempData.Add("OriginalName", "");
                            tempData.Add("FileSize", "");
                            Detail.Body = JsonConvert.SerializeObject(tempData);
                        }
                        else
                        {
                            // Other failed downloads get a generic placeholder labelled "File Not
                            // Support" with size "0 KB".
                            var tempData = new Dictionary<string, Object>();
                            tempData.Add("Filename", "https://id.obsalin.ai/Inbox/img/image-not-found.jpg");
                            tempData.Add("OriginalName", "File Not Support");
                            tempData.Add("FileSize", "0 KB");
                            Detail.Body = JsonConvert.SerializeObject(tempData);
                        }
                    }

                    // Text types set Detail.Body here. Location, order, product, contact, poll and
                    // the remaining interactive cases never set Detail.Body and keep their content
                    // only in Data.BodyHtml.
                    if (tipeMsg == "extendedTextMessage")
                    {
                        Detail.Body = message.message.extendedTextMessage.text;
                    }
                    else if (tipeMsg == "conversation")
                    {
                        Detail.Body = message.message.conversation;
                    }
                    // ACReply marks a reply and ACDelivered a normal incoming message. The consumer
                    // relies on these two codes.
                    Detail.Status = isReply ? (int)ChatM.ECampaignStatus.ACReply : (int)ChatM.ECampaignStatus.ACDelivered;
                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    // Created and Up are both the receive time in UTC, and Sent stays null because
                    // nothing was sent.
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    // ProcessBy records which account received the message.
                    Detail.ProcessBy = account.Id;
                    Detail.Note = "0";

                    Step = 8;
                    Contact.Id = 0;
                    // The sender's display name is used here, and for groups it is replaced by the
                    // group subject further down.
                    Contact.Name = message.pushName;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;

                    Step = 9;
                    // Every published message gets a fresh id from IdGenerator2.NextId.
                    LstQueue.Id = IdGenerator2.NextId();
                    // The tenant id and secret come from ChatM.CurrentUser, which Program.Load
                    // reads from the "CurrentUser" setting.
                    LstQueue.TenantId = ChatM.CurrentUser.TenantId;
                    LstQueue.Secret = ChatM.CurrentUser.Secret;
                    LstQueue.Cmd = "Contact";
                    LstQueue.Source = "InboxCRM";
                    LstQueue.SenderId = message.id.Split('@')[0];
                    LstQueue.SenderName = message.pushName;
                    // When messageContextInfo is present, its deviceListMetadata is dereferenced
                    // without a check, and a missing one throws here.
                    LstQueue.ToId = (message.message.messageContextInfo != null) ? message.message.messageContextInfo.deviceListMetadata.recipientKeyHash : message.token;
                    LstQueue.ToName = "";
                    if (_lstUser.ContainsKey(account.Id.ToString()))
                    {
                        LstQueue.ToId = _lstUser[account.Id.ToString()].user.id.Split(':')[0];
                        LstQueue.ToName = _lstUser[account.Id.ToString()].user.name;
                    }                    
                    // Data and Detail are attached only at this point. An exception earlier in the
                    // block leaves them, and Contact, off the published LstQueue.
                    LstQueue.Data = Data;
                    LstQueue.Detail = Detail;

                    // For groups, both the sender name and the contact name become the group
                    // subject, so the person who wrote the message appears only as Author in
                    // Data.Desc.
                    if (isGroup && grp.data != null)
                    {
                        LstQueue.SenderName = grp.data.subject;
                        Contact.Name = grp.data.subject;
                    }
                    LstQueue.Created = DateTime.Now.ToUniversalTime();
                    LstQueue.Contact = Contact;
                }
                catch (Exception ex)
                {
                    Logger.Error($"RabbitContact step {Step} : {ex.Message}");
                }
                // The bot handoff runs even when filling failed above, and in that case
                // LstQueue.SenderId may still be unset.
                Step = 98;
                if (Bot != null && account.BotActive == 1)
                {
                    // Detail.Body is preferred, and types that fill only Data.BodyHtml fall back
                    // to it. The kind is always "text", even when the body is a media descriptor
                    // or a JSON map.
                    Inbox.AddMessage(LstQueue.SenderId, LstQueue.SenderName, ((Detail.Body!=null && Detail.Body!="") ? Detail.Body : Data.BodyHtml),"text");
                }
                Step = 99;
                // The default exchange routes by queue name, so this lands in the queue declared
                // at step 0. With no basic properties set, the queue's TTL argument is the only
                // expiry.
                ChatM._channel.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(LstQueue)));
            }
            catch (Exception ex)
            {
                // Failures in the queue declaration, the bot handoff or the publish end up here.
                // They are logged with the last Step reached and are not rethrown.
                Logger.Error($"RabbitContact step {Step} : {ex.Message}");
            }
        }
    }
}

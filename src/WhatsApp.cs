/*
 * Turns one incoming WhatsApp message for an account into a queue message and publishes it to a
 * RabbitMQ queue. RabbitAccount declares the queue, then fills three records. Data holds
 * message-level fields such as caption, ids and the rich-type JSON in BodyHtml. Detail holds the
 * body type, body and reply status, and Contact holds the conversation partner. It wraps them in a
 * RabbitMsg and publishes it as UTF-8 JSON. It reads shared state from _lstUser and ChatM
 * (channel, config, current user) and awaits GetGrup, DownloadMedia and ApiHelper uploads along
 * the way. When dariCRM is set, most media and contact bodies are left unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ChatManagerShared;
using RabbitMQ.Client;
using Serilog;

namespace ChatWhatsApp
{
    public partial class WhatsApp
    {
        /// <summary>
        /// tipeMsg picks how the message is read and must name the field of message.message that is
        /// filled, since each branch dereferences that field directly. AgentId may carry the
        /// "[-{=||=}-]" marker, which is stripped into Detail.Note. msgId becomes Data.Id. Any
        /// exception is logged with the current Step, and nothing is published when building fails.
        /// </summary>
        public async static Task RabbitAccount(WhatsappMessage message, ChatManagerShared.Account account, string tipeMsg, string AgentId = "0", long msgId = 0, bool dariCRM = false)
        {
            // Step is raised as work moves on, so both error logs show how far the method got
            // before an exception.
            int Step = 0; 
            try
            {
                Step = 4;
                // The queue carries an x-message-ttl argument taken from ChatM.RabbitExpired.
                // RabbitMQ rejects a redeclare whose arguments differ from the existing queue's,
                // so this value has to match wherever else the same queue is declared.
                Dictionary<string, object> DQueue = new Dictionary<string, object>();
                DQueue.Add("x-message-ttl", ChatM.RabbitExpired);
                // The queue is declared durable, non-exclusive and not auto-deleted before
                // publishing. The publish at the end uses the default exchange, which routes by
                // queue name, so the routing key there must stay equal to this name.
                ChatM._channel.QueueDeclare(ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, true, false, false, DQueue);
                Step = 5;
                // LstQueue is the envelope that is serialized and published. Data, Detail and
                // Contact are attached to it once they are filled.
                RabbitMsg LstQueue = new RabbitMsg();
                ChatManagerShared.Campaign Data = new ChatManagerShared.Campaign();
                ChatManagerShared.CampaignResult Detail = new ChatManagerShared.CampaignResult();
                ChatManagerShared.CampaignContact Contact = new ChatManagerShared.CampaignContact();
                // Cleared by the inner catch, so a message that fails partway through building is
                // logged but never published.
                bool LolosTryCatch = true;
                bool isReply = false;
                // grp stays an empty Group unless group info is fetched. Its data field is checked
                // later to choose the contact and recipient names, so a direct chat falls back to
                // the phone number.
                Group grp = new Group();
                try
                {
                    // The sender id is the part of the logged-in user's id before the first ':'.
                    // When the account is not in _lstUser, the sender id falls back to
                    // message.token below.
                    if (_lstUser.ContainsKey(account.Id.ToString()))
                    {
                        LstQueue.SenderId = _lstUser[account.Id.ToString()].user.id.Split(':')[0];
                        LstQueue.SenderName = _lstUser[account.Id.ToString()].user.name;
                    }
                    Step = 6;
                    Data.Id = msgId;
                    Data.Name = null;

                    // A message counts as a group message when it has a participant or its remote
                    // jid contains "@g.us". Group info is fetched only in that case.
                    if (message.key.participant != null || message.key.remoteJid.Contains("@g.us"))
                    {
                        // GetGrup returns the group as a JSON string, or null. On null, or when
                        // the parsed group has no data, Data.Desc keeps its default and the names
                        // below fall back to the phone.
                        string g = await GetGrup(account.Id.ToString(), message.id);
                        if (g != null)
                        {
                            grp = JsonConvert.DeserializeObject<Group>(g);
                            // Desc is the "grup[-|<=GrupWA=>|-]" prefix followed by JSON with a
                            // null Author and the group description, for example
                            // grup[-|<=GrupWA=>|-]{"Author":null,"Desc":"Team chat"}.
                            if (grp.data != null)
                                Data.Desc = "grup[-|<=GrupWA=>|-]" + JsonConvert.SerializeObject(new { Author = (string)null, Desc = grp.data.desc });
                        }
                    }
                    else
                        Data.Desc = null;
                    Data.Status = 0;
                    // Start and End both get the current UTC time; an incoming message has no
                    // separate span.
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    Data.ChannelId = 1;
                    // The channel name is the logged-in user's name, except for CRM-origin
                    // messages or an unknown user, which get "WhatsApp".
                    Data.ChannelNm = LstQueue.SenderName != null && !dariCRM ? LstQueue.SenderName : "WhatsApp";
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    // Only document-with-caption, image and video messages carry a caption here.
                    // Every other type gets an empty Body.
                    Data.Body = tipeMsg == "documentWithCaptionMessage" ? message.message.documentWithCaptionMessage.message.documentMessage.caption : tipeMsg == "imageMessage" ? message.message.imageMessage.caption : tipeMsg == "videoMessage" ? message.message.videoMessage.caption : "";
                    // BodyText defaults to the bare message key id. The switch below appends the
                    // quoted message's id only for replies.
                    Data.BodyText = message.key.id;
                    // Each case reads contextInfo from the sub-message that tipeMsg names. A type
                    // with no case here, such as "conversation", is never marked as a reply.
                    switch(tipeMsg)
                    {
                        case "extendedTextMessage":
                            if (message.message.extendedTextMessage.contextInfo != null && message.message.extendedTextMessage.contextInfo.QuotedMessage != null)
                            {
                                isReply = true;
                                // In a reply, BodyText holds the message id and the quoted
                                // message's StanzaId, joined by "[-|<=IdAlias=>|-]". For example,
                                // "ABC" quoting "XYZ" gives "ABC[-|<=IdAlias=>|-]XYZ". A reply
                                // needs both contextInfo and QuotedMessage present. Otherwise
                                // BodyText stays the bare key id set above.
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
                    }
                    Data.BodyHtml = "";
                    Data.Attachment = "[]";
                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";
                    Step = 7;
                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    Detail.Subject = "";
                    // The type is chosen by tipeMsg in this fixed order. Any value not listed,
                    // including "conversation" and "extendedTextMessage", falls through to ACText.
                    // "documentWithCaptionMessage" is a document too; its file body comes from the
                    // download step below.
                    Detail.BodyType = tipeMsg == "audioMessage" ? (int)ChatM.EBodyType.ACAudio : tipeMsg == "imageMessage" ? (int)ChatM.EBodyType.ACPhoto : tipeMsg == "videoMessage" ? (int)ChatM.EBodyType.ACVideo : tipeMsg == "documentMessage" || tipeMsg == "documentWithCaptionMessage" ? (int)ChatM.EBodyType.ACDocument : tipeMsg == "stickerMessage" ? (int)ChatM.EBodyType.ACSticker : tipeMsg == "locationMessage" ? (int)ChatM.EBodyType.ACLocation : tipeMsg == "orderMessage" ? (int)ChatM.EBodyType.ACOrder : tipeMsg == "productMessage" ? (int)ChatM.EBodyType.ACProduct : tipeMsg == "contactMessage" ? (int)ChatM.EBodyType.ACContact : tipeMsg == "contactsArrayMessage" ? (int)ChatM.EBodyType.ACContactArray : tipeMsg == "interactiveMessage" ? (int)ChatM.EBodyType.ACInteractive : tipeMsg == "pollCreationMessageV3" ? (int)ChatM.EBodyType.ACPolling : (int)ChatM.EBodyType.ACText;
                    // Text, placeholder media, location and the rest are handled in one if-chain
                    // keyed on the body type chosen above. Only one branch runs, but the
                    // interactive branch may switch the type back to text.
                    if (Detail.BodyType == (int)ChatM.EBodyType.ACText)
                    {
                        // Only "extendedTextMessage" and "conversation" fill the body. Any other
                        // type that fell through to ACText leaves Detail.Body unset.
                        if (message.messageType == "extendedTextMessage")
                        {
                            // This check only turns a map-link text into the pin marker when the
                            // message comes from CRM and the agent id still carries the
                            // "[-{=||=}-]" marker. The marker is stripped when Note is set below,
                            // so this check has to run before that.
                            if (dariCRM && message.message.extendedTextMessage.text.Contains("https://maps.google.com/maps?q=") && AgentId.Contains("[-{=||=}-]"))
                            {
                                Detail.Body = "📍";
                            }
                            else
                            {
                                Detail.Body = message.message.extendedTextMessage.text;
                            }
                        }
                        else if (message.messageType == "conversation")
                        {
                            Detail.Body = message.message.conversation;
                        }
                    }
                    else if (Detail.BodyType == (int)ChatM.EBodyType.ACAudio)
                    {
                        // For audio, photo, video, document and sticker, this placeholder body is
                        // set first. The download step below overwrites it when the media
                        // can be fetched. Under dariCRM, Body is left unset in both places.
                        Dictionary<string, object> MsgFile = new Dictionary<string, object>();
                        MsgFile.Add("Filename", "https://inbox.example/Inbox/img/image-not-found.jpg");
                        MsgFile.Add("OriginalName", "");
                        MsgFile.Add("FileSize", "");
                        if (!dariCRM)
                            Detail.Body = JsonConvert.SerializeObject(MsgFile);
                    }
                    else if (Detail.BodyType == (int)ChatM.EBodyType.ACPhoto)
                    {
                        Dictionary<string, object> MsgFile = new Dictionary<string, object>();
                        MsgFile.Add("Filename", "https://inbox.example/Inbox/img/image-not-found.jpg");
                        MsgFile.Add("OriginalName", "");
                        MsgFile.Add("FileSize", "");
                        if (!dariCRM)
                            Detail.Body = JsonConvert.SerializeObject(MsgFile);
                    }
                    else if (Detail.BodyType == (int)ChatM.EBodyType.ACVideo)
                    {
                        Dictionary<string, object> MsgFile = new Dictionary<string, object>();
                        MsgFile.Add("Filename", "https://inbox.example/Inbox/img/image-not-found.jpg");
                        MsgFile.Add("OriginalName", "");
                        MsgFile.Add("FileSize", "");
                        if (!dariCRM)
                            Detail.Body = JsonConvert.SerializeObject(MsgFile);
                    }
                    else if (Detail.BodyType == (int)ChatM.EBodyType.ACDocument)
                    {
                        Dictionary<string, object> MsgFile = new Dictionary<string, object>();
                        MsgFile.Add("Filename", "https://inbox.example/Inbox/img/image-not-found.jpg");
                        MsgFile.Add("OriginalName", "Document Not Support");
                        MsgFile.Add("FileSize", "0 KB");
                        if (!dariCRM)
                            Detail.Body = JsonConvert.SerializeObject(MsgFile);
                    }
                    else if (Detail.BodyType == (int)ChatM.EBodyType.ACSticker)
                    {
                        Dictionary<string, object> MsgFile = new Dictionary<string, object>();
                        MsgFile.Add("Filename", "https://inbox.example/Inbox/img/sticker-not-support.png");
                        MsgFile.Add("OriginalName", "");
                        MsgFile.Add("FileSize", "");
                        if (!dariCRM)
                            Detail.Body = JsonConvert.SerializeObject(MsgFile);
                    }
                    else if (Detail.BodyType == (int)ChatM.EBodyType.ACLocation)
                    {
                        Dictionary<string, object> MsgLokasi = new Dictionary<string, object>();
                        // The location payload goes to Data.BodyHtml and Detail.Body is not set
                        // for locations. It holds latitude and longitude, the "loc" label and an
                        // uploaded thumbnail.
                        MsgLokasi.Add("lat", message.message.locationMessage.degreesLatitude);
                        MsgLokasi.Add("lng", message.message.locationMessage.degreesLongitude);
                        // The "loc" entry is the place's name and address, joined by " - ".
                        MsgLokasi.Add("loc", message.message.locationMessage.name + " - " + (message.message.locationMessage.address != null ? message.message.locationMessage.address : ""));
                        // When a jpeg thumbnail exists, it is uploaded as a file named after the
                        // message key id and the upload result is stored. With no thumbnail,
                        // "file" is null.
                        MsgLokasi.Add("file", message.message.locationMessage.jpegThumbnail != null ? (await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", "image/jpeg", message.message.locationMessage.jpegThumbnail, message.key.id, true)) : null);
                        Data.BodyHtml = JsonConvert.SerializeObject(MsgLokasi);
                    }
                    else if (Detail.BodyType == (int)ChatM.EBodyType.ACOrder)
                    {
                        Dictionary<string, object> MsgOrder = new Dictionary<string, object>();
                        // A missing thumbnail is sent as an empty string. An empty upload result
                        // is then swapped for the placeholder file JSON, so "foto" is always set.
                        string file = await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", "image/jpeg", message.message.orderMessage.thumbnail != null ? message.message.orderMessage.thumbnail : "", "", true);
                        if (file != "")
                        {
                            MsgOrder.Add("foto", file);
                        }
                        else
                        {
                            file = JsonConvert.SerializeObject(new Dictionary<string, object> { { "Filename", "https://inbox.example/Inbox/img/image-not-found.jpg" }, { "OriginalName", "" }, { "FileSize", "" } });
                            MsgOrder.Add("foto", file);
                        }
                        // totalAmount1000 is the amount times 1000 in text form. For example,
                        // "125000" parses to 125000 and is divided down to 125 for "harga".
                        double totalAmount1000 = double.Parse(message.message.orderMessage.totalAmount1000);
                        totalAmount1000 = totalAmount1000 / 1000;
                        // The order JSON uses the keys harga (amount), uang (currency code),
                        // jumlah (item count) and nama (order title).
                        MsgOrder.Add("harga", totalAmount1000);
                        MsgOrder.Add("uang", message.message.orderMessage.totalCurrencyCode);
                        MsgOrder.Add("jumlah", message.message.orderMessage.itemCount);
                        MsgOrder.Add("nama", message.message.orderMessage.orderTitle);

                        Data.BodyHtml = JsonConvert.SerializeObject(MsgOrder);
                    }
                    else if (Detail.BodyType == (int)ChatM.EBodyType.ACProduct)
                    {

                        // The product card's image is uploaded from the product's base64 thumbnail
                        // with its declared mimetype. The upload response is parsed as JSON to
                        // read its Filename.
                        ChatM.Produk MsgProduk = new ChatM.Produk();
                        string fileMime = message.message.productMessage.product.productImage.mimetype;
                        string fileBase = message.message.productMessage.product.productImage.jpegThumbnail;
                        byte[] FileBytes = Convert.FromBase64String(fileBase);
                        dynamic objFile = JsonConvert.DeserializeObject<object>(await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", fileMime, fileBase, "", true));

                        // priceAmount1000 works like the order total. "25000" becomes 25, and
                        // Price holds "25".
                        double price = double.Parse(message.message.productMessage.product.priceAmount1000);
                        price = price / 1000;
                        MsgProduk = new ChatM.Produk
                        {
                            Id = message.message.productMessage.product.productId,
                            Name = message.message.productMessage.product.title,
                            Image = string.Format("{0}upload/{1}", ChatM.Cfg.BaseUrl, objFile.Filename),
                            Url = null,
                            Price = price.ToString(),
                            Stock = null,
                            Notes = message.message.productMessage.product.description != null ? message.message.productMessage.product.description : "-"
                        };
                        Data.BodyHtml = JsonConvert.SerializeObject(MsgProduk);
                    }
                    else if (Detail.BodyType == (int)ChatM.EBodyType.ACContact)
                    {
                        // A single contact is stored as its raw vcard text in BodyHtml, except for
                        // CRM-origin messages.
                        if (!dariCRM)
                            Data.BodyHtml = message.message.contactMessage.vcard;
                    }
                    else if (Detail.BodyType == (int)ChatM.EBodyType.ACContactArray)
                    {
                        // The vcards are serialized as a JSON string array. The first contact's
                        // display name is appended after the "[-<=|[]|=>-]" separator, for example
                        // ["vcard1","vcard2"][-<=|[]|=>-]FirstName.
                        var lstVcard = message.message.contactsArrayMessage.contacts.Select(x => x.vcard);

                        if (!dariCRM)
                            Data.BodyHtml = JsonConvert.SerializeObject(lstVcard) + "[-<=|[]|=>-]" + message.message.contactsArrayMessage.contacts[0].displayName;
                    }
                    else if (Detail.BodyType == (int)ChatM.EBodyType.ACInteractive)
                    {

                        Dictionary<string, object> MsgInteract = new Dictionary<string, object>();
                        // Only the first native-flow button is read. Its buttonParamsJson is
                        // parsed dynamically, and its name picks one of the four branches below.
                        string ParamsJson = message.message.interactiveMessage.nativeFlowMessage.buttons[0].buttonParamsJson;

                        dynamic JDetail = JsonConvert.DeserializeObject<dynamic>(ParamsJson);
                        // Currency and reference id are added for every interactive message,
                        // whichever branch follows.
                        MsgInteract.Add("mata_uang", JDetail.currency);
                        MsgInteract.Add("id_pesanan", JDetail.reference_id);

                        // review_and_pay builds the full order summary JSON: photo, optional
                        // discount, shipping and tax, item list, totals and status.
                        if (message.message.interactiveMessage.nativeFlowMessage.buttons[0].name == "review_and_pay")
                        {
                            // The header thumbnail is uploaded like the order thumbnail, and an
                            // empty result falls back to the placeholder file JSON.
                            string file = await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", "image/jpeg", message.message.interactiveMessage.header.jpegThumbnail != null ? message.message.interactiveMessage.header.jpegThumbnail : "", "", true);
                            if (file != "")
                            {
                                MsgInteract.Add("foto", file);
                            }
                            else
                            {
                                file = JsonConvert.SerializeObject(new Dictionary<string, object> { { "Filename", "https://inbox.example/Inbox/img/image-not-found.jpg" }, { "OriginalName", "" }, { "FileSize", "" } });
                                MsgInteract.Add("foto", file);
                            }

                            // discount, shipping and tax are each optional and added only when
                            // present in the order object. Each amount is value divided by offset;
                            // value 5000 with offset 100 gives 50.
                            JObject JOrder = JDetail.order;
                            if (JOrder.ContainsKey("discount"))
                            {
                                double discountValue = JDetail.order.discount.value;
                                double discountOffset = JDetail.order.discount.offset;
                                double diskon = discountValue / discountOffset;
                                MsgInteract.Add("diskon", diskon);
                            }
                            if (JOrder.ContainsKey("shipping"))
                            {
                                double shippingValue = JDetail.order.shipping.value;
                                double shippingOffset = JDetail.order.shipping.offset;
                                double ongkir = shippingValue / shippingOffset;
                                MsgInteract.Add("ongkir", ongkir);
                            }
                            if (JOrder.ContainsKey("tax"))
                            {
                                double taxValue = JDetail.order.tax.value;
                                double taxOffset = JDetail.order.tax.offset;
                                double pajak = taxValue / taxOffset;
                                MsgInteract.Add("pajak", pajak);
                            }

                            // Each item adds its quantity to the running total and its name to a
                            // comma-joined list. Items A (quantity 2) and B (quantity 1) give "A,
                            // B" and 3.
                            dynamic JProduk = new List<Dictionary<string, object>>();
                            string ProdName = null;
                            int ProdAmount = 0;
                            foreach (dynamic x in JDetail.order.items)
                            {
                                ProdAmount += (int)x.quantity;
                                double amountValue = x.amount.value;
                                double amountOffset = x.amount.offset;
                                double harga = amountValue / amountOffset;
                                if (ProdName == null)
                                    ProdName = x.name;
                                else
                                    ProdName = ProdName + ", " + x.name;

                                Dictionary<string, object> MsgProdus = new Dictionary<string, object>();
                                MsgProdus.Add("Nama", x.name);
                                MsgProdus.Add("Jumlah", x.quantity);
                                MsgProdus.Add("harga", harga);
                                JProduk.Add(MsgProdus);
                            }
                            // The item list is serialized to a JSON string, so "items" holds a
                            // string inside the outer JSON rather than a nested array.
                            MsgInteract.Add("items", JsonConvert.SerializeObject(JProduk));
                            MsgInteract.Add("nama_produk", ProdName);
                            MsgInteract.Add("jumlah_produk", ProdAmount);

                            MsgInteract.Add("status_order", JDetail.order.status);

                            // total_harga uses the same value/offset rule as the other amounts.
                            double totalAmount = JDetail.total_amount.value;
                            double totalOffset = JDetail.total_amount.offset;
                            double total_harga = totalAmount / totalOffset;
                            MsgInteract.Add("total_harga", total_harga);
                        }
                        else if (message.message.interactiveMessage.nativeFlowMessage.buttons[0].name == "review_order")
                        {
                            // Underscores in the status become spaces, so "preparing_to_ship"
                            // turns into "preparing to ship" and can match the status prefixes
                            // checked below.
                            string status = JDetail.order.status;
                            JDetail.order.status = !status.Contains("_") ? JDetail.order.status : status.Replace("_", " ");
                            
                            // review_order, payment_status and payment_method turn the message
                            // into plain text with a Site.Inbox resource key. Even so, the
                            // MsgInteract JSON, holding only currency and reference id, is still
                            // written to BodyHtml at the end of the interactive branch.
                            Detail.BodyType = (int)ChatM.EBodyType.ACText;
                            Detail.Body = message.message.interactiveMessage.body != null ? "Status: " + JDetail.order.status + "\n" + message.message.interactiveMessage.body.text : "Status: " + JDetail.order.status;
                            Logger.Debug("Send to : " + message.id.Split('@')[0] + " - " + Detail.Body);

                            // Only the status line is matched, so the body text that follows it
                            // can't pick the branch.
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
                            Detail.BodyType = (int)ChatM.EBodyType.ACText;

                            // A "captured" payment status is shown as "paid", so it maps to the
                            // PaymentPaid key below. Other statuses are kept as sent.
                            JDetail.payment_status = JDetail.payment_status != "captured" ? JDetail.payment_status : "paid";
                            // When the interactive message has a body, its text follows the status
                            // line after a newline.
                            Detail.Body = message.message.interactiveMessage.body != null ? "Payment: " + JDetail.payment_status + "\n" + message.message.interactiveMessage.body.text : "Payment: " + JDetail.payment_status;
                            Logger.Debug("Send to : " + message.id.Split('@')[0] + " - " + Detail.Body);

                            // Only the status line is matched, not the trailing body text.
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
                            // payment_method produces a fixed resource key as the text body, with
                            // no status from the parameters.
                            Detail.BodyType = (int)ChatM.EBodyType.ACText;
                            Detail.Body = "Site.Inbox.OrderConfirm";
                            Logger.Debug("Send to : " + message.id.Split('@')[0] + " - " + "Order confirmed");
                        }

                        Data.BodyHtml = JsonConvert.SerializeObject(MsgInteract);
                    }
                    else if (Detail.BodyType == (int)ChatM.EBodyType.ACPolling)
                    {
                        // The poll's name, options and selectable-option count are stored as JSON
                        // in BodyHtml, and Detail.Body is not set for polls.
                        Dictionary<string, object> MsgPolling = new Dictionary<string, object>();
                        MsgPolling.Add("poll_name", message.message.pollCreationMessageV3.name);
                        MsgPolling.Add("poll_options", message.message.pollCreationMessageV3.options);
                        MsgPolling.Add("poll_selectable_options_count", message.message.pollCreationMessageV3.selectableOptionsCount);
                        Data.BodyHtml = JsonConvert.SerializeObject(MsgPolling);
                    }
                    
                    // This download step runs after the type branches for the six media types and
                    // replaces their placeholder bodies. It covers documents with a caption, which
                    // have no branch of their own above.
                    if (tipeMsg == "imageMessage" || tipeMsg == "videoMessage" || tipeMsg == "documentMessage" || tipeMsg == "audioMessage" || tipeMsg == "documentWithCaptionMessage" || tipeMsg == "stickerMessage")
                    {
                        // DownloadMedia returns the stored file's details as a JSON string, or
                        // null when the media could not be fetched.
                        string attach = await DownloadMedia(message);

                        // Check if attachment not empty
                        if (attach != null)
                        {
                            if (tipeMsg == "documentMessage")
                            {
                                // For documents, the OriginalName in the download result is
                                // replaced with the document's file name. When the file name
                                // equals the "[-|<=WhatsApp=>|-]" marker, mediaKeyTimestamp is
                                // used instead.
                                dynamic j = JsonConvert.DeserializeObject<dynamic>(attach);
                                if (j != null && message.message.documentMessage.fileName == "[-|<=WhatsApp=>|-]")
                                {
                                    j.OriginalName = message.message.documentMessage.mediaKeyTimestamp;
                                }
                                else if (j != null)
                                {
                                    j.OriginalName = message.message.documentMessage.fileName;
                                }

                                if (j != null && !dariCRM)
                                    Detail.Body = JsonConvert.SerializeObject(j);
                            }
                            else if (tipeMsg == "documentWithCaptionMessage")
                            {
                                // Same renaming as for plain documents, but the file name and
                                // timestamp are read from the document nested inside the caption
                                // wrapper.
                                dynamic j = JsonConvert.DeserializeObject<dynamic>(attach);
                                if (j != null && message.message.documentWithCaptionMessage.message.documentMessage.fileName == "[-|<=WhatsApp=>|-]")
                                {
                                    j.OriginalName = message.message.documentWithCaptionMessage.message.documentMessage.mediaKeyTimestamp;
                                }
                                else if (j != null)
                                {
                                    j.OriginalName = message.message.documentWithCaptionMessage.message.documentMessage.fileName;
                                }

                                if (j != null && !dariCRM)
                                    Detail.Body = JsonConvert.SerializeObject(j);
                            }
                            else
                            {
                                // Image, video, audio and sticker results are stored as returned,
                                // with no renaming.
                                if (!dariCRM)
                                    Detail.Body = attach;
                            }
                        }
                        else
                        {
                            // A failed download gets a fallback body. Stickers get the sticker
                            // placeholder, and other media get the generic file placeholder with
                            // "File Not Support" and "0 KB".
                            if (tipeMsg == "stickerMessage")
                            {
                                Dictionary<string, object> MsgFile = new Dictionary<string, object>();
                                MsgFile.Add("Filename", "https://inbox.example/Inbox/img/sticker-not-support.png");
                                MsgFile.Add("OriginalName", "");
                                MsgFile.Add("FileSize", "");

                                if (!dariCRM)
                                    Detail.Body = JsonConvert.SerializeObject(MsgFile);
                            }
                            else
                            {
                                Dictionary<string, object> MsgFile = new Dictionary<string, object>();
                                MsgFile.Add("Filename", "https://inbox.example/Inbox/img/image-not-found.jpg");
                                MsgFile.Add("OriginalName", "File Not Support");
                                MsgFile.Add("FileSize", "0 KB");

                                if (!dariCRM)
                                    Detail.Body = JsonConvert.SerializeObject(MsgFile);
                            }
                        }
                    }

                    // isReply is set only by the switch above, so any message with a quoted
                    // context gets the reply status and all others get delivered.
                    Detail.Status = isReply ? (int)ChatM.ECampaignStatus.ACReply : (int)ChatM.ECampaignStatus.ACDelivered;
                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    Detail.ProcessBy = account.Id;
                    // The marker is removed from AgentId itself by the assignment inside the
                    // condition, and the result becomes the note. For example, "12[-{=||=}-]"
                    // gives "12".
                    Detail.Note = (AgentId.Contains("[-{=||=}-]") ? AgentId = AgentId.Replace("[-{=||=}-]", "") : AgentId);

                    // The phone is the part of message.id before '@'. It serves as the recipient
                    // id and, in direct chats, as the contact name.
                    string Phone = message.id.Split('@')[0];
                    Step = 8;
                    Contact.Id = 0;
                    // Group chats are named by the group subject and direct chats by the phone
                    // number.
                    Contact.Name = grp.data != null ? grp.data.subject : Phone;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;

                    Step = 9;
                    // Each published envelope gets a new id from IdGenerator2. Tenant and secret
                    // come from the current user in ChatM.
                    LstQueue.Id = IdGenerator2.NextId();
                    LstQueue.TenantId = ChatM.CurrentUser.TenantId;
                    LstQueue.Secret = ChatM.CurrentUser.Secret;
                    LstQueue.Cmd = "Account";
                    LstQueue.Source = "Success";
                    // The sender id set from _lstUser is kept. Without it, the message token is
                    // used.
                    LstQueue.SenderId = LstQueue.SenderId != null ? LstQueue.SenderId : message.token;
                    LstQueue.ToId = Phone;
                    // ToName is only known for groups and stays null for direct chats.
                    LstQueue.ToName = grp.data != null ? grp.data.subject : null;
                    LstQueue.Data = Data;
                    LstQueue.Detail = Detail;
                    LstQueue.Contact = Contact;
                    LstQueue.Created = DateTime.Now.ToUniversalTime();
                }
                catch (Exception ex)
                {
                    // A failure while building stops the publish, and the error log shows the last
                    // Step reached.
                    LolosTryCatch = false;
                    Logger.Error($"RabbitAccount step {Step} : {ex.Message}");
                }

                // Step 99 marks the publish itself, so a publish exception in the outer catch can
                // be told apart from build errors.
                Step = 99;
                // The envelope is published only when building finished without an exception. It
                // goes to the default exchange with the queue name as routing key and JSON text in
                // UTF-8 as its body.
                if (LolosTryCatch)
                    ChatM._channel.BasicPublish(exchange: "",
                            routingKey: ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain,
                            basicProperties: null,
                            body: Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(LstQueue)));
            }
            catch (Exception ex)
            {
                // The outer catch covers the queue declaration and the publish, which sit outside
                // the inner try.
                Logger.Error($"RabbitAccount step {Step} : {ex.Message}");
            }
        }
    }
}

/*
 * Drives incoming messages through the gateway's message endpoint and reads the records the host
 * publishes on the inbox queue. Each test sends from a fresh random number, so records from other
 * tests never match. Plain text, replies, media, group messages and structured types (location,
 * order, product, contacts, interactive and poll) are each checked for their BodyType, Body and
 * BodyHtml. A separate test checks that only accounts with an active bot pass messages to the bot
 * endpoint.
 */
using ChatManagerShared;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ChatWhatsApp.Tests
{
    /// <summary>Jobs 2 and 3: an incoming message becomes an inbox record, and reaches an active bot.</summary>
    public class IncomingTests
    {
        public IncomingTests() => Start.EnsureRunning();

        [Fact]
        public void IncomingTextIsPublishedToTheInbox()
        {
            string from = Start.Number();
            var record = Start.Contact(Start.Arrive(11, from, "conversation", "hello"));

            // Source is "InboxCRM" for incoming messages, SenderId is the sending number, and ToId
            // and ToName are the account's id and name.
            Assert.Equal(("InboxCRM", from, "Budi", "11", "Sales"), (record.Source, record.SenderId, record.SenderName, record.ToId, record.ToName));
            // TenantId and Secret come from the tenant in tests/settings.json.
            Assert.Equal((7L, "test-secret"), (record.TenantId, record.Secret));
            // Status 1 marks a plain message, and ProcessBy is the receiving account's id.
            Assert.Equal(("hello", 1, 1, 11L), (record.Detail.Body, record.Detail.BodyType, record.Detail.Status, record.Detail.ProcessBy));
        }

        [Fact]
        public void IncomingMessageReachesTheBotOnlyWhenTheAccountsBotIsActive()
        {
            string toActive = Start.Number(), toInactive = Start.Number();
            // The inactive account's record is awaited first, so by the time the active account's
            // bot message shows up, the earlier message has had its chance to reach the bot.
            Start.Contact(Start.Arrive(11, toInactive, "conversation", "hi sales"));
            Start.Arrive(12, toActive, "conversation", "hi bot");

            Start.Until(() => Start.List("bot").Any(x => (string)x["senderId"] == toActive && (string)x["text"] == "hi bot"), "the bot's message");
            Assert.DoesNotContain(Start.List("bot"), x => (string)x["senderId"] == toInactive);
        }

        [Fact]
        public void ReplyIsMarkedWithTheQuotedMessagesId()
        {
            string from = Start.Number();
            string reply = Start.Arrive(11, from, "extendedTextMessage", new { text = "yes", contextInfo = new { stanzaId = "Q1", quotedMessage = new { conversation = "ok?" } } });
            string plain = Start.Arrive(11, from, "extendedTextMessage", new { text = "no", contextInfo = new { stanzaId = "Q2" } });

            var replied = Start.Contact(reply);
            // A reply appends a marker and the quoted message's stanzaId to the key id in
            // BodyText, and gets Status 11. The second message has a stanzaId but no
            // quotedMessage, so it stays a plain message with Status 1 and no marker.
            Assert.Equal((reply + "[-|<=IdAlias=>|-]Q1", 11, "yes"), (replied.Data.BodyText, replied.Detail.Status, replied.Detail.Body));
            var notReplied = Start.Contact(plain);
            Assert.Equal((plain, 1), (notReplied.Data.BodyText, notReplied.Detail.Status));
        }

        [Fact]
        public void MediaIsDownloadedAndUploadedOrGetsThePlaceholder()
        {
            // The media url is a local file path, and the host downloads its bytes from there
            // before uploading them to the inbox web app.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "picture bytes");
            string from = Start.Number();
            string image = Start.Arrive(11, from, "imageMessage", new { url = file, mimetype = "image/jpeg", caption = "look" });
            string document = Start.Arrive(11, from, "documentMessage", new { url = file, mimetype = "application/pdf", fileName = "report.pdf" });
            // Points at a file that does not exist, so the download fails and the record must
            // carry the placeholder image.
            string lost = Start.Arrive(11, from, "imageMessage", new { url = file + ".gone", mimetype = "image/jpeg" });
            string captioned = Start.Arrive(11, from, "documentWithCaptionMessage", new { message = new { documentMessage = new { url = file, fileName = "memo.pdf", caption = "read this" } } });

            var imageRecord = Start.Contact(image);
            Assert.Equal((3, "look"), (imageRecord.Detail.BodyType, imageRecord.Data.Body));
            var upload = JObject.Parse(imageRecord.Detail.Body);
            // An image has no file name, so OriginalName is expected to be the message's key id.
            Assert.Equal(image, (string)upload["OriginalName"]);
            // Reads the uploaded file back to show the bytes travelled unchanged.
            Assert.Equal("picture bytes", Start.Get("upload/" + upload["Filename"]));

            var documentRecord = Start.Contact(document);
            Assert.Equal(5, documentRecord.Detail.BodyType);
            Assert.Equal("report.pdf", (string)JObject.Parse(documentRecord.Detail.Body)["OriginalName"]);
            var captionedRecord = Start.Contact(captioned);
            // The document is nested inside documentWithCaptionMessage, and the caption moves into
            // Data.Body while the file name is kept.
            Assert.Equal((5, "read this", "memo.pdf"), (captionedRecord.Detail.BodyType, captionedRecord.Data.Body, (string)JObject.Parse(captionedRecord.Detail.Body)["OriginalName"]));

            var placeholder = JObject.Parse(Start.Contact(lost).Detail.Body);
            Assert.EndsWith("image-not-found.jpg", (string)placeholder["Filename"]);
            Assert.Equal("File Not Support", (string)placeholder["OriginalName"]);
        }

        [Fact]
        public void GroupMessageIsNamedAfterTheGroupAndCarriesItsAuthor()
        {
            string group = Start.Number() + "@g.us", author = Start.Number();
            // Registers the group's subject and description with the gateway, so the host can look
            // them up when the message arrives.
            Start.Post("group/" + group, new { subject = "Family", desc = "Weekend plans" });
            var record = Start.Contact(Start.Arrive(11, author, "conversation", "hi all", participant: author + "@s.whatsapp.net", jid: group));

            Assert.Equal(("Family", "Family"), (record.SenderName, record.Contact.Name));
            // Desc is a marker, a separator and a JSON object holding the author's number and the
            // group description.
            Assert.Equal("grup[-|<=GrupWA=>|-]{\"Author\":\"" + author + "\",\"Desc\":\"Weekend plans\"}", record.Data.Desc);
        }

        const string Thumb = "aW1hZ2U=";
        const string Order = "{\"currency\":\"IDR\",\"reference_id\":\"R1\",\"total_amount\":{\"value\":150000,\"offset\":100},\"order\":{\"status\":\"pending\",\"discount\":{\"value\":1000,\"offset\":100},\"items\":[{\"name\":\"Tea\",\"quantity\":2,\"amount\":{\"value\":5000,\"offset\":100}},{\"name\":\"Cake\",\"quantity\":1,\"amount\":{\"value\":4000,\"offset\":100}}]}}";

        /// <summary>
        /// Each row gives the message type, its content, the expected Detail.BodyType, a fragment
        /// that Data.BodyHtml must contain, and the exact Detail.Body, or null when the body is not
        /// checked. The amounts show how values are scaled. totalAmount1000 "125000" becomes harga
        /// 125.0, and priceAmount1000 "49900" becomes Price "49.9". In Order, value and offset
        /// divide: 150000/100 gives total_harga 1500.0, and items 5000/100 and 4000/100 give 50.0
        /// and 40.0, with quantities 2+1 giving jumlah_produk 3. An order message with no thumbnail
        /// gets the placeholder image as its file.
        /// </summary>
        public static TheoryData<string, object, int, string, string> Structured => new TheoryData<string, object, int, string, string>
        {
            { "locationMessage", new { degreesLatitude = -6.2, degreesLongitude = 106.8, name = "Monas", address = "Jakarta" }, 9, "{\"lat\":-6.2,\"lng\":106.8,\"loc\":\"Monas - Jakarta\",\"file\":null}", null },
            { "locationMessage", new { degreesLatitude = -6.2, degreesLongitude = 106.8, name = "Monas", jpegThumbnail = Thumb }, 9, "\"file\":\"{\\\"Filename\\\":", null },
            { "orderMessage", new { totalAmount1000 = "125000", totalCurrencyCode = "IDR", itemCount = 2, orderTitle = "Lunch" }, 10, "image-not-found.jpg\\\",\\\"OriginalName\\\":\\\"\\\",\\\"FileSize\\\":\\\"\\\"}\",\"harga\":125.0,\"uang\":\"IDR\",\"jumlah\":2,\"nama\":\"Lunch\"}", null },
            { "productMessage", new { product = new { productImage = new { mimetype = "image/jpeg", jpegThumbnail = Thumb }, productId = "P1", title = "Tea", priceAmount1000 = "49900" } }, 11, "\"Price\":\"49.9\",\"Stock\":null,\"Notes\":\"-\"}", null },
            { "contactMessage", new { displayName = "Ani", vcard = "BEGIN:VCARD Ani" }, 12, "BEGIN:VCARD Ani", null },
            { "contactsArrayMessage", new { contacts = new[] { new { displayName = "Ani", vcard = "V1" }, new { displayName = "Edi", vcard = "V2" } } }, 13, "[\"V1\",\"V2\"][-<=|[]|=>-]Ani", null },
            { "interactiveMessage", Interactive("review_and_pay", Order), 14, "\"items\":\"[{\\\"Nama\\\":\\\"Tea\\\",\\\"Jumlah\\\":2,\\\"harga\\\":50.0},{\\\"Nama\\\":\\\"Cake\\\",\\\"Jumlah\\\":1,\\\"harga\\\":40.0}]\",\"nama_produk\":\"Tea, Cake\",\"jumlah_produk\":3,\"status_order\":\"pending\",\"total_harga\":1500.0}", null },
            { "interactiveMessage", Interactive("review_order", "{\"currency\":\"IDR\",\"reference_id\":\"R2\",\"order\":{\"status\":\"preparing_to_ship\"}}"), 1, "{\"mata_uang\":\"IDR\",\"id_pesanan\":\"R2\"}", "Site.Inbox.StatusPreparing\nSee you" },
            { "interactiveMessage", Interactive("payment_status", "{\"currency\":\"IDR\",\"reference_id\":\"R3\",\"payment_status\":\"captured\"}"), 1, "\"id_pesanan\":\"R3\"", "Site.Inbox.PaymentPaid\nSee you" },
            { "interactiveMessage", Interactive("payment_method", "{\"currency\":\"IDR\",\"reference_id\":\"R4\"}"), 1, "\"id_pesanan\":\"R4\"", "Site.Inbox.OrderConfirm" },
            { "pollCreationMessageV3", new { name = "Lunch?", options = new[] { new { optionName = "Yes" } }, selectableOptionsCount = 1 }, 15, "{\"poll_name\":\"Lunch?\",\"poll_options\":[{\"optionName\":\"Yes\"}],\"poll_selectable_options_count\":1}", null },
        };

        /// <summary>
        /// Builds an interactive message with a header thumbnail, body text and one native-flow
        /// button whose name selects how the host reads buttonParamsJson.
        /// </summary>
        static object Interactive(string button, string parameters) => new
        {
            header = new { jpegThumbnail = Thumb },
            body = new { text = "See you" },
            nativeFlowMessage = new { buttons = new[] { new { name = button, buttonParamsJson = parameters } } }
        };

        [Theory, MemberData(nameof(Structured))]
        public void StructuredMessagesGetTheirBodyTypeAndBody(string messageType, object content, int bodyType, string bodyHtml, string body)
        {
            var record = Start.Contact(Start.Arrive(11, Start.Number(), messageType, content));

            Assert.Equal(bodyType, record.Detail.BodyType);
            Assert.Contains(bodyHtml, record.Data.BodyHtml);
            // Rows with a null body check only the type and the BodyHtml fragment.
            if (body != null)
                Assert.Equal(body, record.Detail.Body);
        }
    }
}

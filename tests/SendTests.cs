/*
 * Publishes messages on the send queue as the web app would, then checks what the gateway records
 * as sent and what the host publishes back. On success the host publishes an "Account"/"Success"
 * echo carrying the agent and message id, and on failure a "Failed" record. The tests cover CRM
 * text, locations, attachments by file type, bot replies by payload type and campaigns, plus
 * messages sent from the phone, which carry no agent. Each test uses its own random number, so
 * that the recipient isolates its sends and echoes.
 */
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ChatWhatsApp.Tests
{
    /// <summary>Jobs 4 to 8: the send queue, the echoes of what was sent, and failed sends.</summary>
    public class SendTests
    {
        public SendTests() => Start.EnsureRunning();

        /// <summary>
        /// Expects exactly one success echo for the number, so a duplicate echo fails the test.
        /// </summary>
        static RabbitMsg Echo(string to) => Start.Published(x => x.Cmd == "Account" && x.Source == "Success" && x.ToId == to).Single();

        [Fact]
        public void CrmTextIsSentAndItsEchoReportedWithAgentAndMessageId()
        {
            string to = Start.Number();
            var queued = Start.Queue("OutboxCRM", 11, to, "hello");

            var sent = Start.Sent(to, 1).Single();
            Assert.Equal(("11", "hello", "text"), ((string)sent["token"], (string)sent["body"], (string)sent["type"]));
            var echo = Echo(to);
            // The echo carries the queued Note "7" as the agent, the queued Data.Id and the sent
            // body.
            Assert.Equal(("7", queued.Data.Id, "hello"), (echo.Detail.Note, echo.Data.Id, echo.Detail.Body));
            Assert.Equal(("11", "WhatsApp", 1), (echo.SenderId, echo.Data.ChannelNm, echo.Detail.Status));
        }

        [Fact]
        public void CrmLocationIsSentAsAMapLinkAndEchoedAsThePin()
        {
            string to = Start.Number();
            // A body of latitude and longitude joined by the marker is sent as a map link at zoom
            // 21, and its echo body is a pin.
            var queued = Start.Queue("OutboxCRM", 11, to, "-6.2[-{=||=}-]106.8");

            Assert.Equal("https://maps.google.com/maps?q=-6.2,106.8&z=21", (string)Start.Sent(to, 1).Single()["body"]);
            var echo = Echo(to);
            Assert.Equal(("📍", "7", queued.Data.Id), (echo.Detail.Body, echo.Detail.Note, echo.Data.Id));
        }

        [Fact]
        public void CrmAttachmentsAreSentByTheirType()
        {
            string to = Start.Number();
            var files = new[] { Start.Uploaded("photo.png", "image/png"), Start.Uploaded("clip.mp4", "video/mp4"), Start.Uploaded("report.pdf", "application/pdf"), Start.Uploaded("notes.txt", "text/plain") };
            // With no OriginalName, the text file's name falls back to its URL with the last four
            // characters removed.
            files[3].OriginalName = null;
            Start.Queue("OutboxCRM", 11, to, "", JsonConvert.SerializeObject(files));

            var sent = Start.Sent(to, 4);
            string Url(UploadFile f) => ChatM.Cfg.BaseUrl + "file/" + f.Filename;
            JToken Of(UploadFile f) => sent.Single(x => (string)x["body"] == Url(f));
            Assert.Equal("image", (string)Of(files[0])["type"]);
            // Videos are sent with the file name minus its extension, while the pdf keeps its full
            // name.
            Assert.Equal(("video", "clip"), ((string)Of(files[1])["type"], (string)Of(files[1])["fileName"]));
            Assert.Equal(("pdf", "report.pdf"), ((string)Of(files[2])["type"], (string)Of(files[2])["fileName"]));
            Assert.Equal(("txt", Url(files[3])[..^4]), ((string)Of(files[3])["type"], (string)Of(files[3])["fileName"]));
            // The body is empty, so only the four files are sent and no text.
            Assert.DoesNotContain(sent, x => (string)x["type"] == "text");
        }

        [Fact]
        public void RefusedSendIsReportedAsFailed()
        {
            // The gateway refuses a number that isn't numeric, and this triggers the Failed
            // record.
            var queued = Start.Queue("OutboxCRM", 11, "62-not-a-number", "hello");

            var failed = Start.Published(x => x.Cmd == "Account" && x.Source == "Failed" && x.ToId == "62-not-a-number" && x.Data.Id == queued.Data.Id).Single();
            // Subject carries the gateway's error, while Body and BodyType keep the queued text.
            Assert.Equal(("invalid number: 62-not-a-number", "hello", 1), (failed.Detail.Subject, failed.Detail.Body, failed.Detail.BodyType));
            Assert.Equal(("11", "Sales", 11L), (failed.SenderId, failed.SenderName, failed.Detail.ProcessBy));
        }

        [Fact]
        public void MessageSentFromThePhoneIsReportedWithoutAgent()
        {
            string to = Start.Number();
            string toDocument = Start.Number(), file = Path.GetTempFileName();
            File.WriteAllText(file, "memo bytes");
            Start.Arrive(11, to, "conversation", "sent from the phone", fromMe: true);
            Start.Arrive(11, toDocument, "documentWithCaptionMessage", new { message = new { documentMessage = new { url = file, fileName = "memo.pdf", caption = "read this" } } }, fromMe: true);

            var echo = Echo(to);
            // With no queued message behind it, the echo has Note "0" and Data.Id 0, and ChannelNm
            // is the account name instead of the channel name.
            Assert.Equal(("0", 0L, "sent from the phone", "Sales"), (echo.Detail.Note, echo.Data.Id, echo.Detail.Body, echo.Data.ChannelNm));
            var document = Echo(toDocument);
            Assert.Equal((5, "read this", "memo.pdf"), (document.Detail.BodyType, document.Data.Body, (string)JObject.Parse(document.Detail.Body)["OriginalName"]));
        }

        /// <summary>
        /// Each row gives the bot payload type, the payload, the type the gateway must record and
        /// the expected body. Text replies are prefixed with the bot name, audio is sent as "ogg",
        /// and a file keeps its title minus the extension as fileName. Carousel items are listed
        /// one per block, and missing fields leave empty lines. A location becomes a map link at
        /// zoom 20. Choice options each show the value to type.
        /// </summary>
        public static TheoryData<string, string, string, string> BotReplies => new TheoryData<string, string, string, string>
        {
            { "text", "{\"text\":\"Hi\"}", "text", "Helper: Hi" },
            { "image", "{\"imageUrl\":\"http://127.0.0.1:3000/file/a.png\"}", "image", "http://127.0.0.1:3000/file/a.png" },
            { "audio", "{\"audioUrl\":\"http://127.0.0.1:3000/file/voice.ogg\"}", "ogg", "http://127.0.0.1:3000/file/voice.ogg" },
            { "video", "{\"videoUrl\":\"http://127.0.0.1:3000/file/v.mp4\"}", "video", "http://127.0.0.1:3000/file/v.mp4" },
            { "file", "{\"fileUrl\":\"http://127.0.0.1:3000/file/r.pdf\",\"title\":\"report.pdf\"}", "pdf", "http://127.0.0.1:3000/file/r.pdf|report" },
            { "carousel", "{\"items\":[{\"title\":\"Tea\",\"subtitle\":\"Hot\",\"imageUrl\":\"t.png\"},{\"title\":\"Cake\",\"subtitle\":\"Sweet\",\"imageUrl\":\"c.png\"}]}", "text", "Helper: \n- Tea\nHot\nt.png\n\n- Cake\nSweet\nc.png\n" },
            { "carousel", "{\"items\":[{\"title\":\"Tea\"}]}", "text", "Helper: \n- Tea\n\n\n" },
            { "card", "{\"imageUrl\":\"http://127.0.0.1:3000/file/card.png\"}", "image", "http://127.0.0.1:3000/file/card.png" },
            { "location", "{\"address\":\"Monas\",\"latitude\":-6.2,\"longitude\":106.8}", "text", "Helper: https://maps.google.com/maps?q=-6.2,106.8&z=20" },
            { "choice", "{\"text\":\"Pick\",\"options\":[{\"label\":\"Tea\",\"value\":\"1\"},{\"label\":\"Cake\",\"value\":\"2\"}]}", "text", "Helper: Pick\n- Tea\n    ketik \"1\"\n- Cake\n    ketik \"2\"" },
        };

        [Theory, MemberData(nameof(BotReplies))]
        public void BotRepliesAreSentAsTheirType(string type, string payload, string sentType, string body)
        {
            string to = Start.Number();
            // Account 12 is the one with an active bot, and the payload is embedded in a {type,
            // payload} object.
            Start.Queue("BotpressCloud", 12, to, "{\"type\":\"" + type + "\",\"payload\":" + payload + "}");

            var sent = Start.Sent(to, 1).Single();
            Assert.Equal(sentType, (string)sent["type"]);
            // Appends "|" and fileName only when the send has a string fileName, so the file row
            // can check both in one value.
            Assert.Equal(body, (string)sent["body"] + (sent["fileName"]?.Type == JTokenType.String ? "|" + sent["fileName"] : ""));
        }

        [Fact]
        public void CampaignIsQueuedInTheOutboxAndSent()
        {
            string to = Start.Number();
            var photo = Start.Uploaded("promo.jpg", "image/jpeg");
            var queued = Start.Queue("Campaign", 11, to, "Big sale", JsonConvert.SerializeObject(new[] { photo }));

            // A campaign sends its text first and then each attachment, so the order of sends
            // matters here.
            var sent = Start.Sent(to, 2);
            Assert.Equal(("text", "Big sale"), ((string)sent[0]["type"], (string)sent[0]["body"]));
            Assert.Equal(("image", ChatM.Cfg.BaseUrl + "file/" + photo.Filename), ((string)sent[1]["type"], (string)sent[1]["body"]));
            // Two success echoes are awaited, and the text's echo must keep the queued Data.Id.
            Assert.Contains(Start.Published(x => x.Cmd == "Account" && x.Source == "Success" && x.ToId == to, 2), x => x.Data.Id == queued.Data.Id && x.Detail.Body == "Big sale");
        }

        [Fact]
        public void EchoedLocationAndOrderKeepTheirDetails()
        {
            string toLocation = Start.Number(), toOrder = Start.Number();
            Start.Arrive(11, toLocation, "locationMessage", new { degreesLatitude = -6.2, degreesLongitude = 106.8, name = "Monas", address = "Jakarta" }, fromMe: true);
            Start.Arrive(11, toOrder, "interactiveMessage", new
            {
                header = new { },
                nativeFlowMessage = new { buttons = new[] { new { name = "review_and_pay", buttonParamsJson = "{\"currency\":\"IDR\",\"reference_id\":\"R1\",\"total_amount\":{\"value\":150000,\"offset\":100},\"order\":{\"status\":\"pending\",\"items\":[{\"name\":\"Tea\",\"quantity\":2,\"amount\":{\"value\":5000,\"offset\":100}}]}}" } } }
            }, fromMe: true);

            // Messages sent from the phone still get structured parsing, so the location's name
            // and address survive in BodyHtml.
            Assert.Contains("\"loc\":\"Monas - Jakarta\"", Echo(toLocation).Data.BodyHtml);
            var order = Echo(toOrder);
            Assert.Equal(14, order.Detail.BodyType);
            // Here one item of 2 at 5000/100 each gives jumlah_produk 2 and total_harga 150000/100
            // = 1500.0.
            Assert.Contains("\"nama_produk\":\"Tea\",\"jumlah_produk\":2,\"status_order\":\"pending\",\"total_harga\":1500.0", order.Data.BodyHtml);
        }
    }
}

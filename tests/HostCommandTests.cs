/*
 * Sends host commands through Program.Command, written as a command word followed by an account's
 * JSON. The tests check that Stop and Delete close only that account's gateway session, that
 * UpdateBot changes the stored bot settings and routes the next message to the bot, and that
 * commands naming no known account leave every session untouched. They share the running host that
 * Start sets up, so accounts 14 and 15 stay stopped for later tests.
 */
using ChatManager;
using ChatManagerShared;
using Newtonsoft.Json;
using Xunit;

namespace ChatWhatsApp.Tests
{
    /// <summary>Jobs 9 to 11: the start's typed commands, through ChatPlugin.</summary>
    public class HostCommandTests
    {
        public HostCommandTests() => Start.EnsureRunning();

        [Fact]
        public void StopClosesTheAccountsSessionWhileTheOthersGoOn()
        {
            // Stopped once, restarted through the plug-in, then stopped again. This proves that
            // Stop reaches the session a restart creates and not only the first one.
            Program.Command("Stop {\"Id\":14}");
            // Started again, as a host restarts an account: Stop reaches the new session.
            Program.Plugins[14].Start(JsonConvert.SerializeObject(new ChatM.ChatSessions { account = ChatM.Accounts.Single(x => x.Id == 14) }));
            Start.Until(() => WhatsApp._lstUser.ContainsKey("14"), "the session open again");
            Program.Command("Stop {\"Id\":14}");

            Assert.False(WhatsApp._lstUser.ContainsKey("14"));
            string from = Start.Number();
            Start.Arrive(14, from, "conversation", "anyone?");
            // Waits for account 11's inbox record, which shows the host still processes messages,
            // before checking that nothing arrived for account 14.
            Start.Contact(Start.Arrive(11, from, "conversation", "still here"));
            Assert.False(Start.Any(x => x.SenderId == from && x.ToId == "14"));
        }

        [Fact]
        public void DeleteEndsTheGatewaySession()
        {
            Program.Command("Delete {\"Id\":15}");

            Assert.False(WhatsApp._lstUser.ContainsKey("15"));
            // The gateway itself answers 404 once the session is deleted, which is stronger than
            // only dropping the local entry.
            var response = Start.Post("message/15", new { });
            Assert.Equal(404, (int)response.StatusCode);
            Assert.Contains("no such session", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void UpdateBotHandsTheNextMessageToTheBot()
        {
            Program.Command("UpdateBot {\"Id\":13,\"BotActive\":1,\"BotName\":\"Later\"}");

            Assert.Equal((1, "Later"), (ChatM.Accounts.Single(x => x.Id == 13).BotActive, ChatM.Accounts.Single(x => x.Id == 13).BotName));
            string from = Start.Number();
            Start.Arrive(13, from, "conversation", "hello bot");
            Start.Until(() => Start.List("bot").Any(x => (string)x["senderId"] == from && (string)x["text"] == "hello bot"), "the bot's message");
        }

        [Fact]
        public void CommandsForNoAccountChangeNothing()
        {
            var open = WhatsApp._lstUser.Keys.OrderBy(x => x).ToList();

            // Covers a null account as well as an id with no account behind it.
            foreach (var command in new[] { "Stop null", "Stop {\"Id\":999}", "Delete {\"Id\":999}", "UpdateBot {\"Id\":999,\"BotActive\":1}" })
                Program.Command(command);

            Assert.Equal(open, WhatsApp._lstUser.Keys.OrderBy(x => x).ToList());
            Assert.DoesNotContain(ChatM.Accounts, x => x.Id == 999);
        }
    }
}

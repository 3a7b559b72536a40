/*
 * Routes plugin commands to per-account WhatsApp instances kept in a static dictionary that every
 * ChatPlugin shares, keyed by account Id string. Start registers and starts an instance from
 * session JSON. Stop, Delete and UpdateBot then find that instance by the Id in account JSON, so
 * they reach nothing until Start has run for that Id.
 */
using ChatManagerShared;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using System.Runtime.Loader;
using Websocket.Client;
using static System.Net.Mime.MediaTypeNames;
using static ChatManagerShared.ChatM;

namespace ChatWhatsApp
{
    public class ChatPlugin : IPlugin
    {
        public readonly Account Account;

        // Where we store the list of the wa instances
        public static Dictionary<string, WhatsApp> lstWa = new Dictionary<string, WhatsApp>();
        /// <summary>
        /// Set only by Stop, Delete and UpdateBot to the instance they looked up; Start uses its
        /// own local.
        /// </summary>
        public WhatsApp _wa;

        public ChatPlugin(Account account)
        {
            Account = account;
        }

        public string Name()
        {
            return Account.Name;
        }

        public async void Start(string waSession)
        {

            WhatsApp _wa = new WhatsApp();

            // Parsed only for the account Id; the raw JSON string goes on to the instance's Start.
            ChatManagerShared.ChatM.ChatSessions chatSessionWa = JsonConvert.DeserializeObject<ChatM.ChatSessions>(waSession);

            // A Start for an account Id already registered replaces the earlier instance, so
            // Stop, Delete and UpdateBot reach the one started last.
            lstWa[chatSessionWa.account.Id.ToString()] = _wa;

            _wa.Start(chatSessionWa.account, waSession);

        }
        public void Stop(string akun)
        {

            Account akunFix = JsonConvert.DeserializeObject<Account>(akun);
            if (akunFix != null)
            {
                // The stored account from Accounts is forwarded, not the parsed copy, so only the
                // incoming Id matters; an unknown Id does nothing.
                var akunSingle = Accounts.Where(x => x.Id == akunFix.Id).FirstOrDefault();
                if (akunSingle != null)
                {
                    // An account that was never started has no entry and is skipped.
                    if (lstWa.ContainsKey(akunFix.Id.ToString()))
                    {
                        _wa = lstWa[akunFix.Id.ToString()];
                        _wa.Stop(akunSingle);
                    }
                }
            }
        }
        /// <summary>
        /// Same lookup as Stop; the entry stays in lstWa after its Delete call.
        /// </summary>
        public void Delete(string akun)
        {

            Account akunFix = JsonConvert.DeserializeObject<Account>(akun);
            if (akunFix != null)
            {
                var akunSingle = Accounts.Where(x => x.Id == akunFix.Id).FirstOrDefault();
                if (akunSingle != null)
                {
                    if (lstWa.ContainsKey(akunFix.Id.ToString()))
                    {
                        _wa = lstWa[akunFix.Id.ToString()];
                        _wa.Delete(akunSingle);
                    }
                }
            }
        }

        public void UpdateBot(string akun)
        {
            Account akunFix = JsonConvert.DeserializeObject<Account>(akun);
            if (akunFix != null)
            {
                var akunSingle = Accounts.Where(x => x.Id == akunFix.Id).FirstOrDefault();
                if (akunSingle != null)
                {
                    if (lstWa.ContainsKey(akunFix.Id.ToString()))
                    {
                        _wa = lstWa[akunFix.Id.ToString()];
                        _wa.UpdateBot(akunSingle);
                    }
                }
            }
        }

    }
}

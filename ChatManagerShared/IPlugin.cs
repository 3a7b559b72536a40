namespace ChatManagerShared
{
    /// <summary>
    /// What the host calls on a channel plug-in. Every call but Name takes a JSON string:
    /// Start a ChatM.ChatSessions, the others an Account.
    /// </summary>
    public interface IPlugin
    {
        string Name();
        void Start(string waSession);
        void Stop(string akun);
        void Delete(string akun);
        void UpdateBot(string akun);
    }
}

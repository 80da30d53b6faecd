namespace TordaNia.Core.Storage
{
    /// <summary>Токен сессии; хранится в KvStore.</summary>
    internal sealed class SessionStore
    {
        private const string KToken = "session_token";

        private readonly KvStore _store;

        public SessionStore(KvStore store)
        {
            _store = store;
        }

        public string Token
        {
            get { return _store.Get(KToken, null); }
            set { _store.Set(KToken, string.IsNullOrWhiteSpace(value) ? null : value.Trim()); }
        }

        public bool HasSession
        {
            get { return !string.IsNullOrEmpty(Token); }
        }

        public void Clear()
        {
            Token = null;
        }
    }
}

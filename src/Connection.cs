namespace Talvenix.Agent
{
    // Підключення агента до компанії (робочого простору) на сервері Talvenix.
    public class Connection
    {
        public string Id;
        public string Server;          // origin сервера, напр. https://app.talvenix.com
        public long WorkspaceId;
        public string WorkspaceName;
        public string Username;
        public long DeviceId;
        public string Token;           // токен агента; на диску — лише зашифрований Windows
        public string PairedAt;
        public string LastOkAt;
        public string LastError;
        public bool Pending;           // чекає коду підтвердження зі сторінки
    }
}

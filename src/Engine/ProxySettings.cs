namespace Engine
{
    /// <summary>
    /// Stored in the credentials file under "proxy". Without UseProxy requests go direct; with
    /// UseSystemProxy the system proxy is used, otherwise ProxyUrl with the optional login.
    /// </summary>
    public class ProxySettings
    {
        public bool UseProxy { get; set; }
        public bool UseSystemProxy { get; set; }
        public string? ProxyUrl { get; set; }
        public string? ProxyUsername { get; set; }
        public string? ProxyPassword { get; set; }
    }
}

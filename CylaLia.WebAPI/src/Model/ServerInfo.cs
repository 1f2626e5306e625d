namespace CylaLia.WebAPI.Model
{
    /// What api/info tells about the service.
    public class ServerInfo
    {
        public string ServerVersion { get; set; }
    }
}

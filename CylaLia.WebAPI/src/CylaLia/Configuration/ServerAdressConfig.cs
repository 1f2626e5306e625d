namespace CylaLia.Configuration
{
    /// <summary>A registered tenant server (multi-tenant ERP).</summary>
    public class ServerAdressConfig
    {
        public string ServerAdress { get; set; }
        public bool Enable { get; set; }
    }
}

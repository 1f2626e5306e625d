/*
 * One WMS user's settings within a company, matched by Name for its Language.
 */
namespace CylaLia.Configuration
{
    public class WMSUserSSettings
    {
        public string Name { get; set; }
        public string Language { get; set; }
        public bool Enable { get; set; }
    }
}

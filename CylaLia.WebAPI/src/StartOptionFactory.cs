/*
 * Builds the OWIN start options for the HTTP and HTTPS listeners and loads the application
 * modules. When an SSL port is configured but no certificate thumbprint is stored in the app
 * settings, Create generates a self-signed certificate and saves its thumbprint through
 * AddOrUpdateAppSettings. It then re-reads that setting to decide whether to bind the certificate
 * and add the HTTPS URL. The save and refresh must finish before that re-read.
 */
using System;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using CylaLia.ConfigurationWMS;
using CylaLia.Tools;
using CylaLia.WebAPI.Managers;
using Microsoft.Owin.Hosting;
using OpenNETCF.IoC;

namespace CylaLia.WebAPI
{
    public static class StartOptionFactory
    {
        public static StartOptions Create(int port)
        {
            StartOptions options = new StartOptions();
            if (port > 0) options.Urls.Add(string.Format("http://*:{0}/", port));

            // Generation runs only while the setting is empty, so once a thumbprint has been
            // saved, later calls reuse it.
            if (WMSConfiguration.Manager.PortSSL > 0 && string.IsNullOrEmpty(ConfigurationManager.AppSettings["portSSLCertThumbprint"]))
            {
                var sslManager = new SslManager();
                X509Certificate2 certificate = sslManager.GenerateSelfSignedCertificate(2);
                AddOrUpdateAppSettings("portSSLCertThumbprint",certificate.Thumbprint);
                // This is non-empty only if AddOrUpdateAppSettings saved the value and refreshed
                // the section.
                var ThumbSSLCert = ConfigurationManager.AppSettings["portSSLCertThumbprint"];
                if (!string.IsNullOrEmpty(ThumbSSLCert))
                {
                    Console.WriteLine("Generated SelfSignedCertificate SSL");
                }
            }

            // This holds either an existing thumbprint or the one just saved; if the write failed
            // it stays empty and no HTTPS URL is added.
            var ThumbprintCert = ConfigurationManager.AppSettings["portSSLCertThumbprint"];
            if (!String.IsNullOrWhiteSpace(ThumbprintCert))
            {
                if (WMSConfiguration.Manager.PortSSL > 0)
                {
                    var sslManager = new SslManager();
                    sslManager.BindCertToPort(WMSConfiguration.Manager.PortSSL, ThumbprintCert);
                    options.Urls.Add(string.Format("https://*:{0}", WMSConfiguration.Manager.PortSSL));
                }
            }
            // load any application modules
            RootWorkItem.SetModuleInfoStore(new CylaLiaStore());
            // Each call to Create sets the module store and loads the modules again.
            RootWorkItem.Modules.LoadModules();

            return options;
        }



        public static void AddOrUpdateAppSettings(string key, string value)
        {
            try
            {
                var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = configFile.AppSettings.Settings;
                if (settings[key] == null)
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key].Value = value;
                }
                configFile.Save(ConfigurationSaveMode.Modified);
                // Without the refresh, ConfigurationManager.AppSettings would keep returning the
                // cached value, and Create would not see the new thumbprint.
                ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);
            }
            catch (ConfigurationErrorsException)
            {
                // The error is only printed, so the caller still reads the old or missing value.
                Console.WriteLine("Error writing app settings");
            }
        }
    }
}

/*
 * Reads the path of the "CylaLia WMS Server" Windows service's executable through WMI, takes its
 * folder, and starts a settings executable from that folder's WMSSettings subfolder if the file
 * exists.
 */
using System;
using System.Management;
using System.IO;
using System.Diagnostics;

namespace CylaLia.ServiceManager.WebApiSettings
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {


            string WMSPackFolder = "";
            using (ManagementObject wmiService = new ManagementObject("Win32_Service.Name='CylaLia WMS Server'"))
            {
                wmiService.Get();
                string ImagePath = wmiService["PathName"].ToString();
                // For example, "C:\Svc\CylaLia.Service.Host.exe" in quotes becomes C:\Svc once the
                // quotes, the file name and the trailing backslash are removed.
                WMSPackFolder = ImagePath.TrimStart('\"', '\\').Replace("CylaLia.Service.Host.exe", "").TrimEnd('\"', '\\');
            }

            string WmsPackageUpdaterLocation = Path.Combine(WMSPackFolder, "WMSSettings/CylaLia.ServiceManager.WebApiSettings.exe");
            // If the settings executable is missing, the program ends without showing any message.
            if (!File.Exists(WmsPackageUpdaterLocation))
                return;

            Process proc = new Process();
            proc.StartInfo = new ProcessStartInfo(WmsPackageUpdaterLocation);
            // Main returns right after the start and does not wait for the launched process.
            proc.Start();
        }
    }
}

/*
 * Creates certificates for HTTPS and binds one to a port through netsh. The constructor takes the
 * executing assembly's Guid attribute as the application id and the entry assembly's name for
 * certificate subjects. GenerateSelfSignedCertificate makes a CA certificate, puts it in the
 * machine Root store, passes the CA's key and name to a second certificate and stores that one in
 * the machine My store. BindCertToPort then finds a certificate by thumbprint in that store and
 * replaces any binding on the port.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using CylaLia.Core2.Add_On.Ssl;

namespace CylaLia.WebAPI.Managers
{
    public class SslManager
    {
        private readonly string _appId;
        private readonly string _nameId;
        private readonly CertHelper _certHelper;

        public SslManager()
        {
            _certHelper = new CertHelper();
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            // Requires the assembly to carry a GuidAttribute; index 0 throws otherwise. This value
            // becomes the netsh appid.
            GuidAttribute attribute = (GuidAttribute) Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), true)[0];
            _appId = attribute.Value;
            _nameId = entryAssembly.GetName().Name;
        }

        public X509Certificate2 GenerateSelfSignedCertificate(int yearsValid)
        {
            CertHelper certHelper = new CertHelper();
            Org.BouncyCastle.Crypto.AsymmetricKeyParameter keyParameter;
            // Both certificates expire yearsValid years after local now and get 2048 as the key
            // size argument.
            X509Certificate2 rootCert = certHelper.GenerateCaCertificate("CN=" + _nameId + "-CA", out keyParameter, DateTime.Now.AddYears(yearsValid), 2048);
            certHelper.AddCertToStore(rootCert, StoreName.Root, StoreLocation.LocalMachine);
            
            X509Certificate2 selfSignedCert = certHelper.GenerateSelfSignedCertificate("CN=" + _nameId, "CN=" + _nameId + "-CA",
                keyParameter, DateTime.Now.AddYears(yearsValid), 2048);
            // Exporting to PFX and reimporting with PersistKeySet keeps the private key with the
            // stored certificate; the caller receives the object from before export.
            byte[] certBytes = selfSignedCert.Export(X509ContentType.Pfx);
            certHelper.AddCertToStore(new X509Certificate2(certBytes, (string)null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet), StoreName.My, StoreLocation.LocalMachine);
            return selfSignedCert;
        }

        public bool BindCertToPort(int port, string certThumbprint)
        {
            // Without a matching certificate in LocalMachine My the method returns false and netsh
            // never runs.
            X509Certificate2 cert = GetCertFormStore(StoreName.My, StoreLocation.LocalMachine, X509FindType.FindByThumbprint, certThumbprint);
            if (cert == null)
            {
                return false;
            }

            // Any existing binding for the port on all IPv4 addresses is deleted first, since
            // netsh add refuses a port that is already bound.
            string args = string.Format("http delete sslcert ipport=0.0.0.0:{0}", port);
            ProcessStartInfo processStartInfo = new ProcessStartInfo("netsh", args)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process result = Process.Start(processStartInfo);
            result?.WaitForExit();
            result.Close();
            result.Dispose();

            //添加SSL
            args = string.Format("http add sslcert ipport=0.0.0.0:{0} certhash={1} appid={{{2}}}", port, certThumbprint, _appId);
            processStartInfo = new ProcessStartInfo("netsh", args)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            result = Process.Start(processStartInfo);
            // Redirected output is drained line by line to the console before waiting, so a full
            // output pipe can't stall the process.
            while (result != null && !result.StandardOutput.EndOfStream)
            {
                Console.WriteLine(result.StandardOutput.ReadLine() ?? "");
            }

            result?.WaitForExit();
            result.Close();
            result.Dispose();

            // True is returned whatever netsh reports.
            return true;
        }

        public X509Certificate2 GetCertFormStore(StoreName st, StoreLocation sl, X509FindType findBy, string value)
        {
            X509Certificate2 result = null;
            X509Store x509Store = new X509Store(st, sl);
            // OpenExistingOnly throws if the store doesn't exist instead of creating it.
            x509Store.Open(OpenFlags.OpenExistingOnly);
            // With validOnly false, expired or untrusted certificates also match; the first match
            // is returned, or null when none.
            X509Certificate2Collection certificateCollection = x509Store.Certificates.Find(findBy, value, false);
            if (certificateCollection.Count > 0)
            {
                result = certificateCollection[0];
            }

            return result;
        }
    }
}

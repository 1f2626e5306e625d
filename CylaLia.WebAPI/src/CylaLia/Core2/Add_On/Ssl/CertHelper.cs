/*
 * Generates RSA key pairs with BouncyCastle and builds X.509 v3 certificates that come back as
 * X509Certificate2 objects carrying their private keys. GenerateCaCertificate self-signs and hands
 * out its private key, which the caller passes as issuerPrivateKey to sign server certificates;
 * AddCertToStore puts either into a certificate store.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace CylaLia.Core2.Add_On.Ssl
{
    /// Makes RSA certificates for the service's HTTPS port: a CA certificate and a server certificate signed by it.
    public class CertHelper
    {
        private readonly SecureRandom random = new SecureRandom();

        public X509Certificate2 GenerateCaCertificate(string subject, out AsymmetricKeyParameter caPrivateKey, DateTime notAfter, int keyStrength)
        {
            var keys = NewKeyPair(keyStrength);
            caPrivateKey = keys.Private;
            return Build(subject, subject, keys, keys.Private, notAfter, true);
        }

        /// <summary>
        /// Gets a fresh key pair of keyStrength bits but is signed with issuerPrivateKey, under the
        /// issuer name given.
        /// </summary>
        public X509Certificate2 GenerateSelfSignedCertificate(string subject, string issuer, AsymmetricKeyParameter issuerPrivateKey, DateTime notAfter, int keyStrength) =>
            Build(subject, issuer, NewKeyPair(keyStrength), issuerPrivateKey, notAfter, false);

        public void AddCertToStore(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            // Close runs in finally so the store is released even when Add throws.
            try { store.Add(cert); }
            finally { store.Close(); }
        }

        private AsymmetricCipherKeyPair NewKeyPair(int keyStrength)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, keyStrength));
            return generator.GenerateKeyPair();
        }

        private X509Certificate2 Build(string subject, string issuer, AsymmetricCipherKeyPair keys, AsymmetricKeyParameter signingKey, DateTime notAfter, bool isCa)
        {
            var generator = new X509V3CertificateGenerator();
            // A random serial between 1 and long.MaxValue, so certificates made from the same CA
            // differ in serial.
            generator.SetSerialNumber(BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), random));
            generator.SetIssuerDN(new X509Name(issuer));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetNotBefore(DateTime.UtcNow.Date);
            generator.SetNotAfter(notAfter);
            generator.SetPublicKey(keys.Public);
            // Marked critical; isCa decides whether the certificate may sign others.
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(isCa));
            if (!isCa) generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
            var cert = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signingKey, random));

            var store = new Pkcs12StoreBuilder().Build();
            // Packing key and certificate into a PKCS#12 blob and reloading it is how the returned
            // X509Certificate2 gets its private key attached.
            store.SetKeyEntry("key", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(cert) });
            // A throwaway password used only for this in-memory round trip.
            var password = Guid.NewGuid().ToString("N");
            using (var pfx = new MemoryStream())
            {
                store.Save(pfx, password.ToCharArray(), random);
                // Exportable lets the key be exported again; PersistKeySet keeps it stored after
                // the object is disposed.
                return new X509Certificate2(pfx.ToArray(), password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
        }
    }
}

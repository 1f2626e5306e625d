using System;
using System.Security.Cryptography;
using System.Text;

namespace CylaLia.Tools.Licensing
{
    /// The server's RSA key pair, made at start; clients get the public key to encrypt what they send.
    public class RsaEncryption
    {
        private static readonly Lazy<RsaEncryption> instance = new Lazy<RsaEncryption>(() => new RsaEncryption());
        private readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);

        public static RsaEncryption Instance => instance.Value;

        /// The public key as RSAKeyValue XML.
        public string PublicKeyString => rsa.ToXmlString(false);

        /// Decrypts Base64 text encrypted with the public key (OAEP padding).
        public string Decrypt(string base64) => Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(base64), true));

        public override string ToString() => "RSA " + rsa.KeySize;
    }
}

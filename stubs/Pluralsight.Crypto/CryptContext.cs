// Stand-in for Pluralsight.Crypto's CryptContext and SelfSignedCertProperties: a self-signed X.509 v3 certificate
// (SHA-256 with RSA) with a new RSA key of the asked length, the key attached to the certificate. .NET's
// CertificateRequest would do it, but Mono refuses it (PlatformNotSupportedException), so the certificate is encoded
// here in DER.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Pluralsight.Crypto
{
    public class SelfSignedCertProperties
    {
        public X500DistinguishedName Name { get; set; }

        public DateTime ValidFrom { get; set; }

        public DateTime ValidTo { get; set; }

        public int KeyBitLength { get; set; }

        public bool IsPrivateKeyExportable { get; set; }
    }

    public class CryptContext : IDisposable
    {
        private static readonly byte[] Sha256WithRsa = { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x0B };
        private static readonly byte[] RsaEncryption = { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };
        private static readonly byte[] Null = { 0x05, 0x00 };
        private bool _opened;

        public void Open()
        {
            _opened = true;
        }

        public X509Certificate2 CreateSelfSignedCertificate(SelfSignedCertProperties properties)
        {
            if (!_opened) throw new InvalidOperationException("The context is not open.");
            var flags = properties.IsPrivateKeyExportable ? CspProviderFlags.NoFlags : CspProviderFlags.UseNonExportableKey;
            // Mono drops the private key that it attaches to a certificate when one of the key's numbers starts with a
            // zero byte (about one key in fifty): such a key is made again
            RSACryptoServiceProvider key;
            do
            {
                key = new RSACryptoServiceProvider(properties.KeyBitLength, new CspParameters { Flags = flags });
            }
            while (StartsWithZero(key.ExportParameters(true)));
            RSAParameters publicKey = key.ExportParameters(false);
            var serial = new byte[8];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(serial);
            serial[0] &= 0x7F;

            byte[] algorithm = Der(0x30, Sha256WithRsa, Null);
            byte[] tbs = Der(0x30,
                Der(0xA0, Der(0x02, new byte[] { 2 })),
                Der(0x02, serial),
                algorithm,
                properties.Name.RawData,
                Der(0x30, Time(properties.ValidFrom), Time(properties.ValidTo)),
                properties.Name.RawData,
                Der(0x30, Der(0x30, RsaEncryption, Null),
                    BitString(Der(0x30, Integer(publicKey.Modulus), Integer(publicKey.Exponent)))));
            byte[] signature = key.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using (var certificate = new X509Certificate2(Der(0x30, tbs, algorithm, BitString(signature))))
            {
                return certificate.CopyWithPrivateKey(key);
            }
        }

        public void Dispose()
        {
            _opened = false;
        }

        private static bool StartsWithZero(RSAParameters key)
        {
            return new[] { key.D, key.P, key.Q, key.DP, key.DQ, key.InverseQ }.Any(n => n[0] == 0);
        }

        private static byte[] Der(byte tag, params byte[][] contents)
        {
            byte[] content = contents.SelectMany(c => c).ToArray();
            var result = new List<byte> { tag };
            if (content.Length < 0x80)
            {
                result.Add((byte)content.Length);
            }
            else
            {
                byte[] length = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                result.Add((byte)(0x80 | length.Length));
                result.AddRange(length);
            }
            result.AddRange(content);
            return result.ToArray();
        }

        private static byte[] Integer(byte[] unsigned)
        {
            return Der(0x02, (unsigned[0] & 0x80) != 0 ? new byte[] { 0 }.Concat(unsigned).ToArray() : unsigned);
        }

        private static byte[] BitString(byte[] bits)
        {
            return Der(0x03, new byte[] { 0 }, bits);
        }

        // RFC 5280: UTCTime up to 2049, GeneralizedTime from 2050.
        private static byte[] Time(DateTime time)
        {
            DateTime utc = time.ToUniversalTime();
            return utc.Year < 2050
                ? Der(0x17, System.Text.Encoding.ASCII.GetBytes(utc.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"))
                : Der(0x18, System.Text.Encoding.ASCII.GetBytes(utc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"));
        }
    }
}

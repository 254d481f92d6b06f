// The sign-in stand-in's certificate authority, the TLS certificates of login.microsoftonline.com and
// graph.microsoft.com that it issues, and the key that signs access tokens. They are made at the first start into the
// folder given (ca.crt, the authority's certificate; ca.pfx, login.microsoftonline.com.pfx, graph.microsoft.com.pfx and
// signing.pfx with their keys), then read from it: several stand-ins started at once make them once (the folder is
// made under another name and renamed). Trust() has Mono and .NET trust the authority; it may run again and at once.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace SignInService
{
    public sealed class Authority
    {
        const string CaFile = "ca.crt";
        readonly string _folder;

        Authority(string folder)
        {
            _folder = folder;
            Ca = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(folder, CaFile));
            Signing = Load("signing");
            KeyId = Base64Url(Signing.GetCertHash());
            SignInStandIn.AccessTokenCheck.AddKey(KeyId, Signing.GetRSAPublicKey().ExportParameters(false));
        }

        public X509Certificate2 Ca { get; }

        /// <summary>The certificate whose key signs the access tokens.</summary>
        public X509Certificate2 Signing { get; }

        /// <summary>The id of the signing key (kid and x5t of a token): the certificate's SHA-1 hash, base64url.</summary>
        public string KeyId { get; }

        public X509Certificate2 ServerCertificate(string host)
        {
            return Load(host);
        }

        X509Certificate2 Load(string name)
        {
            return X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(_folder, name + ".pfx"), null);
        }

        public static Authority LoadOrCreate(string folder)
        {
            if (!File.Exists(Path.Combine(folder, CaFile)))
            {
                string made = folder + ".new-" + Guid.NewGuid().ToString("N");
                Create(made);
                try
                {
                    Directory.Move(made, folder);
                }
                catch (IOException)
                {
                    // another stand-in made it first
                    Directory.Delete(made, true);
                }
            }
            return new Authority(folder);
        }

        static void Create(string folder)
        {
            Directory.CreateDirectory(folder);
            DateTimeOffset now = DateTimeOffset.UtcNow.AddDays(-1);
            using (RSA caKey = RSA.Create(2048))
            {
                // an authority of its own name: Mono keeps a trusted authority in a file named by the hash of its name,
                // so the authorities of two stand-in folders on one machine must not share a name
                string name = "CN=Sign-in stand-in authority " + Guid.NewGuid().ToString("N") + ", O=Stand-in";
                var request = new CertificateRequest(name, caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                using (X509Certificate2 ca = request.CreateSelfSigned(now, now.AddYears(10)))
                {
                    File.WriteAllText(Path.Combine(folder, CaFile), ca.ExportCertificatePem() + "\n");
                    File.WriteAllBytes(Path.Combine(folder, "ca.pfx"), ca.Export(X509ContentType.Pkcs12));
                    foreach (string host in new[] { Login.Host, Graph.Host })
                    {
                        Issue(ca, host, true, folder);
                    }
                    Issue(ca, "Sign-in stand-in token signing", false, folder, "signing");
                }
            }
        }

        static void Issue(X509Certificate2 ca, string name, bool server, string folder, string file = null)
        {
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
                if (server)
                {
                    var names = new SubjectAlternativeNameBuilder();
                    names.AddDnsName(name);
                    request.CertificateExtensions.Add(names.Build());
                    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                }
                else
                {
                    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
                }
                byte[] serial = RandomNumberGenerator.GetBytes(16);
                serial[0] &= 0x7f;
                using (X509Certificate2 issued = request.Create(ca, ca.NotBefore, ca.NotAfter, serial))
                using (X509Certificate2 withKey = issued.CopyWithPrivateKey(key))
                {
                    File.WriteAllBytes(Path.Combine(folder, (file ?? name) + ".pfx"), withKey.Export(X509ContentType.Pkcs12));
                }
            }
        }

        /// <summary>
        /// Has Mono (cert-sync --user, when Mono is there) and .NET (the CurrentUser Root store, which its chain building
        /// trusts on Linux) trust the authority. Stand-ins started at once take turns through a lock file.
        /// </summary>
        public void Trust()
        {
            using (LockFile(Path.Combine(_folder, "trust.lock")))
            {
                using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    if (store.Certificates.Find(X509FindType.FindByThumbprint, Ca.Thumbprint, false).Count == 0)
                        store.Add(X509CertificateLoader.LoadCertificate(Ca.RawData));
                }
                string certSync = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator)
                    .Select(p => Path.Combine(p, "cert-sync")).FirstOrDefault(File.Exists);
                // cert-sync takes Mono's trusted authorities out and puts back those it is given, so while it runs the
                // programs that use this stand-in trust nothing: it runs only when Mono does not trust this one yet
                if (certSync == null || MonoTrusts()) return;
                var start = new ProcessStartInfo(certSync) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                start.ArgumentList.Add("--user");
                start.ArgumentList.Add(Path.Combine(_folder, CaFile));
                using (Process sync = Process.Start(start))
                {
                    sync.StandardOutput.ReadToEnd();
                    sync.StandardError.ReadToEnd();
                    sync.WaitForExit();
                }
            }
        }

        /// <summary>Whether Mono trusts the authority: it keeps each authority it trusts as a PEM file in its user Trust folder.</summary>
        bool MonoTrusts()
        {
            string monoTrust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            string body = Convert.ToBase64String(Ca.RawData);
            return Directory.Exists(monoTrust)
                && Directory.GetFiles(monoTrust).Any(f => string.Concat(File.ReadAllText(f).Where(c => !char.IsWhiteSpace(c))).Contains(body));
        }

        static FileStream LockFile(string path)
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (tries < 600)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}

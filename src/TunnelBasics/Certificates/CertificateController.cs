using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using S7O.CommonInterfaces.Tunnel;
using S7O.CommonServices.Tunnel;
using S7O.TunnelBasics.Trace;

namespace S7O.TunnelBasics.Certificates
{
    /// <summary>
    /// Certificate commands on the LocalMachine\My store and the HTTPS binding of the tunnel server's
    /// certificate. Certificates are made with BouncyCastle, since CertificateRequest is not
    /// supported under Mono.
    /// </summary>
    public class CertificateController
    {
        private const string HTTPS_APP_ID = "{6c3d1d5e-8f0b-4a57-9a39-2f4e6b1c7d20}";
        private const X509KeyStorageFlags STORAGE_FLAGS =
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable;

        private readonly TraceManaged m_Trace = TraceManaged.GetTrace();

        /// <summary>
        /// Binds the certificate, which must be in the given store, to port 443 for HTTPS.
        /// </summary>
        /// <returns>206 when the certificate is not in the store, else the exit code of netsh.</returns>
        public int BindCertificate(string thumbprint, StoreLocation storeLocation, StoreName storeName)
        {
            m_Trace.Trace(TraceState.MethodCall, ">> CertificateController.BindCertificate " + thumbprint);
            using (var store = new X509Store(storeName, storeLocation))
            {
                store.Open(OpenFlags.ReadOnly);
                if (thumbprint == null || store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count == 0)
                {
                    m_Trace.Trace(TraceState.Error, "<< CertificateController.BindCertificate certificate not found");
                    return 206;
                }
            }

            var process = Process.Start(new ProcessStartInfo("netsh",
                "http add sslcert ipport=0.0.0.0:443 certhash=" + thumbprint + " appid=" + HTTPS_APP_ID) { UseShellExecute = false });
            process.WaitForExit();
            m_Trace.Trace(TraceState.MethodCall, "<< CertificateController.BindCertificate netsh=" + process.ExitCode);
            return process.ExitCode;
        }

        /// <summary>
        /// Runs a certificate command; its Result and Data are set on the response (a new one when
        /// null). Missing data or an unknown certificate give 206; other exceptions propagate.
        /// </summary>
        public ConfigurationServiceResponse SyncCertificateHandling(Commands command, CertificateData data,
                                                                    ConfigurationServiceResponse response)
        {
            m_Trace.Trace(TraceState.MethodCall, ">> CertificateController.SyncCertificateHandling " + command);
            response = response ?? new ConfigurationServiceResponse();
            response.Command = command;
            response.Result = 0;

            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                if (command == Commands.GetCertificatesFromStore)
                {
                    response.Data = store.Certificates.Cast<X509Certificate2>()
                        .Select(certificate => new CertificateData { SubjectName = certificate.Subject, Thumbprint = certificate.Thumbprint })
                        .ToArray();
                }
                else if (data == null)
                {
                    response.Result = 206;
                }
                else if (command == Commands.CreateCertificate && !string.IsNullOrEmpty(data.SubjectName))
                {
                    var certificate = new X509Certificate2(CreatePfx(data.SubjectName, KeyPurposeID.id_kp_serverAuth, ""), "", STORAGE_FLAGS);
                    AddToStore(store, certificate);
                    response.Data = new CertificateData { SubjectName = certificate.Subject, Thumbprint = certificate.Thumbprint };
                }
                else if (command == Commands.ImportCertificate && !string.IsNullOrEmpty(data.FilePath))
                {
                    AddToStore(store, new X509Certificate2(data.FilePath, data.Password, STORAGE_FLAGS));
                }
                else if (command == Commands.ExportCertificate && !string.IsNullOrEmpty(data.FilePath))
                {
                    response.Result = Export(store, data);
                }
                else if (command == Commands.CreateUserAuthCertificate && !string.IsNullOrEmpty(data.SubjectName)
                         && !string.IsNullOrEmpty(data.FilePath))
                {
                    var pfx = CreatePfx(data.SubjectName, KeyPurposeID.id_kp_clientAuth, data.Password ?? "");
                    File.WriteAllBytes(data.FilePath, pfx);
                    response.Data = new X509Certificate2(pfx, data.Password ?? "").Thumbprint;
                }
                else
                {
                    response.Result = 206;
                }
            }

            m_Trace.Trace(TraceState.MethodCall, "<< CertificateController.SyncCertificateHandling result=" + response.Result);
            return response;
        }

        /// <summary>
        /// Writes the certificate of data.Thumbprint to data.FilePath: as PFX with its private key
        /// when a password is given, else DER. 206 when the store holds no such certificate.
        /// </summary>
        private static int Export(X509Store store, CertificateData data)
        {
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, data.Thumbprint ?? "", false);
            if (found.Count == 0)
            {
                return 206;
            }

            var certificate = found[0];
            if (string.IsNullOrEmpty(data.Password))
            {
                File.WriteAllBytes(data.FilePath, certificate.Export(X509ContentType.Cert));
                return 0;
            }

            if (!certificate.HasPrivateKey)
            {
                var keyContainer = KeyContainer(certificate.Thumbprint);
                keyContainer.Flags |= CspProviderFlags.UseExistingKey;
                certificate = certificate.CopyWithPrivateKey(new RSACryptoServiceProvider(keyContainer));
            }

            File.WriteAllBytes(data.FilePath, certificate.Export(X509ContentType.Pfx, data.Password));
            return 0;
        }

        /// <summary>
        /// Adds the certificate to the store and keeps its private key in the machine key container
        /// named by its thumbprint, from where an export takes it when the store gives the
        /// certificate without its key (Mono's store keeps no private keys).
        /// </summary>
        private static void AddToStore(X509Store store, X509Certificate2 certificate)
        {
            store.Add(certificate);
            if (certificate.HasPrivateKey)
            {
                using (var key = new RSACryptoServiceProvider(KeyContainer(certificate.Thumbprint)))
                {
                    key.PersistKeyInCsp = true;
                    key.ImportParameters(certificate.GetRSAPrivateKey().ExportParameters(true));
                }
            }
        }

        private static CspParameters KeyContainer(string thumbprint)
        {
            return new CspParameters { KeyContainerName = thumbprint, Flags = CspProviderFlags.UseMachineKeyStore };
        }

        /// <summary>
        /// A self-signed certificate for the subject with the given extended key usage and its
        /// private key, as PFX bytes protected by the password.
        /// </summary>
        private static byte[] CreatePfx(string subjectName, KeyPurposeID purpose, string password)
        {
            var random = new SecureRandom();
            var keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(new KeyGenerationParameters(random, 2048));
            var keyPair = keyPairGenerator.GenerateKeyPair();

            var subject = new X509Name("CN=" + subjectName);
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, random).Add(BigInteger.One));
            generator.SetIssuerDN(subject);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
            generator.SetPublicKey(keyPair.Public);
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(purpose));
            var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, random));

            var pkcs12 = new Pkcs12StoreBuilder().Build();
            pkcs12.SetKeyEntry("key", new AsymmetricKeyEntry(keyPair.Private), new[] { new X509CertificateEntry(certificate) });
            using (var stream = new MemoryStream())
            {
                pkcs12.Save(stream, password.ToCharArray(), random);
                return stream.ToArray();
            }
        }
    }
}

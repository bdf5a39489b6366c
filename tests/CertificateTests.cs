/*
 * Drives the certificate commands through the manager and checks their effects in the local
 * machine certificate stores, then tests ClientCertificateValidator on a chain built with
 * BouncyCastle. Each test instance gets its own temporary file from Path.GetTempFileName, which is
 * used for exports and user certificates and deleted in Dispose. Certificates a test creates are
 * removed from the My store by thumbprint before the test ends, and the generated root is taken
 * out of the trusted root store in a finally block.
 */
using System;
using System.IdentityModel.Tokens;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using S7O.CommonInterfaces.Tunnel;
using S7O.CommonServices.Tunnel;
using S7O.TunnelBasics.Certificates;
using S7O.TunnelBasics.Trace;
using Xunit;

namespace S7O.Tests
{
    public class CertificateTests : ManagerTest
    {
        private readonly string m_File = Path.GetTempFileName();

        [Fact]
        public void CreatedCertificateIsListed()
        {
            var thumbprint = Create("tunnel-test-listed");
            Assert.Contains(Assert.IsType<CertificateData[]>(Execute(Commands.GetCertificatesFromStore, null).Data),
                            certificate => certificate.Thumbprint == thumbprint);
            Remove(thumbprint);
        }

        [Fact]
        public void ExportedCertificateIsImportedAgainWithItsPrivateKey()
        {
            var thumbprint = Create("tunnel-test-exported");
            // Reopening the exported file with the same password and checking HasPrivateKey shows
            // the export carried the private key.
            Assert.Equal(0, Execute(Commands.ExportCertificate, new CertificateData { Thumbprint = thumbprint, FilePath = m_File, Password = "secret" }).Result);
            Assert.True(new X509Certificate2(m_File, "secret").HasPrivateKey);
            Remove(thumbprint);
            Assert.DoesNotContain(Assert.IsType<CertificateData[]>(Execute(Commands.GetCertificatesFromStore, null).Data),
                                  certificate => certificate.Thumbprint == thumbprint);

            // The import restores the certificate removed above, so the second export by the same
            // thumbprint can only succeed if the import put it back.
            Assert.Equal(0, Execute(Commands.ImportCertificate, new CertificateData { FilePath = m_File, Password = "secret" }).Result);
            // Deleting the first export means the check below can only open what the second export
            // wrote with the new password.
            File.Delete(m_File);
            Assert.Equal(0, Execute(Commands.ExportCertificate, new CertificateData { Thumbprint = thumbprint, FilePath = m_File, Password = "again" }).Result);
            Assert.True(new X509Certificate2(m_File, "again").HasPrivateKey);
            Remove(thumbprint);
        }

        [Fact]
        public void UserAuthenticationCertificateOpensWithItsPassword()
        {
            var response = Execute(Commands.CreateUserAuthCertificate,
                                   new CertificateData { SubjectName = "tunnel-test-user", FilePath = m_File, Password = "secret" });
            Assert.Equal(0, response.Result);
            var certificate = new X509Certificate2(m_File, "secret");
            // For this command the response data is the bare thumbprint string, unlike
            // CreateCertificate, whose data is a CertificateData.
            Assert.Equal(certificate.Thumbprint, response.Data);
            Assert.True(certificate.HasPrivateKey);
        }

        [Fact]
        public void MissingDataOrUnknownCertificateGives206()
        {
            // All three failures share the code 206: no data at all, an import with an empty
            // CertificateData, and an export whose thumbprint the test expects to match nothing.
            Assert.Equal(206, Execute(Commands.CreateCertificate, null).Result);
            Assert.Equal(206, Execute(Commands.ImportCertificate, new CertificateData()).Result);
            Assert.Equal(206, Execute(Commands.ExportCertificate, new CertificateData { Thumbprint = "00", FilePath = m_File }).Result);
        }

        [Fact]
        public void ClientCertificateValidatorTrustsTheChainOfATrustedThumbprintOnly()
        {
            var random = new SecureRandom();
            var caKey = KeyPair(random);
            var ca = Issue("CN=tunnel-test-ca", caKey, "CN=tunnel-test-ca", caKey.Private, random);
            // The client certificate names the root as issuer and is signed with the root's
            // private key, so the root is the only link above it.
            var client = Issue("CN=tunnel-test-client", KeyPair(random), "CN=tunnel-test-ca", caKey.Private, random);
            using (var root = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                root.Open(OpenFlags.ReadWrite);
                root.Add(ca);
                try
                {
                    var trusted = new Configuration().System.ThumbprintsAuthUsers;
                    trusted.Add(ca.Thumbprint);
                    // Passing here means no exception. The two calls below must throw
                    // SecurityTokenValidationException, once with an empty trusted list and once
                    // with a list whose only entry is no longer the root's thumbprint.
                    new ClientCertificateValidator(trusted, TraceManaged.GetTrace()).Validate(client);

                    Assert.Throws<SecurityTokenValidationException>(
                        () => new ClientCertificateValidator(new Configuration().System.ThumbprintsAuthUsers, TraceManaged.GetTrace()).Validate(client));
                    trusted[0] = "00";
                    Assert.Throws<SecurityTokenValidationException>(() => new ClientCertificateValidator(trusted, TraceManaged.GetTrace()).Validate(client));
                }
                finally
                {
                    // Taking the root out again keeps the generated certificate from staying
                    // trusted on the machine after the test.
                    root.Remove(ca);
                }
            }
        }

        private static AsymmetricCipherKeyPair KeyPair(SecureRandom random)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 2048));
            return generator.GenerateKeyPair();
        }

        private static X509Certificate2 Issue(string subject, AsymmetricCipherKeyPair key, string issuer,
                                              AsymmetricKeyParameter issuerKey, SecureRandom random)
        {
            var generator = new X509V3CertificateGenerator();
            // BigInteger(64, random) is a random value from 0 to 2^64 − 1; adding one keeps the
            // serial above zero, so a draw of 0 gives serial 1.
            generator.SetSerialNumber(new BigInteger(64, random).Add(BigInteger.One));
            generator.SetIssuerDN(new X509Name(issuer));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(key.Public);
            // The CA flag is set only when subject equals issuer, so the self-signed root gets
            // true and the client false; the extension is marked critical.
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(subject == issuer));
            return new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerKey, random)).GetEncoded());
        }

        private string Create(string subjectName)
        {
            var response = Execute(Commands.CreateCertificate, new CertificateData { SubjectName = subjectName });
            Assert.Equal(0, response.Result);
            return Assert.IsType<CertificateData>(response.Data).Thumbprint;
        }

        private static void Remove(string thumbprint)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                // Passing false for validOnly finds the certificate whether or not it validates.
                store.RemoveRange(store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false));
            }
        }

        public override void Dispose()
        {
            File.Delete(m_File);
            base.Dispose();
        }
    }
}

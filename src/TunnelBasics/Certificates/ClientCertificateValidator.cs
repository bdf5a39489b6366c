/*
 * Validates a client X.509 certificate in two stages. It first builds a chain under a policy that
 * skips revocation checks and evaluates at the current local time. It then accepts the certificate
 * only if some certificate in that chain has a thumbprint in the configured list. A failure at
 * either stage is traced and thrown as a SecurityTokenValidationException.
 */
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using S7O.TunnelBasics.Trace;

namespace S7O.TunnelBasics.Certificates
{
    internal class ClientCertificateValidator : X509CertificateValidator
    {
        /// <summary>
        /// The caller supplies this list. If it is null or empty, every certificate passes chain
        /// building but fails the trust stage.
        /// </summary>
        private readonly List<string> m_TrustedThumbprints;
        private readonly TraceManaged m_Trace;

        public ClientCertificateValidator(List<string> trustedThumbprints, TraceManaged trace)
        {
            m_TrustedThumbprints = trustedThumbprints;
            m_Trace = trace;
        }

        public override void Validate(X509Certificate2 certificate)
        {
            var chain = new X509Chain
            {
                ChainPolicy =
                {
                    RevocationMode = X509RevocationMode.NoCheck, 
                    RevocationFlag = X509RevocationFlag.EndCertificateOnly,
                    VerificationFlags = X509VerificationFlags.NoFlag,
                    VerificationTime = System.DateTime.Now,          
                    UrlRetrievalTimeout = System.TimeSpan.Zero 
                }
            };

            m_Trace.Trace(1, ">> ClientCertificateValidator.Validate");

            // Build applies the policy set above. A false result ends validation before any
            // thumbprint is compared.
            var isValid = chain.Build(certificate);
            if (!isValid)
            {
                m_Trace.Trace(1, "ClientCertificateValidator.Validate Build chain failed");
                throw new SecurityTokenValidationException("Certificate not valid!!!");
            }

            // Every chain element is tried, including intermediates and the root, so listing an
            // issuer's thumbprint accepts every certificate that chains to it.
            var isTrusted = chain.ChainElements.Cast<X509ChainElement>()
                                .Any(element => CheckThumbprint(element.Certificate.Thumbprint));
            if (!isTrusted)
            {
                m_Trace.Trace(1, "ClientCertificateValidator.Validate Build IsTrusted failed");
                throw new SecurityTokenValidationException("Certificate doesn't belong to trusted Certificates!!!");
            }

            m_Trace.Trace(1, "<< ClientCertificateValidator.Validate successfully");
        }

        private bool CheckThumbprint(string thumbprint)
        {
            if ((m_TrustedThumbprints == null) || (m_TrustedThumbprints.Count<=0))
            {
                return false;
            }

            foreach (var trustedTP in m_TrustedThumbprints)
            {
                m_Trace.Trace(1, "ClientCertificateValidator.CheckThumbprint TrustedTP: " + trustedTP + "  is equal with Thumbprint: " + thumbprint);
                // An InvariantCulture comparison is case-sensitive, so a configured "ab12" does
                // not match a thumbprint "AB12".
                if (string.Compare(trustedTP, thumbprint, System.StringComparison.InvariantCulture) == 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

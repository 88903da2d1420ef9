using System;

namespace IXVEVO.PlatformCertificate.Tpm.Models
{
    /// <summary>
    /// The signed part of the certificate request. Its JSON, with the properties in this order, is what
    /// the IDevID key signs.
    /// </summary>
    public class AuthRequestPackage
    {
        /// <summary>The endorsement key certificate (DER).</summary>
        public byte[] EkCertificate { get; set; }

        /// <summary>The server's nonce.</summary>
        public byte[] Nonce { get; set; }

        /// <summary>The IDevID key's public area (TPMT_PUBLIC).</summary>
        public byte[] IDevIdPub { get; set; }

        /// <summary>The endorsement key's public area (TPMT_PUBLIC).</summary>
        public byte[] EkPub { get; set; }
    }

    /// <summary>
    /// An ECDSA signature.
    /// </summary>
    public class SignaturePackage
    {
        /// <summary>S, unsigned big-endian.</summary>
        public byte[] FirstSignaturePart { get; set; } = Array.Empty<byte>();

        /// <summary>R, unsigned big-endian.</summary>
        public byte[] SecondSignaturePart { get; set; } = Array.Empty<byte>();
    }

    /// <summary>
    /// The certificate request sent to the server.
    /// </summary>
    public class CertificateAuthRequest
    {
        /// <summary>The signed package.</summary>
        public AuthRequestPackage AuthRequestPackage { get; set; }

        /// <summary>The IDevID signature over the package's JSON.</summary>
        public SignaturePackage SignaturePackage { get; set; }
    }
}

// Stand-in for NEACSignLib, which no registry here serves: PEM export of a certificate and OOXML package signing.
using System;
using System.Security.Cryptography.X509Certificates;

namespace NEACSignLib.Certificates
{
    public class CertificateVerify
    {
        public string ExportToPem(X509Certificate2 cert)
        {
            return "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(cert.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----";
        }
    }
}

namespace NEACSignLib.Office
{
    public class OfficeSignature
    {
        public X509Certificate2 DigitalSignatureCertificate { get; set; }

        public byte[] ApplyDigitalSignature(byte[] package)
        {
            throw new NotImplementedException();
        }
    }
}

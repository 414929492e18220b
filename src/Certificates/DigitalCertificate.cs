/*
 * Lists the current user's personal certificates that have a private key, and checks whether one
 * certificate was signed by another. verifyCertFromcaCert compares names first. It then walks the
 * certificate's DER bytes with ReadLength to cut out the to-be-signed block and the signature, and
 * verifies them with the issuer's RSA public key. Errors during that parsing or check are logged
 * and give false.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace dalbeLix.Certificates
{
    public class DigitalCertificate
    {
        static readonly ILog _logger = LogManager.GetLogger(typeof(DigitalCertificate));

        /// <summary>
        /// Các chứng thư số có khóa bí mật trong kho CurrentUser\My.
        /// </summary>
        public static List<X509Certificate2> LoadCertificate(bool isCKS)
        {
            List<X509Certificate2> lstCert = new List<X509Certificate2>();
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    if (cert.HasPrivateKey)
                        lstCert.Add(cert);
                }
            }
            return lstCert;
        }

        /// <summary>
        /// True khi caCert đã cấp cert: tên nhà cấp trùng và khóa công khai của caCert xác thực chữ ký của cert.
        /// </summary>
        public static bool verifyCertFromcaCert(X509Certificate2 cert, X509Certificate2 caCert)
        {
            if (cert.Issuer != caCert.Subject)
                return false;
            try
            {
                // Certificate ::= SEQUENCE { tbsCertificate, signatureAlgorithm, signatureValue BIT STRING }
                byte[] raw = cert.RawData;
                // Index 1 is the outer SEQUENCE's length byte; reading it leaves pos at the
                // tbsCertificate tag.
                int pos = 1;
                ReadLength(raw, ref pos);
                // tbs covers the tbsCertificate tag, length and content, which are the exact bytes
                // the issuer signed.
                int tbsStart = pos++;
                int length = ReadLength(raw, ref pos);
                pos += length;
                byte[] tbs = new byte[pos - tbsStart];
                Array.Copy(raw, tbsStart, tbs, 0, tbs.Length);
                // Skips the signatureAlgorithm tag and body, then the BIT STRING tag.
                pos++;
                length = ReadLength(raw, ref pos);
                pos += length + 1;
                // The BIT STRING's first content byte counts unused bits, so it is left out of
                // both the length and the copy.
                byte[] signature = new byte[ReadLength(raw, ref pos) - 1];
                Array.Copy(raw, pos + 1, signature, 0, signature.Length);
                // A friendly name such as sha256RSA gives the hash name SHA256.
                HashAlgorithmName hashName = new HashAlgorithmName(cert.SignatureAlgorithm.FriendlyName.ToUpperInvariant().Replace("RSA", ""));
                using (RSA rsa = caCert.GetRSAPublicKey())
                {
                    return rsa.VerifyData(tbs, signature, hashName, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception e)
            {
                _logger.Error("verifyCertFromcaCert", e);
                return false;
            }
        }

        /// <summary>
        /// Reads a DER length at pos and moves pos past it. A single byte 0x45 gives 69; 0x82 0x01
        /// 0x2C means two length bytes follow, read big-endian, giving 300.
        /// </summary>
        static int ReadLength(byte[] data, ref int pos)
        {
            int length = data[pos++];
            if (length < 0x80)
                return length;
            int count = length & 0x7f;
            length = 0;
            while (count-- > 0)
                length = (length << 8) | data[pos++];
            return length;
        }
    }
}

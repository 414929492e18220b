/*
 * Signs a base64 PDF with a certificate's RSA key and returns the signed bytes. The stamper
 * appends a revision with a visible appearance, and PreClose reserves a hex /Contents gap. The
 * bytes around that gap are hashed with SHA-256, and the signed attributes built from that hash
 * are signed with .NET RSA. Close writes the resulting detached PKCS#7 into the gap.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.X509;
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.util;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace dalbeLix.Service
{
    public class PdfService
    {
        // Chỗ dành cho chữ ký CMS trong /Contents (byte).
        private const int SignatureSize = 8192;

        /// <summary>
        /// Ký PDF (base64) ở chế độ nối thêm, chữ ký hiển thị trên trang page tại x, y, w, h;
        /// type 2 hiện chữ info, loại khác hiện ảnh image (kèm info nếu có).
        /// </summary>
        public byte[] SignPdf(string dataFile, string image, int type, string info, X509Certificate2 cert, int page, float x, float y, float w, float h, string sigField)
        {
            // Only the signer's own certificate goes into the chain, parsed into BouncyCastle form
            // from its DER bytes.
            X509Certificate[] chain = { new X509CertificateParser().ReadCertificate(cert.RawData) };
            PdfReader reader = new PdfReader(Convert.FromBase64String(dataFile));
            using (MemoryStream output = new MemoryStream())
            {
                // The last argument true appends an incremental revision, so earlier bytes and any
                // existing signatures stay unchanged.
                PdfStamper stamper = PdfStamper.CreateSignature(reader, output, '\0', null, true);
                PdfSignatureAppearance appearance = stamper.SignatureAppearance;
                // The rectangle runs from (x, y) to (x + w, y + h): x 100, y 50, w 200, h 60 gives
                // 100,50 to 300,110. A null field name makes iText create a new field.
                appearance.SetVisibleSignature(new Rectangle(x, y, x + w, y + h), page, string.IsNullOrEmpty(sigField) ? null : sigField);
                // No private key is given to iText; the signature is computed below with the
                // certificate's .NET RSA key.
                appearance.SetCrypto(null, chain, null, null);
                appearance.Acro6Layers = true;
                appearance.SignDate = DateTime.Now;
                // The font file comes from the pdfFont setting; IDENTITY_H with embedding lets
                // info hold characters beyond Latin-1.
                appearance.Layer2Font = new Font(BaseFont.CreateFont(ConfigurationManager.AppSettings["pdfFont"], BaseFont.IDENTITY_H, BaseFont.EMBEDDED), 9);
                appearance.Layer2Text = info ?? "";
                if (type != 2)
                {
                    Image picture = Image.GetInstance(Convert.FromBase64String(image));
                    // Without info the image fills the appearance alone; with info, graphic and
                    // description are drawn side by side.
                    if (string.IsNullOrEmpty(info))
                    {
                        appearance.Image = picture;
                    }
                    else
                    {
                        appearance.SignatureGraphic = picture;
                        appearance.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                    }
                }
                appearance.CryptoDictionary = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached)
                {
                    Date = new PdfDate(appearance.SignDate),
                    Name = cert.GetNameInfo(X509NameType.SimpleName, false)
                };
                var exclusions = new NullValueDictionary<PdfName, int>();
                // /Contents is reserved as hex: 8192 bytes become 16384 hex digits plus two angle
                // brackets, 16386 characters.
                exclusions[PdfName.Contents] = SignatureSize * 2 + 2;
                appearance.PreClose(exclusions);

                byte[] hash;
                using (SHA256 sha256 = SHA256.Create())
                {
                    // RangeStream is every output byte except the reserved gap, so the hash covers
                    // the whole new revision.
                    hash = sha256.ComputeHash(appearance.RangeStream);
                }
                PdfPkcs7 pkcs7 = new PdfPkcs7(null, chain, null, "SHA256", false);
                // The RSA signature is over these authenticated attributes, which embed the hash
                // and SignDate, not over the PDF hash directly.
                byte[] attributes = PdfPkcs7.GetAuthenticatedAttributeBytes(hash, appearance.SignDate, null);
                using (RSA rsa = cert.GetRSAPrivateKey())
                {
                    pkcs7.SetExternalDigest(rsa.SignData(attributes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), hash, "RSA");
                }
                // Zero padding keeps the hex string exactly the reserved size; a CMS longer than
                // 8192 bytes makes Array.Copy throw.
                byte[] contents = new byte[SignatureSize];
                byte[] encoded = pkcs7.GetEncodedPkcs7(hash, appearance.SignDate);
                Array.Copy(encoded, contents, encoded.Length);
                PdfDictionary update = new PdfDictionary();
                update.Put(PdfName.Contents, new PdfString(contents).SetHexWriting(true));
                appearance.Close(update);
                return output.ToArray();
            }
        }
    }
}

/*
 * Generates a one-page A4 PDF and a red 60x30 PNG, registers the PDF in nConst.listFileLocal as if
 * the user had picked it, and asks signpdf for two signatures in one request. The result must
 * contain two signatures that both verify and are made with the user certificate, with the imaged
 * one named Sig2 applied last and covering the whole file; an unregistered path and an unknown
 * serial are then refused.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using dalbeLix.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace dalbeLix.Tests
{
    [Collection("host")]
    public class SignPdfTests
    {
        readonly HostFixture fixture;

        public SignPdfTests(HostFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Signpdf_adds_two_signatures_that_both_verify()
        {
            string pdfPath = Path.Combine(fixture.Dir, "in.pdf");
            // Disposing the Document closes the writer and its FileStream, so the file is complete
            // before the host reads it.
            using (var document = new Document(PageSize.A4))
            {
                PdfWriter.GetInstance(document, new FileStream(pdfPath, FileMode.Create));
                document.Open();
                document.Add(new Paragraph("Hop dong"));
            }
            string png;
            using (var bitmap = new Bitmap(60, 30))
            using (var stream = new MemoryStream())
            {
                // The Graphics is disposed before Save so the fill is in the bitmap.
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(System.Drawing.Color.Red);
                bitmap.Save(stream, ImageFormat.Png);
                png = Convert.ToBase64String(stream.ToArray());
            }

            nConst.listFileLocal.Add(pdfPath);
            JObject result = fixture.Post("signpdf", new
            {
                serinumber = fixture.User.SerialNumber,
                filePath = pdfPath,
                sig = new object[] { new { type = 5, page = 1 }, new { type = 1, page = 1, x = 300, y = 50, w = 150, h = 60, image = png, sigField = "Sig2" } }
            });
            Assert.True(200 == (int)result["status"], (string)result["message"]);

            byte[] signedPdf = Convert.FromBase64String((string)result["data"]);
            AcroFields fields = new PdfReader(signedPdf).AcroFields;
            var names = fields.GetSignatureNames();
            Assert.Equal(2, names.Count);
            // Names come in order of the byte range they cover, so Sig2 being second means it was
            // added after the type 5 signature.
            Assert.Equal("Sig2", names[1]);
            foreach (string name in names)
            {
                PdfPkcs7 pkcs7 = fields.VerifySignature(name);
                Assert.True(pkcs7.Verify(), name);
                // Compares the signer's DER encoding byte for byte with the user certificate.
                Assert.Equal(fixture.User.RawData, pkcs7.SigningCertificate.GetEncoded());
            }
            Assert.True(fields.SignatureCoversWholeDocument("Sig2"));

            // A file the user did not pick in getFileLocal is not read.
            string otherPath = Path.Combine(fixture.Dir, "other.pdf");
            File.Copy(pdfPath, otherPath);
            result = fixture.Post("signpdf", new { serinumber = fixture.User.SerialNumber, filePath = otherPath, sig = new object[] { new { type = 5, page = 1 } } });
            Assert.Equal(500, (int)result["status"]);
            Assert.Null((string)result["data"]);
            result = fixture.Post("signpdf", new { serinumber = "0BADC0DE", dataFile = "", sig = new object[0] });
            Assert.Equal(301, (int)result["status"]);
        }
    }
}

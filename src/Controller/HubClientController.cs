/*
 * Serves local HTTP signing actions over ASP.NET Web API: GetCert lists certificates, SignHash
 * signs precomputed digests, and signpdf, signooxml and signxml sign whole documents with a
 * certificate chosen by serial number. Each signing action searches the current user's personal
 * store in two passes. The first pass looks for a valid certificate with a private key; the second
 * looks for any certificate with a private key that verifies against an entry in
 * nConst.listCaCert. Documents arrive as base64 in dataFile or as a local filePath. A path is
 * accepted only after getFileLocal has recorded it in nConst.listFileLocal, so getFileLocal must
 * run first. Failures come back as a response object carrying a status code, not as HTTP errors.
 */
using log4net;
using NEACSignLib.Certificates;
using dalbeLix.Certificates;
using dalbeLix.Common;
using dalbeLix.Forms;
using dalbeLix.Service;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Windows.Forms;

namespace dalbeLix.Controller
{
    [EnableCorsSetting]
    public class HubClientController : ApiController
    {
        /// <summary>
        /// Shared log4net logger for every request on this controller; start and end events and
        /// lookup failures go here.
        /// </summary>
        static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Lists the certificates from DigitalCertificate.LoadCertificate as DataCertResponse
        /// entries with status 200. When that list is empty, the response keeps its defaults:
        /// status 0, null message and null data.
        /// </summary>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public GetCertResponse GetCert()
        {
            _logger.Info("START GetCert");
            // Passed to LoadCertificate and also copied into each entry's valid flag, so valid is
            // false for every listed certificate.
            bool isCKS = false;
            List<X509Certificate2> lstCert = new List<X509Certificate2>();
            List<DataCertResponse> lstDatacert = new List<DataCertResponse>();
            GetCertResponse result = new GetCertResponse();
            lstCert = DigitalCertificate.LoadCertificate(isCKS);
            if (lstCert.Count > 0)
            {
                foreach (X509Certificate2 cert in lstCert)
                {
                    // Rebuilds the serial as hex by parsing each pair of characters as one byte
                    // and printing the bytes back without dashes, so "0a1b" becomes "0A1B". With
                    // an odd length the last character is dropped, so "ABC" gives "AB".
                    String noSer = BitConverter.ToString(Enumerable.Range(0, cert.SerialNumber.Length / 2).Select(i => Convert.ToByte(cert.SerialNumber.Substring(i * 2, 2), 16)).ToArray()).Replace("-", "");
                    string subjectDN = cert.Subject;
                    String issuedDN = cert.Issuer;
                    // Both bounds are local times written in sortable 24-hour form, yyyy-MM-dd
                    // HH:mm:ss.
                    String validFrom = cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss");
                    String validTo = cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss");
                    CertificateVerify _verify = new CertificateVerify();
                    String strCert = _verify.ExportToPem(cert);

                    DataCertResponse dataCert = new DataCertResponse();
                    dataCert.valid = isCKS;
                    dataCert.subjectDN = subjectDN;
                    dataCert.issuedDN = issuedDN;
                    dataCert.serinumber = noSer;
                    dataCert.pemCert = strCert;
                    dataCert.validTo = validTo;
                    dataCert.validFrom = validFrom;
                    lstDatacert.Add(dataCert);
                }
                result.status = 200;
                result.message = "SUCCESS";
                result.data = lstDatacert;
            }
            _logger.Info("END GetCert SUCCESS");
            return result;
        }


        /// <summary>
        /// Signs each base64 DLieuHash with the private key of the certificate whose serial matches
        /// serinumber and returns one HashInfo per input. Returns 404 when no certificate qualifies
        /// and 500 on any exception.
        /// </summary>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public SignHashResponse SignHash([FromBody] SignHashRequest signHashRequest)
        {
            _logger.Info("START SignHash");
            SignHashResponse result = new SignHashResponse();
            try
            {
                bool find = false;
                X509Certificate2 cert = null;
                // Only the current user's personal store is searched, opened read-only; a
                // certificate outside it can never be chosen.
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);

                    // Tìm kiếm chứng chỉ theo số serial
                    foreach (var certificate in store.Certificates.Find(X509FindType.FindBySerialNumber, signHashRequest.serinumber, true))
                    {
                        // First pass: Find with validOnly true returns only certificates the
                        // platform considers valid, and the first of them holding a private key is
                        // taken.
                        if (certificate.HasPrivateKey)
                        {
                            find = true;
                            cert = certificate;
                            break;
                        }
                    }
                    _logger.Error("Tiep tuc check " + signHashRequest.serinumber);
                    // The second pass runs even when the first pass found a certificate. It scans
                    // every serial match, valid or not, and any match here replaces the first
                    // pass's choice.
                    foreach (var certificate in store.Certificates.Find(X509FindType.FindBySerialNumber, signHashRequest.serinumber, false))
                    {
                        // With an empty nConst.listCaCert this pass accepts nothing, so only the
                        // first pass can supply a certificate.
                        if (certificate.HasPrivateKey && nConst.listCaCert.Count > 0)
                        {
                            for (int i = 0; i < nConst.listCaCert.Count; i++)
                            {
                                if (DigitalCertificate.verifyCertFromcaCert(certificate, nConst.listCaCert[i]))
                                {
                                    find = true;
                                    cert = certificate;
                                    // This break leaves only the CA loop, so the outer loop keeps
                                    // scanning and the last qualifying certificate is the one
                                    // used.
                                    break;
                                }
                            }
                        }
                    }
                }

                // find is true only when one of the two passes set cert, so cert is non-null past
                // this check.
                if (!find)
                {
                    _logger.Error("Không tìm thấy CTS có serinumber " + signHashRequest.serinumber);
                    result.message = "Không tìm thấy CTS có serinumber " + signHashRequest.serinumber;
                    result.status = 404;
                    result.data = null;
                    return result;
                }
                List<HashInfo> lstHashInfo = new List<HashInfo>();
                // One RSA key object signs every hash in the request and is disposed when the
                // block ends.
                using (RSA rsa = cert.GetRSAPrivateKey())
                {
                    foreach (HashInfo hash in signHashRequest.hash)
                    {
                        HashInfo hashInfo = new HashInfo();
                        // DLieuHash must be base64 of an already computed SHA-256 digest; SignHash
                        // signs it as given with PKCS#1 v1.5 padding and does not hash it again.
                        // Invalid base64 throws here and ends in the 500 branch.
                        byte[] hashBytes = Convert.FromBase64String(hash.DLieuHash);
                        byte[] signedHash = rsa.SignHash(hashBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                        hashInfo.DLieuHash = hash.DLieuHash;
                        hashInfo.Ma = hash.Ma;
                        // Results keep the input order, with Ma and DLieuHash echoed and only CKy
                        // new.
                        hashInfo.CKy = Convert.ToBase64String(signedHash);
                        lstHashInfo.Add(hashInfo);
                    }
                    result.message = "SUCCESS";
                    result.status = 200;
                    result.data = lstHashInfo;
                    _logger.Info("END SignHash START " + signHashRequest.serinumber);
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing request body or hash list, is logged and
                // returned as status 500 with the exception message and null data.
                _logger.Error("SignHash", ex);
                result.message = ex.Message;
                result.status = 500;
                result.data = null;
                return result;
            }
        }


        /// <summary>
        /// Signs a PDF once per entry in sig and returns the final document as base64. Each pass
        /// feeds its result into the next, so the signatures accumulate. Returns 301 when no
        /// certificate matches serinumber and 500 on any exception.
        /// </summary>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public SignPdfResponse signpdf([FromBody] SignPdfRequest signPdfRequest)
        {
            _logger.Info("START signpdf");
            try
            {
                byte[] signData = null;
                X509Certificate2 cert = null;
                // Same two-pass certificate lookup as SignHash, with cert itself serving as the
                // found flag.
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);

                    // Tìm kiếm chứng chỉ theo số serial
                    foreach (var certificate in store.Certificates.Find(X509FindType.FindBySerialNumber, signPdfRequest.serinumber, true))
                    {
                        if (certificate.HasPrivateKey)
                        {
                            cert = certificate;
                            break;
                        }
                    }
                    _logger.Error("Tiep tuc check " + signPdfRequest.serinumber);
                    foreach (var certificate in store.Certificates.Find(X509FindType.FindBySerialNumber, signPdfRequest.serinumber, false))
                    {
                        if (certificate.HasPrivateKey && nConst.listCaCert.Count > 0)
                        {
                            for (int i = 0; i < nConst.listCaCert.Count; i++)
                            {
                                if (DigitalCertificate.verifyCertFromcaCert(certificate, nConst.listCaCert[i]))
                                {
                                    cert = certificate;
                                    break;
                                }
                            }
                        }
                    }
                }

                // 301 is a status inside the response body, not an HTTP redirect.
                if (cert == null)
                {
                    _logger.Error("Không tìm thấy chứng thư số với serinumber:" + signPdfRequest.serinumber);
                    return new SignPdfResponse()
                    {
                        status = 301,
                        message = "Không tìm thấy chứng thư số với serinumber:" + signPdfRequest.serinumber,
                    };
                }

                // A non-empty filePath overrides dataFile: the file's bytes are base64-encoded so
                // the signing loop always starts from base64 text.
                if (signPdfRequest.filePath != null && signPdfRequest.filePath != "")
                {
                    // Only paths already recorded by getFileLocal pass; any other path throws
                    // InputFileNotSelected and the request ends with status 500.
                    if (!nConst.listFileLocal.Contains(signPdfRequest.filePath))
                        throw new Exception(nExceptions.InputFileNotSelected);
                    string dataPdfBase64Read = Convert.ToBase64String(File.ReadAllBytes(signPdfRequest.filePath));
                    signPdfRequest.dataFile = dataPdfBase64Read;
                }
                // dataFile is overwritten with each pass's signed bytes, so entry two signs the
                // output of entry one, and so on. An empty sig list leaves signData null, and
                // encoding it for the response throws, which gives status 500.
                for (int i = 0; i < signPdfRequest.sig.Count; i++)
                {
                    // Type 5 becomes type 2 with a fixed 200 by 100 box at 0,0 and generated text
                    // naming the signer and today's date. Every other type is passed through
                    // exactly as sent.
                    if (signPdfRequest.sig[i].type == 5)
                    {
                        signPdfRequest.sig[i].h = 100;
                        signPdfRequest.sig[i].w = 200;
                        signPdfRequest.sig[i].y = 0;
                        signPdfRequest.sig[i].x = 0;
                        signPdfRequest.sig[i].type = 2;


                        string subject = cert.Subject;
                        string cn = null;
                        // Takes the first comma-separated part starting with CN=, so "CN=Alpha,
                        // O=Beta" gives "Alpha". A CN value containing a comma is cut at that
                        // comma, and with no CN part the name is left blank in the text.
                        string[] parts = subject.Split(',');
                        foreach (string part in parts)
                        {
                            if (part.Trim().StartsWith("CN="))
                            {
                                cn = part.Trim().Substring(3);
                                break;
                            }
                        }
                        // Uses the machine's local clock in day/month/year form.
                        string currentDate = DateTime.Now.ToString("dd/MM/yyyy");
                        signPdfRequest.sig[i].info = "Người ký:" + cn + "\n Ngày ký:" + currentDate;
                    }

                    PdfService pdfService = new PdfService();
                    // A new PdfService per pass receives the current base64 document plus this
                    // entry's image, type, text, page, position, size and field name.
                    signData = pdfService.SignPdf(signPdfRequest.dataFile, signPdfRequest.sig[i].image, signPdfRequest.sig[i].type, signPdfRequest.sig[i].info, cert, signPdfRequest.sig[i].page, signPdfRequest.sig[i].x, signPdfRequest.sig[i].y, signPdfRequest.sig[i].w, signPdfRequest.sig[i].h, signPdfRequest.sig[i].sigField);
                    signPdfRequest.dataFile = Convert.ToBase64String(signData);
                }
                SignPdfResponse response = new SignPdfResponse();
                response.status = 200;
                response.message = "Ký pdf thành công";
                // data holds the last pass's output, which already contains every earlier
                // signature.
                response.data = Convert.ToBase64String(signData);
                _logger.Info("END signpdf:" + signPdfRequest.serinumber);

                return response;
            }
            catch (Exception ex)
            {
                // The exception message is appended to a fixed prefix; data stays null.
                _logger.Error("signpdf", ex);
                return new SignPdfResponse()
                {
                    status = 500,
                    message = "Lỗi không xác định:" + ex.Message,
                };
            }
        }

        /// <summary>
        /// Signs an Office document with NEACSignLib's OfficeSignature using the certificate that
        /// matches serinumber. The signed bytes are returned as base64 inside a SignPdfResponse.
        /// Returns 301 when no certificate is found and 500 on any exception.
        /// </summary>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public SignPdfResponse signooxml([FromBody] SignOfficeRequest signOfficeRequest)
        {
            _logger.Info("START signooxml");
            try
            {
                X509Certificate2 cert = null;
                // Same two-pass lookup as SignHash and signpdf.
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);

                    // Tìm kiếm chứng chỉ theo số serial
                    foreach (var certificate in store.Certificates.Find(X509FindType.FindBySerialNumber, signOfficeRequest.serinumber, true))
                    {
                        if (certificate.HasPrivateKey)
                        {
                            cert = certificate;
                            break;
                        }
                    }
                    _logger.Error("Tiep tuc check " + signOfficeRequest.serinumber);
                    foreach (var certificate in store.Certificates.Find(X509FindType.FindBySerialNumber, signOfficeRequest.serinumber, false))
                    {
                        if (certificate.HasPrivateKey && nConst.listCaCert.Count > 0)
                        {
                            for (int i = 0; i < nConst.listCaCert.Count; i++)
                            {
                                if (DigitalCertificate.verifyCertFromcaCert(certificate, nConst.listCaCert[i]))
                                {
                                    cert = certificate;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (cert == null)
                {
                    _logger.Error("Không tìm thấy chứng thư số với serinumber:" + signOfficeRequest.serinumber);
                    return new SignPdfResponse()
                    {
                        status = 301,
                        message = "Không tìm thấy chứng thư số với serinumber:" + signOfficeRequest.serinumber,
                    };
                }

                // The looked-up certificate is assigned as the signing certificate before any
                // document bytes are handled.
                NEACSignLib.Office.OfficeSignature _officeSignature = new NEACSignLib.Office.OfficeSignature();
                _officeSignature.DigitalSignatureCertificate = cert;

                // Same rule as signpdf: the path must come from getFileLocal, and the file's bytes
                // replace dataFile.
                if (signOfficeRequest.filePath != null && signOfficeRequest.filePath != "")
                {
                    if (!nConst.listFileLocal.Contains(signOfficeRequest.filePath))
                        throw new Exception(nExceptions.InputFileNotSelected);
                    string dataOfficeBase64Read = Convert.ToBase64String(File.ReadAllBytes(signOfficeRequest.filePath));
                    signOfficeRequest.dataFile = dataOfficeBase64Read;
                }

                // The document is decoded once and signed in a single call; there is no
                // per-signature loop here.
                var bytesSigned = _officeSignature.ApplyDigitalSignature(Convert.FromBase64String(signOfficeRequest.dataFile));

                SignPdfResponse response = new SignPdfResponse();
                response.status = 200;
                response.message = "Ký office thành công";
                response.data = Convert.ToBase64String(bytesSigned);
                _logger.Info("END signooxml SUCCESS:" + signOfficeRequest.serinumber);
                return response;
            }
            catch (Exception ex)
            {
                _logger.Error("signooxml", ex);
                return new SignPdfResponse()
                {
                    status = 500,
                    message = "Lỗi không xác định:" + ex.Message,
                };
            }
        }
        /// <summary>
        /// Signs an XML document through XmlService.SignXmlTT78 and returns the resulting XML as
        /// data. Returns 301 when no certificate matches and 500 on any exception, including a
        /// malformed cks or an empty dataBV.
        /// </summary>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public SignPdfResponse signxml([FromBody] SignXmlRequest signXmlRequest)
        {
            try
            {
                _logger.Info("START signxml");
                string path = string.Empty;
                string attr = string.Empty;
                X509Certificate2 cert = null;
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);

                    // Tìm kiếm chứng chỉ theo số serial
                    foreach (var certificate in store.Certificates.Find(X509FindType.FindBySerialNumber, signXmlRequest.serinumber, true))
                    {
                        if (certificate.HasPrivateKey)
                        {
                            cert = certificate;
                            break;
                        }
                    }
                    _logger.Error("Tiep tuc check " + signXmlRequest.serinumber);
                    foreach (var certificate in store.Certificates.Find(X509FindType.FindBySerialNumber, signXmlRequest.serinumber, false))
                    {
                        if (certificate.HasPrivateKey && nConst.listCaCert.Count > 0)
                        {
                            for (int i = 0; i < nConst.listCaCert.Count; i++)
                            {
                                if (DigitalCertificate.verifyCertFromcaCert(certificate, nConst.listCaCert[i]))
                                {
                                    cert = certificate;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (cert == null)
                {
                    _logger.Error("Không tìm thấy chứng thư số với serinumber:" + signXmlRequest.serinumber);
                    return new SignPdfResponse()
                    {
                        status = 301,
                        message = "Không tìm thấy chứng thư số với serinumber:" + signXmlRequest.serinumber,
                    };
                }
                // One timestamp feeds both the DateTime argument and the formatted signingDate, so
                // the two always agree.
                DateTime dateTimeRequest = DateTime.Now;
                // Only the first entry of dataBV is used; an empty or missing array throws before
                // any file is read.
                string stateSource = signXmlRequest.dataBV[0];
                // cks is split on slashes, so "A/B" gives position "A" and tag "B". Parts after
                // the second are ignored, and a value with no slash throws when the tag is read.
                string[] _cks = signXmlRequest.cks.Split('/');
                string positionXml = _cks[0];
                string tag = _cks[1];
                // The invariant culture keeps this exact pattern, with a literal T and no offset,
                // whatever the machine's culture.
                string signingDate = dateTimeRequest.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
                XmlService xmlService = new XmlService();

                if (signXmlRequest.filePath != null && signXmlRequest.filePath != "")
                {
                    if (!nConst.listFileLocal.Contains(signXmlRequest.filePath))
                        throw new Exception(nExceptions.InputFileNotSelected);
                    // The XML file is read as text and re-encoded as UTF-8 before base64, whereas
                    // signpdf and signooxml read raw bytes.
                    string xmlContent = File.ReadAllText(signXmlRequest.filePath);
                    string dataXmlBase64Read = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlContent));
                    signXmlRequest.dataFile = dataXmlBase64Read;
                }
                // returnXml goes into data as returned, with no further encoding in this method.
                string returnXml = xmlService.SignXmlTT78(signXmlRequest.dataFile, stateSource, positionXml, tag, ref attr, dateTimeRequest, signingDate, path, cert, false);


                SignPdfResponse response = new SignPdfResponse();
                response.status = 200;
                response.message = "Ký xml thành công";
                response.data = returnXml;
                _logger.Info("END signxml SUCCESS: " + signXmlRequest.serinumber);
                return response;
            }
            catch (Exception ex)
            {
                _logger.Error("signxml", ex);
                return new SignPdfResponse()
                {
                    status = 500,
                    message = "Lỗi không xác định:" + ex.Message,
                };
            }
        }

        /// <summary>
        /// Opens a file dialog on the machine running this service and blocks the request until the
        /// user closes it. The chosen path is recorded in nConst.listFileLocal so later signing
        /// calls may read that file. Returns 404 when no file is chosen.
        /// </summary>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public SignPdfResponse getFileLocal()
        {
            string selectedFilePath = null;
            // The dialog runs on its own thread set to a single-threaded apartment, which WinForms
            // dialogs require and request threads are not guaranteed to have.
            Thread openFileThread = new Thread(() =>
            {
                using (OpenFileDialog openFileDialog = new OpenFileDialog())
                {
                    if (openFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        selectedFilePath = openFileDialog.FileName;
                    }
                }
            });
            openFileThread.SetApartmentState(ApartmentState.STA);
            openFileThread.Start();
            // Join waits for the dialog to close, so selectedFilePath is settled before it is
            // read.
            openFileThread.Join();

            if (!string.IsNullOrEmpty(selectedFilePath))
            {
                SignPdfResponse response = new SignPdfResponse();
                response.status = 200;
                response.message = "Chọn file thành công";
                response.data = selectedFilePath;
                // Recording the path is what lets filePath pass the listFileLocal check in
                // signpdf, signooxml and signxml.
                nConst.listFileLocal.Add(selectedFilePath);
                _logger.Info("END Chọn file thành công: ");
                return response;
            }

            // A cancelled dialog leaves selectedFilePath null, and nothing is recorded.
            return new SignPdfResponse()
            {
                status = 404,
                message = "Không có file được chọn",
            };
        }
    }
}

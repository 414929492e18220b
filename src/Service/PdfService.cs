using System;
using System.Security.Cryptography.X509Certificates;

namespace dalbeLix.Service
{
    public class PdfService
    {
        public byte[] SignPdf(string dataFile, string image, int type, string info, X509Certificate2 cert, int page, float x, float y, float w, float h, string sigField)
        {
            throw new NotImplementedException();
        }
    }
}

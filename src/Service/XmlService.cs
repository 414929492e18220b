using System;
using System.Security.Cryptography.X509Certificates;

namespace dalbeLix.Service
{
    public class XmlService
    {
        public string SignXmlTT78(string dataFile, string stateSource, string positionXml, string tag, ref string attr, DateTime dateTimeRequest, string signingDate, string path, X509Certificate2 cert, bool saveFile)
        {
            throw new NotImplementedException();
        }
    }
}

/*
 * Shared static state: linkCaCert and corsOrigins are read from appSettings when the type
 * initializes (null for a missing key), and two lists start empty for callers to fill.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;

namespace dalbeLix.Common
{
    public class nConst
    {
        public static string linkCaCert = ConfigurationManager.AppSettings["linkCaCert"];
        public static List<X509Certificate2> listCaCert = new List<X509Certificate2>();
        public static string corsOrigins = ConfigurationManager.AppSettings["corsOrigins"];
        public static List<string> listFileLocal = new List<string>();
    }
}

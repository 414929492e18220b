/*
 * Exposes GetInfoCert, which answers GET or POST with the fixed string "1" and allows any origin,
 * header and method through CORS. It reads nothing and changes no state.
 */
using log4net;
using NEACSignLib.Certificates;
using dalbeLix.Certificates;
using dalbeLix.Common;
using dalbeLix.Forms;
using dalbeLix.Service;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Web.Http;
using System.Web.Http.Cors;

namespace dalbeLix.Controller
{
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class InfoController : System.Web.Http.ApiController
    {
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public String GetInfoCert()
        {
            return "1";
        }
    }
}

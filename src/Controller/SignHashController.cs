using System;
using System.Diagnostics;
using System.Reflection;
using System.Web.Http.Cors;
using System.Web.Http;

namespace dalbeLix.Controller
{
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class SignHashController : System.Web.Http.ApiController
    {
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public String Version()
        {
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            String version = versionInfo.FileVersion;
            return "3333333333333333";
        }
    }
}

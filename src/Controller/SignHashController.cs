/*
 * Exposes Version, which answers GET or POST with a fixed string and allows any origin through
 * CORS.
 */
using System;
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
            return "3333333333333333";
        }
    }
}

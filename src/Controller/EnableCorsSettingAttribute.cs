using dalbeLix.Common;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Cors;
using System.Web.Http.Cors;

namespace dalbeLix.Controller
{
    /// <summary>
    /// CORS policy of the signing API: only the origins in the corsOrigins setting may call it and read its answers.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class EnableCorsSettingAttribute : Attribute, ICorsPolicyProvider
    {
        static readonly EnableCorsAttribute policy = new EnableCorsAttribute(origins: nConst.corsOrigins, headers: "*", methods: "*");

        public Task<CorsPolicy> GetCorsPolicyAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return policy.GetCorsPolicyAsync(request, cancellationToken);
        }
    }
}

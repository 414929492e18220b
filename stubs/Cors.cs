// Stand-in for Microsoft.AspNet.WebApi.Cors, which no registry here serves: answers browser preflight requests
// and adds the Access-Control-Allow-* headers for controllers that carry EnableCorsAttribute.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Cors;

namespace System.Web.Http.Cors
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class EnableCorsAttribute : Attribute
    {
        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            Origins = origins;
            Headers = headers;
            Methods = methods;
        }

        public string Origins { get; }
        public string Headers { get; }
        public string Methods { get; }
    }
}

namespace System.Web.Http
{
    public static class CorsHttpConfigurationExtensions
    {
        public static void EnableCors(this HttpConfiguration httpConfiguration)
        {
            httpConfiguration.MessageHandlers.Add(new CorsMessageHandler(httpConfiguration));
        }

        class CorsMessageHandler : DelegatingHandler
        {
            readonly HttpConfiguration configuration;

            public CorsMessageHandler(HttpConfiguration configuration)
            {
                this.configuration = configuration;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                string origin = request.Headers.Contains("Origin") ? request.Headers.GetValues("Origin").First() : null;
                EnableCorsAttribute policy = origin == null ? null : FindPolicy(request);
                if (policy == null || !Allows(policy.Origins, origin))
                    return await base.SendAsync(request, cancellationToken);

                HttpResponseMessage response;
                if (request.Method == HttpMethod.Options && request.Headers.Contains("Access-Control-Request-Method"))
                {
                    string method = request.Headers.GetValues("Access-Control-Request-Method").First();
                    if (!Allows(policy.Methods, method))
                        return request.CreateResponse(HttpStatusCode.BadRequest);
                    response = request.CreateResponse(HttpStatusCode.OK);
                    response.Headers.Add("Access-Control-Allow-Methods", policy.Methods == "*" ? method : policy.Methods);
                    if (request.Headers.Contains("Access-Control-Request-Headers"))
                        response.Headers.Add("Access-Control-Allow-Headers", policy.Headers == "*" ? string.Join(",", request.Headers.GetValues("Access-Control-Request-Headers")) : policy.Headers);
                }
                else
                {
                    response = await base.SendAsync(request, cancellationToken);
                }
                response.Headers.Add("Access-Control-Allow-Origin", policy.Origins == "*" ? "*" : origin);
                return response;
            }

            EnableCorsAttribute FindPolicy(HttpRequestMessage request)
            {
                try
                {
                    request.SetRouteData(configuration.Routes.GetRouteData(request));
                    var controller = configuration.Services.GetHttpControllerSelector().SelectController(request);
                    return controller.GetCustomAttributes<EnableCorsAttribute>().FirstOrDefault();
                }
                catch (Exception)
                {
                    return null;
                }
            }

            static bool Allows(string allowed, string value)
            {
                return allowed == "*" || allowed.Split(',').Any(a => string.Equals(a.Trim(), value, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}

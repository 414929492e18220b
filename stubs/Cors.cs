// Stand-in for Microsoft.AspNet.WebApi.Cors, which no registry here serves: answers browser preflight requests
// and adds the Access-Control-Allow-* headers for controllers that carry a CORS policy attribute (ICorsPolicyProvider).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Cors;
using System.Web.Http.Cors;

namespace System.Web.Cors
{
    public class CorsPolicy
    {
        public bool AllowAnyHeader { get; set; }
        public bool AllowAnyMethod { get; set; }
        public bool AllowAnyOrigin { get; set; }
        public IList<string> Headers { get; } = new List<string>();
        public IList<string> Methods { get; } = new List<string>();
        public IList<string> Origins { get; } = new List<string>();
    }
}

namespace System.Web.Http.Cors
{
    public interface ICorsPolicyProvider
    {
        Task<CorsPolicy> GetCorsPolicyAsync(HttpRequestMessage request, CancellationToken cancellationToken);
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class EnableCorsAttribute : Attribute, ICorsPolicyProvider
    {
        readonly CorsPolicy policy = new CorsPolicy();

        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            policy.AllowAnyOrigin = Fill(origins, policy.Origins);
            policy.AllowAnyHeader = Fill(headers, policy.Headers);
            policy.AllowAnyMethod = Fill(methods, policy.Methods);
        }

        public Task<CorsPolicy> GetCorsPolicyAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromResult(policy);
        }

        static bool Fill(string values, IList<string> list)
        {
            if (values == "*")
                return true;
            foreach (string value in values.Split(','))
                list.Add(value.Trim());
            return false;
        }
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
                ICorsPolicyProvider provider = origin == null ? null : FindPolicy(request);
                CorsPolicy policy = provider == null ? null : await provider.GetCorsPolicyAsync(request, cancellationToken);
                if (policy == null || !Allows(policy.AllowAnyOrigin, policy.Origins, origin))
                    return await base.SendAsync(request, cancellationToken);

                HttpResponseMessage response;
                if (request.Method == HttpMethod.Options && request.Headers.Contains("Access-Control-Request-Method"))
                {
                    string method = request.Headers.GetValues("Access-Control-Request-Method").First();
                    if (!Allows(policy.AllowAnyMethod, policy.Methods, method))
                        return request.CreateResponse(HttpStatusCode.BadRequest);
                    response = request.CreateResponse(HttpStatusCode.OK);
                    response.Headers.Add("Access-Control-Allow-Methods", policy.AllowAnyMethod ? method : string.Join(",", policy.Methods));
                    // Requested headers are not checked against policy.Headers in this stub, so a
                    // preflight never fails on them; Web API CORS rejects a preflight that asks
                    // for a header the policy does not allow.
                    if (request.Headers.Contains("Access-Control-Request-Headers"))
                        response.Headers.Add("Access-Control-Allow-Headers", policy.AllowAnyHeader ? string.Join(",", request.Headers.GetValues("Access-Control-Request-Headers")) : string.Join(",", policy.Headers));
                }
                else
                {
                    response = await base.SendAsync(request, cancellationToken);
                }
                response.Headers.Add("Access-Control-Allow-Origin", policy.AllowAnyOrigin ? "*" : origin);
                return response;
            }

            ICorsPolicyProvider FindPolicy(HttpRequestMessage request)
            {
                try
                {
                    request.SetRouteData(configuration.Routes.GetRouteData(request));
                    var controller = configuration.Services.GetHttpControllerSelector().SelectController(request);
                    // Only an attribute on the controller class is found in this stub; Web API
                    // CORS also reads an action method's attribute, which takes precedence over
                    // the controller's.
                    return controller.GetCustomAttributes<ICorsPolicyProvider>().FirstOrDefault();
                }
                catch (Exception)
                {
                    return null;
                }
            }

            static bool Allows(bool allowAny, IList<string> allowed, string value)
            {
                return allowAny || allowed.Any(a => string.Equals(a, value, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}

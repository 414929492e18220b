// Stand-in for Owin, Microsoft.Owin.Hosting and System.Web.Http.Owin, which no registry here serves:
// WebApp.Start listens with HttpListener, hands each request to Web API's own HttpServer and writes its answer back.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(object middleware, params object[] args);
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            return builder.Use(new HttpServer(configuration));
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var host = new ListenerHost(url);
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance(typeof(TStartup), true), new object[] { host });
            host.Listen();
            return host;
        }

        class ListenerHost : global::Owin.IAppBuilder, IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            HttpMessageInvoker invoker;

            public ListenerHost(string url)
            {
                listener.Prefixes.Add(url);
            }

            public global::Owin.IAppBuilder Use(object middleware, params object[] args)
            {
                // Each call replaces the handler, so in this stub only the last middleware serves
                // requests, unlike OWIN, where Use chains every middleware into one pipeline.
                invoker = new HttpMessageInvoker((HttpMessageHandler)middleware);
                return this;
            }

            public void Listen()
            {
                listener.Start();
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = await listener.GetContextAsync(); }
                        catch (Exception) { return; }
                        _ = Serve(context);
                    }
                });
            }

            async Task Serve(HttpListenerContext context)
            {
                var response = context.Response;
                try
                {
                    var input = context.Request;
                    var request = new HttpRequestMessage(new HttpMethod(input.HttpMethod), input.Url) { Content = new StreamContent(input.InputStream) };
                    foreach (string name in input.Headers)
                    {
                        if (!request.Headers.TryAddWithoutValidation(name, input.Headers.GetValues(name)))
                            request.Content.Headers.TryAddWithoutValidation(name, input.Headers.GetValues(name));
                    }
                    using (var answer = await invoker.SendAsync(request, CancellationToken.None))
                    {
                        response.StatusCode = (int)answer.StatusCode;
                        var headers = answer.Headers.ToList();
                        if (answer.Content != null)
                            headers.AddRange(answer.Content.Headers);
                        foreach (var header in headers)
                        {
                            if (header.Key == "Content-Length") continue;
                            if (header.Key == "Content-Type") response.ContentType = string.Join(", ", header.Value);
                            else response.Headers.Add(header.Key, string.Join(", ", header.Value));
                        }
                        byte[] body = answer.Content != null ? await answer.Content.ReadAsByteArrayAsync() : new byte[0];
                        response.ContentLength64 = body.Length;
                        await response.OutputStream.WriteAsync(body, 0, body.Length);
                    }
                }
                catch (Exception)
                {
                    response.StatusCode = 500;
                }
                response.Close();
            }

            public void Dispose()
            {
                listener.Close();
                invoker?.Dispose();
            }
        }
    }
}

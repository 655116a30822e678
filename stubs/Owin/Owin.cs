// Stand-in for the OWIN self-host (packages Owin, Microsoft.Owin.Hosting, Microsoft.AspNet.WebApi.Owin and
// Microsoft.Owin.Host.HttpListener), which NuGet does not serve here: WebApp.Start runs the startup class and
// serves the HttpConfiguration that it hands to UseWebApi through Web API's own HttpServer on an HttpListener.
using Owin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
    }

    class AppBuilder : IAppBuilder
    {
        internal HttpServer server;
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            ((AppBuilder)builder).server = new HttpServer(configuration);
            return builder;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            AppBuilder builder = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance<TStartup>(), new object[] { builder });
            HttpMessageInvoker invoker = new HttpMessageInvoker(builder.server);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    Serve(invoker, context);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Serve(HttpMessageInvoker invoker, HttpListenerContext context)
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
            request.Content = new StreamContent(context.Request.InputStream);
            foreach (string name in context.Request.Headers)
            {
                if (!request.Headers.TryAddWithoutValidation(name, context.Request.Headers.GetValues(name)))
                    request.Content.Headers.TryAddWithoutValidation(name, context.Request.Headers.GetValues(name));
            }
            using (HttpResponseMessage response = invoker.SendAsync(request, CancellationToken.None).Result)
            {
                response.Content = response.Content ?? new ByteArrayContent(new byte[0]);
                byte[] body = response.Content.ReadAsByteArrayAsync().Result;
                context.Response.StatusCode = (int)response.StatusCode;
                foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers.Concat(response.Content.Headers))
                {
                    if (header.Key != "Content-Length")
                        context.Response.Headers.Add(header.Key, string.Join(", ", header.Value));
                }
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}

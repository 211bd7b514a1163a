// Stand-in for Microsoft.AspNet.WebApi.Owin (not served here): UseWebApi hands each request to
// the real System.Web.Http HttpServer, and HttpRequestMessage.GetOwinContext gives controllers
// the OWIN context of their request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http.Routing;
using Microsoft.Owin;

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        internal const string OwinContextKey = "MS_OwinContext";

        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            return request.Properties.TryGetValue(OwinContextKey, out var ctx) ? ctx as IOwinContext : null;
        }
    }
}

namespace Owin
{
    /// <summary>
    /// Controllers are looked for only in the loaded assemblies that reference System.Web.Http:
    /// Mono cannot even test other types (a WPF window's, say) for being controllers when their
    /// field types are not there.
    /// </summary>
    class WebApiAssembliesResolver : DefaultAssembliesResolver
    {
        public override ICollection<Assembly> GetAssemblies()
        {
            var webApi = typeof(ApiController).Assembly.GetName().Name;
            return base.GetAssemblies().Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == webApi)).ToList();
        }
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            if (configuration.Services.GetAssembliesResolver()?.GetType() == typeof(DefaultAssembliesResolver))
                configuration.Services.Replace(typeof(IAssembliesResolver), new WebApiAssembliesResolver());
            var server = new HttpServer(configuration);
            var invoker = new HttpMessageInvoker(server, false);
            return app.Use(async (ctx, next) =>
            {
                var owinRequest = ctx.Request;
                using (var request = new HttpRequestMessage(new HttpMethod(owinRequest.Method), owinRequest.Uri))
                {
                    request.Content = new StreamContent(owinRequest.Body ?? Stream.Null);
                    foreach (var h in owinRequest.Headers)
                    {
                        if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value))
                            request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    request.Properties[OwinHttpRequestMessageExtensions.OwinContextKey] = ctx;
                    request.SetRequestContext(new HttpRequestContext
                    {
                        Configuration = configuration,
                        Principal = owinRequest.User,
                        IsLocal = owinRequest.RemoteIpAddress == owinRequest.LocalIpAddress,
                        VirtualPathRoot = "/",
                        Url = new UrlHelper(request),
                    });
                    Thread.CurrentPrincipal = owinRequest.User;

                    // The request's resources (its dependency scope and the scope's database connection) end with it.
                    try
                    {
                        using (var response = await invoker.SendAsync(request, CancellationToken.None).ConfigureAwait(false))
                        {
                            // A request no route matched goes on to the next middleware.
                            if (response.StatusCode == HttpStatusCode.NotFound && request.Properties.ContainsKey("MS_NoRouteMatched"))
                            {
                                await next();
                                return;
                            }
                            ctx.Response.StatusCode = (int)response.StatusCode;
                            ctx.Response.ReasonPhrase = response.ReasonPhrase;
                            foreach (var h in response.Headers)
                                ctx.Response.Headers.AppendValues(h.Key, h.Value.ToArray());
                            if (response.Content != null)
                            {
                                foreach (var h in response.Content.Headers)
                                    ctx.Response.Headers.AppendValues(h.Key, h.Value.ToArray());
                                await response.Content.CopyToAsync(ctx.Response.Body).ConfigureAwait(false);
                            }
                        }
                    }
                    finally
                    {
                        request.DisposeRequestResources();
                    }
                }
            });
        }
    }
}

// The app builder a host hands an OWIN startup under Mono: the host's own builder, with
// - a data protection provider (ProtectedDataProtectionProvider), as IIS's host gives its own;
//   without one Katana falls back to DPAPI, which needs Windows;
// - Web API (UseWebApi) looking for controllers only in the loaded assemblies that reference
//   System.Web.Http: Mono cannot even test other types (a WPF converter's, say) for being
//   controllers when their base types are not there, and the first request then fails.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using System.Web.Http.Owin;
using Microsoft.Owin.Security.DataProtection;
using Owin;

namespace OwinMonoHost
{
    public class MonoAppBuilder : IAppBuilder
    {
        readonly IAppBuilder builder;

        /// <param name="appName">the application name the data protection purposes are hashed with</param>
        public MonoAppBuilder(IAppBuilder builder, string appName)
        {
            this.builder = builder;
            builder.SetDataProtectionProvider(new ProtectedDataProtectionProvider(appName));
        }

        public IDictionary<string, object> Properties => builder.Properties;

        public IAppBuilder Use(object middleware, params object[] args)
        {
            foreach (var options in args.OfType<HttpMessageHandlerOptions>())
            {
                if (options.MessageHandler is HttpServer server && server.Configuration.Services.GetAssembliesResolver()?.GetType() == typeof(DefaultAssembliesResolver))
                    server.Configuration.Services.Replace(typeof(IAssembliesResolver), new WebApiAssembliesResolver());
            }
            builder.Use(middleware, args);
            return this;
        }

        public object Build(Type returnType) => builder.Build(returnType);

        public IAppBuilder New() => builder.New();
    }

    /// <summary>The loaded assemblies that reference System.Web.Http.</summary>
    class WebApiAssembliesResolver : DefaultAssembliesResolver
    {
        public override ICollection<Assembly> GetAssemblies()
        {
            var webApi = typeof(ApiController).Assembly.GetName().Name;
            return base.GetAssemblies().Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == webApi)).ToList();
        }
    }
}

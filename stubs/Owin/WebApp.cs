// Stand-in for Microsoft.Owin.Hosting.WebApp (Katana's self host): runs a startup's pipeline on
// System.Net.HttpListener until the returned object is disposed.
using System;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>Creates TStartup and calls its Configuration(IAppBuilder) method.</summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var startup = Activator.CreateInstance(typeof(TStartup));
            var configure = typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) })
                ?? throw new MissingMethodException(typeof(TStartup).FullName, "Configuration");
            return Start(url, app =>
            {
                try
                {
                    configure.Invoke(startup, new object[] { app });
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }, typeof(TStartup).Name);
        }

        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            return Start(url, startup, AppDomain.CurrentDomain.FriendlyName);
        }

        static IDisposable Start(string url, Action<IAppBuilder> startup, string appName)
        {
            var server = new ListenerServer(url);
            server.Start(startup, appName);
            return server;
        }
    }

    class ListenerServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly CancellationTokenSource disposing = new CancellationTokenSource();
        readonly string prefix;
        Func<IOwinContext, Task> app;

        public ListenerServer(string url)
        {
            prefix = url.EndsWith("/") ? url : url + "/";
        }

        public void Start(Action<IAppBuilder> startup, string appName)
        {
            var builder = new AppBuilder();
            builder.Properties["host.OnAppDisposing"] = disposing.Token;
            builder.Properties["host.AppName"] = appName;
            startup(builder);
            app = builder.Build();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(AcceptLoop);
        }

        async Task AcceptLoop()
        {
            while (!disposing.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (disposing.IsCancellationRequested)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                var _ = Task.Run(() => HandleAsync(ctx));
            }
        }

        async Task HandleAsync(HttpListenerContext listenerContext)
        {
            var ctx = new OwinContext(listenerContext);
            try
            {
                await app(ctx).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Whatever was written is dropped; the client gets a bare 500.
                System.Diagnostics.Trace.TraceError(e.ToString());
                ctx.Response.StatusCode = 500;
                ctx.Response.Headers.Clear();
                ((System.IO.MemoryStream)((OwinResponse)ctx.Response).Buffer).SetLength(0);
            }
            try
            {
                await ctx.SendAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceWarning(e.Message);
                try { listenerContext.Response.Abort(); } catch { }
            }
        }

        public void Dispose()
        {
            disposing.Cancel();
            try { listener.Stop(); } catch { }
            listener.Close();
        }
    }
}

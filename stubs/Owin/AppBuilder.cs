// Stand-in for Owin.IAppBuilder (Owin package) and Katana's AppBuilder: a list of middleware
// functions over IOwinContext, composed in the order they were added.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
        IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> handler);
    }

    public class AppBuilder : IAppBuilder
    {
        readonly List<Func<IOwinContext, Func<Task>, Task>> middleware = new List<Func<IOwinContext, Func<Task>, Task>>();

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>(StringComparer.Ordinal);

        public IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> handler)
        {
            middleware.Add(handler);
            return this;
        }

        /// <summary>Composes the pipeline; a request no middleware answers gets 404.</summary>
        public Func<IOwinContext, Task> Build()
        {
            Func<IOwinContext, Task> app = ctx =>
            {
                ctx.Response.StatusCode = 404;
                return Task.CompletedTask;
            };
            for (int i = middleware.Count - 1; i >= 0; i--)
            {
                var current = middleware[i];
                var next = app;
                app = ctx => current(ctx, () => next(ctx));
            }
            return app;
        }
    }
}

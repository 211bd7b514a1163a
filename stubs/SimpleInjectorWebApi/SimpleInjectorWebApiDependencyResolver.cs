// Stand-in for SimpleInjector.Integration.WebApi.SimpleInjectorWebApiDependencyResolver
// (SimpleInjector.Integration.WebApi package): Web API resolves controllers and services from a
// SimpleInjector 5 container, each request within its own async scope.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Dependencies;
using SimpleInjector.Lifestyles;

namespace SimpleInjector.Integration.WebApi
{
    public sealed class SimpleInjectorWebApiDependencyResolver : IDependencyResolver
    {
        readonly Container container;
        readonly Scope scope;

        public SimpleInjectorWebApiDependencyResolver(Container container) : this(container, null) { }

        SimpleInjectorWebApiDependencyResolver(Container container, Scope scope)
        {
            this.container = container ?? throw new ArgumentNullException(nameof(container));
            this.scope = scope;
        }

        public IDependencyScope BeginScope()
        {
            return new SimpleInjectorWebApiDependencyResolver(container, AsyncScopedLifestyle.BeginScope(container));
        }

        /// <summary>Null for a service the container does not know, so Web API uses its own default.</summary>
        public object GetService(Type serviceType)
        {
            return ((IServiceProvider)container).GetService(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            var collection = ((IServiceProvider)container).GetService(typeof(IEnumerable<>).MakeGenericType(serviceType)) as IEnumerable<object>;
            return collection ?? Enumerable.Empty<object>();
        }

        public void Dispose()
        {
            scope?.Dispose();
        }
    }
}

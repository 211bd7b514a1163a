using System;
using Xunit;

namespace PrilaNex.Tests.AppModel
{
    /// <summary>The assembly resolver the web server and the runner attach to their AppDomain.</summary>
    public class SimpleAssemblyResolverTests
    {
        [Fact]
        public void ANameWithoutAVersionGivesTheLoadedAssembly()
        {
            var appModel = typeof(SimpleAssemblyResolver).Assembly;
            SimpleAssemblyResolver.Attach(appModel);
            // As Assembly.Load("PrilaNex.AppModel") or Type.GetType("T, PrilaNex.AppModel") ask for it.
            Assert.Same(appModel, SimpleAssemblyResolver.OnAssemblyResolve(null, new ResolveEventArgs("PrilaNex.AppModel")));
        }
    }
}

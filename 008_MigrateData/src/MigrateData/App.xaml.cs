/*
 * Attaches PrilaNex.SimpleAssemblyResolver to the executing assembly when the WPF application
 * object is constructed.
 */
using System.Reflection;
using System.Windows;

namespace MigrateData
{
    public partial class App : Application
    {
        public App()
        {
            PrilaNex.SimpleAssemblyResolver.Attach(Assembly.GetExecutingAssembly());
        }
    }
}

using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace PrilaNex.Tests.ConfigEditor
{
    /// <summary>
    /// ConfigEditor's add-in folder mode through its ConfigHelper (PrilaNex.net.ConfigHelper in
    /// ConfigEditor.exe; reached by name since PrilaNex.net holds a twin). The view models hold WPF
    /// windows, which Mono cannot load.
    /// </summary>
    public class ConfigEditorTests
    {
        static readonly Type Helper = Assembly.Load("ConfigEditor").GetType("PrilaNex.net.ConfigHelper", true);

        static object Call(string method, params object[] args) => Helper.GetMethod(method).Invoke(null, args);

        [Fact]
        public void FolderModeLinksSectionFilesAndEditsConnections()
        {
            var dir = Path.Combine(Path.GetTempPath(), "ce-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Settings.xml"), "<Settings><ConnectionsFileName>myconnections</ConnectionsFileName></Settings>");

            var config = (Configuration)Call("LoadAddinConfiguration", dir);
            Assert.Equal(Path.Combine(dir, "PrilaNex.config"), config.FilePath);
            Assert.True(File.Exists(Path.Combine(dir, "myconnections.config")));
            Assert.Equal("default", ((AppSettingsSection)config.GetSection("activeDirectories")).Settings.AllKeys[0]);
            Assert.NotNull(config.GetSection("ftpConnections"));

            Call("SaveDbConnection", dir, "Main", "System.Data.SqlClient", "Server=s;Database=d");
            Call("SaveDbConnection", dir, "Pg", "Npgsql", "Host=h;Database=d");
            // (Replacing an existing name is left out: Mono's ConnectionStringSettingsCollection indexer setter recurses.)
            Call("DeleteDbConnection", dir, "Pg");

            var saved = XElement.Load(Path.Combine(dir, "myconnections.config"));
            var add = Assert.Single(saved.Elements("add"));
            Assert.Equal("Main", (string)add.Attribute("name"));
            Assert.Equal("Server=s;Database=d", (string)add.Attribute("connectionString"));
            Assert.Null(add.Attribute("providerName"));
            Assert.Equal(Path.Combine(dir, "myconnections.config"), Call("GetConnectionStringsPath", Call("LoadAddinConfiguration", dir)));
            Directory.Delete(dir, true);
        }
    }
}

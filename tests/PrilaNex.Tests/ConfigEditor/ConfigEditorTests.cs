using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Configuration;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace PrilaNex.Tests.ConfigEditor
{
    /// <summary>
    /// ConfigEditor's add-in folder mode through its ConfigHelper (PrilaNex.net.ConfigHelper in
    /// ConfigEditor.exe; reached by name since PrilaNex.net holds a twin), and SmtpConfigContext's
    /// connectivity test without its windows, which Mono cannot load.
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

        [Fact]
        public void SmtpTestRefusesASelfSignedCertificateBeforeSendingCredentials()
        {
            // A self-signed certificate for localhost (Mono's CertificateRequest is not public).
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var keys = keyGenerator.GenerateKeyPair();
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.One);
            generator.SetIssuerDN(new X509Name("CN=localhost"));
            generator.SetSubjectDN(new X509Name("CN=localhost"));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(keys.Public);
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("localhost", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private))) });
            var pfx = new MemoryStream();
            store.Save(pfx, "p".ToCharArray(), new SecureRandom());
            var cert = new X509Certificate2(pfx.ToArray(), "p");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var commands = new List<string>();
            var server = Task.Run(() => ServeSmtp(listener, cert, commands));

            var section = new SmtpSection { From = "me@example.com", DeliveryMethod = SmtpDeliveryMethod.Network };
            section.Network.Host = "localhost";
            section.Network.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            section.Network.EnableSsl = true;
            section.Network.UserName = "user";
            section.Network.Password = "secret";
            // The context without its parent window; TestSmtpClient opens no dialog.
            var type = Assembly.Load("ConfigEditor").GetType("ConfigEditor.SmtpConfigContext", true);
            var context = FormatterServices.GetUninitializedObject(type);
            type.GetField("section").SetValue(context, section);
            type.GetField("buffer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(context, new MemoryStream());
            var message = (string)type.GetMethod("TestSmtpClient", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(context, null);
            ((IDisposable)type.GetField("Client").GetValue(context)).Dispose();
            listener.Stop();
            server.Wait(10000);

            Assert.Contains("STARTTLS", commands);
            Assert.DoesNotContain(commands, c => c.StartsWith("AUTH"));
            Assert.Contains("The certificate of localhost (CN=localhost) is not valid", message);
        }

        // A server offering STARTTLS and AUTH PLAIN; it records each command line it reads.
        static void ServeSmtp(TcpListener listener, X509Certificate2 cert, List<string> commands)
        {
            try
            {
                using (var client = listener.AcceptTcpClient())
                {
                    Stream stream = client.GetStream();
                    Action<string> send = text => { var bytes = Encoding.ASCII.GetBytes(text + "\r\n"); stream.Write(bytes, 0, bytes.Length); };
                    var reader = new StreamReader(stream);
                    send("220 localhost ESMTP");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        commands.Add(line);
                        if (line.StartsWith("EHLO"))
                        {
                            send(stream is SslStream ? "250-localhost\r\n250 AUTH PLAIN LOGIN" : "250-localhost\r\n250-STARTTLS\r\n250 AUTH PLAIN LOGIN");
                        }
                        else if (line == "STARTTLS")
                        {
                            send("220 Ready to start TLS");
                            var ssl = new SslStream(stream);
                            ssl.AuthenticateAsServer(cert);
                            stream = ssl;
                            reader = new StreamReader(ssl);
                        }
                        else
                        {
                            send(line.StartsWith("AUTH") ? "235 Authenticated" : "221 Bye");
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The client ends the connection: after a refused certificate, or when it is disposed.
            }
        }
    }
}

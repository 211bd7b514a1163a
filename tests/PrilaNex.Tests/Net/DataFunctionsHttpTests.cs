using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PrilaNex.net;
using Xunit;
using static PrilaNex.Tests.Net.DataFunctionsEngine;

namespace PrilaNex.Tests.Net
{
    // HttpStart.SK and HttpRequest.SK against a server on the loopback: the body goes to a file
    // named after the URL, the requested response headers into the next columns.
    [Collection("NativeEngine")]
    public class DataFunctionsHttpTests
    {
        /// <summary>Loads the engine and serves one request on a free loopback port with the body the answer gives.</summary>
        static HttpListener Serve(Func<HttpListenerRequest, string> answer, out int port, out Task served)
        {
            Load();
            DataFunctions.ConnectionProvider = new ConnectionProvider(null, null, null, null, null, null, null);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            served = Task.Run(() =>
            {
                var context = listener.GetContext();
                var body = Encoding.UTF8.GetBytes(answer(context.Request));
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            return listener;
        }
        [Fact]
        public void GetSavesTheBodyAndGivesTheStatusCode()
        {
            var listener = Serve(request => "hello from " + request.Url.AbsolutePath, out int port, out Task served);
            try
            {
                DataFunctions.HttpStart("", out int session, out _, out _, out int status);
                Assert.Equal(0, status);
                using (var content = new ExpressionValue())
                using (var headerNames = new ExpressionValue())
                using (var headerValues = new ExpressionValue())
                using (var wanted = Array(new object[,] { { "statuscode" } }))
                using (var result = new ExpressionValue())
                {
                    var code = DataFunctions.HttpRequest(IntPtr.Zero, session, "GET", $"http://localhost:{port}/data.txt", 0, content.Address,
                        headerNames.Address, headerValues.Address, null, wanted.Address, result.Address, out _, out _, out status);
                    Assert.Equal(ErrorCode.Success, code);
                    Assert.Equal(0, status);
                    var cells = Cells(result);
                    Assert.Equal("data.txt", Path.GetFileName((string)cells[0, 0]));
                    Assert.Equal("hello from /data.txt", File.ReadAllText((string)cells[0, 0]));
                    Assert.Equal(200.0, cells[0, 1]);
                }
                Assert.True(served.Wait(5000));
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void GetSendsItsParametersInTheQueryString()
        {
            var listener = Serve(request => request.Url.Query, out int port, out Task served);
            try
            {
                DataFunctions.HttpStart("", out int session, out _, out _, out _);
                using (var content = Array(new object[,] { { "q", "a b" }, { "n", "1" } }))
                using (var headerNames = new ExpressionValue())
                using (var headerValues = new ExpressionValue())
                using (var wanted = new ExpressionValue())
                using (var result = new ExpressionValue())
                {
                    DataFunctions.HttpRequest(IntPtr.Zero, session, "GET", $"http://localhost:{port}/find?x=0", 0, content.Address,
                        headerNames.Address, headerValues.Address, null, wanted.Address, result.Address, out _, out _, out int status);
                    Assert.Equal(0, status);
                    Assert.Equal("?x=0&q=a+b&n=1", File.ReadAllText((string)Cells(result)[0, 0]));
                }
                Assert.True(served.Wait(5000));
            }
            finally
            {
                listener.Close();
            }
        }
    }
}

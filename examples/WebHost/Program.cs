// The host's part of PrilaNex.Web: what IIS did for the OWIN startup DevStartup, on this machine.
// DevStartup reads web.config and the other config files beside this program. It is handed the app
// builder through MonoAppBuilder, which stands in for what needs Windows (DPAPI data protection).
// Start: mono WebHost.exe [url]   (default http://localhost:8080/); stops on Ctrl+C.
using System;
using System.Threading;
using Microsoft.Owin.Hosting;
using OwinMonoHost;
using PrilaNex.Web;

namespace WebHost
{
    static class Program
    {
        static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "http://localhost:8080/";
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (WebApp.Start(url, app => new DevStartup().Configuration(new MonoAppBuilder(app, "PrilaNex.Web"))))
            {
                Console.WriteLine("PrilaNex web server listening on " + url);
                stop.WaitOne();
            }
        }
    }
}

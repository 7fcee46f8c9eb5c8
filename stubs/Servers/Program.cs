// Stand-in servers: entry point that starts the HTTP stand-ins on the ports of its settings (App.config).
using System;
using System.Configuration;
using System.Threading;
using Servers.MiddlewareAI;

namespace Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var settings = ConfigurationManager.AppSettings;
            using (var middlewareAI = new MiddlewareAIServer(int.Parse(settings["MiddlewareAI:Port"]), settings["MiddlewareAI:AccessKey"]))
            {
                Console.WriteLine("MiddlewareAI: " + middlewareAI.BaseUrl);
                Console.WriteLine("HTTP stand-ins started; Ctrl+C stops them.");
                var fim = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; fim.Set(); };
                fim.Wait();
            }
        }
    }
}

// Stand-in servers: entry point that starts the HTTP stand-ins on the ports of its settings (App.config).
using System;
using System.Configuration;
using System.Threading;
using Servers.AGSE;
using Servers.Igefe;
using Servers.InovarSIGE;
using Servers.Licencas;
using Servers.MiddlewareAI;
using Servers.MyBrivoza;
using Servers.Smtp;
using Servers.TML;

namespace Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var settings = ConfigurationManager.AppSettings;
            using (var middlewareAI = new MiddlewareAIServer(int.Parse(settings["MiddlewareAI:Port"]), settings["MiddlewareAI:AccessKey"]))
            using (var myBrivoza = new MyBrivozaServer(int.Parse(settings["MyBrivoza:Port"]), settings["MyBrivoza:AppKey"]))
            using (var sige = new InovarSigeServer(int.Parse(settings["InovarSIGE:Port"]), settings["InovarSIGE:ApiKey"]))
            using (var tml = new TmlServer(int.Parse(settings["TML:Port"]), settings["TML:ClientId"], settings["TML:ClientSecret"], settings["TML:Username"], settings["TML:Password"]))
            using (var igefe = new IgefeServer(int.Parse(settings["IGEFE:Port"]), settings["IGEFE:UserName"], settings["IGEFE:Password"]))
            using (var licencas = new LicencasServer(int.Parse(settings["Licencas:Port"])))
            using (var smtp = new SmtpSink(int.Parse(settings["Smtp:Port"])))
            using (var agse = new AgseEduConnectServer(int.Parse(settings["AGSE:Port"]), settings["AGSE:Username"], settings["AGSE:Password"]))
            {
                Console.WriteLine("AGSE EduConnect: " + agse.ApiUrl);
                Console.WriteLine("MiddlewareAI: " + middlewareAI.BaseUrl);
                Console.WriteLine("MyBrivoza: " + myBrivoza.BaseUrl);
                Console.WriteLine("InovarSIGE: " + sige.BaseUrl);
                Console.WriteLine("TML (PCGI and token server): " + tml.BaseUrl);
                Console.WriteLine("IGEFE: " + igefe.BaseUrl);
                Console.WriteLine("Licencas: " + licencas.BaseUrl);
                Console.WriteLine("SMTP: 127.0.0.1:" + smtp.Port);
                Console.WriteLine("HTTP stand-ins started; Ctrl+C stops them.");
                var fim = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; fim.Set(); };
                fim.Wait();
            }
        }
    }
}

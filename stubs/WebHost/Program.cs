// Stand-in for IIS, which this machine lacks: given a web app's folder (bin/, Web.config,
// Global.asax) and a port, it runs the app's Global.Application_Start with Web.config as the
// configuration, then hosts the service of each registered ServiceRoute with WebServiceHost at
// http://127.0.0.1:PORT/<route prefix>/, until it is stopped.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Routing;

namespace WebHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: WebHost.exe <web app folder> <port>");
                return 2;
            }
            string site = Path.GetFullPath(args[0]);
            if (AppDomain.CurrentDomain.FriendlyName != "site")
            {
                // The app runs in a domain of its own, based in its folder with Web.config as config.
                var setup = new AppDomainSetup { ApplicationBase = site, PrivateBinPath = "bin", ConfigurationFile = Path.Combine(site, "Web.config") };
                return AppDomain.CreateDomain("site", null, setup).ExecuteAssembly(typeof(Program).Assembly.Location, args);
            }
            Directory.SetCurrentDirectory(site);
            string baseAddress = "http://127.0.0.1:" + int.Parse(args[1]) + "/";

            string globalType = Regex.Match(File.ReadAllText(Path.Combine(site, "Global.asax")), "Inherits=\"([^\"]+)\"").Groups[1].Value;
            Type global = Directory.GetFiles(Path.Combine(site, "bin"), "*.dll")
                .Select(f => Assembly.Load(AssemblyName.GetAssemblyName(f)).GetType(globalType))
                .First(t => t != null);
            global.GetMethod("Application_Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(Activator.CreateInstance(global), new object[] { null, EventArgs.Empty });

            foreach (ServiceRoute route in RouteTable.Routes.OfType<ServiceRoute>())
            {
                var host = new WebServiceHost(route.ServiceType, new Uri(baseAddress + route.RoutePrefix + "/"));
                host.Open();
                Console.WriteLine("Hosting " + route.ServiceType.FullName + " at " + baseAddress + route.RoutePrefix + "/");
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

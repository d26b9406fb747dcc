// Stand-in for IIS, which this machine lacks: given a web app's folder (bin/, Web.config,
// Global.asax) and a port, it runs the app's Global.Application_Start with Web.config as the
// configuration, then hosts the service of each registered ServiceRoute as WebServiceHost would at
// http://127.0.0.1:PORT/<route prefix>/, and the SOAP service of each .svc file with ServiceHost at
// http://127.0.0.1:PORT/<name>.svc, until it is stopped.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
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
                // What WebServiceHost does, with a web behavior that also matches compound segments.
                var host = new ServiceHost(route.ServiceType, new Uri(baseAddress + route.RoutePrefix + "/"));
                Type contract = route.ServiceType.GetInterfaces().First(i => i.IsDefined(typeof(ServiceContractAttribute), false));
                var endpoint = host.AddServiceEndpoint(contract, new WebHttpBinding(), "");
                endpoint.Behaviors.Add(new CompoundSegmentWebHttpBehavior());
                var replies = new WebReplies();
                host.Description.Behaviors.Add(replies);
                foreach (var operation in endpoint.Contract.Operations)
                    operation.Behaviors.Add(replies);
                host.Open();
                Console.WriteLine("Hosting " + route.ServiceType.FullName + " at " + baseAddress + route.RoutePrefix + "/");
            }
            // Each .svc file names a SOAP service, whose endpoints Web.config gives.
            foreach (string svc in Directory.GetFiles(site, "*.svc"))
            {
                string serviceType = Regex.Match(File.ReadAllText(svc), "Service=\"([^\"]+)\"").Groups[1].Value;
                Type service = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(serviceType)).First(t => t != null);
                var host = new ServiceHost(service, new Uri(baseAddress + Path.GetFileName(svc)));
                // As on IIS, endpoints at one address share one binding (Mono wants the same instance).
                foreach (var sameAddress in host.Description.Endpoints.GroupBy(e => e.Address.Uri))
                    foreach (var endpoint in sameAddress)
                        endpoint.Binding = sameAddress.First().Binding;
                host.Open();
                Console.WriteLine("Hosting " + serviceType + " at " + baseAddress + Path.GetFileName(svc));
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

/*
 * Registers the storage service at application start. Requests under the StorageManager path go to
 * WcfRestStorageManager through a WebServiceHostFactory, which hosts it with web HTTP endpoints.
 */
using System;
using System.ServiceModel.Activation;
using System.Web.Routing;

namespace StorageManagerIisHostedService
{
    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            RegisterRoutes();
        }

        private void RegisterRoutes()
        {
            RouteTable.Routes.Add(new ServiceRoute("StorageManager", new WebServiceHostFactory(), typeof(IoT.WcfRestStorageManager)));
        }
    }
} 

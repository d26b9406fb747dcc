/*
 * Registers the WCF REST route when the application starts and logs unhandled request errors.
 * Application_Error writes the form data, the query string and the innermost exception to the
 * shared storage manager log.
 */
using IoT;
using log4net;
using System;
using System.ServiceModel.Activation;
using System.Web;
using System.Web.Routing;

namespace MdbStorageManagerWcfRestService
{
    public class Global : HttpApplication
    {
        void Application_Start(object sender, EventArgs e)
        {
            // Code that runs on application startup
            RegisterRoutes();
        }

        private void RegisterRoutes()
        {
            // Requests under the SensorThings path go to StorageManagerRestImplementation, hosted
            // by a web HTTP service host that WebServiceHostFactory creates.
            RouteTable.Routes.Add(new ServiceRoute("SensorThings", new WebServiceHostFactory(), typeof(WebPortalStoragemanagerWcfRestService.StorageManagerRestImplementation)));
        }

        protected void Application_Error(object sender, EventArgs e)
        {
            // The empty catch stops a failure during logging from raising a second error inside
            // the error handler.
            try
            {
                Exception exception = Server.GetLastError().GetBaseException();
                var log = LogManager.GetLogger("PortalMdbStorageManagerLog");
                log.Error("FORM: " + Request.Form
                        + "\nQUERYSTRING: " + Request.QueryString
                        + "\nEXCEPTION: " + exception.ToRecursiveErrorString());
            }
            catch { }
        }
    }
}

// Stand-in for System.ServiceModel.Activation.ServiceRoute, which Mono 6.8 lacks. It only records
// the route prefix and the service type; stubs/WebHost hosts the service.
using System.Web;
using System.Web.Routing;

namespace System.ServiceModel.Activation
{
    public class ServiceRoute : RouteBase
    {
        public ServiceRoute(string routePrefix, ServiceHostFactoryBase serviceHostFactory, Type serviceType)
        {
            RoutePrefix = routePrefix;
            ServiceType = serviceType;
        }

        public string RoutePrefix { get; private set; }

        public Type ServiceType { get; private set; }

        public override RouteData GetRouteData(HttpContextBase httpContext)
        {
            return null;
        }

        public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
        {
            return null;
        }
    }
}

/*
 * Implements the JSON REST contract by turning each HTTP call into calls on per-device storage
 * managers. Every operation except the device listing first gets the manager for a device id from
 * DeviceStorageManager.GetDeviceStorageManager. It then stores a whole or partial IotEntity or an
 * event, or builds a DeviceQuery or EventQuery and unwraps the first result. The reads for
 * properties, observations and events also copy the optional after, before and take query-string
 * values onto the query. WCF creates a new instance per call, so no state survives between
 * requests.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Collections.Generic;
using System;
using System.Linq;
using System.ServiceModel.Activation;

namespace IoT
{
    /// <summary>
    /// PerCall gives each request its own instance. Allowed lets the service run with ASP.NET
    /// compatibility switched on, which the ServiceRoute registered in Global relies on.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class WcfRestStorageManager : WcfRestJsonStorageManagerInterface
    {
        public List<IotEntity> GetInstanceCollection()
        {
            // The entities of the device files in DeviceDBPath.
            return new RemoteSqlLiteStorageManagerImplementation().Query(new DeviceQuery());
        }

        public IotEntity CreateInstance(IotEntity instance)
        {
            // A missing or empty Pid gets a new GUID string, so the entity always has an id to
            // choose a storage manager by. A Pid supplied by the client is kept.
            if (string.IsNullOrEmpty(instance.Pid))
            {
                instance.Pid = Guid.NewGuid().ToString();
            }

            var manager = DeviceStorageManager.GetDeviceStorageManager(instance.Pid);

            manager.Store(instance);

            // Returning the instance hands any generated Pid back to the client.
            return instance;
        }

        public IotEntity GetInstance(string deviceid)
        {
            var manager = DeviceStorageManager.GetDeviceStorageManager(deviceid);

            // Take = 1 asks for a single entity, and FirstOrDefault turns an empty result into a
            // null response.
            var query = new DeviceQuery() { DeviceId = deviceid, Take = 1 };
            var list = manager.Query(query);

            return list.FirstOrDefault();
        }

        public IotEntity UpdateInstance(string deviceid, IotEntity instance)
        {
            var manager = DeviceStorageManager.GetDeviceStorageManager(deviceid);

            // The id from the URI wins over any Pid in the body, so the entity is stored under the
            // device whose manager was chosen above. For example, PUT IotEntities/abc with a body
            // Pid of xyz stores Pid abc.
            instance.Pid = deviceid;

            manager.Store(instance);

            return instance;
        }

        public List<IotProperty> GetPropertyCollection(string deviceid)
        {
            var query = new DeviceQuery() { DeviceId = deviceid };
            // The filter block runs only when the request has a query string. Without one, the
            // query keeps just the device id set above.
            if (WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters.Count > 0)
            {
                // Parse query parameters
                var after = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["after"];
                var before = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["before"];
                var take = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["take"];
                var skip = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["skip"];
                var asc = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["asc"];

                // TryParse overwrites these starting values in every case. A failed parse leaves
                // the query field untouched, so an absent or malformed after, before or take keeps
                // the query's own default. A missing key reads as null, and TryParse rejects null.
                var afterDate = DateTime.MinValue;
                var beforeDate = DateTime.MaxValue;
                var takeCount = 1;
                if (DateTime.TryParse(after, out afterDate))
                {
                    query.After = afterDate;
                }
                if (DateTime.TryParse(before, out beforeDate))
                {
                    query.Before = beforeDate;
                }
                // For example, ?take=5 sets Take to 5, while ?take=five leaves Take unset.
                if (Int32.TryParse(take, out takeCount))
                {
                    query.Take = takeCount;
                }
            }

            var manager = DeviceStorageManager.GetDeviceStorageManager(deviceid);

            var list = manager.Query(query);

            // When the query yields no entity, the response is null rather than an empty list.
            // Otherwise the property list of the first entity is returned as stored.
            List<IotProperty> propertyList = null;
            if (list != null)
            {
                var instance = list.FirstOrDefault();
                if (instance != null)
                {
                    propertyList = instance.Properties;
                }
            }

            return propertyList;
        }

        public IotProperty GetProperty(string deviceid, string propertyid)
        {
            var manager = DeviceStorageManager.GetDeviceStorageManager(deviceid);

            // PropertyId narrows the query. The result is the first property of the first entity,
            // so which property comes back depends on how Query applies that filter.
            var query = new DeviceQuery() { DeviceId = deviceid, PropertyId = propertyid, Take = 1 };
            var list = manager.Query(query);

            IotProperty property = null;
            if (list != null)
            {
                var instance = list.FirstOrDefault();
                if (instance != null && instance.Properties != null)
                {
                    property = instance.Properties.FirstOrDefault();
                }
            }

            return property;
        }

        public List<IotStateObservation> GetObservations(string deviceid, string propertyid)
        {
            var query = new DeviceQuery() { DeviceId = deviceid, PropertyId = propertyid };
            if (WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters.Count > 0)
            {
                // Parse query parameters
                var after = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["after"];
                var before = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["before"];
                var take = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["take"];
                var skip = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["skip"];
                var asc = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["asc"];

                var afterDate = DateTime.MinValue;
                var beforeDate = DateTime.MaxValue;
                var takeCount = 1;
                // The parsing is the same as in GetPropertyCollection: after and before are copied
                // only when they parse as dates, and take only when it parses as an integer.
                if (DateTime.TryParse(after, out afterDate))
                {
                    query.After = afterDate;
                }
                if (DateTime.TryParse(before, out beforeDate))
                {
                    query.Before = beforeDate;
                }
                if (Int32.TryParse(take, out takeCount))
                {
                    query.Take = takeCount;
                }
            }

            var manager = DeviceStorageManager.GetDeviceStorageManager(deviceid);

            var list = manager.Query(query);

            List<IotStateObservation> observations = null;
            if (list != null)
            {
                var instance = list.FirstOrDefault();
                // Each level may be missing, and any gap yields null instead of an exception. The
                // observations come from the first property of the first entity.
                if (instance != null && instance.Properties != null &&
                  instance.Properties.FirstOrDefault() != null)
                {
                    observations = instance.Properties.FirstOrDefault().Observations;
                }
            }

            return observations;
        }

        public IotStateObservation AddObservation(string deviceid, string propertyid, IotStateObservation observation)
        {
            var manager = DeviceStorageManager.GetDeviceStorageManager(deviceid);
            // The observation is wrapped in a minimal entity with one property holding one
            // observation, so it is saved through the same Store call used for whole devices. How
            // Store combines this with existing data is up to the manager.
            var instance = new IotEntity()
            {
                Pid = deviceid,
                Properties = new List<IotProperty>()
                {
                    new IotProperty()
                    {
                        Id = propertyid,
                        Observations = new List<IotStateObservation>()
                        {
                            observation
                        }
                    }
                }
            };

            manager.Store(instance);

            // The observation is returned as received.
            return observation;
        }

        public IotEventItem SaveEvent(string deviceid, IotEventItem eventItem)
        {
            var manager = DeviceStorageManager.GetDeviceStorageManager(deviceid);

            // deviceid only selects the manager; the event item is passed on unchanged.
            manager.StoreEvent(eventItem);

            return eventItem;
        }

        public List<IotEventItem> GetEvents(string deviceid)
        {
            // Events default to 50 per request. A take that parses, such as ?take=10, replaces
            // this with 10, while a malformed one keeps 50.
            var query = new EventQuery() { DeviceId = deviceid, Take = 50 };
            if (WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters.Count > 0)
            {
                // Parse query parameters
                var after = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["after"];
                var before = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["before"];
                var take = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["take"];
                var skip = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["skip"];
                var asc = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["asc"];

                var afterDate = DateTime.MinValue;
                var beforeDate = DateTime.MaxValue;
                var takeCount = 1;
                if (DateTime.TryParse(after, out afterDate))
                {
                    query.After = afterDate;
                }
                if (DateTime.TryParse(before, out beforeDate))
                {
                    query.Before = beforeDate;
                }
                if (Int32.TryParse(take, out takeCount))
                {
                    query.Take = takeCount;
                }
            }
            var manager = DeviceStorageManager.GetDeviceStorageManager(deviceid);

            return manager.QueryEvent(query);
        }
    }
}

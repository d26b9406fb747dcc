/*
 * Exposes the event subscriber and storage manager contracts for XML-serialized calls, but only
 * XML event notifications do any work. notifyXmlEvent deserializes the event, copies each entity,
 * and stores it through a storage implementation from StorageManagerImplementationSelector. It
 * does not go through this class's own Store. Every other member, including notify, throws
 * NotImplementedException, so callers must send full XML events here rather than key/value parts.
 */
using eventmanager.linksmart.eu;
using IoT;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace MdbStorageManagerWcfRestService
{
    /// <summary>
    /// Unlike StorageManager, this class carries no ASP.NET compatibility requirement, so it can be
    /// hosted without that mode.
    /// </summary>
    [System.ServiceModel.XmlSerializerFormat]
    public class StorageManagerSoapService : IRemoteStorageManager, EventSubscriber
    {
        #region Logging
        private ILog Log = LogManager.GetLogger("PortalMdbStorageManagerLog");

        #endregion

        /// <summary>
        /// Logs the topic and part count, then throws. Key/value notifications are handled only by
        /// StorageManager.
        /// </summary>
        public bool notify(string topic, Part[] parts)
        {
            Log.Debug(string.Format("notify({0},eventmanager.linksmart.eu.Part[{1}])", topic, (parts == null ? "" : parts.Count().ToString())));
            throw new NotImplementedException();
        }


        /// <summary>
        /// Returns true only after all entities are stored. Any failure is rethrown to the caller.
        /// </summary>
        public bool notifyXmlEvent(string xmlEventString)
        {
            Log.Debug("notifyXmlEvent(string xmlEventString)");
            Log.Debug(xmlEventString);

            // A null or empty string fails before the try, so it is not written to the debug error
            // log.
            if (string.IsNullOrEmpty(xmlEventString))
            {
                throw new ArgumentException("Parameter xmlString is null or empty.");
            }

            try
            {
                Event seamEvent = Event.DeserializeXmlString(xmlEventString);

                // Uses a new implementation from the selector directly, because this class's own
                // Store throws.
                IRemoteStorageManager service = GetStorageManager();

                // Entities are stored one by one, so a failure partway leaves the earlier entities
                // stored.
                foreach (var entity in seamEvent.GetContentEntityList())
                {
                    // Each property's Name is taken from its Id. A null Properties or Observations
                    // list throws here and reaches the catch.
                    IotEntity storedEntity = new IotEntity { Pid = entity.Pid, prefix = entity.prefix, Description = entity.Description, Name = entity.Name, TypeOf = entity.TypeOf, Metas = entity.Metas, Properties = entity.Properties.Select(p => new IotProperty { Id = p.Id, DataType = p.DataType, Description = p.Description, Name = p.Id, Nspace = p.Nspace, UnitOfMeasure = p.UnitOfMeasure, TypeOf = p.TypeOf, Observations = p.Observations.Select(o => new IotStateObservation { Value = o.Value, PhenomenonTime = o.PhenomenonTime, ResultTime = o.ResultTime }).ToList(), Meta = p.Meta, prefix = p.prefix }).ToList() };
                    service.Store(storedEntity);
                }
            }
            catch (Exception e)
            {

                // The debug message omits the "error" prefix that StorageManager uses, so
                // searching the log for that prefix misses failures from this class.
                Log.Debug(string.Format("notifyXmlEvent(string xmlEventString) {0} {1}", e.Message, e.StackTrace));
                throw;
            }
            return true;

        }



        /// <summary>
        /// Always selects the MongoDb implementation and gets a new instance on each call.
        /// </summary>
        private IRemoteStorageManager GetStorageManager()
        {
            return StorageManagerImplementationSelector.GetStorageManager(StorageManagerImplementationSelector.MongoDb);
        }

        #region IRemoteStorageManager Members

        public void SaveToVariableChanged(string devicename, string name, string nspace, string value)
        {
            throw new NotImplementedException();
        }

        public void SaveToVariableChangedWithTime(string devicename, string name, string nspace, string value, DateTime timestamp)
        {
            throw new NotImplementedException();
        }

        public void SaveEventWithTime(string localDeviceName, string localEventState, string subscription, string eventContent, DateTime timestamp)
        {
            throw new NotImplementedException();
        }

        public void SaveEvent(string localDeviceName, string localEventState, string subscription, string eventContent)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Query and Store throw here, unlike in StorageManager, where they forward to the storage
        /// implementation.
        /// </summary>
        public List<IotEntity> Query(DeviceQuery query)
        {
            throw new NotImplementedException();
        }

        public void Store(IotEntity state)
        {
            throw new NotImplementedException();
        }

        public void StoreEvent(IotEventItem eventItem)
        {
            throw new NotImplementedException();
        }

        public List<IotEventItem> QueryEvent(EventQuery query)
        {
            throw new NotImplementedException();
        }

        public void Delete(IotEntity state)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region CrossApiQuery

        public void DeleteObservations(IoTStateObservationsQuery query)
        {
            throw new NotImplementedException();
        }

        public List<IotStateObservation> ListObservations(DeviceQuery query)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}

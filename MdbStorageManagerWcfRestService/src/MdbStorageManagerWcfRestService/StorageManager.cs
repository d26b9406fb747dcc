/*
 * Receives event notifications, stores them as IoT entities, and forwards entity store and query
 * calls to a storage implementation. notify passes key/value parts to Seam4UsRealTimeWidgetSave,
 * which turns one reading into a fixed SEAM4Us.Total entity. notifyXmlEvent deserializes an XML
 * event and copies each entity it contains before storing it. Every storage call goes through
 * GetStorageManager, which gets a new implementation from StorageManagerImplementationSelector
 * each time, so no storage object is kept between calls. Of the storage members, only Query and
 * Store do work; the rest throw NotImplementedException.
 */
using eventmanager.linksmart.eu;
using IoT;
using log4net;
using StorageManagerAzureTableStore;
using StorageManagerMongoDb;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web;

namespace MdbStorageManagerWcfRestService
{
    /// <summary>
    /// The service can only be hosted with ASP.NET compatibility mode enabled, and its messages use
    /// XmlSerializer rather than the data contract serializer.
    /// </summary>
    [System.ServiceModel.Activation.AspNetCompatibilityRequirementsAttribute(RequirementsMode = System.ServiceModel.Activation.AspNetCompatibilityRequirementsMode.Required)]
    [System.ServiceModel.XmlSerializerFormat]
    public class StorageManager : IRemoteStorageManager, EventSubscriber
    {
        #region Logging
        /// <summary>
        /// Writes to the same named log as the Global error handler, so service and application
        /// errors end up in one log.
        /// </summary>
        private ILog Log = LogManager.GetLogger("PortalMdbStorageManagerLog");

        #endregion

        /// <summary>
        /// Always returns true, even when the save fails, because Seam4UsRealTimeWidgetSave logs
        /// its own errors and does not rethrow.
        /// </summary>
        public bool notify(string topic, Part[] parts)
        {
            // A null parts array is logged with an empty count instead of failing here; the save
            // below then throws inside its own try and logs the error.
            Log.Debug(string.Format("notify({0},eventmanager.linksmart.eu.Part[{1}])", topic, (parts == null ? "" : parts.Count().ToString())));
            Seam4UsRealTimeWidgetSave(topic, parts);
            return true;
        }

        /// <summary>
        /// Each lookup uses only the first part whose key matches exactly. A null parts array, or a
        /// part with a null key, throws inside the try and is only logged.
        /// </summary>
        private void Seam4UsRealTimeWidgetSave(string topic, Part[] parts)
        {
            try
            {

                string when = parts.Where(p => p.key.Equals("Timestamp")).Select(p => p.value).FirstOrDefault();
                string currentConsumption = parts.Where(p => p.key.Equals("CurrentConsumption")).Select(p => p.value).FirstOrDefault();
                string currentSavings = parts.Where(p => p.key.Equals("CurrentSavings")).Select(p => p.value).FirstOrDefault();
                string totalSavings = parts.Where(p => p.key.Equals("TotalSavings")).Select(p => p.value).FirstOrDefault();

                // Without a Timestamp part nothing is stored, because the timestamp serves as both
                // the phenomenon time and the result time.
                if (!string.IsNullOrEmpty(when))
                {

                    // The Pid is fixed, so every reading updates the same SEAM4Us.Total entity,
                    // whichever value it carries.
                    IotEntity seam4UsWidgetData = new IotEntity { Pid = "SEAM4Us.Total", Description = @"SEAM4Us postprocessed summary of total values.", Name = "SEAM4Us postprocessed summary of total values.", TypeOf = new List<string> { "seam4us:composite" } };

                    // Only one property is attached, chosen in this order: CurrentConsumption,
                    // then CurrentSavings, then TotalSavings. For example, parts holding both
                    // CurrentSavings and TotalSavings store only CurrentSavings. If none of the
                    // three has a value, the entity is stored without a Properties assignment.
                    if (!string.IsNullOrEmpty(currentConsumption))
                    {
                        // Consumption is recorded in W, while both savings values below are
                        // recorded in kWh. The value string is stored as it arrived, even though
                        // it is labelled xs:float.
                        seam4UsWidgetData.Properties = new List<IotProperty> {
                                                                                    new IotProperty { Id = "SEAM4Us.Total.CurrentConsumption", DataType = "xs:float", Name = "SEAM4Us.Total.CurrentConsumption", UnitOfMeasure = new UnitOfMeasure {property = "seam4us", TypeId = "W" }, TypeOf = new List<string> { "seam4us:currentconsumption" }, 
                                                                                                                                                 Observations = new List<IotStateObservation> { new IotStateObservation { Value = currentConsumption, PhenomenonTime = when, ResultTime = when } }

                                                                                    }
                                                                            };
                    }
                    else if (!string.IsNullOrEmpty(currentSavings))
                    {
                        seam4UsWidgetData.Properties = new List<IotProperty> {
                                                                                    new IotProperty { Id = "SEAM4Us.Total.CurrentSavings", DataType = "xs:float", Name = "SEAM4Us.Total.CurrentSavings", UnitOfMeasure = new UnitOfMeasure {property = "seam4us", TypeId = "kWh" }, TypeOf = new List<string> { "seam4us:currentsavings" }, 
                                                                                                                                                 Observations = new List<IotStateObservation> { new IotStateObservation { Value = currentSavings, PhenomenonTime = when, ResultTime = when } }

                                                                                    }
                                                                            };
                    }
                    else if (!string.IsNullOrEmpty(totalSavings))
                    {
                        seam4UsWidgetData.Properties = new List<IotProperty> {
                                                                                    new IotProperty { Id = "SEAM4Us.Total.TotalSavings", DataType = "xs:float", Name = "SEAM4Us.Total.TotalSavings", UnitOfMeasure = new UnitOfMeasure {property = "seam4us", TypeId = "kWh" }, TypeOf = new List<string> { "seam4us:totalsavings" }, 
                                                                                                                                                 Observations = new List<IotStateObservation> { new IotStateObservation { Value = totalSavings, PhenomenonTime = when, ResultTime = when } }

                                                                                    }
                                                                            };
                    }

                    // Storing happens only when a timestamp was found.
                    IRemoteStorageManager service = GetStorageManager();
                    service.Store(seam4UsWidgetData);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so notify's caller never sees a failure.
                Log.Error(string.Format("Seam4UsREalTimeWidgetSave {0} {1}",e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Returns true only after every entity in the event has been stored. Failures reach the
        /// caller as exceptions, not as a false result.
        /// </summary>
        public bool notifyXmlEvent(string xmlEventString)
        {
            Log.Debug("notifyXmlEvent(string xmlEventString)");
            Log.Debug(xmlEventString);

            // A null or empty string is rejected before the try, so this ArgumentException is not
            // written to the debug error log below.
            if (string.IsNullOrEmpty(xmlEventString))
            {
                throw new ArgumentException("Parameter xmlString is null or empty.");
            }

            try
            {
                // Deserialization errors are handled by the catch, which logs them and rethrows.
                Event seamEvent = Event.DeserializeXmlString(xmlEventString);

                IRemoteStorageManager service = GetStorageManager();

                // Entities are stored one at a time, so if a later one fails, the earlier ones
                // stay stored.
                foreach (var entity in seamEvent.GetContentEntityList())
                {
                    // Copies each entity into a new IotEntity, rebuilding its property and
                    // observation lists. Each property's Name is set from its Id, not from the
                    // source name. Null Properties or Observations on an incoming item throw here.
                    IotEntity storedEntity = new IotEntity { Pid = entity.Pid, prefix = entity.prefix, Description = entity.Description, Name = entity.Name, TypeOf = entity.TypeOf, Metas = entity.Metas, Properties = entity.Properties.Select(p => new IotProperty { Id = p.Id, DataType = p.DataType, Description = p.Description, Name = p.Id, Nspace = p.Nspace, UnitOfMeasure = p.UnitOfMeasure, TypeOf = p.TypeOf, Observations = p.Observations.Select(o => new IotStateObservation { Value = o.Value, PhenomenonTime = o.PhenomenonTime, ResultTime = o.ResultTime }).ToList(), Meta = p.Meta, prefix = p.prefix }).ToList() };
                    service.Store(storedEntity);
                }
            }
            catch (Exception e)
            {

                // Logged at Debug level before rethrowing, so the message is visible only when
                // debug logging is enabled.
                Log.Debug(string.Format("error notifyXmlEvent(string xmlEventString) {0} {1}", e.Message, e.StackTrace));
                throw;
            }
            return true;

        }

        /// <summary>
        /// Always asks the selector for the MongoDb implementation and gets a new instance on each
        /// call.
        /// </summary>
        private IRemoteStorageManager GetStorageManager()
        {
            return StorageManagerImplementationSelector.GetStorageManager(StorageManagerImplementationSelector.MongoDb);
        }

        #region IRemoteStorageManager Members

        /// <summary>
        /// These storage interface members throw NotImplementedException, so only Query and Store
        /// can be called through this service.
        /// </summary>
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
        /// Passes the query unchanged to a new storage implementation and returns its list.
        /// </summary>
        public List<IotEntity> Query(DeviceQuery query)
        {
            return GetStorageManager().Query(query);
        }

        /// <summary>
        /// Stores the entity through a new storage implementation, the same path the notification
        /// handlers use.
        /// </summary>
        public void Store(IotEntity state)
        {
            GetStorageManager().Store(state);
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

        /// <summary>
        /// Both cross-API query members throw NotImplementedException.
        /// </summary>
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

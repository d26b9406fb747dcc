/*
 * Serves entity, property and observation storage by forwarding each call to a
 * StorageManagerMongoDbProxy. Most calls share the one proxy created with this object, while the
 * debug drops, QueryObservations and GetCurrentObservation build a fresh proxy for each call.
 * Query picks a single-entity lookup when a device id is given and a list query otherwise, and
 * Delete chooses between deleting properties one by one and deleting the whole entity.
 */
using System;
using System.Collections.Generic;
using IoT;
using log4net;

namespace StorageManagerMongoDb
{
    public class StorageManagerMongoDbImplementation : IRemoteStorageManager, IDataTarget
    {
        private readonly ILog Log = LogManager.GetLogger("MongoDbLog");
        /// <summary>
        /// Created once per implementation object and reused by every forwarding call that does not
        /// build its own proxy.
        /// </summary>
        private StorageManagerMongoDbProxy instance = new StorageManagerMongoDbProxy();

        /// <summary>
        /// Only for debugging and internal tests
        /// </summary>
        public void DropDatabase()
        {
            StorageManagerMongoDbProxy innerInstance = new StorageManagerMongoDbProxy();
            innerInstance.DropDatabase();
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
        /// With a DeviceId the result holds at most one entity, and the list is empty rather than
        /// null when GetSingleEntity returns null. Without a DeviceId the whole query goes to
        /// ListIotEntity.
        /// </summary>
        public List<IotEntity> Query(DeviceQuery query)
        {
            if (!String.IsNullOrEmpty(query.DeviceId))
            {
                var states = new List<IotEntity>();
                IotEntity state = this.instance.GetSingleEntity(query);
                if (state != null)
                    states.Add(state);

                return states;
            }

            return this.instance.ListIotEntity(query);
        }

        public void Store(IotEntity state)
        {
            instance.Store(state);
        }

        public void StoreObservations(List<IotEntity> states)
        {
            instance.StoreObservations(states);
        }

        public void StoreEvent(IotEventItem eventItem)
        {
            throw new NotImplementedException();
        }

        public List<IotEventItem> QueryEvent(EventQuery query)
        {
            throw new NotImplementedException();
        }
        #endregion

        #region ILocalStorageManager Members

        public List<IotStateObservation> ListObservations(DeviceQuery query)
        {
            var items = new List<IotStateObservation>();

            if (!String.IsNullOrEmpty(query.DeviceId))
                items = null;

            return items;
        }

        public void DeleteIoTEntity(string deviceid, bool isRecursive)
        {
            instance.DeleteIoTEntity(deviceid, isRecursive);
        }

        public void DeleteIoTProperty(string deviceid, string propertyid)
        {
            instance.DeleteIoTProperty(deviceid, propertyid);
        }

        /// <summary>
        /// A null entity or an empty Pid does nothing. When the entity lists properties, only those
        /// properties are deleted and the entity record stays; with a null or empty property list
        /// the entity is deleted recursively. For an entity with properties p1 and p2, two
        /// DeleteIoTProperty calls follow and DeleteIoTEntity is not called.
        /// </summary>
        public void Delete(IotEntity entity)
        {
            if (entity != null && !String.IsNullOrEmpty(entity.Pid))
            {
                if (entity.Properties != null && entity.Properties.Count > 0)
                {
                    foreach (IotProperty property in entity.Properties)
                    {
                        DeleteIoTProperty(entity.Pid, property.Id);
                    }
                }
                else
                    DeleteIoTEntity(entity.Pid, true);
            }
        }

        public void DeleteObservationsBefore(DateTime dateTime)
        {
            instance.DeleteOldObservations(dateTime);
        }

        /// <summary>
        /// Uses only the query's Before time and passes it on to DeleteOldObservations.
        /// </summary>
        public void DeleteObservations(IoTStateObservationsQuery query)
        {
            this.DeleteObservationsBefore(query.Before);
        }

        #endregion

        /// <summary>
        /// Only for debugging and internal tests
        /// </summary>
        public void LatestDrop()
        {
            StorageManagerMongoDbProxy innerInstance = new StorageManagerMongoDbProxy();
            innerInstance.LatestDrop();
        }

        /// <summary>
        /// Uses a new proxy for this call instead of the shared instance.
        /// </summary>
        public List<IotEntity> QueryObservations(IoTStateObservationsQuery query)
        {
            StorageManagerMongoDbProxy innerinstance = new StorageManagerMongoDbProxy();
            return innerinstance.QueryObservations(query);
        }

        public IotStateObservation GetCurrentObservation(DeviceQuery query)
        {
             StorageManagerMongoDbProxy innerinstance = new StorageManagerMongoDbProxy();
             return  innerinstance.GetCurrentObservation(query);
        }

        /// <summary>
        /// Wraps the single entity in a one-item list so the proxy's list overload can store it.
        /// </summary>
        void IDataTarget.StoreObservations(IotEntity state)
        {
            this.instance.StoreObservations(new List<IotEntity>{state});
        }

        /// <summary>
        /// Passes the observation list unchanged to the proxy's overload for observations.
        /// </summary>
        void IDataTarget.StoreObservations(List<IotStateObservation> observations)
        {
            this.instance.StoreObservations(observations);
        }
    }
}

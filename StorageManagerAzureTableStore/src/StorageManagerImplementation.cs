/*
 * Stores and reads IoT observations by forwarding calls to one shared wide-table proxy. Writes
 * split an entity into its properties, each keyed by a stream id made from the entity Pid followed
 * by the property Id. Reads pick a proxy query by the query type. Only the StoreObservations
 * overloads that go through the four-argument form also register the data stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IoT;


namespace StorageManagerAzureTableStore
{
    public class StorageManagerImplementation : IRemoteStorageManager, IDataTarget
    {
        /// <summary>
        /// One proxy instance, created with this object, serves every call.
        /// </summary>
        AzureTableProxyWideTable proxy = new AzureTableProxyWideTable();

        public List<IotEntity> Query(DeviceQuery query)
        {
            List<IotEntity> result = new List<IotEntity>();

            // Any query type other than Entity yields an empty list, not an error.
            if (query.Type == QueryType.Entity)
            {
                result = proxy.ListEntityObservations(query);
            }

            return result;
        }


        public void Store(IotEntity state)
        {
            // Unlike StoreObservations(IotEntity), this writes observations directly and never
            // records a data stream.
            foreach (IotProperty property in state.Properties)
            {
                proxy.StoreObservations(state.Pid + property.Id , state.Pid, property.Id, property.Observations);
            }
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

        public void DeleteObservations(IoTStateObservationsQuery query)
        {
            throw new NotImplementedException();
        }

        public void StoreObservations(string dataStreamId, string entityPid, string propertyPid
                                     , List<IotStateObservation> observations)
        {
            proxy.StoreObservations(dataStreamId, entityPid, propertyPid, observations);
            // The stream id falls back to entityPid + propertyPid only here; the observations
            // above still use the original dataStreamId, even if it is empty.
            proxy.StoreDataStream(string.IsNullOrEmpty(dataStreamId) ? entityPid + propertyPid : dataStreamId);
        }

        public void StoreObservations(List<IotStateObservation> observations)
        {
            proxy.StoreObservations(observations);
        }


        public List<IotStateObservation> ListObservations(DeviceQuery query)
        {
            List<IotStateObservation> result = new List<IotStateObservation>();

           
            // Only CurrentObservation reads current values; every other type, Entity included, reads
            // the wide-table history.
            if (query.Type == QueryType.CurrentObservation)
            {
                result = proxy.ListCurrentObservations(query);
            }
            else
            {
                result = proxy.ListObservationsWideTable(query);
            }
            return result;
        }

        public IotStateObservation GetCurrentObservation(DeviceQuery query)
        {
            // Yields the type's default when the proxy returns no current observations.
            return proxy.ListCurrentObservations(query).FirstOrDefault();
        }

        public void StoreObservations(IotEntity state)
        {
            foreach (IotProperty property in state.Properties)
            {
                // For Pid "dev1" and Id "temp", the stream id is "dev1temp".
                StoreObservations(state.Pid + property.Id, state.Pid, property.Id, property.Observations);
            }

        }

        public void StorePropertyObservations(string propertyId, IotStateObservation[] observations)
        {
            // The one id serves as stream, entity and property; the array is copied into a list
            // first.
            StoreObservations(propertyId, propertyId, propertyId, observations.ToList());
        }
    }
}

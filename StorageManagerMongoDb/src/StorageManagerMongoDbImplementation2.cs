/*
 * Implements IDataTarget and IDataQuery by forwarding each call to a StorageManagerMongoDbProxy2
 * instance. Entity writes are flattened: each property's observations are copied into new
 * IotStateObservation objects and stored as one batch per property. Observation queries pick a
 * latest-only or a historical lookup from the query flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IoT;
using MongoDB.Bson;
using StorageManagerMongoDb.Properties;
using MongoDB.Driver;
using log4net.Config;
using log4net;

namespace StorageManagerMongoDb
{
    public class StorageManagerMongoDbImplementation2 : IDataTarget, IDataQuery
    {
        private ILog Log = LogManager.GetLogger("MongoDbLog");

        /// <summary>
        /// A default proxy is created at construction; the databaseName constructor replaces it
        /// with one bound to that database.
        /// </summary>
        private StorageManagerMongoDbProxy2 instance = new StorageManagerMongoDbProxy2();

        public StorageManagerMongoDbImplementation2()
        {
            // EMPTY
        }

        public StorageManagerMongoDbImplementation2(String databaseName)
        {
            instance = new StorageManagerMongoDbProxy2(databaseName);
        }

        /// <summary>
        /// Drops the database this instance works on, the one a databaseName passed in names.
        /// </summary>
        public void DropDatabase()
        {
            instance.DropDatabase();
        }

        public void StoreObservations(IotEntity state)
        {
            foreach (var property in state.Properties)
            {
                // Makes one proxy call per property, so a property with no observations still
                // sends an empty list.
                instance.StoreObservations(property.Observations.Select(o => new IotStateObservation()
                {
                    IotEntityId = o.IotEntityId,
                    IotPropertyId = o.IotPropertyId,
                    Value = o.Value,
                    PhenomenonTime = o.PhenomenonTime,
                    ResultTime = o.ResultTime,
                    KeyValues = o.KeyValues

                }).ToList());
            }
        }

        /// <summary>
        /// Passes the caller's list straight through to the proxy without copying it.
        /// </summary>
        public void StoreObservations(List<IotStateObservation> observations)
        {
            instance.StoreObservations(observations);
        }
   
        public List<IotProperty> QueryProperties(DeviceQuery query)
        {
            return instance.QueryProperties(query);
        }

        public List<IotStateObservation> QueryObservations(ObservationsQuery query)
        {
            // When QueryLatestOnly is true, the query goes to the latest-value lookup; otherwise
            // it goes to the historical lookup.
            if (query.QueryLatestOnly)
            {
                return instance.QueryLatestObservations(query);
            }
            else
            {
                return instance.QueryHistoricalObservations(query);
            }
        }

        /// <summary>
        /// The collection names come from the proxy's archive check against archiveBefore.
        /// </summary>
        public List<string> GetCollectionsToArchive(DateTime archiveBefore)
        {
            return instance.GetCollectionsToArchive(archiveBefore);
        }

        public void DropCollection(string collectionName)
        {
            instance.DropCollection(collectionName);
        }
    }
}

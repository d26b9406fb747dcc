/*
 * Exercises the two MongoDB storage managers against a local server: the entity-document store,
 * and the day-partitioned observation store whose class name ends in 2. Each test makes its own
 * ids from a fresh GUID, so runs and tests can share the database without clashing. Data goes in
 * through the store under test and is read back through queries, the raw collection or archive
 * listings. Deletion is checked step by step, and each step's effect is verified with a fresh
 * query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IoT;
using MongoDB.Bson;
using MongoDB.Driver;
using StorageManagerMongoDb;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Against the MongoDB stand-in on 127.0.0.1:27017 (stubs/mongodb/start.sh).
    /// </summary>
    public class MongoStoreTests
    {
        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens, so the unique part follows the prefix
        /// directly. Callers rely on this when they cut substrings out of the id.
        /// </summary>
        static string NewId(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Builds an observation whose time is turned into a string by ToLsString. The property id
        /// is only needed by the wide-table store, which takes flat lists rather than entities.
        /// </summary>
        static IotStateObservation Obs(string value, DateTime time, string property = null)
        {
            return new IotStateObservation { Value = value, PhenomenonTime = time.ToLsString(), IotPropertyId = property };
        }

        [Fact]
        public void J17_StoresQueriesAndDeletesEntitiesPropertiesAndObservations()
        {
            var store = new StorageManagerMongoDbImplementation();
            string id = NewId("dev"), temp = NewId("temp"), hum = NewId("hum");
            var t0 = DateTime.UtcNow.AddHours(-3);
            store.Store(new IotEntity
            {
                Pid = id, Name = "pump", TypeOf = new List<string> { "saref:Pump" },
                Properties = new List<IotProperty> {
                    new IotProperty { Id = temp, Observations = new List<IotStateObservation> { Obs("20", t0), Obs("21", t0.AddHours(1)) } },
                    new IotProperty { Id = hum, Observations = new List<IotStateObservation> { Obs("50", t0) } } }
            });

            // A device query without a property id returns each property with only its latest
            // observation, here 21 from t0 + 1h.
            var entity = store.Query(new DeviceQuery { DeviceId = id }).Single();
            Assert.Equal("pump", entity.Name);
            Assert.Equal("21", entity.Properties.Single(p => p.Id == temp).Observations.Single().Value);
            // Naming the property returns its whole history, newest first.
            var history = store.Query(new DeviceQuery { DeviceId = id, PropertyId = temp }).Single().Properties.Single().Observations;
            Assert.Equal(new[] { "21", "20" }, history.Select(o => o.Value));
            // Characters 3 to 14 of the id are the first 12 hex digits after "dev". Uppercasing
            // them shows that DeviceIdLike matches a substring regardless of case.
            Assert.Contains(id, store.Query(new DeviceQuery { DeviceIdLike = id.Substring(3, 12).ToUpper() }).Select(e => e.Pid));
            // The type filter matches "saref:Pump" even though it is given in lower case.
            Assert.Contains(id, store.Query(new DeviceQuery { TypeOf = new List<string> { "saref:pump" } }).Select(e => e.Pid));
            Assert.Equal(new[] { "21", "20" }, store.QueryObservations(new IoTStateObservationsQuery { DeviceId = id, PropertyId = temp })
                .Single().Properties.Single().Observations.Select(o => o.Value));
            // The current observation is looked up by datastream id alone, without the device.
            Assert.Equal("21", store.GetCurrentObservation(new DeviceQuery { DataStreamId = temp }).Value);

            // The cutoff t0 + 30 min removes "20", which is at t0, and keeps "21", which is at t0
            // + 1h.
            store.DeleteObservations(new IoTStateObservationsQuery { Before = t0.AddMinutes(30) });
            Assert.Equal(new[] { "21" }, store.QueryObservations(new IoTStateObservationsQuery { DeviceId = id, PropertyId = temp })
                .Single().Properties.Single().Observations.Select(o => o.Value));

            // Deleting an entity that lists properties removes only those properties, so temp
            // stays in place.
            store.Delete(new IotEntity { Pid = id, Properties = new List<IotProperty> { new IotProperty { Id = hum } } });
            Assert.Equal(new[] { temp }, store.Query(new DeviceQuery { DeviceId = id }).Single().Properties.Select(p => p.Id));
            // Querying the removed property still returns the entity, holding one property with no
            // observations, rather than nothing.
            Assert.Empty(store.Query(new DeviceQuery { DeviceId = id, PropertyId = hum, Take = 1 }).Single().Properties.Single().Observations);
            // Storing again with only a name updates that name and keeps the stored properties, so
            // Store merges rather than replaces.
            store.Store(new IotEntity { Pid = id, Name = "renamed" });
            var renamed = store.Query(new DeviceQuery { DeviceId = id }).Single();
            Assert.Equal("renamed", renamed.Name);
            Assert.Equal(new[] { temp }, renamed.Properties.Select(p => p.Id));
            // An entity given with no properties is removed as a whole.
            store.Delete(new IotEntity { Pid = id });
            Assert.Empty(store.Query(new DeviceQuery { DeviceId = id }));
        }

        [Fact]
        public void Positions_FromALocationPropertyAreStoredLongitudeFirst()
        {
            var store = new StorageManagerMongoDbImplementation();
            string id = NewId("dev");
            // The location property comes second, so the store has to find it by its
            // almanac:location type rather than by position.
            store.Store(new IotEntity { Pid = id, Properties = new List<IotProperty> {
                new IotProperty { Id = "other" },
                new IotProperty { Id = "where", TypeOf = new List<string> { "almanac:location" }, Observations = new List<IotStateObservation> { Obs("10 20.50", DateTime.UtcNow) } } } });
            // The raw document is read straight from the iotentities collection to inspect the
            // stored position field.
            var stored = new MongoClient("mongodb://127.0.0.1:27017").GetDatabase("iotstorage").GetCollection<BsonDocument>("iotentities")
                .Find(Builders<BsonDocument>.Filter.Eq("_id", id)).Single();
            // The value "10 20.50" is taken as latitude then longitude and stored the other way
            // round, giving the coordinates [20.5, 10].
            Assert.Equal(new[] { 20.5, 10 }, stored["iotEntityPosition"]["coordinates"].AsBsonArray.Select(c => c.ToDouble()));
        }

        [Fact]
        public void J20_QueriesPropertiesListsCollectionsToArchiveAndDropsThem()
        {
            var store = new StorageManagerMongoDbImplementation2();
            string stream = NewId("stream");
            // Wide-table collections are named by year and day of year. This day is day 31 + 28 +
            // 4 = 63 of a non-leap year, hence widetable_2001_63.
            var day = new DateTime(2001, 3, 4, 10, 0, 0, DateTimeKind.Utc);
            store.StoreObservations(new List<IotStateObservation> { Obs("1", day, stream) });
            // QueryProperties finds the stream from a stored observation alone, since no entity
            // was stored for it.
            Assert.Equal(new[] { stream }, store.QueryProperties(new DeviceQuery { DataStreamId = stream }).Select(p => p.Id));
            // Skipping the six letters of "stream" and uppercasing the rest checks a
            // case-insensitive substring match on the id.
            Assert.Equal(new[] { stream }, store.QueryProperties(new DeviceQuery { DeviceIdLike = stream.Substring(6).ToUpper(), Take = 10 }).Select(p => p.Id));
            // A collection is listed for archiving only when the cutoff falls on a later day. One
            // day after, it is listed; on the same day and hour, it is not.
            Assert.Contains("widetable_2001_63", store.GetCollectionsToArchive(day.AddDays(1)));
            Assert.DoesNotContain("widetable_2001_63", store.GetCollectionsToArchive(day));
            store.DropCollection("widetable_2001_63");
            Assert.DoesNotContain("widetable_2001_63", store.GetCollectionsToArchive(day.AddDays(1)));

            // The stream is stored again after the drop, so the default database still holds it
            // when the named database is dropped below.
            store.StoreObservations(new List<IotStateObservation> { Obs("2", day, stream) });
            // A store built with a name uses a database of that name, so dropping it leaves the
            // default database untouched.
            var named = new StorageManagerMongoDbImplementation2(NewId("drop"));
            named.StoreObservations(new List<IotStateObservation> { Obs("1", day, stream) });
            named.DropDatabase();
            Assert.Empty(named.QueryProperties(new DeviceQuery { DataStreamId = stream }));
            Assert.Single(store.QueryProperties(new DeviceQuery { DataStreamId = stream }));
        }

        [Fact]
        public void WideTable_ObservationsAcrossARowBoundaryComeBackInOrder()
        {
            var store = new StorageManagerMongoDbImplementation2();
            string stream = NewId("stream");
            var start = new DateTime(2002, 5, 6, 8, 0, 0, DateTimeKind.Utc);
            // Two batches, 510 values and then 10 more on the same day, check that the second
            // write appends to what is already stored and that reads join both in order.
            store.StoreObservations(Enumerable.Range(0, 510).Select(i => Obs(i.ToString(), start.AddSeconds(i), stream)).ToList());
            store.StoreObservations(Enumerable.Range(510, 10).Select(i => Obs(i.ToString(), start.AddSeconds(i), stream)).ToList());
            var found = store.QueryObservations(new ObservationsQuery { PropertyId = stream, After = start.Date, Before = start.Date.AddDays(1), Take = 1000 });
            // Results come newest first, so the expected values run from 519 down to 0.
            Assert.Equal(Enumerable.Range(0, 520).Reverse().Select(i => i.ToString()), found.Select(o => o.Value));
        }

        [Fact]
        public void WideTable_ObservationsAcrossTwoDaysAndTheLatestOnly()
        {
            var store = new StorageManagerMongoDbImplementation2();
            string stream = NewId("stream");
            var midnight = new DateTime(2003, 7, 8, 0, 0, 0, DateTimeKind.Utc);
            // The two values sit ten minutes either side of midnight, so they fall into different
            // day collections.
            store.StoreObservations(new List<IotStateObservation> { Obs("before", midnight.AddMinutes(-10), stream), Obs("after", midnight.AddMinutes(10), stream) });
            var found = store.QueryObservations(new ObservationsQuery { PropertyId = stream, After = midnight.AddHours(-1), Before = midnight.AddHours(1) });
            // The query spans both days and returns the two values merged, newest first.
            Assert.Equal(new[] { "after", "before" }, found.Select(o => o.Value));
            // QueryLatestOnly keeps just the newest value in the window.
            var latest = store.QueryObservations(new ObservationsQuery { PropertyId = stream, QueryLatestOnly = true, After = midnight.AddDays(-1), Before = midnight.AddDays(1) });
            Assert.Equal("after", latest.Single().Value);
            store.StoreObservations(new List<IotStateObservation> { Obs("older", midnight.AddDays(-1), stream) });
            Assert.Equal(new[] { "after", "before" }, store.QueryObservations(new ObservationsQuery { PropertyId = stream, After = midnight.AddDays(-2), Before = midnight.AddHours(1) }).Select(o => o.Value));
        }
    }
}

/*
 * Exercises the per-device SQLite storage manager directly, without a web host. Each test opens a
 * fresh store under a random device id in a devicedb folder, writes entities, observations, events
 * or property configurations, and reads them back through Query, ScalarQuery, QueryEvent or
 * RetrieveTable. The same store object is cast to ITimeSeries to set retention windows per
 * property. The last test instead opens a folder-wide store over a folder of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IoT;
using Xunit;

namespace Backend.Tests
{
    public class SqliteStoreTests
    {
        /// <summary>
        /// The "s" format drops fractions of a second, so observations meant to differ in time are
        /// spaced at least a second apart.
        /// </summary>
        static IotStateObservation Obs(string value, DateTime time)
        {
            return new IotStateObservation { Value = value, PhenomenonTime = time.ToString("s") };
        }

        /// <summary>
        /// Gives each test a new device id, so the store file it creates (devicedb/&lt;id&gt;.db3,
        /// as the first test checks) starts empty; CreateDirectory does nothing when the folder
        /// already exists, so every test may call it.
        /// </summary>
        static ILocalStorageManager NewStore(out string deviceId)
        {
            deviceId = "dev" + Guid.NewGuid().ToString("N");
            System.IO.Directory.CreateDirectory("devicedb");
            return DeviceStorageManager.GetDeviceStorageManager(deviceId);
        }

        [Fact]
        public void J13_StoresAndQueriesAnEntityWithObservations()
        {
            string id;
            var store = NewStore(out id);
            // Ten minutes back, so the observations at t, t+1 and t+2 minutes all lie in the past.
            var t = DateTime.Now.AddMinutes(-10);
            store.Store(new IotEntity
            {
                Pid = id, Name = "pump", TypeOf = new List<string> { "a:pump" },
                Properties = new List<IotProperty> { new IotProperty { Id = "temp", Nspace = "ns",
                    Observations = new List<IotStateObservation> { Obs("1", t), Obs("3", t.AddMinutes(1)), Obs("2", t.AddMinutes(2)) } } }
            });
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine("devicedb", id + ".db3")));

            var entity = store.Query(new DeviceQuery { DeviceId = id }).Single(e => e.Pid == id);
            Assert.Equal("pump", entity.Name);
            // Values 1, 3, 2 stored at t, t+1, t+2 come back as 2, 3, 1: newest first by time, not
            // by value or by insertion order.
            Assert.Equal(new[] { "2", "3", "1" }, entity.Properties.Single().Observations.Select(o => o.Value));
            // Skip drops the newest observation, leaving 3 then 1.
            Assert.Equal(new[] { "3", "1" }, store.Query(new DeviceQuery { DeviceId = id, Skip = 1 }).Single(e => e.Pid == id).Properties.Single().Observations.Select(o => o.Value));
            // Count is the number of observations (3), Max the largest value (3), and Average
            // (1+3+2)/3 = 2.
            Assert.Equal(3, store.ScalarQuery(new DeviceQuery { DeviceId = id }, ScalarResult.Count));
            Assert.Equal(3, store.ScalarQuery(new DeviceQuery { DeviceId = id }, ScalarResult.Max));
            Assert.Equal(2, store.ScalarQuery(new DeviceQuery { DeviceId = id }, ScalarResult.Average));

            // The event goes into the same device store and is read back by device id alone.
            store.StoreEvent(new IotEventItem { DeviceId = id, Topic = "alarm", Content = "hot", Timestamp = t.ToString("s") });
            var ev = store.QueryEvent(new EventQuery { DeviceId = id }).Single();
            Assert.Equal("alarm", ev.Topic);
            Assert.Equal("hot", ev.Content);
        }
            [Fact]
        public void RetentionWindows_KeepTheNewestElementsAndDropObservationsOlderThanTheTimeWindow()
        {
            string id;
            var store = NewStore(out id);
            // The store also implements ITimeSeries, whose calls take a property id with no device
            // id.
            var series = (ITimeSeries)store;
            var now = DateTime.Now;
            // One observation is stored before the window is set, so the later check shows that it
            // is dropped once the window applies.
            series.StorePropertyObservations("count", new[] { Obs("0", now) });
            series.SetPropertyConfiguration("count", new IotPropertyConfiguration { StorageWindows = new[] { new StorageWindow { Type = WindowTypeEnum.Element, Window = 2 } } });
            series.StorePropertyObservations("count", new[] { Obs("1", now.AddSeconds(1)), Obs("2", now.AddSeconds(2)), Obs("3", now.AddSeconds(3)) });
            // With an element window of 2, the four stored values 0 to 3 shrink to the newest two,
            // read newest first as 3, 2.
            Assert.Equal(new[] { "3", "2" }, store.Query(new DeviceQuery { DeviceId = id, PropertyId = "count" }).SelectMany(e => e.Properties).Single().Observations.Select(o => o.Value));

            series.StorePropertyObservations("time", new[] { Obs("0", now) });
            series.SetPropertyConfiguration("time", new IotPropertyConfiguration { StorageWindows = new[] { new StorageWindow { Type = WindowTypeEnum.TimeSpan, Window = 3600 } } });
            Assert.Equal(3600, series.GetPropertyConfiguration("time").StorageWindows.Single().Window);
            // Both phenomenon time and result time are set here, unlike Obs. With a 3600 window,
            // the observation two hours old is dropped and the one thirty minutes old is kept,
            // which fits a window counted in seconds.
            var old = new IotStateObservation { Value = "old", PhenomenonTime = now.AddHours(-2).ToString("s"), ResultTime = now.AddHours(-2).ToString("s") };
            var recent = new IotStateObservation { Value = "recent", PhenomenonTime = now.AddMinutes(-30).ToString("s"), ResultTime = now.AddMinutes(-30).ToString("s") };
            series.StorePropertyObservations("time", new[] { old, recent });
            var values = store.Query(new DeviceQuery { DeviceId = id, PropertyId = "time" }).SelectMany(e => e.Properties).Single().Observations.Select(o => o.Value).ToList();
            Assert.Contains("recent", values);
            Assert.DoesNotContain("old", values);
        }

        [Fact]
        public void SeveralEntitiesInOneFile_EachKeepsItsOwnPropertiesAndStatistics()
        {
            string id;
            var store = NewStore(out id);
            // A second entity whose id is the first id plus "b"; both go into the one store opened
            // for id.
            string other = id + "b";
            store.Store(new IotEntity { Pid = id, Properties = new List<IotProperty> { new IotProperty { Id = "temp", Nspace = "ns1",
                Observations = new List<IotStateObservation> { Obs("1", DateTime.Now) } } } });
            store.Store(new IotEntity { Pid = other, Properties = new List<IotProperty> { new IotProperty { Id = "hum", Nspace = "ns2",
                Observations = new List<IotStateObservation> { Obs("5", DateTime.Now), Obs("7", DateTime.Now.AddSeconds(1)) } } } });
            // An empty DeviceQuery lists every entity in the store, and each keeps its own
            // property namespace.
            Assert.Equal("ns2", store.Query(new DeviceQuery()).Single(e => e.Pid == other).Properties.Single(p => p.Id == "hum").Nspace);
            // Max for the other entity only: 5 and 7 give 7, and the first entity's 1 plays no
            // part.
            Assert.Equal(7, store.ScalarQuery(new DeviceQuery { DeviceId = other }, ScalarResult.Max));

            var series = (ITimeSeries)store;
            // Two windows of different types on one property are both kept and both returned.
            series.SetPropertyConfiguration("temp", new IotPropertyConfiguration { StorageWindows = new[] {
                new StorageWindow { Type = WindowTypeEnum.Element, Window = 5 }, new StorageWindow { Type = WindowTypeEnum.TimeSpan, Window = 60 } } });
            Assert.Equal(2, series.GetPropertyConfiguration("temp").StorageWindows.Length);
        }

        [Fact]
        public void ScalarQuery_CountsEntitiesWithoutADeviceAndAggregatesOnlyTheFirstProperty()
        {
            string id;
            var store = NewStore(out id);
            // A fresh store gives a count of 0 before anything is stored.
            Assert.Equal(0, store.ScalarQuery(new DeviceQuery { DeviceId = id }, ScalarResult.Count));
            store.Store(new IotEntity { Pid = id, Name = "empty" });
            Assert.Single(store.Query(new DeviceQuery { DeviceId = id }));
            // With a device id, Count counts observations, so an entity without properties gives 0
            // while Query still finds it.
            Assert.Equal(0, store.ScalarQuery(new DeviceQuery { DeviceId = id }, ScalarResult.Count));
            store.Store(new IotEntity { Pid = id, Properties = new List<IotProperty> { new IotProperty { Id = "v",
                Observations = new List<IotStateObservation> { Obs("4", DateTime.Now), Obs("x", DateTime.Now.AddSeconds(1)) } } } });
            // With the values 4 and "x", Min and Sum both return 0, not 4.
            Assert.Equal(0, store.ScalarQuery(new DeviceQuery { DeviceId = id }, ScalarResult.Min));
            Assert.Equal(0, store.ScalarQuery(new DeviceQuery { DeviceId = id }, ScalarResult.Sum));
            // Without a device id, Count returns 1, the number of entities (both Store calls share
            // one Pid), and Max returns 0.
            Assert.Equal(1, store.ScalarQuery(new DeviceQuery(), ScalarResult.Count));
            Assert.Equal(0, store.ScalarQuery(new DeviceQuery(), ScalarResult.Max));
        }

        [Fact]
        public void Events_WithoutAStateAreStoredAsReceivedUnderTheDeviceEventNamespace()
        {
            string id;
            var store = NewStore(out id);
            store.StoreEvent(new IotEventItem { DeviceId = id, Topic = "door", Content = "open", Timestamp = DateTime.Now.ToString("s") });
            // An event stored without a state is found under RECIEVED and not under PROCESSED.
            Assert.Single(store.QueryEvent(new EventQuery { DeviceId = id, State = EventQuery.States.RECIEVED }));
            Assert.Empty(store.QueryEvent(new EventQuery { DeviceId = id, State = EventQuery.States.PROCESSED }));
            // RetrieveTable runs raw SQL and returns XML with the rows under /devicetable/row. The
            // stored namespace is built from the device id followed by an events/recieved suffix.
            var table = store.RetrieveTable("select Namespace from VariableChanged");
            Assert.Equal("http://iot.devices.example/" + id + "/events/recieved", table.SelectSingleNode("/devicetable/row/Namespace").InnerText);
        }

        [Fact]
        public void J14_TheFolderStoreFindsTheDevicesItStoredInItsFolder()
        {
            string folder = "folder" + Guid.NewGuid().ToString("N"), id = "dev" + Guid.NewGuid().ToString("N");
            System.IO.Directory.CreateDirectory(folder);
            // This store takes a folder instead of a device id, and it finds a device written into
            // that folder without being told its id.
            var store = new RemoteSqlLiteStorageManagerImplementation(folder);
            store.Store(new IotEntity { Pid = id, Name = "valve" });
            Assert.Equal("valve", store.Query(new DeviceQuery()).Single().Name);
        }
    }
}

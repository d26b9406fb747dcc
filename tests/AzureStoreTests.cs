/*
 * Integration tests that write observations through StorageManagerImplementation and
 * AzureTableProxySingleTable and read them back. Fresh random ids keep the tests, and repeated
 * runs, out of each other's rows. The assertions fix the rules: listings come newest first, a data
 * stream id is the entity pid followed by the property id, and the wide table keeps one row per
 * stream and hour.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using IoT;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using StorageManagerAzureTableStore;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Against Azurite's table service on 127.0.0.1:10002 (scripts/start-servers.sh).
    /// </summary>
    public class AzureStoreTests
    {
        /// <summary>
        /// Exactly on the hour, so the minute and second offsets below stay in one hour's wide row
        /// and AddHours(1) starts the next one.
        /// </summary>
        static readonly DateTime Hour = new DateTime(2026, 5, 6, 10, 0, 0, DateTimeKind.Utc);

        static string NewId(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        static IotStateObservation Obs(string value, DateTime time, string property = null)
        {
            // Phenomenon and result time are the same instant; the property is set only for the
            // list form of StoreObservations, which files each observation under it.
            return new IotStateObservation { Value = value, PhenomenonTime = time.ToLsString(), ResultTime = time.ToLsString(), IotPropertyId = property };
        }

        static List<DynamicTableEntity> WideRows(string dataStreamId)
        {
            // Reads the wide table directly rather than through the store; its partition key is
            // the data stream id, so this returns every hour row of one stream.
            var table = CloudStorageAccount.Parse(ConfigurationManager.AppSettings["StorageConnectionString"]).CreateCloudTableClient().GetTableReference("iotwideobservationstime");
            return table.ExecuteQuery(new TableQuery().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, dataStreamId))).ToList();
        }

        [Fact]
        public void J16_StoresAndListsObservationsCurrentValuesAndEntities()
        {
            var store = new StorageManagerImplementation();
            string entity = NewId("dev"), property = NewId("p");
            store.StoreObservations(new IotEntity { Pid = entity, Properties = new List<IotProperty> {
                new IotProperty { Id = property, Observations = new List<IotStateObservation> { Obs("1", Hour), Obs("2", Hour.AddMinutes(1)) } } } });
            // Stored through an entity, the stream is listed under the entity pid plus the
            // property id.
            Assert.Equal(new[] { "2", "1" }, store.ListObservations(new DeviceQuery { PropertyId = entity + property }).Select(o => o.Value));
            Assert.Equal("2", store.GetCurrentObservation(new DeviceQuery { DataStreamId = entity + property }).Value);
            Assert.Equal("2", store.ListObservations(new DeviceQuery { Type = QueryType.CurrentObservation, DeviceId = entity }).Single().Value);
            // Before set to DateTime.MinValue still returns both values, so here it acts as no
            // bound.
            Assert.Equal(new[] { "2", "1" }, store.ListObservations(new DeviceQuery { PropertyId = entity + property, Before = DateTime.MinValue }).Select(o => o.Value));
            Assert.Contains(store.ListObservations(new DeviceQuery()), o => o.IotPropertyId == entity + property);
            string other = NewId("dev");
            store.Store(new IotEntity { Pid = other, Properties = new List<IotProperty> { new IotProperty { Id = property, Observations = new List<IotStateObservation> { Obs("8", Hour) } } } });
            Assert.Equal(new[] { "8" }, store.ListObservations(new DeviceQuery { PropertyId = other + property }).Select(o => o.Value));

            string byProperty = NewId("p");
            // StorePropertyObservations takes the stream id as given, with no entity prefix.
            store.StorePropertyObservations(byProperty, new[] { Obs("3", Hour) });
            Assert.Equal("3", store.ListObservations(new DeviceQuery { Type = QueryType.CurrentObservation, DataStreamId = byProperty }).Single().Value);

            string byList = NewId("p");
            store.StoreObservations(new List<IotStateObservation> { Obs("4", Hour, byList), Obs("5", Hour.AddMinutes(2), byList) });
            Assert.Equal(new[] { "5", "4" }, store.ListObservations(new DeviceQuery { PropertyId = byList }).Select(o => o.Value));

            var single = new AzureTableProxySingleTable();
            string stream = NewId("s");
            single.StoreObservations(stream, entity, property, new List<IotStateObservation> { Obs("6", Hour), Obs("7", Hour.AddMinutes(1)) });
            Assert.Equal(new[] { "7", "6" }, single.ListObservations(new DeviceQuery { DataStreamId = stream }).Select(o => o.Value));
            Assert.Equal(new[] { "7", "6" }, single.ListObservations(new DeviceQuery { DeviceId = entity }).Select(o => o.Value));
            Assert.Contains(single.ListObservations(new DeviceQuery()), o => o.IotPropertyId == stream);
            Assert.Equal(new[] { "7", "6" }, single.ListObservationsWideTable(new DeviceQuery { DataStreamId = stream, Before = DateTime.MinValue }).Select(o => o.Value));
            var stored = store.Query(new DeviceQuery { Type = QueryType.Entity }).Single(e => e.Pid == entity);
            // The entity's values come back as 6 and 7, the ones written through the single-table
            // proxy, not 1 and 2; OrderBy removes any dependence on their order.
            Assert.Equal(new[] { "6", "7" }, stored.Properties.Single(p => p.Id == property).Observations.Select(o => o.Value).OrderBy(v => v));
        }

        [Fact]
        public void WideRows_OneRowPerHourANewRowAfter250ValuesAndAggregatesOnlyForNumbers()
        {
            var store = new StorageManagerImplementation();
            string hours = NewId("h");
            store.StoreObservations(new List<IotStateObservation> { Obs("2", Hour, hours), Obs("5", Hour.AddMinutes(5), hours), Obs("3", Hour.AddMinutes(10), hours), Obs("9", Hour.AddHours(1), hours) });
            // Take = 1 gives only the newest value, 9 from the second hour.
            Assert.Equal(new[] { "9" }, store.ListObservations(new DeviceQuery { PropertyId = hours, Take = 1 }).Select(o => o.Value));
            var rows = WideRows(hours);
            Assert.Equal(2, rows.Count);
            // Hour 10 holds 2, 5 and 3, so max 5, min 2, sum 10; hour 11 holds only 9. Rows are
            // compared sorted, since their order is not fixed.
            Assert.Equal(new[] { "max:5;min:2;sum:10", "max:9;min:9;sum:9" }, rows.Select(r => r["Aggregates"].StringValue).OrderBy(a => a));

            string text = NewId("t");
            store.StoreObservations(new List<IotStateObservation> { Obs("a", Hour, text), Obs("b", Hour.AddHours(1), text) });
            // Values that are all text leave every row without an Aggregates column.
            Assert.All(WideRows(text), r => Assert.False(r.Properties.ContainsKey("Aggregates")));

            string full = NewId("f");
            // 300 values one second apart, all within the first hour.
            store.StoreObservations(Enumerable.Range(0, 300).Select(i => Obs(i.ToString(), Hour.AddSeconds(i), full)).ToList());
            Assert.Equal(300, store.ListObservations(new DeviceQuery { PropertyId = full }).Count);
            // Value columns start with "O"; one hour's 300 values split into a row of 250 and a
            // row of 50.
            Assert.Equal(new[] { 50, 250 }, WideRows(full).Select(r => r.Properties.Count(p => p.Key.StartsWith("O"))).OrderBy(n => n));
            // 252 is Azure Table's limit of 255 properties less PartitionKey, RowKey and
            // Timestamp, which DynamicTableEntity keeps outside Properties.
            Assert.All(WideRows(full), r => Assert.True(r.Properties.Count <= 252));
        }

        [Fact]
        public void CurrentValue_IsReplacedOnlyByANewerObservation()
        {
            var store = new StorageManagerImplementation();
            string stream = NewId("c");
            store.StorePropertyObservations(stream, new[] { Obs("new", Hour.AddHours(2)) });
            store.StorePropertyObservations(stream, new[] { Obs("old", Hour) });
            // The older observation is written last, yet the current value stays the newer one.
            Assert.Equal("new", store.GetCurrentObservation(new DeviceQuery { DataStreamId = stream }).Value);
        }
    }
}

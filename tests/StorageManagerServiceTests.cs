/*
 * Drives the storage manager web service over HTTP through a P1Host fixture, which xUnit creates
 * once for the class, shares among its tests and disposes afterwards. Each test uses a fresh
 * random device id, so tests sharing the running host only meet when listing all devices.
 * Observations are posted one at a time with hour-based times, and reads go through the REST paths
 * for entities, properties, observations and events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using IoT;
using Xunit;

namespace Backend.Tests
{
    public class StorageManagerServiceTests : IClassFixture<P1Host>
    {
        private readonly P1Host p1;

        public StorageManagerServiceTests(P1Host p1)
        {
            this.p1 = p1;
        }

        static string NewId()
        {
            return "dev" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Posts one observation per hour given, each valued as its hour and timed at that hour on
        /// one fixed day, so each value names its own time.
        /// </summary>
        void AddObservations(string id, string property, params int[] hours)
        {
            foreach (int hour in hours)
                p1.Call<IotStateObservation>("POST", "StorageManager/IotEntities/" + id + "/Properties/" + property + "/observations",
                    new IotStateObservation { Value = hour.ToString(), PhenomenonTime = new DateTime(2026, 1, 1, hour, 0, 0).ToString("s") });
        }

        /// <summary>
        /// Reads the temp property's observations with an optional query string and keeps only
        /// their values.
        /// </summary>
        List<string> Values(string id, string query)
        {
            return p1.Call<List<IotStateObservation>>("GET", "StorageManager/IotEntities/" + id + "/Properties/temp/observations" + query).Select(o => o.Value).ToList();
        }

        [Fact]
        public void J1_CreatesUpdatesAndGetsADevice()
        {
            string id = NewId();
            var created = p1.Call<IotEntity>("POST", "StorageManager/IotEntities", new IotEntity { Pid = id, Name = "pump", Description = "first",
                Properties = new List<IotProperty> { new IotProperty { Id = "temp", Name = "temperature" } } });
            Assert.Equal("temp", created.Properties.Single().Id);
            Assert.Equal("pump", p1.Call<IotEntity>("GET", "StorageManager/IotEntities/" + id).Name);
            // A PUT carrying only Name changes the name and leaves Description as it was, so the
            // update is partial.
            p1.Call<IotEntity>("PUT", "StorageManager/IotEntities/" + id, new IotEntity { Name = "valve" });
            var entity = p1.Call<IotEntity>("GET", "StorageManager/IotEntities/" + id);
            Assert.Equal("valve", entity.Name);
            Assert.Equal("first", entity.Description);
        }

        [Fact]
        public void J2_ListsTheDevicesOfTheDeviceFolder()
        {
            string a = NewId(), b = NewId();
            p1.Call<IotEntity>("POST", "StorageManager/IotEntities", new IotEntity { Pid = a, Name = "a" });
            p1.Call<IotEntity>("POST", "StorageManager/IotEntities", new IotEntity { Pid = b, Name = "b" });
            // The list holds every device in the service's folder, including those from other
            // tests, so the test only checks that both are present.
            var pids = p1.Call<List<IotEntity>>("GET", "StorageManager/IotEntities").Select(e => e.Pid).ToList();
            Assert.Contains(a, pids);
            Assert.Contains(b, pids);
        }

        [Fact]
        public void J3_AddsObservationsAndListsThemNewestFirst()
        {
            string id = NewId();
            AddObservations(id, "temp", 10, 12, 11);
            // Posted in the order 10, 12, 11, they come back as 12, 11, 10, newest first by time;
            // take=1 keeps only the newest.
            Assert.Equal(new[] { "12", "11", "10" }, Values(id, ""));
            Assert.Equal(new[] { "12" }, Values(id, "?take=1"));
        }

        [Fact]
        public void J3_AfterAndBeforeBoundTheObservationListExclusively()
        {
            string id = NewId();
            AddObservations(id, "temp", 9, 10, 11, 12);
            // Both bounds are exclusive: after 9 and before 12 leaves 11 and 10, and after 10
            // alone leaves 12 and 11.
            Assert.Equal(new[] { "11", "10" }, Values(id, "?after=2026-01-01T09:00:00&before=2026-01-01T12:00:00"));
            Assert.Equal(new[] { "12", "11" }, Values(id, "?after=2026-01-01T10:00:00"));
        }

        [Fact]
        public void J4_ListsTheDevicePropertiesAndGetsOne()
        {
            string id = NewId();
            AddObservations(id, "temp", 10);
            AddObservations(id, "hum", 11);
            var properties = p1.Call<List<IotProperty>>("GET", "StorageManager/IotEntities/" + id + "/Properties");
            // The test does not rely on the order the service returns properties in, so it sorts
            // the ids first.
            Assert.Equal(new[] { "hum", "temp" }, properties.Select(p => p.Id).OrderBy(p => p));
            string body;
            // An unknown property answers 200 with an empty body rather than an error status; Get
            // is used so the raw status and text can be checked.
            Assert.Equal(HttpStatusCode.OK, p1.Get("StorageManager/IotEntities/" + id + "/Properties/nosuch", null, out body));
            Assert.Equal("", body);
            var hum = p1.Call<IotProperty>("GET", "StorageManager/IotEntities/" + id + "/Properties/hum");
            Assert.Equal("hum", hum.Id);
            // Getting one property returns its observations as well.
            Assert.Equal("11", hum.Observations.Single().Value);
        }

        [Fact]
        public void J5_SavesAndListsDeviceEvents()
        {
            string id = NewId();
            p1.Call<IotEventItem>("POST", "StorageManager/IotEntities/" + id + "/events",
                new IotEventItem { DeviceId = id, Topic = "alarm", Content = "hot", Timestamp = "2026-01-01T10:00:00" });
            var events = p1.Call<List<IotEventItem>>("GET", "StorageManager/IotEntities/" + id + "/events");
            Assert.Equal("hot", events.Single(e => e.Topic == "alarm").Content);
        }
    }
}

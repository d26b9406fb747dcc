/*
 * Drives the SensorThings REST and SOAP endpoints of a hosted service and checks results both in
 * HTTP bodies and directly in the Mongo stores. Test data goes in through
 * StorageManagerMongoDbImplementation2 under fresh stream ids. The P2Host fixture issues GET
 * requests with a chosen Accept type, and SOAP calls go through WCF channels built on each call.
 * The last test calls the OData parameter parser directly to see how filters, or-clauses and
 * paging turn into observation queries.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;
using System.Xml.Serialization;
using eventmanager.linksmart.eu;
using IoT;
using MdbStorageManagerWcfRestService;
using Ogc.SensorThing;
using StorageManagerMongoDb;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// P2 in the web host, against the MongoDB stand-in, with data stored through the code's own stores.
    /// </summary>
    public class SensorThingsServiceTests : IClassFixture<P2Host>
    {
        /// <summary>
        /// xUnit shares one P2Host across the class, so every test here runs against the same
        /// running service.
        /// </summary>
        private readonly P2Host p2;
        /// <summary>
        /// Fixed UTC start time, from which stream values are laid out one hour apart.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2026, 2, 1, 10, 0, 0, DateTimeKind.Utc);

        public SensorThingsServiceTests(P2Host p2)
        {
            this.p2 = p2;
        }

        /// <summary>
        /// Value i is stored at T0 + i hours, so for ("1", "2", "3") the times are 10:00, 11:00 and
        /// 12:00, and the last value is the newest.
        /// </summary>
        static string NewStream(params string[] values)
        {
            string stream = "stream" + Guid.NewGuid().ToString("N");
            new StorageManagerMongoDbImplementation2().StoreObservations(values.Select((v, i) =>
                new IotStateObservation { IotPropertyId = stream, Value = v, PhenomenonTime = T0.AddHours(i).ToLsString() }).ToList());
            return stream;
        }

        List<string> Values(string path)
        {
            string body;
            Assert.Equal(HttpStatusCode.OK, p2.Get("SensorThings/" + path, null, out body));
            // A null Accept gets the JSON form, which is read with a date format of seven
            // fractional digits and a trailing Z.
            var serializer = new DataContractJsonSerializer(typeof(ObservationsContainer), new DataContractJsonSerializerSettings { DateTimeFormat = new DateTimeFormat("yyyy-MM-ddTHH:mm:ss.fffffffZ") });
            return ((ObservationsContainer)serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(body)))).Observations.Select(o => o.ResultValue).ToList();
        }

        static T Soap<T>(string service)
        {
            // Builds a new channel on each call over plain BasicHttpBinding against the named
            // service file.
            return ChannelFactory<T>.CreateChannel(new BasicHttpBinding(), new EndpointAddress("http://127.0.0.1:18082/" + service));
        }

        static string EventXml(params IotEntity[] entities)
        {
            var serializer = new XmlSerializer(typeof(IotEntity));
            var content = string.Concat(entities.Select(e =>
            {
                var writer = new StringWriter();
                serializer.Serialize(writer, e);
                // Each serialised entity starts with an XML declaration, which is cut off after
                // "?>" so the entities can be nested inside the Content element.
                return writer.ToString().Substring(writer.ToString().IndexOf("?>") + 2);
            }));
            return "<Event xmlns=\"http://linksmart.org/Event/1.0\"><Content>" + content + "</Content></Event>";
        }

        static IotEntity Entity(string pid)
        {
            return new IotEntity { Pid = pid, Name = "n" + pid, Properties = new List<IotProperty> { new IotProperty { Id = "temp", Observations = new List<IotStateObservation> {
                new IotStateObservation { Value = "7", PhenomenonTime = T0.ToLsString() } } } } };
        }

        [Fact]
        public void J6_ListsADataStreamsObservationsFilteredPagedAndInTheAcceptedFormat()
        {
            string stream = NewStream("1", "2", "3");
            // Observations come newest first.
            Assert.Equal(new[] { "3", "2", "1" }, Values("DataStreams(" + stream + ")/Observations"));
            // ge is inclusive, so the value at 11:00 is kept along with the one at 12:00.
            Assert.Equal(new[] { "3", "2" }, Values("DataStreams(" + stream + ")/Observations?$filter=time ge 2026-02-01T11:00:00Z"));
            // $skip=1 passes over the newest value and $top=1 keeps the next one.
            Assert.Equal(new[] { "2" }, Values("DataStreams(" + stream + ")/Observations?$top=1&$skip=1"));

            string body;
            Assert.Equal(HttpStatusCode.OK, p2.Get("SensorThings/DataStreams(" + stream + ")/Observations", "text/csv", out body));
            // CSV rows put the value first and then the time, one row per observation, with CRLF
            // line endings.
            Assert.StartsWith("3,2026-02-01T12:00:00", body);
            Assert.Equal(3, body.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length);
            p2.Get("SensorThings/DataStreams(" + stream + ")/Observations", "text/tab-separated-values", out body);
            Assert.StartsWith("3\t", body);
            p2.Get("SensorThings/DataStreams(" + stream + ")/Observations", "application/xml", out body);
            Assert.Contains("<ResultValue>1</ResultValue>", body);
            p2.Get("SensorThings/DataStreams(" + stream + ")/Observations", "application/atom+xml", out body);
            Assert.Contains("<feed", body);
        }

        [Fact]
        public void J7_GetsTheLatestObservationOrNotFound()
        {
            string stream = NewStream("1", "2");
            string body;
            Assert.Equal(HttpStatusCode.OK, p2.Get("SensorThings/DataStreams(" + stream + ")/Observations/$current", null, out body));
            Assert.Contains("\"ResultValue\":\"2\"", body);
            // An unknown stream gives 404 with an empty body rather than an empty observation.
            Assert.Equal(HttpStatusCode.NotFound, p2.Get("SensorThings/DataStreams(nothere" + stream + ")/Observations/$current", null, out body));
            Assert.Equal("", body);
        }

        [Fact]
        public void J8_QueriesObservationsOfSeveralDataStreams()
        {
            string a = NewStream("a1"), b = NewStream("b1", "b2");
            // a1 and b1 share T0 and b2 is an hour later, so merged newest first, b2 leads and a1
            // comes before b1.
            Assert.Equal(new[] { "b2", "a1", "b1" }, Values("Observations?$filter=Datastream/id eq " + a + " or Datastream/id eq " + b));
            // Plus signs stand for the spaces in the filter.
            Assert.Equal(new[] { "a1" }, Values("Observations?$filter=Datastream/id+eq+" + a));
        }

        [Fact]
        public void J9_NotifyStoresTotalsAndNotifyXmlEventStoresTheEventsEntities()
        {
            // A random value makes this run's total recognisable among up to 500 stored
            // observations.
            string value = new Random().Next(1000000).ToString();
            // notify takes key/value parts. The consumption value is stored under the total device
            // and property queried below.
            Assert.True(Soap<EventSubscriber>("StorageManager.svc").notify("seam4us", new[] {
                new Part { key = "CurrentConsumption", value = value }, new Part { key = "Timestamp", value = DateTime.UtcNow.AddMinutes(-1).ToLsString() } }));
            var store = new StorageManagerMongoDbImplementation();
            var totals = store.Query(new DeviceQuery { DeviceId = "SEAM4Us.Total", PropertyId = "SEAM4Us.Total.CurrentConsumption", Take = 500 });
            Assert.Contains(value, totals.Single().Properties.Single().Observations.Select(o => o.Value));

            string a = "dev" + Guid.NewGuid().ToString("N"), b = "dev" + Guid.NewGuid().ToString("N");
            // One event can carry several entities, and each one is stored with its name and
            // observations.
            Assert.True(Soap<EventSubscriber>("StorageManager.svc").notifyXmlEvent(EventXml(Entity(a), Entity(b))));
            Assert.Equal("n" + a, store.Query(new DeviceQuery { DeviceId = a }).Single().Name);
            Assert.Equal("7", store.Query(new DeviceQuery { DeviceId = b, PropertyId = "temp" }).Single().Properties.Single().Observations.Single().Value);
            // An empty event string makes the service return a SOAP fault.
            Assert.ThrowsAny<FaultException>(() => Soap<EventSubscriber>("StorageManager.svc").notifyXmlEvent(""));
        }

        [Fact]
        public void J10_TheSoapServiceStoresTheEventsEntities()
        {
            string a = "dev" + Guid.NewGuid().ToString("N");
            Assert.True(Soap<EventSubscriber>("StorageManagerSoapService.svc").notifyXmlEvent(EventXml(Entity(a))));
            Assert.Equal("n" + a, new StorageManagerMongoDbImplementation().Query(new DeviceQuery { DeviceId = a }).Single().Name);
        }

        [Fact]
        public void J14_TheRemoteStorageManagerProxyStoresAndQueriesThroughTheSoapService()
        {
            // The factory returns a proxy for the URL, and storing through it lands in the same
            // database that the local store reads.
            var remote = StorageManagerFactory.GetRemoteStorageManager("http://127.0.0.1:18082/StorageManager.svc");
            Assert.IsType<RemoteStorageManagerProxy>(remote);
            string a = "dev" + Guid.NewGuid().ToString("N");
            remote.Store(Entity(a));
            Assert.Equal("n" + a, new StorageManagerMongoDbImplementation().Query(new DeviceQuery { DeviceId = a }).Single().Name);
            Assert.Equal("n" + a, remote.Query(new DeviceQuery { DeviceId = a }).Single().Name);
        }

        [Fact]
        public void ODataFilters_TimeOperatorsOrClausesAndBadPaging()
        {
            // Kind is left unspecified, since DateTime equality ignores Kind and the filter
            // strings carry no zone.
            var t = new DateTime(2026, 3, 4, 5, 6, 7);
            Func<string, IoTStateObservationsQuery> one = filter =>
                WcfHelper.ProcessOdataParams(new NameValueCollection { { "$filter", filter } }).Single();
            // Bounds form a half-open range with After inclusive and Before exclusive. So lt sets
            // Before to t and le sets it to t + 1 ms, while gt sets After to t + 1 ms and ge sets
            // it to t.
            Assert.Equal(t, one("time lt 2026-03-04T05:06:07").Before);
            Assert.Equal(t.AddMilliseconds(1), one("time le 2026-03-04T05:06:07").Before);
            Assert.Equal(t.AddMilliseconds(1), one("time gt 2026-03-04T05:06:07").After);
            Assert.Equal(t, one("time ge 2026-03-04T05:06:07").After);
            // eq becomes the one-millisecond window from t to t + 1 ms, and the and-joined terms
            // fill a single query.
            var eq = one("time eq 2026-03-04T05:06:07 and Datastream/id eq s1");
            Assert.Equal(new[] { t, t.AddMilliseconds(1) }, new[] { eq.After, eq.Before });
            Assert.Equal("s1", eq.PropertyId);

            // Each or-clause becomes its own query, and unparsable $top and $skip values fall back
            // to 500 and 0.
            var or = WcfHelper.ProcessOdataParams(new NameValueCollection { { "$filter", "Datastream/id eq a or Datastream/id eq b" }, { "$top", "x" }, { "$skip", "y" } });
            Assert.Equal(new[] { "a", "b" }, or.Select(q => q.PropertyId));
            Assert.All(or, q => Assert.Equal(new[] { 500, 0 }, new[] { q.Take, q.Skip }));
            // Without a filter a single query is still returned, carrying the numeric paging
            // values.
            var open = WcfHelper.ProcessOdataParams(new NameValueCollection { { "$top", "3" }, { "$skip", "2" } }).Single();
            Assert.Equal(new[] { 3, 2 }, new[] { open.Take, open.Skip });
        }
    }
}

/*
 * Runs short demonstrations of the IoT storage, messaging and conversion libraries. Each job
 * builds its own sample data with Pump and Obs, hands it to one library, and prints what comes
 * back through Print. Main maps job names to methods and runs either the named jobs or all of
 * them, catching each job's failure so the next one still runs. Jobs share only the Now timestamp
 * and these helpers, and several need outside resources such as an MSMQ private queue or a local
 * HTTP storage service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Xml.Serialization;
using IoT;
using Ogc.SensorThing;
using Ogc.SensorThingConversion;
using SenMlLibrary;
using SenMlLinkSmartConversion;
using StorageManagerAzureTableStore;
using StorageManagerMongoDb;

namespace LibraryExamples
{
    /// <summary>
    /// One short example per library job, each on data it makes itself. Run all of them, or name
    /// the jobs: LibraryExamples.exe J13 J18
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Fixed once per run and set five minutes back, so the later sample at Now plus one minute
        /// is still four minutes in the past.
        /// </summary>
        static readonly DateTime Now = DateTime.UtcNow.AddMinutes(-5);

        static IotEntity Pump(string pid)
        {
            // One entity with one geo meta and one property "temp" holding 21.5 at Now and 22 a
            // minute later; callers read it back with Single or [0], so they depend on there being
            // exactly one property.
            return new IotEntity { Pid = pid, Name = "pump", Metas = new List<Meta> { new Meta { property = "geo:point", Value = "59.33 18.06", Time = Now.ToLsString() } },
                Properties = new List<IotProperty> { new IotProperty { Id = "temp", TypeOf = new List<string> { "saref:Temperature" }, Meta = new List<Meta>(), UnitOfMeasure = new UnitOfMeasure { property = "temperature", TypeId = "Cel" },
                    Observations = new List<IotStateObservation> { Obs("21.5", Now), Obs("22", Now.AddMinutes(1)) } } } };
        }

        static IotStateObservation Obs(string value, DateTime time, string property = null)
        {
            // Phenomenon and result time are the same instant; the property id is set only by jobs
            // that store bare observations without an enclosing entity (J15, J16, J20).
            return new IotStateObservation { Value = value, PhenomenonTime = time.ToLsString(), ResultTime = time.ToLsString(), IotPropertyId = property };
        }

        static void Print(string what, IEnumerable<IotStateObservation> observations)
        {
            Console.WriteLine(what + ": " + string.Join(", ", observations.Select(o => o.Value + " at " + o.PhenomenonTime)));
        }

        static void J13()
        {
            // J14 later lists device files from this same folder, so running J13 first gives it
            // something to list.
            Directory.CreateDirectory("devices");
            var store = DeviceStorageManager.GetDeviceStorageManager("example-pump");
            store.Store(Pump("example-pump"));
            Print("stored and queried", store.Query(new DeviceQuery { DeviceId = "example-pump", PropertyId = "temp" }).Single().Properties.Single().Observations);
            Console.WriteLine("count: " + store.ScalarQuery(new DeviceQuery { DeviceId = "example-pump" }, ScalarResult.Count));
            store.StoreEvent(new IotEventItem { DeviceId = "example-pump", Topic = "door", Content = "open", Timestamp = Now.ToLsString() });
            Console.WriteLine("events: " + string.Join(", ", store.QueryEvent(new EventQuery { DeviceId = "example-pump" }).Select(e => e.Topic + "=" + e.Content)));
        }

        static void J14()
        {
            var byName = StorageManagerFactory.GetStorageManager("StorageManagerMongoDb", "StorageManagerMongoDbImplementation");
            Console.WriteLine("by assembly and class name: " + byName.GetType().FullName);
            // An unfiltered DeviceQuery over the "devices" folder, so it shows whatever J13 stored
            // there.
            Console.WriteLine("device files in the folder: " + string.Join(", ", new RemoteSqlLiteStorageManagerImplementation("devices").Query(new DeviceQuery()).Select(e => e.Pid)));
            var remote = StorageManagerFactory.GetRemoteStorageManager("http://127.0.0.1:8082/StorageManager.svc");
            remote.Store(Pump("example-remote"));
            Console.WriteLine(remote.GetType().Name + " stored and queried: " + remote.Query(new DeviceQuery { DeviceId = "example-remote" }).Single().Name);
        }

        static void J15()
        {
            // A local private MSMQ queue path.
            string queue = @".\private$\exampledatatarget";
            new MsmqDataTargetImplementation(queue).StoreObservations(new List<IotStateObservation> { Obs("1", Now, "a"), Obs("2", Now, "b") });
            // Created as transactional, matching the Single transaction type used by Receive
            // below.
            var received = MessageQueue.Create(queue, true);
            // Two observations with different property ids were sent, so two messages are read;
            // each Receive waits up to five seconds and throws if nothing arrives.
            for (int i = 0; i < 2; i++)
            {
                var message = received.Receive(TimeSpan.FromSeconds(5), MessageQueueTransactionType.Single);
                // The formatter must be set before Body is read so the XML body deserializes as an
                // IotEntity.
                message.Formatter = new XmlMessageFormatter(new[] { typeof(IotEntity) });
                Print("queued for property " + ((IotEntity)message.Body).Properties[0].Id, ((IotEntity)message.Body).Properties[0].Observations);
            }
        }

        static void J16()
        {
            var store = new StorageManagerImplementation();
            store.StoreObservations(new List<IotStateObservation> { Obs("1", Now, "example-stream"), Obs("2", Now.AddMinutes(1), "example-stream") });
            Print("wide-table history", store.ListObservations(new DeviceQuery { PropertyId = "example-stream" }));
            // History is queried by PropertyId and the current value by DataStreamId, both with
            // the same stream name.
            Console.WriteLine("current: " + store.GetCurrentObservation(new DeviceQuery { DataStreamId = "example-stream" }).Value);
        }

        static void J17()
        {
            var store = new StorageManagerMongoDbImplementation();
            store.Store(Pump("example-mongo"));
            Print("entity history", store.Query(new DeviceQuery { DeviceId = "example-mongo", PropertyId = "temp" }).Single().Properties.Single().Observations);
            Console.WriteLine("entities like 'example': " + string.Join(", ", store.Query(new DeviceQuery { DeviceIdLike = "example" }).Select(e => e.Pid)));
            // Only Pid is set; the count query that follows shows how many entities with that id
            // remain.
            store.Delete(new IotEntity { Pid = "example-mongo" });
            Console.WriteLine("after delete: " + store.Query(new DeviceQuery { DeviceId = "example-mongo" }).Count + " entities");
        }

        static void J18()
        {
            var pump = Pump("example-ogc");
            Console.WriteLine("thing location: " + string.Join(" ", pump.ToOgcThing().Locations.Single().Geometry.coordinates));
            Console.WriteLine("datastream: " + pump.Properties[0].ToOgcDataStream().ToJsonString());
            // Round trip: the property's observations go to OGC form and then back through
            // TheList.
            var observations = pump.Properties[0].Observations.ToObservations();
            Print("observations back from OGC", observations.ToArrayOfIoTStateObservation().TheList);
        }

        static void J19()
        {
            var senml = Pump("example-senml").ToSenMlObject();
            var xml = new StringWriter();
            // StringWriter collects the XML, and concatenating it prints its text.
            new XmlSerializer(typeof(SenMlObject)).Serialize(xml, senml);
            Console.WriteLine("SenML XML: " + xml);
            Print("back from SenML", senml.ToIotEntity().Properties.Single().Observations);
        }

        static void J20()
        {
            var store = new StorageManagerMongoDbImplementation2();
            store.StoreObservations(new List<IotStateObservation> { Obs("1", Now, "example-wide"), Obs("2", Now.AddMinutes(1), "example-wide") });
            // The window runs one hour either side of Now, so both samples, at Now and Now plus
            // one minute, fall inside it.
            Print("wide-table history", store.QueryObservations(new ObservationsQuery { PropertyId = "example-wide", After = Now.AddHours(-1), Before = Now.AddHours(1) }));
            Console.WriteLine("properties: " + string.Join(", ", store.QueryProperties(new DeviceQuery { DataStreamId = "example-wide" }).Select(p => p.Id)));
            // Cutoff is one day ahead of the current clock.
            Console.WriteLine("collections to archive before tomorrow: " + string.Join(", ", store.GetCollectionsToArchive(DateTime.UtcNow.AddDays(1))));
        }

        public static void Main(string[] args)
        {
            // An unknown name in args makes parts[job] throw KeyNotFoundException, which the catch
            // below prints as "failed" before moving on to the next name.
            var parts = new Dictionary<string, Action> { { "J13", J13 }, { "J14", J14 }, { "J15", J15 }, { "J16", J16 }, { "J17", J17 }, { "J18", J18 }, { "J19", J19 }, { "J20", J20 } };
            foreach (var job in args.Length > 0 ? args : parts.Keys.ToArray())
            {
                Console.WriteLine("== " + job);
                try { parts[job](); }
                catch (Exception e) { Console.WriteLine("failed: " + e.ToRecursiveErrorString()); }
            }
            // A RabbitMQ connection keeps the process alive.
            Environment.Exit(0);
        }
    }
}

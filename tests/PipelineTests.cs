/*
 * Runs the MQTT bridge and the queue reader as separate Mono processes and follows messages from
 * topic to queue to database. It also checks the MSMQ data target on queues of its own. Helpers
 * find the solution root, start a program and wait for a marker line on its output, publish with
 * mosquitto_pub, and drain a queue into typed objects. The bridge test drains the shared queue
 * first, publishes, and drains what the bridge queued. It then sends those observations back and
 * only then starts the reader.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Threading;
using IoT;
using StorageManagerMongoDb;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// MSMQ is Mono's System.Messaging over RabbitMQ, MQTT is mosquitto (scripts/start-servers.sh).
    /// P3 and P4 share their queue, so their tests run one after the other in this class.
    /// </summary>
    public class PipelineTests
    {
        /// <summary>
        /// Verbatim path of a local private queue. In the test below the bridge writes to it and
        /// the reader consumes from it.
        /// </summary>
        const string ObservationQueue = @".\private$\storagemanagerqueue";

        public PipelineTests()
        {
            // xUnit builds a new instance for each test, so the provider variable is set before
            // any queue in that test is touched.
            Environment.SetEnvironmentVariable("MONO_MESSAGING_PROVIDER", "Mono.Messaging.RabbitMQ.RabbitMQMessagingProvider,Mono.Messaging.RabbitMQ");
        }

        /// <summary>
        /// Receives until a two-second wait passes with no message. The timeout surfaces as
        /// MessageQueueException, which ends the loop, so an empty queue yields an empty list after
        /// about two seconds.
        /// </summary>
        internal static List<T> Drain<T>(string queueName)
        {
            var queue = MessageQueue.Create(queueName, true);
            var found = new List<T>();
            try
            {
                while (true)
                {
                    var message = queue.Receive(TimeSpan.FromSeconds(2), MessageQueueTransactionType.Single);
                    // The formatter is set on each message and names T, so the XML body can be
                    // deserialised into that type.
                    message.Formatter = new XmlMessageFormatter(new[] { typeof(T) });
                    found.Add((T)message.Body);
                }
            }
            catch (MessageQueueException) { }
            return found;
        }

        static Process Start(string program, string waitFor)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Backend.sln"))) root = Path.GetDirectoryName(root);
            var process = Process.Start(new ProcessStartInfo("mono", program)
            {
                WorkingDirectory = root, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            var started = new ManualResetEventSlim();
            // Output is read asynchronously, and the event is set on the first line that contains
            // waitFor. Data is null once the stream closes, hence the null check.
            process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains(waitFor)) started.Set(); };
            process.BeginOutputReadLine();
            // Waits up to 60 s for that line and otherwise fails the test, naming the program.
            Assert.True(started.Wait(TimeSpan.FromSeconds(60)), program + " did not start");
            return process;
        }

        static void Publish(string topic, string payload)
        {
            // -q 2 requests QoS 2, and -s makes mosquitto_pub read the whole payload from standard
            // input, so closing the input ends the message. Waiting for exit ensures the message
            // is sent before the next publish.
            var publish = Process.Start(new ProcessStartInfo("mosquitto_pub", "-h 127.0.0.1 -q 2 -t " + topic + " -s") { UseShellExecute = false, RedirectStandardInput = true });
            publish.StandardInput.Write(payload);
            publish.StandardInput.Close();
            publish.WaitForExit();
        }

        [Fact]
        public void J11_MqttMessagesOnTheObservationTopicBecomeQueuedObservations_J12_WhichTheQueueReaderStores()
        {
            // Empties the shared queue so that only messages from this test are counted below.
            Drain<IotStateObservation>(ObservationQueue);
            string device = "dev" + Guid.NewGuid().ToString("N"), stream = "stream" + Guid.NewGuid().ToString("N");
            var p3 = Start("MqttConsoleApplication/bin/Debug/net48/MqttConsoleApplication.exe", "MQTT Client started");
            try
            {
                // Of the four messages, only the first two should produce observations. The
                // entity's stream gives 21 and its property without observations gives none, and
                // the bare OGC observation gives 22. The metadata topic and the truncated JSON
                // give nothing.
                Publish("iot/observations/" + device, "{\"Pid\":\"" + device + "\",\"Properties\":[{\"Id\":\"" + stream + "\",\"Observations\":[{\"Value\":\"21\",\"PhenomenonTime\":\"2026-04-01T10:00:00Z\"}]},{\"Id\":\"noObservations\"}]}");
                Publish("iot/observations/ogc", "{\"ID\":\"o1\",\"ResultValue\":\"22\",\"Time\":\"2026-04-01T11:00:00Z\",\"Datastream\":{\"ID\":\"" + stream + "\"}}");
                Publish("iot/metadata/" + device, "{\"ID\":\"o2\",\"ResultValue\":\"23\",\"Time\":\"2026-04-01T12:00:00Z\",\"Datastream\":{\"ID\":\"" + stream + "\"}}");
                Publish("iot/observations/bad", "{\"Pid\":");
                // Gives the bridge time to queue the messages before it is killed.
                Thread.Sleep(2000);
            }
            finally
            {
                p3.Kill();
            }
            var queued = Drain<IotStateObservation>(ObservationQueue);
            Assert.Equal(new[] { "21", "22" }, queued.Select(o => o.Value).OrderBy(v => v));
            var fromEntity = queued.Single(o => o.Value == "21");
            Assert.Equal(new[] { device, stream }, new[] { fromEntity.IotEntityId, fromEntity.IotPropertyId });
            Assert.Equal(stream, queued.Single(o => o.Value == "22").IotPropertyId);

            // Draining removed the observations from the queue, so they are sent back for the
            // reader to pick up.
            var queue = MessageQueue.Create(ObservationQueue, true);
            foreach (var observation in queued)
                queue.Send(observation, MessageQueueTransactionType.Single);
            var p4 = Start("StorageManagerQueueReader/bin/Debug/net48/StorageManagerQueueReader.exe", "Reading queue");
            try
            {
                var query = new ObservationsQuery { PropertyId = stream, After = new DateTime(2026, 4, 1), Before = new DateTime(2026, 4, 2) };
                List<IotStateObservation> stored = null;
                // Polls up to 100 times with 200 ms between attempts, about 20 s in all, until
                // both observations are stored.
                for (int i = 0; i < 100 && (stored == null || stored.Count < 2); i++, Thread.Sleep(200))
                    stored = new StorageManagerMongoDbImplementation2().QueryObservations(query);
                // Stored results come newest first: 22 at 11:00 before 21 at 10:00.
                Assert.Equal(new[] { "22", "21" }, stored.Select(o => o.Value));
            }
            finally
            {
                p4.Kill();
            }
        }

        [Fact]
        public void J15_TheMsmqDataTargetSendsOneMessagePerProperty()
        {
            // A fresh queue name per run keeps messages from earlier runs out of the count.
            string queueName = @".\private$\datatarget" + Guid.NewGuid().ToString("N");
            var target = new MsmqDataTargetImplementation(queueName);
            Assert.True(target.IsInitialized);
            string otherQueue = queueName + "other";
            // StorePropertyObservations wraps the list in one entity holding a single property
            // named by its first argument.
            new MsmqDataTargetImplementation(otherQueue).StorePropertyObservations("d", new[] { new IotStateObservation { Value = "4" } });
            // Observations are grouped by property id, a with 1 and 3 and b with 2, giving two
            // messages. The entity below adds a third, for c.
            target.StoreObservations(new List<IotStateObservation> {
                new IotStateObservation { IotPropertyId = "a", Value = "1" }, new IotStateObservation { IotPropertyId = "b", Value = "2" },
                new IotStateObservation { IotPropertyId = "a", Value = "3" } });
            target.StoreObservations(new IotEntity { Pid = "dev", Properties = new List<IotProperty> { new IotProperty { Id = "c" } } });
            var messages = Drain<IotEntity>(queueName);
            Assert.Equal(new[] { "a", "b", "c" }, messages.Select(m => m.Properties.Single().Id).OrderBy(id => id));
            Assert.Equal(new[] { "1", "3" }, messages.Single(m => m.Properties[0].Id == "a").Properties[0].Observations.Select(o => o.Value));
            Assert.Equal("dev", messages.Single(m => m.Properties[0].Id == "c").Pid);
            Assert.Equal("d", Drain<IotEntity>(otherQueue).Single().Properties.Single().Id);
        }
    }
}

/*
 * Bridges MQTT publishes into an MSMQ job queue. Main opens or creates the transactional queue
 * first, then builds the MQTT client, subscribes it to the observation and metadata topics, and
 * starts a timer that rebuilds the client on a fixed period. Each publish is parsed twice, once as
 * an OGC Observation and once as an IotEntity. Either result may be null when parsing fails, and
 * each non-null result that falls under the observation topic is sent to the queue. The static
 * jobQueue and client are shared by the event handlers, the timer and Main, so the queue must
 * exist before the client starts delivering messages.
 */
using IoT;
using Ogc.SensorThing;
using Ogc.SensorThingConversion;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Transactions;
using System.Web.Script.Serialization;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace MqttConsoleApplication
{
    class Program
    {
        static MessageQueue jobQueue = null;

        static MessageQueue metadatajobQueue = null;
        static MqttClient client = null;
        /// <summary>
        /// A fixed client id, so every rebuilt client connects to the broker under the same
        /// identity.
        /// </summary>
        static string clientId = Guid.Parse("C43E47F8-96D6-4513-9F4D-0AF29920F0DC").ToString();
        public static bool IsConnected { get; set; }
        public static DateTime LastPublishReceived { get; set; }

        private static object lockLastPublishReceived = new object();

        static void Main( string[] args )
        {
            try
            {
                Console.WriteLine("Listens to MQTT events and sends to MSMQ.");

                // Write settings to console
                Console.WriteLine("ObservationsJobQueue: {0}", Properties.Settings.Default.ObservationsJobQueueName);
                Console.WriteLine("MqttObservationSubscription: {0}", Properties.Settings.Default.MqttObservationSubscriptionString);
                Console.WriteLine("MQTT IP: {0}", Properties.Settings.Default.MqttIp);
                Console.WriteLine();

                // Make sure we have the observation model queue.
                string observationsQueueName = Properties.Settings.Default.ObservationsJobQueueName;
                // Runs before the client starts because the publish handler sends into jobQueue. A
                // failure here reaches the catch below before any MQTT connection is made.
                OpenOrCreateQueue(observationsQueueName);

                CreateAndStartMqttClient();
                // start reset timer
                System.Timers.Timer resetTimer = StartResetTimer();

                Console.WriteLine("MQTT Client started, [ENTER] to stop.");
                Console.ReadLine();
                // Stopping the timer first keeps it from raising new rebuilds of the client after
                // the user has asked to stop.
                resetTimer.Stop();
                // Disconnect MQTT client
                client.Disconnect();
                Console.WriteLine("MQTT Client disconnected, [ENTER] to exit.");
                Console.ReadLine();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception", ex.Message);
                Console.WriteLine("{0}", ex.Message);
                Console.WriteLine("{0}", ex.StackTrace);
                Console.WriteLine("[ENTER] to close.");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Also called from the reset timer, so it tears down any connected client before it
        /// replaces the static client with a new one. The handlers are attached before Connect so
        /// that publishes arriving just after Subscribe are not missed. Both topics are subscribed
        /// at QoS 2 (exactly once).
        /// </summary>
        private static void CreateAndStartMqttClient()
        {
            // Disconnect the client if it exists
            if (null != client && client.IsConnected)
            {
                client.Disconnect();
            }
            client = null;

            // Prepare MQTT client
            client = new MqttClient(IPAddress.Parse(Properties.Settings.Default.MqttIp));

            // Register to message received
            client.MqttMsgPublishReceived += client_MqttMsgPublishReceived;

            client.MqttMsgDisconnected += client_Disconnected;

            // Restarts the time of the last publish so that it counts from the new client's
            // creation.
            LastPublishReceived = DateTime.UtcNow;

            // Connect if not connected.
            if (!client.IsConnected)
            {
                client.Connect(clientId);
                Console.WriteLine("Connecting...");

                // Subscribe to all topics.
                client.Subscribe(new string[] { Properties.Settings.Default.MqttObservationSubscriptionString, Properties.Settings.Default.MqttMetadataSubscriptionString }, new byte[] { MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE });
                Console.WriteLine("Subscribing to {0} {1} from {2}.", Properties.Settings.Default.MqttObservationSubscriptionString, Properties.Settings.Default.MqttMetadataSubscriptionString, Properties.Settings.Default.MqttIp);
                // Tell that we're connected.
                IsConnected = true;
            }
            else
            {
                Console.WriteLine("Client already connected.");
            }
        }

        /// <summary>
        /// The queue path comes from settings. A failure to open or create the queue is wrapped
        /// with the queue name and rethrown to Main.
        /// </summary>
        private static void OpenOrCreateQueue( string observationsQueueName )
        {
            try
            {
                if (MessageQueue.Exists(observationsQueueName))
                {
                    jobQueue = new MessageQueue(observationsQueueName);
                    Console.WriteLine("Opened queue: " + observationsQueueName);
                }
                else
                {
                    // Created as transactional (second argument true); the transactional sends
                    // need a transactional queue.
                    jobQueue = MessageQueue.Create(observationsQueueName, true);
                    Console.WriteLine("Created queue: " + observationsQueueName);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Open or create of job queue failed: " + observationsQueueName, ex);
            }
        }

        static void client_Disconnected( object sender, EventArgs e )
        {
            Console.WriteLine("Disconnected...");
            // Only the flag changes here. The reset timer's rebuild is what reconnects the client.
            IsConnected = false;
        }

        /// <summary>
        /// Runs on the MQTT client's thread for every publish. Parse failures are swallowed and
        /// leave the parsed value null, which the Process methods check. Any other exception is
        /// written to the console, so a single bad message never stops the subscription.
        /// </summary>
        static void client_MqttMsgPublishReceived( object sender, MqttMsgPublishEventArgs e )
        {
            lock (lockLastPublishReceived)
            {
                LastPublishReceived = DateTime.UtcNow;
            }

            try
            {
                var stopwatch = new Stopwatch();
                stopwatch.Restart();

                if (Properties.Settings.Default.LogEventsToWindow)
                {
                    Console.WriteLine(e.Topic);
                    Console.WriteLine(e.DupFlag);
                    Console.WriteLine(System.Text.Encoding.Default.GetString(e.Message));
                }

                Observation observation = null;
                try
                {
                    // JavaScriptSerializer reads the payload decoded as UTF-8. The IotEntity parse
                    // below reads the raw bytes through DataContractJsonSerializer instead.
                    observation = new JavaScriptSerializer().Deserialize<Observation>(Encoding.UTF8.GetString(e.Message));
                }
                catch (Exception ex)
                {
                    if (Properties.Settings.Default.LogEventsToWindow)
                        Console.WriteLine(ex.Message);
                }

                IotEntity entity = null;
                try
                {
                    entity = CreateClassFromMessage<IotEntity>(e.Message);
                }
                catch (Exception ex)
                {
                    if (Properties.Settings.Default.LogEventsToWindow)
                        Console.WriteLine(ex.Message);
                }

                // With UseStorage off, messages are only parsed and timed and nothing reaches the
                // queue.
                if (Properties.Settings.Default.UseStorage)
                {
                    ProcessIotEntity(e, entity);
                    ProcessOgcObservation(e, observation);
                }

                stopwatch.Stop();

                // Appends one tab-separated line per message: topic, elapsed milliseconds, then
                // elapsed Stopwatch ticks, whose unit depends on Stopwatch.Frequency.
                if (Properties.Settings.Default.LogToFile)
                    File.AppendAllLines(Path.Combine(Properties.Settings.Default.LogFolder, "handlemqttevent.txt"),
                        new[] { string.Format("{0}\t{1}\t{2}", e.Topic, stopwatch.ElapsedMilliseconds.ToString(), stopwatch.ElapsedTicks) });
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0} Stacktrace: {1}", ex.Message, ex.StackTrace);
            }
        }

        private static void ProcessOgcObservation( MqttMsgPublishEventArgs e, Observation observation )
        {
            // Requires a Datastream with a non-empty ID. Anything else is dropped without a
            // message.
            if (null != observation && null != observation.Datastream && !string.IsNullOrEmpty(observation.Datastream.ID))
            {
                // The single send commits on its own, as a one-message queue transaction.
                TimeSpan timeout = new TimeSpan(0, 2, 0);
                using (var scope = new TransactionScope(TransactionScopeOption.Required, timeout))
                {
                    // Removing '#' turns a wildcard filter into a prefix. For example,
                    // "sensors/obs/#" becomes "sensors/obs/", which a topic such as
                    // "sensors/obs/42" contains, so it is sent. Metadata topics outside that
                    // prefix are skipped and the scope is not completed.
                    if (e.Topic.Contains(Properties.Settings.Default.MqttObservationSubscriptionString.Replace("#", "")))
                    {
                        jobQueue.Send(
                            SensorThingConverter.ToIotStateObservation(observation),
                            MessageQueueTransactionType.Single );

                        scope.Complete();
                    }
                }
            }
        }

        private static void ProcessIotEntity( MqttMsgPublishEventArgs e, IotEntity entity )
        {
            // Only the first property is checked for observations; later properties with a null
            // Observations list are skipped in the loop below.
            if (null != entity &&                                               // Check if we have a parsed entity.
                !string.IsNullOrEmpty(entity.Pid) &&                            // Make sure there is no null values somewhere.
                entity.Properties != null &&                                    // Same. 
                0 < entity.Properties.Count &&                                  // Same.
                entity.Properties.FirstOrDefault().Observations != null &&      // Same.
                0 < entity.Properties.FirstOrDefault().Observations.Count )       // Same.
            {
                // Make a stage 2 task for each observation.
                // Make sure they are handled in one transaction.

                TimeSpan timeout = new TimeSpan(0, 2, 0);
                // All observations of one entity share one queue transaction, so the sends either
                // all commit or none do. If Commit is not reached (topic mismatch or a Send
                // throws), no send of this entity reaches the queue.
                using (var scope = new TransactionScope(TransactionScopeOption.Required, timeout))
                {
                    // Uses the same prefix test as for OGC observations, so entities arriving on
                    // the metadata subscription are never queued.
                    if (e.Topic.Contains(Properties.Settings.Default.MqttObservationSubscriptionString.Replace("#", "")))
                    {
                        // The queue's own transaction carries the sends; this transport leaves
                        // TransactionScope out.
                        var transaction = new MessageQueueTransaction();
                        transaction.Begin();
                        // Properties whose Observations list is null are skipped, but empty lists
                        // pass through and send nothing.
                        foreach (var property in entity.Properties.Where(p => p.Observations != null))
                        {
                            foreach (var observation in property.Observations)
                            {
                                // Stamps each observation with its owning property and entity
                                // before the send, so a queued message carries these ids on its
                                // own.
                                observation.IotPropertyId = property.Id;
                                observation.IotEntityId = entity.Pid;

                                jobQueue.Send(
                                    observation,
                                    transaction );
                            }
                        }
                        // Committing the queue transaction is what makes the sends visible.
                        // scope.Complete only marks the surrounding scope.
                        transaction.Commit();
                        scope.Complete();
                    }
                }
            }
        }

        /// <summary>
        /// Writes debug output when the entity's Pid or Name matches the DebugFilterExpression
        /// setting, ignoring case. A null Pid or Name is tested as an empty string, so a pattern
        /// such as ".*" still matches it. Only a Pid match prints the full payload.
        /// </summary>
        private static void LogInfoToConsole( MqttMsgPublishEventArgs e, IotEntity entity )
        {
            Match matchPid = Regex.Match( entity.Pid ?? "", Properties.Settings.Default.DebugFilterExpression, RegexOptions.IgnoreCase );
            Match matchName = Regex.Match( entity.Name ?? "", Properties.Settings.Default.DebugFilterExpression, RegexOptions.IgnoreCase );
            if (null != matchPid && matchPid.Success)
            {
                Console.WriteLine( "Matched PID [{0}]", entity.Pid );
                Console.WriteLine( System.Text.Encoding.Default.GetString( e.Message ) );
            }
            if (null != matchName && matchName.Success)
            {
                Console.WriteLine( "Matched name [{0}]", entity.Name );
            }
        }

        /// <summary>
        /// Returns default(T), which is null for reference types, when the message is null.
        /// Malformed JSON makes ReadObject throw, and the caller catches and logs that.
        /// </summary>
        internal static T CreateClassFromMessage<T>( byte[] message )
        {
            if (null != message)
            {
                return (T)new DataContractJsonSerializer( typeof( T ) ).ReadObject( new MemoryStream( message ) );
            }
            else
            {
                return default( T );
            }
        }

        /// <summary>
        /// Start a reset timer
        /// </summary>
        /// <returns>A Timer for later disposal.</returns>
        public static System.Timers.Timer StartResetTimer()
        {
            System.Timers.Timer timerToCheckIfAlive = new System.Timers.Timer();
            // The setting is in minutes and is converted to milliseconds, so 5 gives 300000.
            // System.Timers.Timer rejects an interval of zero or less, so a setting of 0 throws,
            // and the exception reaches the catch in Main.
            timerToCheckIfAlive.Interval = new TimeSpan(0, Properties.Settings.Default.AutomaticReconnectEveryMinutes, 0).TotalMilliseconds;
            timerToCheckIfAlive.Elapsed += ResetMqttClient;
            // AutoReset repeats the rebuild every interval, whether or not the current client is
            // still connected.
            timerToCheckIfAlive.AutoReset = true;
            timerToCheckIfAlive.Start();

            return timerToCheckIfAlive;
        }

        /// <summary>
        /// Reset MQTT Client.
        /// </summary>
        public static void ResetMqttClient( object sender, EventArgs e )
        {
            // Runs on a thread-pool thread, at the same time as publish handling, and swaps the
            // static client that Main later disconnects.
            CreateAndStartMqttClient();
        }
    }
}

using IoT;
using StorageManagerMongoDb;
using StorageManagerQueueReader.Properties;
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Messaging;
using System.Transactions;


namespace StorageManagerQueueReader
{
    class Program
    {
        static MessageQueue jobQueue;
        // Main loop of program. Opens the observation queue, reads it in batches, pushes observations to the data store
        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("Reads MSMQ messages in batches and sends to data store.");
                // Open and create queues.

                string observationQueue = Settings.Default.ObservationsJobQueueName;

                try
                {

                    // Open the queue if it exists, or create it if it doesn't.
                    if (MessageQueue.Exists(observationQueue))
                    {
                        jobQueue = new MessageQueue(observationQueue);
                        Console.WriteLine("Opened queue: " + observationQueue);
                    }
                    else
                    {
                        // The second argument makes the new queue transactional.
                        jobQueue = MessageQueue.Create(observationQueue, true);
                        Console.WriteLine("Created queue: " + observationQueue);
                    }
                }
                catch (Exception ex)
                {
                    throw (new Exception("Open or create of job queue failed: " + observationQueue, ex));
                }



                IDataTarget streamHandler = new StorageManagerMongoDbImplementation2();


                TimeSpan messageWaitTimeout=new TimeSpan(0,0,0,0,10);
                // Bounds each batch, including the store call, to five minutes.
                TimeSpan transactionTimeout= new TimeSpan(0, 5, 0);



                Console.WriteLine("Reading queue, hit any key to stop.");
                // Loop until a key is pressed.
                while (!Console.KeyAvailable)
                {

                    try
                    {
                         

                        int messageCount = 0;



                        // Peek throws a MessageQueueException when nothing arrives within the 10
                        // ms wait. An idle queue therefore lands in the empty catch below rather
                        // than returning null.
                        if (jobQueue.Peek(messageWaitTimeout) != null)
                        {
                            Stopwatch stopwatch = new Stopwatch();
                            stopwatch.Restart();
                            // Receive the message queue traffic inside a transaction.

                            using (var ts = new TransactionScope(TransactionScopeOption.Required, transactionTimeout))
                            {



                                List<IotStateObservation> bufferedObservations = new List<IotStateObservation>();

                                // uses the peek to determine if there are any, then empty the queue into a list.
                                int maxMessagesPerTransaction = 1000;
                                // A batch ends after 1000 messages or after one second with no
                                // next message. Mono's RabbitMQ transport holds one transactional
                                // receive at a time and has no cursor to receive by id, so each
                                // message is received in a transaction of its own.
                                Message msg;
                                while ((messageCount < maxMessagesPerTransaction) && (msg = ReceiveNext(jobQueue, new TimeSpan(0, 0, 1))) != null)
                                {
                                    messageCount++;

                                    // The formatter must be set before Body is read, because Body
                                    // is deserialized on access.
                                    msg.Formatter = new XmlMessageFormatter(new Type[] { typeof(IotStateObservation) });

                                    try
                                    {

                                        // A body that fails to deserialize is logged and dropped.
                                        // Its own one-message transaction has already taken it off
                                        // the queue.
                                        bufferedObservations.Add((IotStateObservation)msg.Body);

                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("Malformed observation on queue: {0}", ex.Message);
                                    }



                                } // next peek

                                  //Store the list;
                                try
                                {
                                    streamHandler.StoreObservations(bufferedObservations);
                                }
                                catch
                                {
                                    // Each message left the queue in a transaction of its own, so a
                                    // batch that could not be stored is put back on the queue.
                                    foreach (var observation in bufferedObservations)
                                        jobQueue.Send(observation, MessageQueueTransactionType.Single);
                                    throw;
                                }

                                // Reached only after StoreObservations returns. If it throws, the
                                // scope is disposed without completing.
                                ts.Complete();

                            } // close the messaging transaction 
                            stopwatch.Stop();
                            if (Settings.Default.LogToFile)
                            {
                                // write average time per message in this batch to file.
                                string logFilePrefix = @"C:\mongodb\handlemsmqsmobs";
                                var timeStamp = DateTime.UtcNow;
                                // The UTC hour in the name starts a new file each hour, and
                                // AppendAllLines creates it if absent.
                                string filename = logFilePrefix + timeStamp.ToString("yyyyMMddHH") + ".txt";
                                // Tab-separated: milliseconds per message rounded up, message
                                // count, then raw Stopwatch ticks. For 2500 ms over 1000 messages
                                // the first column is 3. Math.Max keeps a zero count from dividing
                                // by zero.
                                string[] csv = { string.Format("{0}\t{1}\t{2}",  (Math.Ceiling(Convert.ToDouble(stopwatch.ElapsedMilliseconds) / Convert.ToDouble(Math.Max(messageCount,1)))).ToString(), messageCount,stopwatch.ElapsedTicks )          };
                                System.IO.File.AppendAllLines(filename, csv);

                            }
                        }
                    }
                    catch (MessageQueueException)
                    {
                        // This occurs when Peek finds no message within its wait, the queue being idle. Can ignore.
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Observation Queue error: {0} {1}", ex.Message, ex.StackTrace);

                    }
                } // End of  Loop until a key is pressed.
                jobQueue.Close();

                System.Console.WriteLine("Closing queue...[ENTER] to exit.");
                System.Console.ReadLine();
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
        /// The next message, or null when none arrives within the timeout.
        /// </summary>
        static Message ReceiveNext(MessageQueue queue, TimeSpan timeout)
        {
            try
            {
                return queue.Receive(timeout, MessageQueueTransactionType.Single);
            }
            catch (MessageQueueException)
            {
                return null;
            }
        }
    }
   

}

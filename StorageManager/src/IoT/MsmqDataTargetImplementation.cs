/*
 * Sends observations to an MSMQ queue as serialized IotEntity messages. The constructor opens the
 * named queue, or creates it as a transactional queue. If that throws, IsInitialized stays false
 * and every store call later returns without sending. The list overload groups observations by
 * property id. It hands each group to StorePropertyObservations, which sends one message per
 * property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Messaging;
using System.Transactions;

namespace IoT
{
    public class MsmqDataTargetImplementation : IDataTarget
    {
        /// <summary>
        /// The queue this instance opened or created.
        /// </summary>
        private MessageQueue jobQueue;
        public bool IsInitialized { get; set; }
        public string ObservationsJobQueueName { get; set; }

        public MsmqDataTargetImplementation(string observationsJobQueueName)
        {
            try
            {
                // The second argument to Create makes the new queue transactional, which the
                // Single transaction sends below depend on.
                if (MessageQueue.Exists(observationsJobQueueName))
                    jobQueue = new MessageQueue(observationsJobQueueName);
                else
                    jobQueue = MessageQueue.Create(observationsJobQueueName, true);

                ObservationsJobQueueName = observationsJobQueueName;
                IsInitialized = true;
            }
            catch (Exception exc)
            {
                // The error is only logged, so the caller gets an object that accepts calls but
                // sends nothing.
                Console.WriteLine("Open or create of job queue failed: {0}", exc.Message);
            }
        }

        public void StoreObservations(IotEntity state)
        {
            if (IsInitialized)
            {
                // Two minutes is the timeout for the ambient transaction around the send.
                TimeSpan ts = new TimeSpan(0, 2, 0);
                // The send is a one-message queue transaction of its own.
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, ts))
                {
                    jobQueue.Send(state, MessageQueueTransactionType.Single);
                    scope.Complete();
                }
            }
        }

        public void StorePropertyObservations(string propertyId, IotStateObservation[] observations)
        {
            if (IsInitialized)
            {
                // Each message wraps the observations in an entity with an empty Pid and exactly
                // one property. That property has the given id and a copy of the observations
                // array in a new list.
                IotEntity state = new IotEntity() { Pid = "", Properties = new List<IotProperty>() { new IotProperty() { Id = propertyId, Observations = new List<IotStateObservation>(observations) } } };
                TimeSpan ts = new TimeSpan(0, 2, 0);
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, ts))
                {
                    jobQueue.Send(state, MessageQueueTransactionType.Single);
                    scope.Complete();
                }
            }
        }

        public void StoreObservations(List<IotStateObservation> observations)
        {
            // For observations on properties A, B, A, this sends two messages: one for A holding
            // two observations, and one for B holding one.
            foreach (string propertyId in observations.Select(s => s.IotPropertyId).Distinct())
            {
                StorePropertyObservations(propertyId, observations.Where(o => o.IotPropertyId.Equals(propertyId)).ToArray());
            }
        }
    }
}

/*
 * Acts as a WCF client for a remote storage manager service over BasicHttpBinding, with transport
 * security when the endpoint is https. The constructor builds one IRemoteStorageManager channel,
 * which Query, Store, DeleteObservations and StoreObservations(IotEntity) all reuse. It also
 * attaches extra HTTP headers read from the HttpHeaders setting. Storing a list of observations
 * groups it by property id. Each group is sent on a new IDataTarget channel that is closed after
 * the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace IoT
{
    public class RemoteStorageManagerProxy : IRemoteStorageManager, IDataTarget
    {
        private string endpoint;
        public string Endpoint { get { return endpoint; } }
        private IRemoteStorageManager channel;

        public RemoteStorageManagerProxy(string endpoint)
        {
            this.endpoint = endpoint;
            BasicHttpBinding httpBinding = new BasicHttpBinding();
            httpBinding.Name = "BasicHttpBinding_IRemoteStorageManager";

            // The endpoint is checked for "https:" anywhere in it, ignoring case.
            if (this.endpoint.ToLower().Contains("https:"))
            {
                // HTTPS requires one of the security modes.
                httpBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
                httpBinding.Name = "BasicHttpBinding_IRemoteStorageManager";
            }
            channel = ChannelFactory<IRemoteStorageManager>.CreateChannel(httpBinding, new EndpointAddress(endpoint));
            // Creating the scope makes this channel's context the current OperationContext. The
            // header assignment at the end of the constructor writes to OperationContext.Current,
            // so it depends on this.
            OperationContextScope scope = new OperationContextScope((IContextChannel)channel);
            HttpRequestMessageProperty httpRequestProperty = new HttpRequestMessageProperty();
            try
            {
                if (!string.IsNullOrEmpty(StorageManager.Properties.Settings.Default.HttpHeaders))
                {
                    // The setting is a list of name=value pairs split by ";", with empty entries
                    // dropped. For example, "X-A=1;X-B=2" adds two headers.
                    string[] heads = StorageManager.Properties.Settings.Default.HttpHeaders.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    if (heads != null)
                    {
                        foreach (string h in heads)
                        {
                            // A pair such as "a=b=c" adds header "a" with value "b". An entry with
                            // no "=" makes kv[1] throw, which stops any later headers from being
                            // added.
                            string[] kv = h.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                            httpRequestProperty.Headers.Add(kv[0], kv[1]);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The error is only logged. Headers added before it stay in place and the
                // constructor carries on.
                Console.WriteLine("Remote Storagre Manger HTTP Header: " + e.ToRecursiveErrorString());
            }
            OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;
        }


        public List<IotEntity> Query(DeviceQuery query)
        {
            return this.channel.Query(query);
        }

        public void Store(IotEntity state)
        {
            this.channel.Store(state);
        }

        public void StoreEvent(IotEventItem eventItem) { throw new NotImplementedException(); }
        public List<IotEventItem> QueryEvent(EventQuery query) { throw new NotImplementedException(); }

        public void Delete(IotEntity state)
        {
            throw new NotImplementedException();
        }

        public void DeleteObservations(IoTStateObservationsQuery query)
        {
             this.channel.DeleteObservations(query);
        }

        /// <summary>
        /// Storing a whole entity uses the same Store call on the shared channel.
        /// </summary>
        public void StoreObservations(IotEntity state) { this.channel.Store(state); }

        public void StorePropertyObservations(string propertyId, IotStateObservation[] observations)
        {
            BasicHttpBinding httpBinding = new BasicHttpBinding();
            httpBinding.Name = "BasicHttpBinding_IRemoteStorageManager";
            // Each call opens a new IDataTarget channel to the same endpoint and closes it after.
            IDataTarget dataTargetProxy = ChannelFactory<IDataTarget>.CreateChannel(httpBinding, new EndpointAddress(endpoint));
            // The caller's observation objects are changed in place: each one is stamped with
            // propertyId before sending.
            foreach (IotStateObservation o in observations)
                o.IotPropertyId = propertyId;
            dataTargetProxy.StoreObservations(observations.ToList());
            ((IClientChannel)dataTargetProxy).Close();
        }

        public List<IotStateObservation> ListObservations(DeviceQuery query) { throw new NotImplementedException(); }

        public void StoreObservations(List<IotStateObservation> observations)
        {
            // Grouping works as in the MSMQ target: one StorePropertyObservations call, and so one
            // new channel, per distinct property id.
            foreach (string propertyId in observations.Select(s => s.IotPropertyId).Distinct())
            {
                StorePropertyObservations(propertyId, observations.Where(o => o.IotPropertyId.Equals(propertyId)).ToArray());
            }
        }
    }
}

/*
 * REST contract, built on WCF web-HTTP attributes, for IoT entities and their properties,
 * observations and events, addressed through URI templates under IotEntities/{deviceid}. Most
 * operations take or return raw Message objects, so bodies are built and read by the
 * implementation rather than by the serializer. ServiceKnownType registers the entity, meta,
 * observation and property types for serialization.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using System.Runtime.Serialization.Json;


namespace IoT
{
    [ServiceContract(Namespace = "http://iot-storage.example/IoTEntity/1.0")]
    [ServiceKnownType(typeof(IotEntity))]
    [ServiceKnownType(typeof(Meta))]
    [ServiceKnownType(typeof(IotStateObservation))]
    [ServiceKnownType(typeof(IotProperty))]
    public interface WcfRestStorageManagerInterface
    {
        [OperationContract]
        [WebGet(UriTemplate = "IoTClasses")]
        Message GetClassCollection();
        
        [OperationContract]
        [WebGet(UriTemplate = "IotEntities")]
        Message GetInstanceCollection();

        /// <summary>
        /// POST to the collection URI; the new entity arrives as an untyped Message body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "IotEntities", Method = "POST")]
        Message CreateInstance(Message instance);

        [OperationContract]
        [WebGet(UriTemplate = "IotEntities/{deviceid}")]
        Message GetInstance(string deviceid);

        /// <summary>
        /// Shares its URI with GetInstance and is told apart from it by the DELETE method.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "IotEntities/{deviceid}", Method = "DELETE")]
        Message DeleteInstance(string deviceid);

        /* Entity Property HTTP */
        [OperationContract]
        [WebGet(UriTemplate = "IotEntities/{deviceid}/properties")]
        Message GetPropertyCollection(string deviceid);

        [OperationContract]
        [WebGet(UriTemplate = "IotEntities/{deviceid}/properties/{propertyid}")]
        Message GetProperty(string deviceid, string propertyid);

        [OperationContract]
        [WebInvoke(UriTemplate = "IotEntities/{deviceid}/properties/{propertyid}", Method = "DELETE")]
        Message DeleteProperty(string deviceid, string propertyid);

        /* Observation operations */

        [OperationContract]
        [WebGet(UriTemplate = "IotEntities/{deviceid}/properties/{propertyid}/observations")]
        Message GetObservations(string deviceid, string propertyid);

        /// <summary>
        /// The literal segment latest sits one level below the observations collection, so it does
        /// not clash with GetObservations.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "IotEntities/{deviceid}/properties/{propertyid}/observations/latest")]
        Message GetLatestObservation(string deviceid, string propertyid);

        /// <summary>
        /// The observation comes from the request body, since only deviceid and propertyid appear
        /// in the template.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "IotEntities/{deviceid}/properties/{propertyid}/observations", Method = "POST")]
        Message AddObservation(string deviceid, string propertyid, IotStateObservation observation);

        /// <summary>
        /// Unlike most operations here, it takes and returns a typed IotEventItem instead of a
        /// Message.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "IotEntities/{deviceid}/events", Method = "POST")]
        IotEventItem SaveEvent(string deviceid, IotEventItem eventItem);

        [OperationContract]
        [WebGet(UriTemplate = "observations")]
        Message ListObservations();

        /// <summary>
        /// Top-level list that is not scoped to a single device.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "observations/current")]
        Message ListLatestObservations();

        /// <summary>
        /// Shares the events URI with SaveEvent; GET reads, POST writes.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "IotEntities/{deviceid}/events")]
        List<IotEventItem> GetEvents(string deviceid);
    }
}

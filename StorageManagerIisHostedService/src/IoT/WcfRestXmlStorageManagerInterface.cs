/*
 * Declares the same storage operations as the JSON contract, with the same method names and
 * signatures, but with XML for both request and response bodies. Each operation pairs an HTTP verb
 * and a URI template under IotEntities with a method. WCF binds the {deviceid} and {propertyid}
 * placeholders to the string parameters with matching names, and a body goes to the final complex
 * parameter. Here the property segment is written in lower case as properties, where the JSON
 * contract writes Properties.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace IoT
{
    /// <summary>
    /// Members marked OperationContract become operations of this ServiceContract. GET reads
    /// devices, properties, observations and events. POST creates a device, appends an observation
    /// or stores an event, and PUT replaces the device named in the URI.
    /// </summary>
    [ServiceContract]
    public interface WcfRestXmlStorageManagerInterface
    {
        // list instances
        [OperationContract]
        [WebGet(UriTemplate = "IotEntities", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        List<IotEntity> GetInstanceCollection();

        // create instance
        [OperationContract]
        [WebInvoke(UriTemplate = "IotEntities", Method = "POST", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        IotEntity CreateInstance(IotEntity instance);

        // get instance by id
        [OperationContract]
        [WebGet(UriTemplate = "IotEntities/{deviceid}", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        IotEntity GetInstance(string deviceid);

        // update instance by id
        [OperationContract]
        [WebInvoke(UriTemplate = "IotEntities/{deviceid}", Method = "PUT", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        IotEntity UpdateInstance(string deviceid, IotEntity instance);

        // list properties by device id
        [OperationContract]
        [WebGet(UriTemplate = "IotEntities/{deviceid}/properties", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        List<IotProperty> GetPropertyCollection(string deviceid);

        // get property by id for device
        [OperationContract]
        [WebGet(UriTemplate = "IotEntities/{deviceid}/properties/{propertyid}", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        IotProperty GetProperty(string deviceid, string propertyid);

        // list observations for device and property
        [OperationContract]
        [WebGet(UriTemplate = "IotEntities/{deviceid}/properties/{propertyid}/observations", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        List<IotStateObservation> GetObservations(string deviceid, string propertyid);

        // add observation for device and property
        [OperationContract]
        [WebInvoke(UriTemplate = "IotEntities/{deviceid}/properties/{propertyid}/observations", Method = "POST", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        IotStateObservation AddObservation(string deviceid, string propertyid, IotStateObservation observation);

        // add event for device
        [OperationContract]
        [WebInvoke(UriTemplate = "IotEntities/{deviceid}/events", Method = "POST", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        IotEventItem SaveEvent(string deviceid, IotEventItem eventItem);

        // get events for device
        [OperationContract]
        [WebGet(UriTemplate = "IotEntities/{deviceid}/events", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        List<IotEventItem> GetEvents(string deviceid);
    }
}

/*
 * Declares the JSON form of the storage REST API. Each operation pairs an HTTP verb and a URI
 * template under IotEntities with a method. WCF fills the {deviceid} and {propertyid} placeholders
 * into the string parameters of the same name, and a request body becomes the last complex
 * parameter. Resources nest from devices down to their properties and each property's
 * observations, and alongside those, each device's events. Reads use WebGet, so they answer GET.
 * Writes use WebInvoke, with POST to create or append and PUT to replace a device.
 * WcfRestStorageManager implements this contract.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace IoT
{
    /// <summary>
    /// As a ServiceContract, every member marked OperationContract becomes a service operation, and
    /// every operation reads and writes JSON bodies, so clients must send and accept JSON. A
    /// template placeholder and its parameter must keep the same name, or WCF cannot bind the value
    /// from the URI.
    /// </summary>
    [ServiceContract]
    public interface WcfRestJsonStorageManagerInterface
    {
        // list instances
        [OperationContract]
        [WebGet(UriTemplate = "IotEntities", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        List<IotEntity> GetInstanceCollection();

        // create instance
        [OperationContract]
        [WebInvoke(UriTemplate = "IotEntities", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IotEntity CreateInstance(IotEntity instance);

        // get instance by id
        [OperationContract]
        [WebGet(UriTemplate = "IotEntities/{deviceid}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IotEntity GetInstance(string deviceid);

        // update instance by id
        [OperationContract]
        [WebInvoke(UriTemplate = "IotEntities/{deviceid}", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IotEntity UpdateInstance(string deviceid, IotEntity instance);

        // list properties by device id
        [OperationContract]
        [WebGet(UriTemplate = "IotEntities/{deviceid}/Properties", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        List<IotProperty> GetPropertyCollection(string deviceid);

        // get property by id for device
        [OperationContract]
        [WebGet(UriTemplate = "IotEntities/{deviceid}/Properties/{propertyid}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IotProperty GetProperty(string deviceid, string propertyid);

        // list observations for device and property
        [OperationContract]
        [WebGet(UriTemplate = "IotEntities/{deviceid}/Properties/{propertyid}/observations", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        List<IotStateObservation> GetObservations(string deviceid, string propertyid);

        // add observation for device and property
        [OperationContract]
        [WebInvoke(UriTemplate = "IotEntities/{deviceid}/Properties/{propertyid}/observations", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IotStateObservation AddObservation(string deviceid, string propertyid, IotStateObservation observation);

        // add event for device
        [OperationContract]
        [WebInvoke(UriTemplate = "IotEntities/{deviceid}/events", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IotEventItem SaveEvent(string deviceid, IotEventItem eventItem);

        // get events for device
        [OperationContract]
        [WebGet(UriTemplate = "IotEntities/{deviceid}/events", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        List<IotEventItem> GetEvents(string deviceid);
    }
}

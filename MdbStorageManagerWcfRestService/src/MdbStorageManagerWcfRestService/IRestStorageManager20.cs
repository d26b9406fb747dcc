namespace MdbStorageManagerWcfRestService
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using IoT;
    using Ogc.SensorThing;

    /// <summary>
    /// Service operations for the REST api. This is a set of Api's adhearing to the HTTP specfication for PUT POST GET DELETE messages.
    /// </summary>
    [System.ServiceModel.ServiceKnownType(typeof(IoT.IotEntity))]
    [System.ServiceModel.ServiceKnownType(typeof(IoT.IotProperty))]
    [System.ServiceModel.ServiceKnownType(typeof(IoT.IotStateObservation))]
    [System.ServiceModel.ServiceKnownType(typeof(IoT.Meta))]
    [System.ServiceModel.ServiceContract(Namespace = "http://linksmart.org/IoTEntity/1.0")]
    public interface IRestStorageManager20
    {
        /// <summary>
        /// Lists the observations of a data stream, narrowed by the OData query parameters of the request.
        /// </summary>
        /// <param name="dataStreamId">The id of the data stream.</param>
        /// <returns>The observations in the format the client accepts.</returns>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json,
            ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json,
            UriTemplate = "DataStreams({dataStreamId})/Observations")]
        Message ListObservations(string dataStreamId);

        /// <summary>
        /// Returns the latest observation of a data stream, or 404 if it has none. The format
        /// follows the Accept header rather than ResponseFormat.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json,
            ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json,
            UriTemplate = "DataStreams({dataStreamId})/Observations/$current")]
        Message GetLatestObservation(string dataStreamId);

        /// <summary>
        /// Queries observations across data streams using OData $filter, $top and $skip. The
        /// clauses are joined by " or " and " and ", for example "Datastream/id eq 7 and time ge
        /// 2020-01-01".
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json,
            ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json,
            UriTemplate = "Observations")]
        Message QueryObservations();
    }
}

using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using StorageManager;


namespace IoT
{
    /// <summary>
    /// The remote interface for the Wireless Urban Services (WUS) Gateway interface.
    /// This is used for ad-hock query of schedulable entities. The query language is based on SQL over XML (SOX)
    /// </summary>
    /// 
    [ServiceContract(Namespace = "http://iot-storage.example/IoTEntity/1.0")]
    [XmlSerializerFormat]
    public interface IDataQuery
    {
        /// <summary>
        /// Uses XmlSerializer, so query and result types must be XML-serializable with public
        /// settable members.
        /// </summary>
        [OperationContract]
        List<IotStateObservation> QueryObservations(ObservationsQuery query);
    }
}

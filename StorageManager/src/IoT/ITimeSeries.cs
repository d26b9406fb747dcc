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
    public interface ITimeSeries
    {
        /// <summary>
        /// Stores every observation carried by the entity.
        /// </summary>
        [OperationContract]
        void StoreObservations(IotEntity state);

        /// <summary>
        /// The readings belong to the given property id; an array rather than a list keeps the XML
        /// shape fixed.
        /// </summary>
        [OperationContract]
        void StorePropertyObservations(string propertyId, IotStateObservation[] observations);
        
        [OperationContract]
        void DeleteObservations(IoTStateObservationsQuery query);

        /// <summary>
        /// Returns the property as stored, which may differ from the one passed in.
        /// </summary>
        [OperationContract]
        IotProperty StoreProperty(IotProperty property);

        [OperationContract]
        void SetPropertyConfiguration(string propertyId, IotPropertyConfiguration propertyConfiguration);

        /// <summary>
        /// Reads back what SetPropertyConfiguration wrote for the same property id.
        /// </summary>
        [OperationContract]
        IotPropertyConfiguration GetPropertyConfiguration(string propertyId);
    }
}

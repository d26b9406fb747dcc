using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;

namespace IoT
{
   /// <summary>
   /// The remote interface for the Wireless Urban Services (WUS) Gateway interface.
   /// Is used by clients to send uPnP events and/or variables.
   /// </summary>
   /// 
   [ServiceContract(Namespace = "http://iot-storage.example/IoTEntity/1.0")]
   [XmlSerializerFormat]
   public interface IDataTarget
   {
      /// <summary>
      /// Two overloads share one operation name, so WCF needs an explicit Name on one of them
      /// before this contract can be hosted.
      /// </summary>
      [OperationContract]
      void StoreObservations(IotEntity state);

      [OperationContract]
      void StoreObservations(List<IotStateObservation> observations);
   }
}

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
      /// Two overloads share one method name, so the list overload has an operation name of its
      /// own, as WCF requires.
      /// </summary>
      [OperationContract]
      void StoreObservations(IotEntity state);

      [OperationContract(Name = "StoreObservationList")]
      void StoreObservations(List<IotStateObservation> observations);
   }
}

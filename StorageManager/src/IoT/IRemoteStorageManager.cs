/*
 * WCF service contract for remote storage that stores, queries and deletes IotEntity states,
 * events and observations. Because of XmlSerializerFormat, payloads are serialized with
 * XmlSerializer.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;

namespace IoT
{
   [ServiceContract(Namespace = "http://iot-storage.example/IoTEntity/1.0")]
   [XmlSerializerFormat]
   public interface IRemoteStorageManager 
   {
      [OperationContract]
      List<IotEntity> Query(DeviceQuery query);


      [OperationContract]
      void Store(IotEntity state);


      [OperationContract]
      void StoreEvent(IotEventItem eventItem);


      /// <summary>
      /// Query the local store
      /// </summary>
      /// <param name="query"></param>
      /// <returns></returns>
      [OperationContract]
      List<IotEventItem> QueryEvent(EventQuery query);

      [OperationContract]
      void Delete(IotEntity state);


      [OperationContract]
      void DeleteObservations(IoTStateObservationsQuery query);


      /// <summary>
      /// Without an OperationContract attribute, this member is not exposed as a WCF service
      /// operation.
      /// </summary>
      List<IotStateObservation> ListObservations(DeviceQuery query);
   }
}

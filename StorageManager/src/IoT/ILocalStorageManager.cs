using System;
using System.Collections.Generic;
using System.Xml;

namespace IoT
{
   /// <summary>
   /// Per-device store; the device id comes from the factory or from SetStorageId.
   /// </summary>
   public interface ILocalStorageManager
   {
      /// <summary>
      /// Retrieves a table with a device id, type and property
      /// </summary>
      /// <param name="propertyName">the name of the property to be retrieved</param>
      /// <param name="ns">the namespace under which the property was stored</param>
      /// <returns></returns>
      XmlDocument RetrieveTable(string propertyName, string ns);
      /// <summary>
      /// Takes a raw query string, passed through as given.
      /// </summary>
      XmlDocument RetrieveTable(string query);

      /// <summary>
      /// Same as SaveToVariableChangedWithTime, but with no timestamp supplied by the caller.
      /// </summary>
      void SaveToVariableChanged(string name, string nspace, string value);

      /// <summary>
      /// Saves to the db 
      /// the content as it arrives
      /// under the variable name
      /// and the uPnP namespace (the original subscription address)
      /// and adds the Host property as the machine name and id
      /// </summary>
      /// <param name="name"></param>
      /// <param name="nspace"></param>
      /// <param name="value"></param>
      void SaveToVariableChangedWithTime(string name, string nspace, string value, DateTime timestamp);

      /// <summary>
      /// The timestamp is supplied by the caller, not taken at the moment of storing.
      /// </summary>
      void SaveEventWithTime(string localEventState, string subscription, string eventContent, DateTime timestamp);
      void SaveEvent(string localEventState, string subscription, string eventContent);

      /// <summary>
      /// Fills the variables table with values.
      /// variablename is the name of the variable
      /// value is the contents of the variable
      /// theTime is the time from the subscriber generated when the event hapened
      /// </summary>
      /// <param name="variablename"></param>
      /// <param name="value"></param>
      /// <param name="theTime"></param>
      void SaveToVarTable(string variablename, string value, DateTime theTime);


      /// <summary>
      /// Gets an XML document with select * from LOCALEVENTTABLE
      /// Design choice: Retrieves the entire local event table in a byte stream
      /// </summary>
      /// <returns></returns>
      XmlDocument RetrieveEventLog();

      /// <summary>
      /// Takes a query structure and returns a list of results
      /// </summary>
      /// <param name="query"></param>
      /// <returns></returns>
      List<IotEntity> Query(DeviceQuery query);

      /// <summary>
      /// Stores the state
      /// </summary>
      /// <param name="state"></param>
      void Store(IotEntity state);

      /// <summary>
      /// Stores a single event item, kept apart from entity state.
      /// </summary>
      void StoreEvent(IotEventItem eventItem);


      /// <summary>
      /// Query the eventstore with a given query type
      /// </summary>
      /// <param name="query"></param>
      /// <returns></returns>
      List<IotEventItem> QueryEvent(EventQuery query);

      // handle scalar queries in a different way
      double ScalarQuery(DeviceQuery observationQuery, ScalarResult scalar);


      /// <summary>
      /// Changes which device id later reads and writes use, so call it before storing.
      /// </summary>
      void SetStorageId(string id);
   
   }
}

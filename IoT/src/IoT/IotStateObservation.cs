/*
 * Holds one observation of a property of an IoT entity in a shape that both the data contract
 * serializer and XmlSerializer read and write under the same namespace. Times are kept as strings,
 * so nothing here parses or checks their format.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace IoT
{
    [DataContract(Name = "IoTStateObservation", Namespace = "http://linksmart.org/IoTEntity/1.0")]
    [Serializable]
    [XmlType(Namespace="http://linksmart.org/IoTEntity/1.0")]
    [XmlRoot("IoTStateObservation", Namespace = "http://linksmart.org/IoTEntity/1.0", IsNullable = false)]
    
    public class IotStateObservation
    {
        [DataMember(Order = 0)]
        [XmlElement(ElementName="Value", IsNullable=false)]
        
        public string Value { get; set; }

        [XmlElement(ElementName="PhenomenonTime", IsNullable=false)]
        [DataMember(Order=1)]
        public string PhenomenonTime { get; set; }

        [DataMember(Order=2)]
        [XmlElement(ElementName="ResultTime", IsNullable=false)]
        
        public string ResultTime { get; set; }

        

        [XmlElement(ElementName="IotPropertyId", IsNullable=false)]
        [DataMember(Order=3)]
        
        public string IotPropertyId { get; set; }

        [XmlElement(ElementName="IotEntityId", IsNullable=false)]
        
        [DataMember(Order=4)]
        
        public string IotEntityId { get; set; }

        /// <summary>
        /// XmlSerializer writes this list as a Values element with one KeyValue child per entry,
        /// while the data contract keeps the name KeyValues.
        /// </summary>
        [XmlArray(ElementName="Values")]
        [DataMember(Order=6)]
        [XmlArrayItem(ElementName="KeyValue")]
        public List<IotKeyedValue> KeyValues
        {
            get;
            set;
        }

        /// <summary>
        /// Id and SensorId carry no DataMember, so the data contract serializer leaves them out,
        /// but XmlSerializer still writes them as elements named after the properties.
        /// </summary>
        public string Id { get; set; }
        public string SensorId { get; set; }
    }
}

using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace IoT
{
    /// <summary>
    /// A simple Key-Value pair of type string.
    /// </summary>
    [Serializable]
    [XmlRoot("KeyValue", Namespace = "http://linksmart.org/IoTEntity/1.0", IsNullable = false)]
    [XmlType(Namespace = "http://linksmart.org/IoTEntity/1.0")]
    [DataContract(Name = "KeyValue", Namespace = "http://linksmart.org/IoTEntity/1.0")]
    public class IotKeyedValue
    {
        /// <summary>
        /// Default constructor required by XML interface.
        /// </summary>
        public IotKeyedValue() { }
        

        /// <summary>
        /// Construct instance of IotKeyedValue
        /// </summary>
        /// <param name="key">The key to set</param>
        /// <param name="value">The value to set</param>
        public IotKeyedValue(string key, string value)
        {
            // Nothing is checked here, so null or empty text is stored as given.
            this.Key = key;
            this.Value = value;
        }


        /// <summary>
        /// The key to get/set
        /// </summary>
        [XmlElement(ElementName = "Key", IsNullable = false)]
        [DataMember(Order=0)]
        public string Key
        {
            // When null, this is left out of the XML instead of being written as nil, because the
            // element is not nullable. Data-contract order 0 puts it before Value.
            get;
            set;
        }


        /// <summary>
        /// The value to get/set
        /// </summary>
        [DataMember(Order = 1)]
        [XmlElement(ElementName = "Value", IsNullable = false)]
        public string Value
        {
            // XmlSerializer needs a public getter and setter to write this and fill it back in.
            get;
            set;            
        }
    }
}

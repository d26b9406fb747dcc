/*
 * Describes IoT entities so they can be exchanged as XML or as data contracts. An IotEntity
 * carries IotProperty items, and each property may hold state observations, a unit of measure and
 * Meta entries. Event items and a wrapper for a list of observations sit alongside them. Every
 * type is marked for both DataContractSerializer and XmlSerializer under one shared namespace, so
 * either serializer reads and writes the same element names. SetId and AddProperty return the
 * entity itself, so an entity can be built in one chained expression.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace IoT
{
    /// <summary>
    /// A device or thing with its properties and metadata, in the same contract namespace as
    /// IotStateObservation.
    /// </summary>
    [DataContract(Name = "IoTEntity", Namespace = "http://linksmart.org/IoTEntity/1.0")]
    [Serializable]
    [XmlType(Namespace = "http://linksmart.org/IoTEntity/1.0")]
    [XmlRoot("IoTEntity", Namespace = "http://linksmart.org/IoTEntity/1.0", IsNullable = false)]
    public class IotEntity
    {
        [DataMember]
        public string Pid { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public List<string> TypeOf { get; set; }

        [DataMember]
        public List<IotProperty> Properties { get; set; }

        [DataMember]
        public List<Meta> Metas { get; set; }

        /// <summary>
        /// Space-separated "prefix:namespace" pairs.
        /// </summary>
        [DataMember]
        [XmlAttribute("prefix")]
        public string prefix { get; set; }

        /// <summary>
        /// XmlSerializer writes each prefix added here as an xmlns declaration on the IoTEntity
        /// element. It starts empty, and because it has no DataMember it plays no part in data
        /// contract output.
        /// </summary>
        [XmlNamespaceDeclarations]
        public XmlSerializerNamespaces _xsns = new XmlSerializerNamespaces();

        /// <summary>
        /// Returns the same instance so that calls chain: new
        /// IotEntity().SetId("e1").AddProperty("p1") gives one entity with Pid e1 and one property.
        /// </summary>
        public IotEntity SetId(string id)
        {
            Pid = id;
            return this;
        }

        public IotEntity AddProperty(string propertyId)
        {
            // Properties stays null until a property is first added. Each call appends without
            // looking for an existing Id, so adding "p1" twice yields two entries, and the new
            // property has only Id set.
            Properties = Properties ?? new List<IotProperty>();
            Properties.Add(new IotProperty { Id = propertyId });
            return this;
        }
    }

    [DataContract(Name = "IoTProperty", Namespace = "http://linksmart.org/IoTEntity/1.0")]
    [Serializable]
    [XmlType(Namespace = "http://linksmart.org/IoTEntity/1.0")]
    [XmlRoot("IoTProperty", Namespace = "http://linksmart.org/IoTEntity/1.0", IsNullable = false)]
    public class IotProperty
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string DataType { get; set; }

        [DataMember]
        public string Nspace { get; set; }

        [DataMember]
        public UnitOfMeasure UnitOfMeasure { get; set; }

        [DataMember]
        public List<string> TypeOf { get; set; }

        [DataMember]
        public List<IotStateObservation> Observations { get; set; }

        /// <summary>
        /// This member is named Meta here but Metas on IotEntity, and the serialized element names
        /// follow the property names, so the two elements differ.
        /// </summary>
        [DataMember]
        public List<Meta> Meta { get; set; }

        [DataMember]
        [XmlAttribute("prefix")]
        public string prefix { get; set; }
    }

    [DataContract(Namespace = "http://linksmart.org/IoTEntity/1.0")]
    [Serializable]
    [XmlType(Namespace = "http://linksmart.org/IoTEntity/1.0")]
    public class Meta
    {
        /// <summary>
        /// XmlSerializer writes this as a property attribute. DataContractSerializer does not use
        /// XmlAttribute, so it writes the value as an element.
        /// </summary>
        [DataMember]
        [XmlAttribute("property")]
        public string property { get; set; }

        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public string Time { get; set; }
    }

    [DataContract(Namespace = "http://linksmart.org/IoTEntity/1.0")]
    [Serializable]
    [XmlType(Namespace = "http://linksmart.org/IoTEntity/1.0")]
    public class UnitOfMeasure
    {
        [DataMember]
        [XmlAttribute("property")]
        public string property { get; set; }

        [DataMember]
        public string TypeId { get; set; }
    }

    [DataContract(Name = "IoTEventItem", Namespace = "http://linksmart.org/IoTEntity/1.0")]
    [Serializable]
    [XmlType(Namespace = "http://linksmart.org/IoTEntity/1.0")]
    [XmlRoot("IoTEventItem", Namespace = "http://linksmart.org/IoTEntity/1.0", IsNullable = false)]
    public class IotEventItem
    {
        [DataMember]
        public string DeviceId { get; set; }

        [DataMember]
        public string Topic { get; set; }

        [DataMember]
        public string Content { get; set; }

        [DataMember]
        public string Timestamp { get; set; }

        [DataMember]
        public string State { get; set; }
    }

    [DataContract(Name = "ArrayOfIoTStateObservation", Namespace = "http://linksmart.org/IoTEntity/1.0")]
    [Serializable]
    [XmlType(Namespace = "http://linksmart.org/IoTEntity/1.0")]
    [XmlRoot("ArrayOfIoTStateObservation", Namespace = "http://linksmart.org/IoTEntity/1.0", IsNullable = false)]
    public class ArrayOfIoTStateObservation
    {
        /// <summary>
        /// XmlElement makes XmlSerializer write each observation directly under the root as an
        /// IoTStateObservation element, with no wrapper for the list. Data contract output still
        /// wraps them in a TheList element.
        /// </summary>
        [DataMember]
        [XmlElement("IoTStateObservation")]
        public List<IotStateObservation> TheList { get; set; }
    }
}

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace IoT
{
    [DataContract]
    [Serializable]
    public class DeviceQuery
    {
        public QueryType Type;

        public DeviceQuery()
        {
            After = System.DateTime.Today.AddYears(-20);
            Before = System.DateTime.Today.AddYears(20);
            PropertyId = null;
        }
        [DataMember]
        [XmlElement("DeviceId", IsNullable = false)]
        public string DeviceId { get; set; }

        [XmlElement("DeviceIdLike", IsNullable = false)]
        [DataMember]
        public string DeviceIdLike { get; set; }

        [DataMember]
        [XmlElement("Property", IsNullable = false)]
        public string PropertyId { get; set; }

        [DataMember]        
        public bool OrderByAscending { get; set; }

        [XmlElement("Take", IsNullable = false)]
        [DataMember]
        public int Take { get; set; }

        [DataMember]
        [XmlElement("After", IsNullable = false)]
        public System.DateTime After { get; set; }

        [DataMember]
        [XmlElement("Before", IsNullable = false)]
        public System.DateTime Before { get; set; }

        public DeviceQuery ForEntity(string id)
        {
            DeviceId = id;
            return this;
        }

        [DataMember]
        public List<string> TypeOf { get; set; }

        public DeviceQuery ForProperty(string propertyid)
        {
            PropertyId = propertyid;
            return this;
        }

        public DeviceQuery TakeMax(int take)
        {
            Take = take;
            return this;
        }

        public void AddReference(string references)
        {
            TypeOf = TypeOf ?? new List<string>();
            TypeOf.Add(references);
        }

        [XmlElement("Skip", IsNullable = false)]
        [DataMember]
        public int Skip { get; set; }

        [DataMember]
        public string Near { get; set; }

        [DataMember]
        public Nullable<System.DateTime> ResultTime { get; set; }

        [DataMember]
        public bool UseLatestResultTime { get; set; }

        [DataMember]
        public Nullable<System.DateTime> PhenomenonTime { get; set; }

        [DataMember]
        public string DataStreamId { get; set; }

        
    }

    public class EventQuery
    {
        public string DeviceId { get; set; }

        public string State { get; set; }

        public bool OrderByAscending { get; set; }

        public int Take { get; set; }

        public System.DateTime After { get; set; }

        public System.DateTime Before { get; set; }

        public class States
        {
            public const string RECIEVED = "RECIEVED";
            public const string PROCESSED = "PROCESSED";
            public const string OUTGOING = "OUTGOING";
            public const string SENT = "SENT";
        }
    }

    
    [Serializable]
    [XmlType(Namespace = "http://linksmart.org/Event/1.0")]
    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    public enum EventStatusCV
    {
        Production,

        Test,
    }



    [DataContract]
    public enum QueryType
    {
        [EnumMember]
        Entity,
        [EnumMember]
        Property,
        [EnumMember]
        Observation,
        [EnumMember]
        CurrentObservation,
        
    }

    [DataContract]
    public enum ScalarResult
    {
        [EnumMember]
        NoScalar,
        [EnumMember]
        Count,
        [EnumMember]
        Max,
        [EnumMember]
        Min,
        [EnumMember]
        Average,
        [EnumMember]
        Sum,
        
    }
}

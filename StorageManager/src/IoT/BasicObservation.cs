/*
 * WCF data-contract record of one named string value with a PID and a timestamp; all four
 * properties are serialized as DataMembers.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace IoT
{
    [DataContract]
    public class BasicObservation
    {
        [DataMember]
        public string PID { get; set; }
        
        [DataMember]
        public string Name { get; set; }
        
        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }
    }
}

namespace eventmanager.linksmart.eu
{
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://eventmanager.linksmart.eu")]
    public partial class Part
    {
        
        private string typeField;

        public string type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(Namespace="http://eventmanager.linksmart.eu", ConfigurationName="EventSubscriber")]
public interface EventSubscriber
{
    
    [System.ServiceModel.OperationContractAttribute(Action="http://eventmanager.linksmart.eu/EventSubscriber/notify", ReplyAction="http://eventmanager.linksmart.eu/EventSubscriber/notifyResponse")]
    bool notify(string topic, eventmanager.linksmart.eu.Part[] parts);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://eventmanager.linksmart.eu/EventSubscriber/notifyXmlEvent", ReplyAction="http://eventmanager.linksmart.eu/EventSubscriber/notifyResponse")]
    bool notifyXmlEvent(string xmlEventString);
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace IoT {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://linksmart.org/Event/1.0")]
    public class ContentType {
        
        private System.Xml.XmlElement[] anyField;
        
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any {
            get {
                return this.anyField;
            }
            set {
                this.anyField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://linksmart.org/Event/1.0")]
    public class Source {
        
        private string projectField;
        
        private TypedStringType locationField;
        
        private TypedStringType objectIDField;
        
        private TypedStringType processContextField;
        
        private System.Xml.XmlElement[] anyField;
        
        private string aboutField;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="token")]
        public string Project {
            get {
                return this.projectField;
            }
            set {
                this.projectField = value;
            }
        }
        
        public TypedStringType Location {
            get {
                return this.locationField;
            }
            set {
                this.locationField = value;
            }
        }
        
        public TypedStringType ObjectID {
            get {
                return this.objectIDField;
            }
            set {
                this.objectIDField = value;
            }
        }
        
        public TypedStringType ProcessContext {
            get {
                return this.processContextField;
            }
            set {
                this.processContextField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any {
            get {
                return this.anyField;
            }
            set {
                this.anyField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string about {
            get {
                return this.aboutField;
            }
            set {
                this.aboutField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://linksmart.org/Event/1.0")]
    public class TypedStringType {
        
        private string typeField;
        
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://linksmart.org/Event/1.0")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://linksmart.org/Event/1.0", IsNullable=false)]
    public class Event {
        
        private Source sourceField;
        
        private ContentType contentField;
        
        public Source Source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }
        
        public ContentType Content {
            get {
                return this.contentField;
            }
            set {
                this.contentField = value;
            }
        }
        
        public static Event DeserializeXmlString(string xmlEventString) {
            return (Event)new XmlSerializer(typeof(Event)).Deserialize(new StringReader(xmlEventString));
        }
        
        /// <summary>
        /// The IoTEntity elements that the content carries.
        /// </summary>
        public List<IotEntity> GetContentEntityList() {
            var serializer = new XmlSerializer(typeof(IotEntity));
            return (this.Content == null || this.Content.Any == null ? new XmlElement[0] : this.Content.Any)
                .Where(e => serializer.CanDeserialize(new XmlNodeReader(e)))
                .Select(e => (IotEntity)serializer.Deserialize(new XmlNodeReader(e))).ToList();
        }
    }
}

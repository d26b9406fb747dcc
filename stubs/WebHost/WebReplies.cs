// Part of the IIS stand-in: gives web replies as IIS does where Mono 6.8 falls short. A null
// reply becomes an empty one with the status code the operation set (Mono would end the
// process), a JSON reply is marked as JSON (Mono would write its XML infoset as XML), and the
// status code and content type the operation set are sent.
using System.Collections.ObjectModel;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Xml;

namespace WebHost
{
    public class WebReplies : IServiceBehavior, IDispatchMessageInspector, IOperationBehavior
    {
        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters) { }

        public void Validate(ServiceDescription description, ServiceHostBase host) { }

        public void AddBindingParameters(OperationDescription operation, BindingParameterCollection parameters) { }

        public void ApplyClientBehavior(OperationDescription operation, ClientOperation client) { }

        public void Validate(OperationDescription operation) { }

        public void ApplyDispatchBehavior(OperationDescription operation, DispatchOperation dispatch)
        {
            // Mono hands a Message result on without the formatter (and ends on a null one), so every
            // result goes through it here.
            dispatch.SerializeReply = true;
            dispatch.Formatter = new EmptyForNullFormatter(dispatch.Formatter);
        }

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcher channel in host.ChannelDispatchers)
                foreach (EndpointDispatcher endpoint in channel.Endpoints)
                    endpoint.DispatchRuntime.MessageInspectors.Add(this);
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            var response = WebOperationContext.Current.OutgoingResponse;
            var http = new HttpResponseMessageProperty { StatusCode = response.StatusCode };
            if (reply == null || reply.IsEmpty)
            {
                reply = Message.CreateMessage(MessageVersion.None, (string)null);
                http.SuppressEntityBody = true;
            }
            else
            {
                if (!reply.Properties.ContainsKey(WebBodyFormatMessageProperty.Name))
                {
                    // A JSON reply is the XML infoset of JSON: a root element with a type attribute.
                    var buffer = reply.CreateBufferedCopy(int.MaxValue);
                    var body = buffer.CreateMessage().GetReaderAtBodyContents();
                    reply = buffer.CreateMessage();
                    if (body.MoveToContent() == XmlNodeType.Element && body.LocalName == "root" && body.GetAttribute("type") != null)
                    {
                        reply.Properties[WebBodyFormatMessageProperty.Name] = new WebBodyFormatMessageProperty(WebContentFormat.Json);
                        if (string.IsNullOrEmpty(response.ContentType)) response.ContentType = "application/json; charset=utf-8";
                    }
                }
                if (!string.IsNullOrEmpty(response.ContentType))
                    http.Headers[HttpResponseHeader.ContentType] = response.ContentType;
            }
            reply.Properties[HttpResponseMessageProperty.Name] = http;
        }
    
        /// <summary>
        /// Serializes a null result, a Message or a typed one, as an empty message, and hands a
        /// Message result on as it is.
        /// </summary>
        private class EmptyForNullFormatter : IDispatchMessageFormatter
        {
            private readonly IDispatchMessageFormatter inner;

            public EmptyForNullFormatter(IDispatchMessageFormatter inner)
            {
                this.inner = inner;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                inner.DeserializeRequest(message, parameters);
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                return result == null ? Message.CreateMessage(messageVersion, (string)null) : result as Message ?? inner.SerializeReply(messageVersion, parameters, result);
            }
        }
    }
}

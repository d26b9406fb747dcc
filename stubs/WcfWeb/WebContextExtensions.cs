// Stand-ins for WCF web members that Mono 6.8 lacks, written from their callers:
// WebOperationContext.CreateXmlResponse and CreateTextResponse, and
// IncomingWebRequestContext.GetAcceptHeaderElements.
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace System.ServiceModel.Web
{
    /// <summary>
    /// Builds reply messages for WCF web operations, XML from an XmlSerializer or raw UTF-8 text,
    /// each tagged with its body format and content type, and reads the Accept header into media
    /// types, skipping unparsable entries and sorting them by their q value.
    /// </summary>
    public static class WebContextExtensions
    {
        public static Message CreateXmlResponse<T>(this WebOperationContext context, T instance, XmlSerializer serializer)
        {
            var text = new StringWriter();
            serializer.Serialize(text, instance);
            var message = Message.CreateMessage(MessageVersion.None, null, XmlReader.Create(new StringReader(text.ToString())));
            message.Properties[WebBodyFormatMessageProperty.Name] = new WebBodyFormatMessageProperty(WebContentFormat.Xml);
            context.OutgoingResponse.ContentType = "application/xml; charset=utf-8";
            return message;
        }

        public static Message CreateTextResponse(this WebOperationContext context, string text, string contentType)
        {
            // Mono writes a raw web reply only from its own raw message type.
            var rawMessage = typeof(WebOperationContext).Assembly.GetType("System.ServiceModel.Dispatcher.WebMessageFormatter+RawMessage");
            var message = (Message)Activator.CreateInstance(rawMessage, new MemoryStream(Encoding.UTF8.GetBytes(text)));
            message.Properties[WebBodyFormatMessageProperty.Name] = new WebBodyFormatMessageProperty(WebContentFormat.Raw);
            context.OutgoingResponse.ContentType = contentType;
            return message;
        }

        /// <summary>
        /// The media types of the Accept header, highest quality first; equal ones keep their order.
        /// </summary>
        public static Collection<ContentType> GetAcceptHeaderElements(this IncomingWebRequestContext request)
        {
            var accept = request.Headers[HttpRequestHeader.Accept] ?? string.Empty;
            var types = accept.Split(',').Select(a => a.Trim()).Where(a => a.Length > 0).Select(a =>
            {
                try { return new ContentType(a); }
                catch (FormatException) { return null; }
            }).Where(t => t != null);
            return new Collection<ContentType>(types.OrderByDescending(t => Quality(t)).ToList());
        }

        private static double Quality(ContentType type)
        {
            double q;
            return double.TryParse(type.Parameters["q"], Globalization.NumberStyles.Float, Globalization.CultureInfo.InvariantCulture, out q) ? q : 1;
        }

    }
}

// Part of the IIS stand-in: Mono 6.8's UriTemplate cannot match a path segment that mixes text and
// a variable, such as "DataStreams({dataStreamId})". For operations whose template has such a
// segment, this behavior selects the operation and binds its variables itself; every other
// operation goes through Mono's own WebHttpBehavior. Every operation gets its query parameters
// decoded as IIS does, a '+' as a space (Mono's UriTemplateMatch keeps the '+'); System.Web's
// HttpUtility is not used, as it switches Mono to the web configuration, which hides the app's
// settings.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;

namespace WebHost
{
    /// <summary>
    /// Replaces the endpoint's operation selector and request formatter. The selector keeps Mono's
    /// choice and, only when Mono finds none, tries each compound template through a regex built
    /// from it. The formatter binds path variables through that same regex and installs a
    /// WebOperationContext carrying a UriTemplateMatch it builds. For every operation, it then
    /// refills the query parameters from the raw request URI.
    /// </summary>
    public class CompoundSegmentWebHttpBehavior : WebHttpBehavior
    {
        protected override WebHttpDispatchOperationSelector GetOperationSelector(ServiceEndpoint endpoint)
        {
            return new Selector(endpoint);
        }

        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operation, ServiceEndpoint endpoint)
        {
            var inner = base.GetRequestDispatchFormatter(operation, endpoint);
            var template = CompoundTemplate(operation);
            return new Formatter(inner, template, operation, endpoint.Address.Uri, GetQueryStringConverter(operation));
        }

        /// <summary>
        /// The operation's template when one of its path segments mixes text and a variable.
        /// </summary>
        private static string CompoundTemplate(OperationDescription operation)
        {
            var get = operation.SyncMethod.GetCustomAttributes(typeof(WebGetAttribute), false).Cast<WebGetAttribute>().FirstOrDefault();
            var invoke = operation.SyncMethod.GetCustomAttributes(typeof(WebInvokeAttribute), false).Cast<WebInvokeAttribute>().FirstOrDefault();
            var template = get != null ? get.UriTemplate : invoke != null ? invoke.UriTemplate : null;
            return template != null && Regex.IsMatch(template.Split('?')[0], @"[^/]\{|\}[^/]") ? template : null;
        }

        private static Match MatchPath(string template, Uri baseAddress, Uri request)
        {
            string pattern = "^" + Regex.Replace(Regex.Escape(template.Split('?')[0].TrimStart('/')), @"\\\{(\w+)}", "(?<$1>[^/]+?)") + "/?$";
            string path = request.AbsolutePath.Substring(Math.Min(request.AbsolutePath.Length, baseAddress.AbsolutePath.TrimEnd('/').Length + 1));
            return Regex.Match(Uri.UnescapeDataString(path), pattern, RegexOptions.IgnoreCase);
        }

        private static NameValueCollection ParseQuery(Uri request)
        {
            var query = new NameValueCollection();
            foreach (string pair in request.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                query.Add(WebUtility.UrlDecode(parts[0]), parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : "");
            }
            return query;
        }

        private class Selector : WebHttpDispatchOperationSelector
        {
            private readonly ServiceEndpoint endpoint;

            public Selector(ServiceEndpoint endpoint) : base(endpoint)
            {
                this.endpoint = endpoint;
            }

            protected override string SelectOperation(ref Message message, out bool uriMatched)
            {
                string name = base.SelectOperation(ref message, out uriMatched);
                if (!string.IsNullOrEmpty(name) || message.Headers.To == null) return name;
                var to = message.Headers.To;
                // Unlike WCF's selector, this ignores the HTTP method and takes the first
                // operation whose compound template matches the path.
                var operation = endpoint.Contract.Operations.FirstOrDefault(o => CompoundTemplate(o) != null && MatchPath(CompoundTemplate(o), endpoint.Address.Uri, to).Success);
                uriMatched = operation != null;
                return operation != null ? operation.Name : name;
            }
        }

        private class Formatter : IDispatchMessageFormatter
        {
            private readonly IDispatchMessageFormatter inner;
            private readonly string template;
            private readonly OperationDescription operation;
            private readonly Uri baseAddress;
            private readonly QueryStringConverter converter;

            public Formatter(IDispatchMessageFormatter inner, string template, OperationDescription operation, Uri baseAddress, QueryStringConverter converter)
            {
                this.inner = inner;
                this.template = template;
                this.operation = operation;
                this.baseAddress = baseAddress;
                this.converter = converter;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                var to = message.Headers.To;
                if (template == null)
                    inner.DeserializeRequest(message, parameters);
                else
                {
                    var path = MatchPath(template, baseAddress, to);
                    var match = new UriTemplateMatch { BaseUri = baseAddress, RequestUri = to, Template = new UriTemplate(template) };
                    var parts = operation.Messages[0].Body.Parts;
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        // Only path groups bind; unlike WCF, a variable that appears only in the
                        // query gets an empty string.
                        var value = path.Groups[parts[i].Name].Value;
                        match.BoundVariables[parts[i].Name] = value;
                        parameters[i] = converter.ConvertStringToValue(value, parts[i].Type);
                    }
                    var context = System.ServiceModel.OperationContext.Current;
                    context.Extensions.Add(new WebOperationContext(context));
                    WebOperationContext.Current.IncomingRequest.UriTemplateMatch = match;
                }
                var query = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters;
                query.Clear();
                query.Add(ParseQuery(to));
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                return inner.SerializeReply(messageVersion, parameters, result);
            }
        }
    }
}

/*
 * Static helpers that sit between the WCF REST operations and the storage queries. They turn
 * OData-style query parameters of the current request into observation query objects, and they
 * turn results back into an HTTP response in a format the client accepts.
 * CreateAppropriateResponse, CreateClassFromMessage and SetupQueryStringParameters all read
 * WebOperationContext.Current, so they only work while a WCF web request is being handled.
 * ProcessOdataParams hands each " or " clause of $filter to ProcessOdataFilter and stamps the
 * shared $top and $skip on every result. SetupQueryStringParameters instead builds a single
 * ObservationsQuery from $after, $before, $top, $skip and $orderby.
 */
namespace MdbStorageManagerWcfRestService
{
    using log4net;
    using Ogc.SensorThing;
    using Ogc.SensorThingConversion;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Mime;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Syndication;
    using System.ServiceModel.Web;
    using System.Web;
    using System.Xml.Serialization;
    using System.Collections.Specialized;




    public class WcfHelper
    {
        /// <summary>
        /// Chooses the response format from the Accept header, taking the first listed media type
        /// that has a case below. XML types use XmlSerializer and JSON types use
        /// DataContractJsonSerializer. Anything else, or no Accept header, ends in JSON with dates
        /// written in the pattern yyyy-MM-ddTHH:mm:ss.fffffffZ.
        /// </summary>
        public static Message CreateAppropriateResponse<RESULTTYPE>(RESULTTYPE result)
        {
            // Get the current web operation context to evaluate details of the incoming request.
            var context = WebOperationContext.Current;

            // A null result becomes a 404 with no body, and the null Message is handed back to the
            // calling operation.
            if (result == null)
            {
                context.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
                return null;
            }
            // The text and feed formats list observations, whether they come as IoT observations
            // or as OGC ones.
            var observations = (object)result as IoT.ArrayOfIoTStateObservation ?? ((object)result as ObservationsContainer)?.ToArrayOfIoTStateObservation();
            var contentTypes = ListAcceptMediaTypes(context);
            // Evaluate the content types and return the appopriate switch.
            foreach (var acceptedMediaType in contentTypes)
            {
                // The first media type that hits a case returns. A type with no case, or a guarded
                // case whose observations are null, moves on to the next Accept entry.
                switch (acceptedMediaType)
                {
                    // If the content type is xml from either TEXT/XML or APPLICATION/XML then return XML.
                    case "APPLICATION/XML":
                    case "TEXT/XML":
                        return context.CreateXmlResponse<RESULTTYPE>(result, new XmlSerializer(typeof(RESULTTYPE)));
                    // SENML/XML and SENML/JSON use the same serializers as plain XML and JSON.
                    // SENML/JSON leaves out the date-time format setting, so its dates use the
                    // serializer's default form.
                    case "SENML/XML":
                        return context.CreateXmlResponse<RESULTTYPE>(result, new XmlSerializer(typeof(RESULTTYPE)));
                    case "SENML/JSON":
                        return context.CreateJsonResponse<RESULTTYPE>(result, new DataContractJsonSerializer(typeof(RESULTTYPE)));
                    case "APPLICATION/JSON":
                        return context.CreateJsonResponse<RESULTTYPE>(result, new DataContractJsonSerializer(typeof(RESULTTYPE),
                            new DataContractJsonSerializerSettings
                            {
                                DateTimeFormat = new DateTimeFormat("yyyy-MM-ddTHH:mm:ss.fffffffZ")
                            }));
                    // If the object is one of several specific transferrable types, then return CSV.
                    case "TEXT/CSV" when observations != null:
                        // The CSV, tab-separated and Atom branches only serve observation lists;
                        // any other result goes on to the next accepted type, or JSON.
                        return context.CreateTextResponse(observations.TheList.Aggregate(string.Empty, (text, o) => text + o.Value + "," + o.PhenomenonTime + "," + o.ResultTime + "\r\n"), "text/csv");
                    // Each observation becomes one CRLF-terminated row of Value, PhenomenonTime
                    // and ResultTime, tab-separated here and comma-separated in the CSV branch.
                    // For example, Value 3 gives the CSV row 3,<PhenomenonTime>,<ResultTime>. An
                    // empty list yields an empty body.
                    case "TEXT/TAB-SEPARATED-VALUES" when observations != null:
                        return context.CreateTextResponse(observations.TheList.Aggregate(string.Empty, (text, o) => text + o.Value + "\t" + o.PhenomenonTime + "\t" + o.ResultTime + "\r\n"), "text/tab-separated-values");
                    case "APPLICATION/ATOM+XML" when observations != null:
                        // Each observation becomes one Atom entry whose content is the observation
                        // serialised as XML. LastUpdatedTime is the server's local time when the
                        // response is built.
                        var feed = new SyndicationFeed
                        {
                            Title = SyndicationContent.CreatePlaintextContent("ArrayOfIoTStateObservation"),
                            Description = SyndicationContent.CreatePlaintextContent("ATOM feed of IotStateObservations"),
                            LastUpdatedTime = DateTime.Now,
                            Items =
                                observations.TheList.Select(
                                    o => new SyndicationItem { Content = SyndicationContent.CreateXmlContent(o) })
                        };
                        return context.CreateAtom10Response(feed);
                }
            }

            // Reached when no Accept entry matched a case, including when the header is absent.
            return context.CreateJsonResponse<RESULTTYPE>(result, 
                new DataContractJsonSerializer(typeof(RESULTTYPE), 
                new DataContractJsonSerializerSettings{
                    DateTimeFormat = new DateTimeFormat("yyyy-MM-ddTHH:mm:ss.fffffffZ") }));
        }
        /// <summary>
        /// Returns the Accept media types upper-cased to match the case labels, in the order
        /// GetAcceptHeaderElements yields them. MediaType drops parameters such as q, and an absent
        /// header gives an empty list.
        /// </summary>
        private static List<string> ListAcceptMediaTypes(WebOperationContext context)
        {
            var mime = new List<string>();
            var request = context.IncomingRequest;
            var acceptHeaders = request.GetAcceptHeaderElements();
            if (acceptHeaders != null)
            {
                mime = acceptHeaders.Select(a => a.MediaType.ToUpperInvariant()).ToList();
            }

            return mime;
        }


        /// <summary>
        /// Deserialises the request body into T. It picks the serializer from the Content-Type
        /// header first, then from the Accept header, and otherwise uses XML.
        /// </summary>
        public static T CreateClassFromMessage<T>(Message message)
        {
            var log = LogManager.GetLogger("PortalMdbStorageManagerLog");
            var context = WebOperationContext.Current;
            var request = context.IncomingRequest;
            var contentType = request.ContentType;
            log.Debug($"ContentType: {contentType}");
            // Uses Contains rather than equality so that values with parameters, such as a
            // charset, still match. XML is tested before JSON.
            if (!string.IsNullOrEmpty(contentType) && contentType.ToUpperInvariant().Contains("APPLICATION/XML"))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(message.GetReaderAtBodyContents());

            }
            if (!string.IsNullOrEmpty(contentType) && contentType.ToUpperInvariant().Contains("APPLICATION/JSON"))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(message.GetReaderAtBodyContents());
            }
            // Evaluate the content types and return the appopriate switch.
            foreach (var acceptedMediaType in
                request.GetAcceptHeaderElements())
            {
                // Only consulted when Content-Type named neither XML nor JSON; the first XML or
                // JSON entry wins.
                switch (acceptedMediaType.MediaType.ToUpperInvariant())
                {
                    // If the content type is xml from either TEXT/XML or APPLICATION/XML then return XML.
                    case "APPLICATION/XML":
                    case "TEXT/XML":
                        return (T)new XmlSerializer(typeof(T)).Deserialize(message.GetReaderAtBodyContents());
                    // If the content is in JSON, then return JSON.
                    case "APPLICATION/JSON":
                        return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(message.GetReaderAtBodyContents());
                }
            }
            // No usable header, so the body is read as XML.
            return (T)new XmlSerializer(typeof(T)).Deserialize(message.GetReaderAtBodyContents());
        }


        /// <summary>
        /// Builds one ObservationsQuery for the path's data stream with a default page of 500.
        /// Query-string values, when present, override those defaults.
        /// </summary>
        public static IoT.ObservationsQuery SetupQueryStringParameters(string dataStreamId)
        {
            var parameterObject = new IoT.ObservationsQuery
            {
                PropertyId = dataStreamId,
                Take = 500
            };

            // With no query parameters at all, the defaults are returned unchanged.
            if (WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters.Count > 0)
            {
                // A non-empty datastream parameter replaces the id taken from the path.
                var strDataStreamId = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["datastream"];

                if (!string.IsNullOrEmpty(strDataStreamId))
                {
                    parameterObject.PropertyId = strDataStreamId;
                }

                var strAfter = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["$after"];
                var strBefore = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["$before"];
                var strTop = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["$top"];
                var strSkip = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["$skip"];
                var strOrderBy = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["$orderby"];
                var top = 500;
                // A $top that does not parse leaves Take at 500. Any integer that parses, zero or
                // negative included, is used as is.
                if (int.TryParse(strTop, out top))
                {
                    parameterObject.Take = top;
                }

                var skip = 0;
                if (int.TryParse(strSkip, out skip))
                {
                    parameterObject.Skip = skip;
                }

                // $after and $before are applied only when DateTime.TryParse reads them under the
                // current culture; otherwise the query's own values stand.
                var after = DateTime.MinValue;
                var before = DateTime.MaxValue;
                if (DateTime.TryParse(strAfter, out after))
                {
                    parameterObject.After = after;
                }

                if (DateTime.TryParse(strBefore, out before))
                {
                    parameterObject.Before = before;
                }

                // Any $orderby containing "asc", in any letter case, sorts ascending. Any other
                // non-empty value, such as "time desc", sorts descending, and an absent one leaves
                // the query's default.
                if (!string.IsNullOrEmpty(strOrderBy))
                {
                    if (strOrderBy.ToLower().Contains("asc") || strOrderBy.ToLower().Contains("ascending"))
                    {
                        parameterObject.OrderByAscending = true;
                    }
                    else
                    {
                        parameterObject.OrderByAscending = false;
                    }
                }
            }

            return parameterObject;
        }

        /// <summary>
        /// Returns one query per non-empty " or " clause of $filter, each with the same Take and
        /// Skip. A missing or empty $filter gives a single unfiltered query. For example,
        /// $top=10&amp;$filter=time gt A or time lt B gives two queries, each with Take 10 and Skip
        /// 0.
        /// </summary>
        public static List<IoT.IoTStateObservationsQuery> ProcessOdataParams(NameValueCollection qparams)
        {
            var returnList = new List<IoT.IoTStateObservationsQuery>();
            var strTop = qparams["$top"];
            var top = 500;
            // TryParse leaves 0 in top on failure, so the default is put back explicitly; a
            // missing or non-numeric $top means 500.
            if (!int.TryParse(strTop, out top))
            {
                top = 500;
            }

            var strSkip = qparams["$skip"];
            var skip = 0;
            if (!int.TryParse(strSkip, out skip))
            {
                skip = 0;
            }

            var filter = qparams["$filter"];
            if (!string.IsNullOrEmpty(filter))
            {
                // The separator is case-sensitive and needs its surrounding spaces, so "OR", or
                // "or" without spaces, stays inside one clause.
                var filterArray = filter.Split(new[] { " or " }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var s in filterArray)
                {
                    var option = ProcessOdataFilter(s);
                    option.Take = top;
                    option.Skip = skip;
                    returnList.Add(option);
                }
            }
            else
            {
                var openQuery = new IoT.IoTStateObservationsQuery();
                openQuery.Take = top;
                openQuery.Skip = skip;
                returnList.Add(openQuery);
            }



            return returnList;
        }

        /// <summary>
        /// Turns one " and "-joined clause into query bounds. Terms with fewer than three
        /// space-separated tokens are skipped, and tokens after the third are ignored, so a value
        /// containing a space is cut at that space.
        /// </summary>
        private static IoT.IoTStateObservationsQuery ProcessOdataFilter(string filter)
        {
            var parameters = new IoT.IoTStateObservationsQuery();


            var args = filter.Split(new[] { " and " }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var s in args)
            {
                var innerArgs = s.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                if (innerArgs.Length < 3)
                {
                    continue;
                }

                var firstArg = innerArgs[0];
                var op = innerArgs[1];
                var secondArg = innerArgs[2];

                // The field name is compared case-insensitively, but operators must be lower case.
                // A later term on the same bound overwrites an earlier one.
                if (firstArg.ToLower().Equals("time"))
                {
                    // DateTime.Parse throws on a value it cannot read, and that exception leaves
                    // this method.
                    if (op.Equals("lt"))
                    {
                        parameters.Before = DateTime.Parse(secondArg);
                    }

                    // le and gt shift the bound by 1 ms. eq sets both bounds, so "time eq T" gives
                    // After = T and Before = T + 1 ms.
                    if (op.Equals("le"))
                    {
                        parameters.Before = DateTime.Parse(secondArg).AddMilliseconds(1);
                    }

                    if (op.Equals("gt"))
                    {
                        parameters.After = DateTime.Parse(secondArg).AddMilliseconds(1);
                    }

                    if (op.Equals("ge"))
                    {
                        parameters.After = DateTime.Parse(secondArg);
                    }

                    if (op.Equals("eq"))
                    {
                        parameters.After = DateTime.Parse(secondArg);
                        parameters.Before = DateTime.Parse(secondArg).AddMilliseconds(1);
                    }
                }


                // Only "Datastream/id eq" sets the property id; any other field is ignored.
                if (firstArg.ToLower().Equals("datastream/id") && op.Equals("eq"))
                {
                    parameters.PropertyId = secondArg;
                }
            }

            return parameters;
        }
    }
}

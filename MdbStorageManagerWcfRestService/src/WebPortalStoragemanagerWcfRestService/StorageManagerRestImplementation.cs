/*
 * Answers the observation operations of IRestStorageManager20 by querying a new
 * StorageManagerMongoDb.StorageManagerMongoDbImplementation2 in each call. The list and query
 * operations turn the request's OData parameters into clauses with WcfHelper.ProcessOdataParams
 * and run one store query per clause. They then merge and page the results, convert them to OGC
 * observations with SensorThingConverter, and let WcfHelper.CreateAppropriateResponse pick the
 * output format. PerCall instancing gives every request its own instance.
 */
namespace WebPortalStoragemanagerWcfRestService
{
    using System;
    using System.Linq;
    using System.Security.Authentication;
    using System.ServiceModel;
    using System.ServiceModel.Activation;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Web;
    using IoT;
    using log4net;
    using MdbStorageManagerWcfRestService;
    using Ogc.SensorThing;
    using Ogc.SensorThingConversion;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, IncludeExceptionDetailInFaults = true, Namespace = "http://linksmart.org/IoTEntity/1.0")]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class StorageManagerRestImplementation : IRestStorageManager20
    {
        private readonly ILog Log = LogManager.GetLogger("StorageManagerLog");

        /// <summary>
        /// Asks StorageManagerImplementationSelector for the implementation registered under its
        /// MongoDb key.
        /// </summary>
        private IRemoteStorageManager GetMongoDbStorageManager()
        {
            return StorageManagerImplementationSelector.GetStorageManager(StorageManagerImplementationSelector.MongoDb);
        }

        /// <summary>
        /// Runs one store query for each filter clause, always for the data stream in the path, each
        /// for the first Skip+Take items. It then merges the results newest first by PhenomenonTime
        /// and applies the first clause's Skip and Take to the merged list.
        /// </summary>
        public Message ListObservations(string dataStreamId)
        {
            var odataParams =
                MdbStorageManagerWcfRestService.WcfHelper.ProcessOdataParams(
                    WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters);

            var outList = new System.Collections.Generic.List<IotStateObservation>();

            var mdbStorage = new StorageManagerMongoDb.StorageManagerMongoDbImplementation2();
            foreach (var param in odataParams)
            {
                // The path id overrides any Datastream/id term in the filter.
                param.PropertyId = dataStreamId;

                // Example: $skip=10&$top=5 fetches up to 15 items per clause. The merged list,
                // sorted newest first by PhenomenonTime, is then cut to its items 11 to 15.
                var found = mdbStorage.QueryObservations(new ObservationsQuery()
                {
                    QueryLatestOnly = false,
                    PropertyId = param.PropertyId,
                    After = param.After,
                    Before = param.Before,
                    OrderByAscending = param.OrderByAscending,
                    PropertyTypeOf = param.PropertyTypeOf,
                    Skip = 0,
                    Take = param.Skip + param.Take,

                });

                // A null or empty result adds nothing.
                if (found != null && found.Count > 0)
                {
                    outList.AddRange(found);
                }
            }

            // The merged list is paged once, here. The ordering sorts PhenomenonTime by its own
            // type's ordering. ProcessOdataParams never returns an empty list, so FirstOrDefault
            // is not null.
            outList = outList.OrderByDescending(o=> o.PhenomenonTime).Skip(odataParams.FirstOrDefault().Skip).Take(odataParams.FirstOrDefault().Take).ToList();

            // CreateAppropriateResponse can also render this OGC container as CSV, tab-separated
            // values or Atom, because it converts ObservationsContainer back to
            // ArrayOfIoTStateObservation.
            return
                MdbStorageManagerWcfRestService.WcfHelper.CreateAppropriateResponse(
                    SensorThingConverter.ToObservations(outList));
        }

        /// <summary>
        /// Asks the store for the latest observation only. The path id goes straight into the
        /// query, while the DeviceQuery supplies only the bounds, order, type filter, Skip and Take
        /// that are copied across.
        /// </summary>
        public Message GetLatestObservation(string dataStreamId)
        {
            var parameterObject = new DeviceQuery
            {
                DataStreamId = dataStreamId,
                Type = QueryType.CurrentObservation,
                OrderByAscending = false,
                Take = 1
            };

            var mdbStorage = new StorageManagerMongoDb.StorageManagerMongoDbImplementation2();
            var latest = mdbStorage.QueryObservations(new ObservationsQuery()
            {
                QueryLatestOnly = true,
                PropertyId = dataStreamId,
                After = parameterObject.After,
                Before = parameterObject.Before,
                OrderByAscending = parameterObject.OrderByAscending,
                PropertyTypeOf = parameterObject.TypeOf,
                Skip = parameterObject.Skip,
                Take = parameterObject.Take,
            });
            // FirstOrDefault yields null when nothing is found, and CreateAppropriateResponse
            // answers that with a 404.
            return
                MdbStorageManagerWcfRestService.WcfHelper.CreateAppropriateResponse(
                    latest.Select(o => SensorThingConverter.ToOgcObservation(o)).FirstOrDefault());
        }

        /// <summary>
        /// Not part of IRestStorageManager20. It stores OGC observations through
        /// StorageManagerAzureTableStore rather than the StorageManagerMongoDb class used
        /// elsewhere. Time fills both PhenomenonTime and ResultTime, and a missing
        /// FeatureOfInterest leaves IotEntityId null.
        /// </summary>
        public void StoreObservations(System.Collections.Generic.List<Observation> observations)
        {
            var azureStorageMgr = new StorageManagerAzureTableStore.StorageManagerImplementation();
            azureStorageMgr.StoreObservations(observations.Select(o => new IoT.IotStateObservation()
            {
                Value = o.ResultValue,
                IotPropertyId = o.Datastream.ID,
                PhenomenonTime = o.Time.ToLsString(),
                ResultTime = o.Time.ToLsString(),
                IotEntityId = o.FeatureOfInterest?.ID,
            }).ToList());
        }

        /// <summary>
        /// Works like ListObservations but without a path id. Each clause's PropertyId comes only
        /// from its Datastream/id eq term, and QueryLatestOnly follows the clause's
        /// UseLatestResultTime.
        /// </summary>
        public Message QueryObservations()
        {
            var odataParams =
                MdbStorageManagerWcfRestService.WcfHelper.ProcessOdataParams(
                    WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters);

            var outList = new System.Collections.Generic.List<IotStateObservation>();

            var mdbStorage = new StorageManagerMongoDb.StorageManagerMongoDbImplementation2();
            foreach (var param in odataParams)
            {
                var found = mdbStorage.QueryObservations(new ObservationsQuery()
                {
                    QueryLatestOnly = param.UseLatestResultTime,
                    PropertyId = param.PropertyId,
                    After = param.After,
                    Before = param.Before,
                    OrderByAscending = param.OrderByAscending,
                    PropertyTypeOf = param.PropertyTypeOf,
                    Skip = 0,
                    Take = param.Skip + param.Take,
                }
                    );

                if (found != null && found.Count > 0)
                {
                    outList.AddRange(found);
                }
            }


            // The same merge and single paging as in ListObservations.
            outList = outList.OrderByDescending(o => o.PhenomenonTime).Skip(odataParams.FirstOrDefault().Skip).Take(odataParams.FirstOrDefault().Take).ToList();

            return
                MdbStorageManagerWcfRestService.WcfHelper.CreateAppropriateResponse(
                    SensorThingConverter.ToObservations(outList));
        }
    }
}

/*
 * Stores IoT entities, their properties and their timed readings in a MongoDB database through the
 * legacy driver, spread over several collections. iotentities holds entity documents keyed by Pid,
 * and iotproperties holds one container per entity and property pair. observations keeps the full
 * reading history, latestobservations keeps recent readings per pair, and prefixNamespaces holds
 * prefix mappings. The constructor registers class maps and ensures indexes before any other call,
 * and every method reaches the database through the shared database field. Entity and reading
 * writes go through Store or StoreObservations, which both pass readings to
 * InsertHistoricalObservations, while the read methods rebuild IotEntity graphs from these
 * collections.
 */
namespace StorageManagerMongoDb
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using log4net;
    using MongoDB.Bson;
    using MongoDB.Bson.Serialization;
    using MongoDB.Driver;
    using MongoDB.Driver.Builders;
    using MongoDB.Driver.GeoJsonObjectModel;
    using IoT;
    /// <summary>
    /// The storage manager mongo db proxy.
    /// </summary>
    internal class StorageManagerMongoDbProxy
    {
        /// <summary>
        /// The database.
        /// </summary>
        private MongoDatabase database;

        /// <summary>
        /// The Mongodb log
        /// </summary>
        private ILog Log = LogManager.GetLogger("MongoDbLog");


        /// <summary>
        /// Initializes a new instance of the <see cref="StorageManagerMongoDbProxy"/> class.
        /// </summary>
        public StorageManagerMongoDbProxy()
        {
            // Connection string and database name come from application settings, and the
            // resulting database handle is the one every method of the instance uses.
            string connectionString = Properties.Settings.Default.ConnectionString;
            MongoClient client = new MongoClient(connectionString);
            MongoServer server = client.GetServer();
            database = server.GetDatabase(Properties.Settings.Default.DatabaseName);
            // Class maps are process-wide, so instances made at once register them one at a time.
            lock (typeof(StorageManagerMongoDbProxy)) RegisterClassMaps();
            server.DatabaseExists(Properties.Settings.Default.DatabaseName);
        }

        /// <summary>
        /// Deletes the whole configured database with all its collections. Class maps stay
        /// registered for the process, but the indexes from RegisterClassMaps are only created
        /// again when a new instance is constructed.
        /// </summary>
        public void DropDatabase()
        {
            database.Drop();
        }

        /// <summary>
        /// Register the class maps.
        /// </summary>
        private void RegisterClassMaps()
        {
            // BsonClassMap throws if a map for the same type is registered twice, so each map is
            // guarded by IsClassMapRegistered and is registered once per process.
            if (!BsonClassMap.IsClassMapRegistered(typeof(IotEntity)))
            {
                BsonClassMap.RegisterClassMap<IotEntity>(iot =>
                {
                    iot.AutoMap();
                    // Pid becomes the _id of entity documents, so every lookup by Pid hits the
                    // primary key and two entities cannot share a Pid.
                    iot.SetIdMember(iot.GetMemberMap(c => c.Pid));
                    // Null members are left out of the serialized document. Store relies on this:
                    // when it merges state.ToBsonDocument() into the stored document, a null
                    // Description in the incoming state produces no element, so the stored
                    // Description survives.
                    iot.GetMemberMap(e => e.Description).SetIgnoreIfNull(true);
                    iot.GetMemberMap(e => e.Name).SetIgnoreIfNull(true);
                    iot.GetMemberMap(e => e.TypeOf).SetIgnoreIfNull(true);
                    iot.GetMemberMap(e => e.Properties).SetIgnoreIfNull(true);

                    iot.GetMemberMap(e => e.Metas).SetIgnoreIfNull(true);
                    // A stored document with elements the map does not know is still read; those
                    // elements are skipped instead of raising a deserialization error.
                    iot.SetIgnoreExtraElements(true);
                });

            }
            if (!BsonClassMap.IsClassMapRegistered(typeof(IotProperty)))
            {
                // Null metadata on a property is omitted from the document, both when the property
                // is embedded in an entity and when it sits inside an iotproperties container.
                BsonClassMap.RegisterClassMap<IotProperty>(iot =>
                {
                    iot.AutoMap();
                    iot.GetMemberMap(e => e.DataType).SetIgnoreIfNull(true);
                    iot.GetMemberMap(e => e.Description).SetIgnoreIfNull(true);
                    iot.GetMemberMap(e => e.Nspace).SetIgnoreIfNull(true);
                    iot.GetMemberMap(e => e.DataType).SetIgnoreIfNull(true);
                    iot.GetMemberMap(e => e.UnitOfMeasure).SetIgnoreIfNull(true);
                    iot.GetMemberMap(e => e.Observations).SetIgnoreIfNull(true);
                    iot.GetMemberMap(e => e.TypeOf).SetIgnoreIfNull(true);
                    iot.GetMemberMap(e => e.Meta).SetIgnoreIfNull(true);
                    iot.SetIgnoreExtraElements(true);
                });
            }
            if (!BsonClassMap.IsClassMapRegistered(typeof(IotObservationMongoDbContainer)))
            {
                BsonClassMap.RegisterClassMap<IotObservationMongoDbContainer>(iot =>
                {
                    iot.AutoMap();
                    // The DateTime.Now argument is evaluated once, when the map is registered, so
                    // a document lacking ResultTime or PhenomenonTime reads back with this
                    // process's registration time, not with the time of the read.
                    iot.GetMemberMap(e => e.ResultTime).ApplyDefaultValue(DateTime.Now);
                    iot.GetMemberMap(e => e.PhenomenonTime).ApplyDefaultValue(DateTime.Now);
                    iot.SetIgnoreExtraElements(true);
                });
            }

            if (!BsonClassMap.IsClassMapRegistered(typeof(IotStateObservation)))
            {
                BsonClassMap.RegisterClassMap<IotStateObservation>(iot =>
                {
                    iot.AutoMap();
                    iot.SetIgnoreExtraElements(true);
                });
            }
            if (!BsonClassMap.IsClassMapRegistered(typeof(IotPropertyMongoDbContainer)))
            {
                BsonClassMap.RegisterClassMap<IotPropertyMongoDbContainer>(iot =>
                {
                    // The container's own Id is made the _id, rather than EntityPid or
                    // PropertyPid; uniqueness of the pair is enforced by a separate index further
                    // down.
                    iot.SetIdMember(iot.GetMemberMap(c => c.Id));
                    
                    iot.AutoMap();
                    // Reads build containers through the three-argument constructor, fed with the
                    // deserialized EntityPid, PropertyPid and IotProperty values.
                    iot.MapCreator(p => new IotPropertyMongoDbContainer(p.EntityPid, p.PropertyPid, p.IotProperty));


                    iot.SetIgnoreExtraElements(true);

                });
            }

            if (!BsonClassMap.IsClassMapRegistered(typeof(PrefixMongoDbContainer)))
            {
                BsonClassMap.RegisterClassMap<PrefixMongoDbContainer>(iot =>
                {
                    // The prefix itself is the _id, so a prefix maps to at most one namespace, and
                    // a second insert with the same prefix fails as a duplicate key.
                    iot.SetIdMember(iot.MapMember(c => c.Prefix));
                    // With no AutoMap, only Prefix and Namespace are mapped; any other member of
                    // the class is neither written nor read.
                    iot.MapField(c => c.Namespace);
                    iot.SetIgnoreExtraElements(true);
                });

            }
            // A sparse spherical index on iotEntityPosition. The $near filter in ListIotEntity
            // needs a geospatial index on that field, and the sparse option leaves out entities
            // that never received a position from UpdateGeoInfo.
            MongoCollection<IotEntity> entities = database.GetCollection<IotEntity>("iotentities");
            IndexKeysBuilder indexEntityKeys = new IndexKeysBuilder();
            indexEntityKeys.GeoSpatialSpherical("iotEntityPosition");
            IndexOptionsBuilder indexEntityOptions = new IndexOptionsBuilder();
            indexEntityOptions.SetSparse(true);
            entities.EnsureIndex(indexEntityKeys, indexEntityOptions);


            CollectionOptions.SetCapped(true).SetMaxDocuments(20000000);

  
            // Create observation index
            MongoCollection<IotObservationMongoDbContainer> observations = database.GetCollection<IotObservationMongoDbContainer>("observations");
            // A unique compound index over the same four fields that InsertHistoricalObservations
            // upserts on. It speeds those lookups and refuses a second document for the same
            // entity, property, phenomenon time and result time.
            IndexKeysBuilder indexKeys = new IndexKeysBuilder();
            indexKeys.Descending("EntityPid");
            indexKeys.Descending("PropertyPid");
            indexKeys.Descending("PhenomenonTime");
            indexKeys.Descending("ResultTime"); 
            IndexOptionsBuilder indexOptions = new IndexOptionsBuilder();
            indexOptions.SetSparse(true);
            indexOptions.SetUnique(true);
            observations.EnsureIndex(indexKeys, indexOptions);

            // Create property index
            MongoCollection<IotPropertyMongoDbContainer> properties = database.GetCollection<IotPropertyMongoDbContainer>("iotproperties");
            // A unique index on the pair, so iotproperties holds at most one container per entity
            // and property. MergeProperty and StoreObservations look containers up by this pair,
            // and an insert that duplicates the pair is rejected.
            properties.EnsureIndex(new IndexKeysBuilder().Ascending("EntityPid", "PropertyPid"), IndexOptions.SetUnique(true));



            // Latest observation index
            MongoCollection<IotObservationMongoDbContainer> latestObservations = database.GetCollection<IotObservationMongoDbContainer>("latestobservations");

            // Describes the two-field key of an index on latestobservations; it is used only for
            // the existence check and removal below.
            IndexKeysBuilder latestobservationIndexKeys = new IndexKeysBuilder();
            latestobservationIndexKeys.Descending("EntityPid");
            latestobservationIndexKeys.Descending("PropertyPid");
            IndexOptionsBuilder latestobservationIndexOptions = new IndexOptionsBuilder();
            latestobservationIndexOptions.SetSparse(true);
            latestobservationIndexOptions.SetUnique(false);

            // Remove the previously created latest observation index
            if (latestObservations.IndexExists(latestobservationIndexKeys))
            {
                latestObservations.DropIndex(latestobservationIndexKeys);
            }
        }

        /// <summary>
        /// Returns null when no entity has the device id. When a PropertyId is given,
        /// GetSpecifiedProperty builds the answer from the observation history and it holds only
        /// that property. Without one, the answer is the stored entity, with each property's
        /// Observations replaced by its newest entry from latestobservations.
        /// </summary>
        internal IotEntity GetSingleEntity(DeviceQuery query)
        {
            IotEntity result = new IotEntity();
            MongoCollection<IotEntity> iotentities = database.GetCollection<IotEntity>("iotentities");

            // Pid is the _id, so at most one document matches. Any() and FirstOrDefault() each
            // enumerate the cursor, which sends the query again.
            var queryresult = iotentities.Find(Query<IotEntity>.EQ(e => e.Pid, query.DeviceId));
            if (!queryresult.Any())
            {
                // Returning null before any observation lookup lets DeleteIoTProperty skip the
                // entity rewrite for an unknown device.
                return null;
            }
            MongoCollection<IotObservationMongoDbContainer> observations = database.GetCollection<IotObservationMongoDbContainer>("observations");
            
            if (!string.IsNullOrEmpty(query.PropertyId))
            {
                result = GetSpecifiedProperty(query, queryresult, observations);
            }
            else
            {
                result = queryresult.FirstOrDefault();
                if(result.Properties!=null){
                    foreach(var property in result.Properties){
                        // A property with nothing in latestobservations keeps whatever
                        // Observations the entity document already held.
                        IotStateObservation latestObservation = GetLastObservation(result.Pid, property.Id);
                        if(latestObservation!=null)
                            property.Observations = new List<IotStateObservation>(){latestObservation};
                    }

                }
            }

            return result;
        }

        /// <summary>
        /// Builds an entity that carries only query.PropertyId. Its readings come from the
        /// observations history, filtered by entity, property, a phenomenon-time window and
        /// optional exact times. The server sorts them; de-duplication and paging then happen in
        /// memory.
        /// </summary>
        private IotEntity GetSpecifiedProperty(DeviceQuery query, MongoCursor<IotEntity> queryresult, MongoCollection<IotObservationMongoDbContainer> observations)
        {
            IotEntity result = new IotEntity() {Pid = query.DeviceId};

            // UseLatestResultTime replaces any ResultTime in the query with the newest result time
            // found in latestobservations for this pair, so only readings with that result time
            // are returned.
            DateTime? resultTime = query.ResultTime;
            if (query.UseLatestResultTime)
            {
                MongoCollection<IotObservationMongoDbContainer> latest = database.GetCollection<IotObservationMongoDbContainer>("latestobservations");
                resultTime = GetLatestResultTime(latest, query);
            }

            List<IMongoQuery> queryList = new List<IMongoQuery>();

            queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.EntityPid, query.DeviceId));
            queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.PropertyPid, query.PropertyId));

            // PhenomenonTime within a time window
            queryList.Add(Query<IotObservationMongoDbContainer>.GT(x => x.PhenomenonTime, query.After));
            // Both bounds are strict, so a reading whose PhenomenonTime equals After or Before is
            // excluded.
            queryList.Add(Query<IotObservationMongoDbContainer>.LT(x => x.PhenomenonTime, query.Before));

            if (resultTime.HasValue)
            {
                // This is an exact match, so only readings whose ResultTime equals this instant
                // remain; the PhenomenonTime filter below works the same way.
                queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.ResultTime, resultTime));
            }
            if (query.PhenomenonTime.HasValue)
            {
                queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.PhenomenonTime, query.PhenomenonTime.Value));
            }
            var queryResult = observations.Find(new QueryBuilder<IotObservationMongoDbContainer>().And(queryList));
            if (query.OrderByAscending)
            {
                // The server sorts by phenomenon time and breaks ties by result time.
                // OrderByAscending gives oldest first; otherwise the newest come first.
                queryResult.SetSortOrder(SortBy.Ascending("PhenomenonTime").Ascending("ResultTime"));
            }
            else
            {
                queryResult.SetSortOrder(SortBy.Descending("PhenomenonTime").Descending("ResultTime"));
            }
            
            // Select, Distinct, Skip and Take run on the client over the sorted cursor.
            // Duplicates, as judged by IotStateObservationComparer, are dropped before Skip, and a
            // Take of 0 means 500. Example: Skip 10 and Take 0 return items 11 to 510 of the
            // de-duplicated sequence.
            var propertyObservations = queryResult.Select(o => new IotStateObservation()
                                                  {
                                                      Value = o.Value,
                                                      PhenomenonTime = o.PhenomenonTime.ToLsString(),
                                                      ResultTime = o.ResultTime.ToLsString()
                                                  }).Distinct(new IotStateObservationComparer()).Skip(query.Skip).Take(query.Take == 0 ? 500 : query.Take).ToList();

            // Only a request for exactly one reading loads the property's metadata from
            // iotproperties. Larger pages return a bare property holding just Id and Observations.
            if (1 == query.Take)
            {
                var propertycol = database.GetCollection<IotPropertyMongoDbContainer>("iotproperties");
                var mongoProp = propertycol.FindOne(Query.And(Query<IotPropertyMongoDbContainer>.EQ(x => x.EntityPid, query.DeviceId), Query<IotPropertyMongoDbContainer>.EQ(x => x.PropertyPid, query.PropertyId)));
                // Without a property document in iotproperties, only the property id comes back.
                var property = mongoProp != null ? mongoProp.IotProperty : new IotProperty() { Id = query.PropertyId };
                property.Observations = propertyObservations;                
                result.Properties = new List<IotProperty>() {property};
            }
            else
            {
                result.Properties = new List<IotProperty>()
                                    {
                                        new IotProperty()
                                        {
                                            Id = query.PropertyId,
                                            Observations = propertyObservations
                                        }
                                    };
            }
            
            return result;
        }


        /// <summary>
        /// Reads the newest ResultTime for the query's device and property from the collection
        /// passed in, which both callers give as latestobservations. When nothing matches,
        /// FirstOrDefault yields default(DateTime), and wrapping it still gives a nullable whose
        /// HasValue is true, so the caller then filters on that value.
        /// </summary>
        private DateTime? GetLatestResultTime(MongoCollection<IotObservationMongoDbContainer> observations, DeviceQuery query)
        {
            List<IMongoQuery> queryList = new List<IMongoQuery>();
            queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.EntityPid, query.DeviceId));
            queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.PropertyPid, query.PropertyId));
            var newestFirst = observations.Find(new QueryBuilder<IotObservationMongoDbContainer>().And(queryList)).SetSortOrder(SortBy.Descending("ResultTime"));
            return new DateTime?(newestFirst.Select(x => x.ResultTime).Take(1).FirstOrDefault());
        }


        private static void FixForDateFormat(IotEntity result)
        {
            if (result.Properties != null)
            {
                foreach (IotProperty p in result.Properties)
                {
                    if (p.Observations != null)
                    {
                        foreach (IotStateObservation ob in p.Observations)
                        {
                            ob.PhenomenonTime = ob.PhenomenonTime.ToLsTime().ToLsString();
                            ob.ResultTime = ob.ResultTime.ToLsTime().ToLsString();
                        }
                    }
                }
            }
        }



        /// <summary>
        /// The list iot entities.
        /// </summary>
        /// <param name="query">
        /// The device query.
        /// </param>
        /// <returns>
        /// The matching entities.
        /// </returns>
        internal List<IotEntity> ListIotEntity(DeviceQuery query)
        {

            // Each supplied criterion adds a filter to queryList, and the filters are combined
            // with And, so an entity must satisfy the device pattern, the type list and the
            // proximity condition together.
            MongoCollection<IotEntity> iotentities = database.GetCollection<IotEntity>("iotentities");


           
            List<IMongoQuery> queryList = new List<IMongoQuery>();
            if (!string.IsNullOrEmpty(query.DeviceIdLike))
            {
                {
                    // Regex.Escape makes the input match literally. A DeviceIdLike of "a.b" finds
                    // Pids or Names that contain "a.b" anywhere, ignoring case, but not "axb".
                    string deviceIdPattern = Regex.Escape(query.DeviceIdLike);
                    IMongoQuery pidQuery = Query<IotEntity>.Matches(x => x.Pid, new BsonRegularExpression(deviceIdPattern, "i"));
                    IMongoQuery nameQuery = Query<IotEntity>.Matches(x => x.Name, new BsonRegularExpression(deviceIdPattern, "i"));
                    queryList.Add(Query.Or(pidQuery, nameQuery));
                }
            }
            // Each TypeOf entry becomes an escaped, case-insensitive substring match, and the
            // entries are ORed, so an entity passes if any of its type values contains any
            // requested type.
            if (query.TypeOf != null)
            {
                List<IMongoQuery> typeQueries = new List<IMongoQuery>();
                foreach (string typ in query.TypeOf)
                {

                    typeQueries.Add(Query<IotEntity>.Matches(x => x.TypeOf, new BsonRegularExpression(Regex.Escape(typ ?? string.Empty), "i")));
                }

                queryList.Add(Query.Or(typeQueries));
            }

          // If anything in this block throws, for example a Near value with a single token or an
          // unparsable number, the error is printed and the listing runs without a proximity
          // filter.
          if (!string.IsNullOrEmpty(query.Near))            
          {
                string latitudeText = "";
              try{
            // Near is "lat lon [maxDistance]", separated by single spaces. Both '.' and ',' are
            // turned into the current culture's decimal separator so double.Parse reads the value
            // under any culture. Trailing zeros of a decimal and a trailing separator are trimmed
            // first, e.g. "59.3000" becomes "59.3" and "18.0" becomes "18", while "10" stays.
            var near = query.Near.Split(' ')[0];
            latitudeText = (near.IndexOfAny(new[] { '.', ',' }) < 0 ? near : near.TrimEnd('0')).Replace(".",System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(",",System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).TrimEnd('.').TrimEnd(',');

            near = query.Near.Split(' ')[1];
            var longitudeText = (near.IndexOfAny(new[] { '.', ',' }) < 0 ? near : near.TrimEnd('0')).Replace(".",System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(",",System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).TrimEnd('.').TrimEnd(',');
            // This radius applies when Near has no third token. With a GeoJSON point, MongoDB
            // reads $maxDistance in meters, so 20.0 means twenty meters.
            var maxDistance = 20.0;


            
            if (query.Near.Split(' ').Length > 2)
            {
                // TryParse writes 0 into maxDistance when the third token is not a number, so the
                // radius becomes zero rather than staying 20.
                double.TryParse(query.Near.Split(' ')[2], out maxDistance);

            }
            
            var lat = double.Parse(latitudeText);
            var lon = double.Parse(longitudeText);

                // GeoJSON puts longitude before latitude, hence [lon, lat]. $near returns matches
                // by distance, but the OrderBy on Pid below replaces that order.
                string nearQuery = @"{$near: {$geometry: { type: ""Point"" , coordinates: [ " + lon + " , " + lat + @"]  },  $maxDistance: " + maxDistance + ", $minDistance: " + 0 + " }}";
                                           
                    queryList.Add(new QueryDocument("iotEntityPosition", BsonDocument.Parse(nearQuery)));
            }
              catch(Exception ee){
               Console.WriteLine("Near query error: {0}",ee.Message);
              }
            }
            
            if(queryList.Count==0){
                // just to get all
                queryList.Add(Query<IotEntity>.Matches(x => x.Pid, new BsonRegularExpression(".*", "i")));
            }
            // OrderBy, Skip and Take are LINQ over the cursor, so all matches are fetched and
            // sorted by Pid in memory before paging. Take 0 means 500, so Skip 0 with Take 0 gives
            // the first 500 entities by Pid.
            return
                iotentities.Find(new QueryBuilder<IotEntity>().And(queryList))
                    .OrderBy(x=> x.Pid)
                    .Skip(query.Skip).Take(query.Take==0 ? 500 : query.Take)
                    .ToList();
        }

        /// <summary>
        /// The store.
        /// </summary>
        /// <param name="state">
        /// The state.
        /// </param>
        internal void Store(IotEntity state)
        {
            if (state!=null)
            {
                // A state without Pid gets a fresh Guid, so it always becomes a new entity,
                // because no stored document can have that id.
                state.Pid = state.Pid ?? Guid.NewGuid().ToString();
                var col = database.GetCollection<IotEntity>("iotentities");
                IotEntity existingEntity = col.FindOne(Query<IotEntity>.EQ(x => x.Pid, state.Pid));
                // This must run before the merge below. It fills missing property ids, stores the
                // readings, and through MergeProperty leaves every property in state with an empty
                // Observations list, so readings do not go into the entity document.
                MergePropertiesAndObservations(ref state, existingEntity ?? new IotEntity());
                if (existingEntity != null && existingEntity.Properties!=null)
                {
                        state.Properties = state.Properties ?? new List<IotProperty>();
                        // Stored properties absent from the new state are kept. Example: a stored
                        // entity with properties a and b, updated with a state holding b and c,
                        // ends with b, c, a.
                        var addproperties = existingEntity.Properties.Where(p => !state.Properties.Select(x => x.Id).Contains(p.Id)).ToList();
                        if (addproperties != null)
                        {
                            state.Properties.AddRange(addproperties);
                        }
                    var mergeproperties = existingEntity.Properties.Where(p => state.Properties.Select(x => x.Id).Contains(p.Id)).ToList();
                    if (mergeproperties != null)
                    {
                        foreach (var storedProperty in mergeproperties)
                        {
                            // Observations are saved in a separate collection.
                            storedProperty.Observations = new List<IotStateObservation>();
                            var newPropertyInState =
                                state.Properties.Where(x => x.Id != null && x.Id.Equals(storedProperty.Id))
                                    .FirstOrDefault();
                            if (newPropertyInState != null)
                            {
                                // The same property is present in the new state, lets merge..
                                newPropertyInState.Observations = new List<IotStateObservation>();// Clear observations since we have saved them in a separate one..
                                // Blank text fields and null references in the incoming property
                                // fall back to the stored values, so a partial update keeps the
                                // existing metadata.
                                newPropertyInState.DataType = string.IsNullOrEmpty(newPropertyInState.DataType)
                                    ? storedProperty.DataType
                                    : newPropertyInState.DataType;
                                newPropertyInState.Description = string.IsNullOrEmpty(newPropertyInState.Description)
                                    ? storedProperty.Description
                                    : newPropertyInState.Description;
                                newPropertyInState.Name = string.IsNullOrEmpty(newPropertyInState.Name)
                                    ? storedProperty.Name
                                    : newPropertyInState.Name;
                                newPropertyInState.UnitOfMeasure = newPropertyInState.UnitOfMeasure == null
                                    ? storedProperty.UnitOfMeasure
                                    : newPropertyInState.UnitOfMeasure;
                                newPropertyInState.Meta = newPropertyInState.Meta == null
                                    ? storedProperty.Meta
                                    : newPropertyInState.Meta;

                                // TypeOf becomes the union of the incoming and stored types
                                // without duplicates. Example: incoming [x] and stored [x, y] give
                                // [x, x, y] after AddRange, then [x, y] after Distinct.
                                if (newPropertyInState.TypeOf == null)
                                {
                                    newPropertyInState.TypeOf = storedProperty.TypeOf ?? new List<string>();
                                }
                                else
                                {
                                    newPropertyInState.TypeOf.AddRange(storedProperty.TypeOf ?? new List<string>());
                                }
                                newPropertyInState.TypeOf = newPropertyInState.TypeOf.Distinct().ToList();
                            }
                        }
                    }                        
                    
                }
                if(existingEntity!=null){
                    // BsonDocument.Merge with overwrite replaces top-level elements of the stored
                    // document with those of the new state and keeps stored elements the state
                    // lacks. Because the class map omits null members, unset entity fields keep
                    // their stored values. Update.Replace then writes the merged document over the
                    // entity.
                    BsonDocument existingDoc = existingEntity.ToBsonDocument();
                    var doc = existingDoc.Merge(state.ToBsonDocument(),true);
                    col.Update(Query<IotEntity>.EQ(x => x.Pid, state.Pid), Update.Replace(doc));
                }else{
                    // Nothing has this Pid yet, so Save inserts the new entity as it is.
                    col.Save(state);
                }
                // Runs after the write so that its Update.Set targets a document that already
                // exists.
                UpdateGeoInfo(col, state);
            }
        }

        /// <summary>
        /// Takes a "lat lon" text from a location property or a geo:point meta and sets it as a
        /// GeoJSON point in iotEntityPosition, the field used by the spherical index and by the
        /// $near filter in ListIotEntity. Any failure, including a malformed value or missing
        /// properties, is printed, and the stored position is left unchanged.
        /// </summary>
        private void UpdateGeoInfo(MongoCollection<IotEntity> iotentities, IotEntity state)
        {
            try
            {

                // Get Lat Lon position from almanac:location
                string geoPos = null;
                // A property typed almanac:location gives the position through its first
                // observation, or its stored latest one, since the readings have been moved to
                // their own collection by now. A geo:point meta, when present, takes precedence.
                IotProperty locProp = state.Properties.Where(p => p.TypeOf != null && p.TypeOf.Contains("almanac:location")).FirstOrDefault();
                if(locProp!=null){
                     var locObservation = locProp.Observations.FirstOrDefault() ?? GetLastObservation(state.Pid, locProp.Id);
                     geoPos = locObservation != null
                        ? locObservation.Value
                        : null;

                }
                if (state.Metas != null)
                {
                    if (state.Metas.Where(m => "geo:point".Equals(m.property)).Any())
                    {
                        geoPos = state.Metas.Where(m => "geo:point".Equals(m.property)).FirstOrDefault().Value;
                    }
                }


                // The same number handling as the Near filter applies here. Example: "59,3000
                // 18,0600" loses its trailing zeros and gets the current culture's separator, then
                // parses as latitude 59.3 and longitude 18.06.
                if (geoPos != null)
                {
                    var latitudeText = geoPos.Split(' ')[0];
                    latitudeText = (latitudeText.IndexOfAny(new[] { '.', ',' }) < 0 ? latitudeText : latitudeText.TrimEnd('0')).Replace(".",System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(",",System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).TrimEnd('.').TrimEnd(',');

                    var longitudeText = geoPos.Split(' ')[1];
                    longitudeText = (longitudeText.IndexOfAny(new[] { '.', ',' }) < 0 ? longitudeText : longitudeText.TrimEnd('0')).Replace(".",System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(",",System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).TrimEnd('.').TrimEnd(',');

                    var lat = double.Parse(latitudeText);
                    var lon = double.Parse(longitudeText);
                    // GeoJson2DGeographicCoordinates takes longitude first, matching GeoJSON
                    // order. Only iotEntityPosition is set; the rest of the entity document stays
                    // as Store wrote it.
                    iotentities.Update(Query<IotEntity>.EQ(x => x.Pid, state.Pid),
                        Update.Set("iotEntityPosition",
                            new GeoJsonPoint<GeoJson2DGeographicCoordinates>(
                                new GeoJson2DGeographicCoordinates(lon, lat)).ToBsonDocument()));
                }
            }
            catch (Exception ee)
            {
                Console.WriteLine("GeoPoint update failed {0}", ee.Message);
            }
        }

        /// <summary>
        /// Prepares the incoming properties for storage: it fills missing ids, turns each
        /// property's readings into history containers, saves each property container through
        /// MergeProperty, and writes all collected readings in one InsertHistoricalObservations
        /// call at the end. The existing entity is used only to give its id-less properties an id.
        /// </summary>
        private void MergePropertiesAndObservations(ref IotEntity state, IotEntity existingEntity)
        {
            var entityPid = state.Pid;
            // Fix so no null value in any list
            var newProperties = state.Properties ?? new List<IotProperty>();
            var existingProperties = existingEntity.Properties ?? new List<IotProperty>();
            foreach (var existingProperty in existingProperties)
            {
                if(existingProperty.Id==null)
                {
                    // With an id in place, Store can match stored properties against incoming ones
                    // by Id. The change stays in memory until Store writes the merged document.
                    existingProperty.Id = Guid.NewGuid().ToString();
                }
            }

            var observationContainers = new List<IotObservationMongoDbContainer>();
            foreach (var property in newProperties)
            {
                // The Guid is assigned before the readings are converted, so the history
                // containers and the iotproperties container share the same PropertyPid.
                if (string.IsNullOrEmpty(property.Id))
                {
                    property.Id = Guid.NewGuid().ToString();
                }
                if (property.Observations == null)
                    property.Observations = new List<IotStateObservation>();

                if (property.Observations.Count > 0)
                {
                // A reading without ResultTime is stored with ResultTime equal to its
                // PhenomenonTime, so all four fields of the observations key are set.
                observationContainers.AddRange(property.Observations.Select(o => new IotObservationMongoDbContainer()
                                                                          {
                                                                              EntityPid = entityPid,
                    PropertyPid = property.Id,
                                                                              PhenomenonTime = o.PhenomenonTime.ToLsTime(),
                                                                              ResultTime = string.IsNullOrEmpty(o.ResultTime) ? o.PhenomenonTime.ToLsTime() : o.ResultTime.ToLsTime(),
                                                                              Value = o.Value,
                                                                          }).ToList());
                }
                                                  

                // Called only after the readings are copied out, because MergeProperty empties
                // property.Observations.
                MergeProperty(entityPid, property);
            }

            InsertHistoricalObservations(observationContainers);
        }

        /// <summary>
        /// Writes one iotproperties container for the entity and property pair, always with an
        /// empty reading list. An existing container keeps its Id and is replaced by the merge of
        /// its stored document with the new one; otherwise a new container is saved.
        /// </summary>
        private void MergeProperty(string entityPid, IotProperty p)
        {
            var propertycol = database.GetCollection<IotPropertyMongoDbContainer>("iotproperties");
            // This is the same instance the caller holds in state.Properties, so the caller's
            // property also ends up with no readings.
            p.Observations = new List<IotStateObservation>();
            var propertyContainer = new IotPropertyMongoDbContainer(entityPid, p.Id, p);
            var mongoExistingPropertyToUpdate = propertycol.FindOne(Query.And(Query<IotPropertyMongoDbContainer>.EQ(x => x.EntityPid, entityPid), Query<IotPropertyMongoDbContainer>.EQ(x => x.PropertyPid, p.Id)));
            if (mongoExistingPropertyToUpdate != null)
            {
                mongoExistingPropertyToUpdate.IotProperty.Observations = new List<IotStateObservation>();
                propertyContainer.Id = mongoExistingPropertyToUpdate.Id;
                var existingdoc = mongoExistingPropertyToUpdate.ToBsonDocument();
                var newdoc = propertyContainer.ToBsonDocument();
                // Merge works on top-level elements, so the new IotProperty subdocument replaces
                // the stored one as a whole rather than field by field. The update filter uses the
                // same pair as the unique index.
                var doc = existingdoc.Merge(newdoc,true);
                propertycol.Update(Query.And(Query<IotPropertyMongoDbContainer>.EQ(x => x.EntityPid, entityPid), Query<IotPropertyMongoDbContainer>.EQ(x => x.PropertyPid, p.Id)),Update.Replace(doc));

            }
            else
            {
                propertycol.Save(propertyContainer);
            }
        }

        /// <summary>
        /// Writes a batch of readings. First comes one unordered bulk of upserts into observations,
        /// keyed by entity, property, phenomenon time and result time. Then, for each entity and
        /// property pair, the reading with the largest ResultTime is saved to latestobservations.
        /// Errors are logged and printed rather than thrown.
        /// </summary>
        private void InsertHistoricalObservations(List<IotObservationMongoDbContainer> observationContainers)
        {
            if (observationContainers.Count > 0)
            {
                MongoCollection<IotObservationMongoDbContainer> observations = database.GetCollection<IotObservationMongoDbContainer>("observations");
                MongoCollection<IotObservationMongoDbContainer> latestObservations = database.GetCollection<IotObservationMongoDbContainer>("latestobservations");
                try
                {
                    // In an unordered bulk the server applies every operation it can, even if one
                    // of them fails.
                    var bulk = observations.InitializeUnorderedBulkOperation();
                    foreach (IotObservationMongoDbContainer container in observationContainers)
                    {
                        var queryList = new List<IMongoQuery>();
                        queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.EntityPid, container.EntityPid));
                        queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.PropertyPid, container.PropertyPid));
                        queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.PhenomenonTime, container.PhenomenonTime));
                        queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.ResultTime, container.ResultTime));
                        var update = Update<IotObservationMongoDbContainer>.Set(e => e.EntityPid, container.EntityPid).Set(e => e.PropertyPid, container.PropertyPid).Set(e => e.Value, container.Value).Set(e => e.PhenomenonTime, container.PhenomenonTime).Set(e => e.ResultTime, container.ResultTime);
                        // The upsert makes a repeated reading update its existing document.
                        // Example: sending the same entity, property and both times with a new
                        // value overwrites the old Value instead of adding a second document.
                        bulk.Find(new QueryBuilder<IotObservationMongoDbContainer>().And(queryList)).Upsert().UpdateOne(update);
                    }

                    bulk.Execute();

                    // Keep the latest observation per entity and property
                    List<IotObservationMongoDbContainer> latestContainers = observationContainers.GroupBy(x=> new {x.EntityPid,x.PropertyPid}, (k,g) => {
                        // Example: a batch with readings for one pair at result times t1 before t2
                        // saves only the t2 reading. The choice is made within this batch alone.
                        return g.OrderByDescending(e=> e.ResultTime).First(); }).ToList();
                    foreach (var latestContainer in latestContainers)
                    {
                        latestObservations.Save(latestContainer);
                    }
                }
                catch (WriteConcernException e)
                {
                    // When bulk.Execute throws, control lands here and the latestobservations step
                    // is skipped. The error is logged with its nested messages and printed to the
                    // console.
                    Log.Error("InsertHistoricalObservations WriteConcern: " + e.ToRecursiveErrorString());
                    Console.WriteLine("InsertHistoricalObservations WriteConcern"+e.CommandResult + e.Message + e.Source+e.Data);
                }
                catch (Exception e)
                {
                    Log.Error("InsertHistoricalObservations  " + e.ToRecursiveErrorString());
                    Console.WriteLine("InsertHistoricalObservations " + e.Message + e.StackTrace + e.Source + e.Data);
                }
            }
        }

        public void ReplaceLatestObservation(string entityPid, string propertyId,
            IotStateObservation observation)
        {
        }

        /// <summary>
        /// Removes the entity document and everything recorded under its id: property containers,
        /// latest readings and the full history. Each removal is a separate call, so a failure
        /// partway through leaves the later collections untouched.
        /// </summary>
        internal void DeleteIoTEntity(string deviceid, bool isRecursive)
        {
            MongoCollection<IotEntity> iotentities = database.GetCollection<IotEntity>("iotentities");
            iotentities.Remove(Query<IotEntity>.EQ(x=> x.Pid, deviceid));
            MongoCollection<IotPropertyMongoDbContainer> properties = database.GetCollection<IotPropertyMongoDbContainer>("iotproperties");
            properties.Remove(Query<IotPropertyMongoDbContainer>.EQ(x=> x.EntityPid, deviceid));
            MongoCollection<IotObservationMongoDbContainer> latest = database.GetCollection<IotObservationMongoDbContainer>("latestobservations");
            latest.Remove(Query<IotObservationMongoDbContainer>.EQ(x=> x.EntityPid, deviceid));
            MongoCollection<IotObservationMongoDbContainer> observations = database.GetCollection<IotObservationMongoDbContainer>("observations");
            observations.Remove(Query<IotObservationMongoDbContainer>.EQ(x => x.EntityPid, deviceid));
        }

        /// <summary>
        /// Drops one property from the entity document, then removes its container, latest reading
        /// and history by entity and property id. The history removals run even when no entity
        /// exists. The entity is read through GetSingleEntity, so its remaining properties carry
        /// their latest reading when Save writes the document back.
        /// </summary>
        internal void DeleteIoTProperty(string deviceid, string propertyid)
        {
            // Remove matching property
            IotEntity entity = GetSingleEntity(new DeviceQuery().ForEntity(deviceid));
            if (entity != null)
            {
                if(entity.Properties!=null)
                {
                    // Properties are matched with string Equals, so the comparison is exact and
                    // case-sensitive.
                    entity.Properties = entity.Properties.Where(p => !p.Id.Equals(propertyid)).ToList();
                    var iotentities = database.GetCollection<IotEntity>("iotentities");
                    iotentities.Save(entity);
                }
            }
            var iotproperties = database.GetCollection<IotPropertyMongoDbContainer>("iotproperties");
            iotproperties.Remove(Query.And(Query<IotPropertyMongoDbContainer>.EQ(x => x.PropertyPid, propertyid), Query<IotPropertyMongoDbContainer>.EQ(x => x.EntityPid, deviceid)));

            // Remove latest observation..
            var latestobservation = database.GetCollection<IotObservationMongoDbContainer>("latestobservations");
            latestobservation.Remove(Query.And(Query<IotPropertyMongoDbContainer>.EQ(x => x.PropertyPid, propertyid), Query<IotPropertyMongoDbContainer>.EQ(x => x.EntityPid, deviceid)));
            
            // Remove observations..
            var observations = database.GetCollection<IotObservationMongoDbContainer>("observations");
            observations.Remove(Query.And(Query<IotPropertyMongoDbContainer>.EQ(x => x.PropertyPid, propertyid), Query<IotPropertyMongoDbContainer>.EQ(x => x.EntityPid, deviceid)));
        }

        /// <summary>
        /// Stores a prefix-to-namespace mapping only when both values are non-empty; otherwise the
        /// call does nothing.
        /// </summary>
        public void AddPrefixForNamespace(string prefix, string ns)
        {
            if (!string.IsNullOrEmpty(prefix) && !string.IsNullOrEmpty(ns))
            {
                var prefixes = database.GetCollection<PrefixMongoDbContainer>("prefixNamespaces");
                IndexKeysBuilder indexKeys = new IndexKeysBuilder();
                indexKeys.Descending("Prefix");
                indexKeys.Descending("Namespace");
                IndexOptionsBuilder indexOptions = new IndexOptionsBuilder();
                indexOptions.SetSparse(true);
                indexOptions.SetUnique(true);
                // EnsureIndex runs on every call and creates the index only when it is absent.
                prefixes.EnsureIndex(indexKeys, indexOptions);
                MongoInsertOptions options = new MongoInsertOptions();
                options.Flags = InsertFlags.ContinueOnError;
                // A prefix that is already stored fails on the _id key and the error is printed,
                // so the first namespace stored for a prefix wins. Example: adding "ex" for one
                // namespace and then for another keeps the first.
                try
                {
                    prefixes.Insert(new PrefixMongoDbContainer()
                                {
                                    Prefix = prefix,
                                    Namespace = ns,
                                }, options);
                }
                catch (WriteConcernException e)
                {
                    Console.WriteLine(e.CommandResult + e.Message + e.Source+e.Data);
                }

            }
        }

        /// <summary>
        /// Lists every stored mapping from prefix to namespace. The ".*" pattern on Prefix matches
        /// every document, and because Prefix is the _id, the dictionary keys cannot collide.
        /// </summary>
        public Dictionary<string, string> ListPrefixNamespaceMappings()
        {
            var prefixes = database.GetCollection<PrefixMongoDbContainer>("prefixNamespaces");
            var result = prefixes.Find(Query<PrefixMongoDbContainer>.Matches(x=>x.Prefix ,new BsonRegularExpression(".*", "i")));
            return result.ToDictionary(x => x.Prefix, x => x.Namespace);
        }
        /// <summary>
        /// Prints counts and boundary times for diagnosis, then removes history readings whose
        /// PhenomenonTime is strictly before deleteBefore. latestobservations, entities and
        /// property containers are left as they are.
        /// </summary>
        public void DeleteOldObservations(DateTime deleteBefore)
        {
            var col = database.GetCollection<IotObservationMongoDbContainer>("observations");
            Console.WriteLine(col.Count());
            var entities = database.GetCollection<IotEntity>("iotentities");
            Console.WriteLine(entities.Count());

            Console.WriteLine(deleteBefore);
            // These counts use strict LT and GT, so readings exactly at deleteBefore appear in
            // neither count and survive the removal.
            Console.WriteLine(col.Count(Query<IotObservationMongoDbContainer>.LT(t=> t.PhenomenonTime, deleteBefore)));
            Console.WriteLine(col.Find(Query<IotObservationMongoDbContainer>.LT(t => t.PhenomenonTime, deleteBefore)).OrderByDescending(t=> t.PhenomenonTime).Select(t=> t.PhenomenonTime).FirstOrDefault());
            
            
            Console.WriteLine(col.Count(Query<IotObservationMongoDbContainer>.GT(t => t.PhenomenonTime, deleteBefore)));
            Console.WriteLine(col.Find(Query<IotObservationMongoDbContainer>.GT(t => t.PhenomenonTime, deleteBefore)).OrderByDescending(t => t.PhenomenonTime).Select(t => t.PhenomenonTime).FirstOrDefault());
            col.Remove(Query<IotObservationMongoDbContainer>.LT(t=> t.PhenomenonTime, deleteBefore));

            Console.WriteLine("DELETED");
            Console.WriteLine(col.Count());
        }
        /// <summary>
        /// Groups flat readings into IotEntity objects, one per IotEntityId with one property per
        /// IotPropertyId, in first-seen order, then passes them to the entity overload. Example:
        /// readings (e1,p1), (e1,p2), (e1,p1) become entity e1 whose p1 holds two readings and
        /// whose p2 holds one.
        /// </summary>
        internal void StoreObservations(List<IotStateObservation> states)
        {
            List<IotEntity> containers = new List<IotEntity>();

            foreach (IotStateObservation state in states)
            {
                IotEntity container = containers.Where(x => x.Pid.Equals(state.IotEntityId)).FirstOrDefault();
                if (container == null)
                {
                    container = new IotEntity()
                            {
                                Pid = state.IotEntityId,
                                Properties = new List<IotProperty>()
                            };
                    containers.Add(container);
                }

                IotProperty p = container.Properties.Where(x => x.Id.Equals(state.IotPropertyId)).FirstOrDefault();
                if (p == null)
                {
                    p = new IotProperty()
                        {
                            Id = state.IotPropertyId,
                            Observations = new List<IotStateObservation>()
                        };
                    container.Properties.Add(p);
                }
                p.Observations.Add(state);
            }

            StoreObservations(containers);
        }

        /// <summary>
        /// Writes the readings to the history and latest collections first, then brings entity
        /// documents and containers up to date. Unknown entities are inserted with their
        /// properties. For known entities, new properties are added, and existing ones get a newer
        /// embedded reading when one qualifies.
        /// </summary>
        internal void StoreObservations(List<IotEntity> states)
        {
            // Flattens entities, properties and readings into history containers; as in
            // MergePropertiesAndObservations, a missing ResultTime defaults to the PhenomenonTime.
            List<IotObservationMongoDbContainer> observationContainers =
                states.SelectMany(e => e.Properties, (e, p) => new {EntityId = e.Pid, p.Id, p.Observations}).
                    SelectMany(p => p.Observations, (x, y) => new {x, y}).
                    Select(p => new IotObservationMongoDbContainer()
                                {
                                    EntityPid = p.x.EntityId,
                                    PropertyPid = p.x.Id,
                                    PhenomenonTime = p.y.PhenomenonTime.ToLsTime(),
                                    ResultTime = string.IsNullOrEmpty(p.y.ResultTime) ? p.y.PhenomenonTime.ToLsTime() : p.y.ResultTime.ToLsTime(),

                                    Value = p.y.Value,
                                }).ToList();
            InsertHistoricalObservations(observationContainers);
            
            MongoCollection<IotEntity> iotentities = database.GetCollection<IotEntity>("iotentities");
            MongoCollection<IotPropertyMongoDbContainer> iotproperties = database.GetCollection<IotPropertyMongoDbContainer>("iotproperties");
            foreach (IotEntity entity in states)
            {
                IotEntity existingEntity = iotentities.FindOne(Query<IotEntity>.EQ(x => x.Pid, entity.Pid));
                if (existingEntity != null)
                {
                    foreach (IotProperty p in entity.Properties)
                    {
                        List<IMongoQuery> queryList = new List<IMongoQuery>();

                        queryList.Add(Query<IotPropertyMongoDbContainer>.EQ(x => x.EntityPid, entity.Pid));
                        queryList.Add(Query<IotPropertyMongoDbContainer>.EQ(x => x.PropertyPid, p.Id));

                        var existingProperty =
                            iotproperties.FindOne(
                            (new QueryBuilder<IotPropertyMongoDbContainer>().And(queryList)));
                        // A property new to a known entity gets its own container and is appended
                        // to the stored entity with its readings embedded.
                        if (existingProperty == null)
                        {
                            iotproperties.Insert(new IotPropertyMongoDbContainer(entity.Pid, p.Id, p));
                            existingEntity.Properties.Add(p);
                        }
                        else
                        {
                            // The container's first reading is replaced only when the batch's
                            // latest reading with a phenomenon time before the current UTC time is
                            // later than it. When the container holds no reading, nothing is
                            // replaced.
                            var storedObservation = existingProperty.IotProperty.Observations.FirstOrDefault();
                            var latestObservation =
                                p.Observations.Where(o1 => o1.PhenomenonTime.ToLsTime() < DateTime.UtcNow).
                                    OrderByDescending(o1 => o1.PhenomenonTime).FirstOrDefault();
                            if (latestObservation != null && storedObservation!=null && latestObservation.PhenomenonTime.ToLsTime() > storedObservation.PhenomenonTime.ToLsTime())
                            {
                                existingProperty.IotProperty.Observations = new List<IotStateObservation>() { latestObservation };
                                iotproperties.Save(existingProperty);
                                var entityProperty = existingEntity.Properties.Where(px => px.Id.Equals(p.Id)).FirstOrDefault();
                                entityProperty.Observations = new List<IotStateObservation>() { latestObservation };
                            }
                        }
                    }
                    // The entity document is saved even when none of its properties changed.
                    iotentities.Save(existingEntity);
                }
                else
                {
                    // A first-time entity is inserted with its readings embedded, and each of its
                    // properties also gets its own container.
                    iotentities.Insert(entity);

                    if (entity.Properties != null)
                    {
                        foreach (IotProperty p in entity.Properties)
                        {
                            iotproperties.Insert(new IotPropertyMongoDbContainer(entity.Pid, p.Id, p));
                        }
                    }
                }
            }
        }

        private IotStateObservation GetLastHistoricalObservation(string pid, string id)
        {
            MongoCollection<IotObservationMongoDbContainer> col = database.GetCollection<IotObservationMongoDbContainer>("observations");
            var queryList = new List<IMongoQuery>();

            queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.EntityPid, pid));
            queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.PropertyPid, id));

            var query = new QueryBuilder<IotObservationMongoDbContainer>().And(queryList);
        
            var queryResult =
                    col.Find(
                        query).SetSortOrder(SortBy.Descending("PhenomenonTime").Descending("ResultTime"));

            var obs = queryResult.Select(o => new IotStateObservation()
                                         {
                                             Value = o.Value,
                                             PhenomenonTime = o.PhenomenonTime.ToLsString(),
                                             ResultTime = o.ResultTime.ToLsString(),
                                         });
            return obs.Take(1).FirstOrDefault();
        }

        /// <summary>
        /// The get last observation.
        /// </summary>
        /// <param name="pid">
        /// The pid.
        /// </param>
        /// <param name="id">
        /// The id.
        /// </param>
        /// <returns>
        /// The <see cref="IotStateObservation"/>.
        /// </returns>
        private IotStateObservation GetLastObservation(string pid, string id)
        {
            // Sorts the pair's entries in latestobservations by ResultTime, so the newest one wins
            // when several documents exist. Returns null when there is none, for example after
            // LatestDrop.
            MongoCollection<IotObservationMongoDbContainer> col = database.GetCollection<IotObservationMongoDbContainer>("latestobservations");

            
            var queryList = new List<IMongoQuery>();

            queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.EntityPid, pid));
            queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.PropertyPid, id));

            var observation =
                col.Find(
                    (new QueryBuilder<IotObservationMongoDbContainer>().And(queryList))).
                    OrderByDescending(x => x.ResultTime).FirstOrDefault();
            if (observation != null)
            {
                return new IotStateObservation()
                       {
                        
                           PhenomenonTime = observation.PhenomenonTime.ToLsString(),
                           ResultTime = observation.ResultTime.ToLsString(),
                        Value = observation.Value,
                       };
            }
            return null;
    }

        /// <summary>
        /// Drops the latestobservations collection. Until new readings are stored,
        /// GetLastObservation and GetCurrentObservation find nothing.
        /// </summary>
        internal void LatestDrop()
        {
            var col = database.GetCollection<IotObservationMongoDbContainer>("latestobservations");
            col.Drop();
        }

        /// <summary>
        /// The entities with their observations that match the query: device and property by id or
        /// by a case-insensitive pattern, phenomenon time within (After, Before), the result and
        /// phenomenon time when given, paged by Skip and Take in phenomenon time order.
        /// </summary>
        internal List<IotEntity> QueryObservations(IoTStateObservationsQuery query)
        {
            var observations = database.GetCollection<IotObservationMongoDbContainer>("observations");
            var queryList = new List<IMongoQuery>();
            // DeviceId and DeviceLike can both apply. Unlike in ListIotEntity, the Like values are
            // used as regular expressions just as given, so "." matches any character.
            if (!string.IsNullOrEmpty(query.DeviceId))
                queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.EntityPid, query.DeviceId));
            if (!string.IsNullOrEmpty(query.DeviceLike))
                queryList.Add(Query<IotObservationMongoDbContainer>.Matches(x => x.EntityPid, new BsonRegularExpression(query.DeviceLike, "i")));
            if (!string.IsNullOrEmpty(query.PropertyId))
                queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.PropertyPid, query.PropertyId));
            if (!string.IsNullOrEmpty(query.PropertyLike))
                queryList.Add(Query<IotObservationMongoDbContainer>.Matches(x => x.PropertyPid, new BsonRegularExpression(query.PropertyLike, "i")));
            // Strict bounds, as in GetSpecifiedProperty, so a reading exactly at After or Before
            // is excluded.
            queryList.Add(Query<IotObservationMongoDbContainer>.GT(x => x.PhenomenonTime, query.After));
            queryList.Add(Query<IotObservationMongoDbContainer>.LT(x => x.PhenomenonTime, query.Before));

            DateTime? resultTime = query.ResultTime;
            if (query.UseLatestResultTime)
            {
                var latest = database.GetCollection<IotObservationMongoDbContainer>("latestobservations");
                // The latest result time is looked up by the exact DeviceId and PropertyId, even
                // when only the Like filters were supplied.
                resultTime = GetLatestResultTime(latest, new DeviceQuery { DeviceId = query.DeviceId, PropertyId = query.PropertyId });
            }
            if (resultTime.HasValue)
                queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.ResultTime, resultTime.Value));
            if (query.PhenomenonTime.HasValue)
                queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.PhenomenonTime, query.PhenomenonTime.Value));

            // The server sorts by phenomenon time only; Skip and Take then page the readings
            // themselves, with Take 0 meaning 500. One entity's readings can therefore be split
            // across pages.
            var found = observations.Find(new QueryBuilder<IotObservationMongoDbContainer>().And(queryList))
                .SetSortOrder(query.OrderByAscending ? SortBy.Ascending("PhenomenonTime") : SortBy.Descending("PhenomenonTime"))
                .Skip(query.Skip).Take(query.Take == 0 ? 500 : query.Take);

            // Readings are grouped by entity, then by property, and the groups appear in the order
            // of their first reading in the sorted page.
            return found.GroupBy(o => o.EntityPid).Select(e => new IotEntity
            {
                Pid = e.Key,
                Properties = e.GroupBy(o => o.PropertyPid).Select(p => new IotProperty
                {
                    Id = p.Key,
                    Observations = p.Select(o => new IotStateObservation
                    {
                        IotEntityId = o.EntityPid,
                        IotPropertyId = o.PropertyPid,
                        Value = o.Value,
                        PhenomenonTime = o.PhenomenonTime.ToLsString(),
                        ResultTime = o.ResultTime.ToLsString()
                    }).ToList()
                }).ToList()
            }).ToList();
        }

        /// <summary>
        /// Returns the latest reading stored for the query's DataStreamId, matched against
        /// PropertyPid alone, or null when nothing matches. If several entities share that property
        /// id, FindOne returns whichever match the server yields first.
        /// </summary>
        internal IotStateObservation  GetCurrentObservation(DeviceQuery query)
        {
            var colLatest = database.GetCollection<IotObservationMongoDbContainer>("latestobservations");
            var queryList = new List<IMongoQuery>();

            queryList.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.PropertyPid, query.DataStreamId));
            var latestObservation =
                colLatest.FindOne(
                    (new QueryBuilder<IotObservationMongoDbContainer>().And(queryList)));

            if (latestObservation != null)
                return new IotStateObservation()
                       {
                           PhenomenonTime = latestObservation.PhenomenonTime.ToLsString(),
                           ResultTime = latestObservation.ResultTime.ToLsString(),
                           Value = latestObservation.Value
                       };

            return null;
        }
    }
}

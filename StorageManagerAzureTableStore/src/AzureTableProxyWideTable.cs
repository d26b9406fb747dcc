/*
 * Stores IoT state observations in Azure Table storage and reads them back. Writing groups
 * observations by data stream and packs each stream's values into "wide" rows, one or more per
 * hour, keyed by reverse ticks so that newer hours sort first. It also upserts the newest value
 * into a latest-value table and registers the stream. The write path carries one open row by
 * reference through StoreInWideTableRow, which writes it via StoreWideTableRow when the hour
 * changes or the row fills, and the caller writes the last one. Readers rebuild observations from
 * each row's BaseTime plus the tick offset in each column name, or map latest-value and
 * observation rows directly.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using IoT;
using System.Dynamic;

namespace StorageManagerAzureTableStore
{
    public class AzureTableProxyWideTable
    {
        /// <summary>
        /// Only the table client is built here from the StorageConnectionString app setting; each
        /// table is resolved and created on first use by its getter.
        /// </summary>
        public AzureTableProxyWideTable()
        {
            // Retrieve storage account from connection-string
            CloudStorageAccount storageAccount = CloudStorageAccount.Parse(
                    ConfigurationManager.AppSettings["StorageConnectionString"]);

            // Create the table client
            this.tableClient = storageAccount.CreateCloudTableClient();
        }

        /// <summary>
        /// The four table fields below stay null until their getter first runs, then hold that
        /// reference for the life of the instance.
        /// </summary>
        CloudTableClient tableClient;
        CloudTable observationsTable;
        CloudTable wideObservationsTable;
        CloudTable currentTable;
        CloudTable datastreamTable;

        /// <summary>
        /// Creates the table in storage if absent on the first call only; later calls reuse the
        /// cached reference without another create request.
        /// </summary>
        private CloudTable GetObservationTable()
        {
            if (this.observationsTable == null)
            {
                this.observationsTable = tableClient.GetTableReference("iotobservationstime");
                this.observationsTable.CreateIfNotExists();
            }
            return this.observationsTable;
        }

        private CloudTable GetWideObservationTable()
        {
            if (this.wideObservationsTable == null)
            {
                this.wideObservationsTable = tableClient.GetTableReference("iotwideobservationstime");
                this.wideObservationsTable.CreateIfNotExists();
            }
            return this.wideObservationsTable;
        }

        /// <summary>
        /// Unlike the other getters, the table name is built from the stream id and nothing is
        /// cached, so every call issues CreateIfNotExists.
        /// </summary>
        private CloudTable GetObservationTable(string datastreamId)
        {
            var observationsTable = tableClient.GetTableReference("iotobservationstimeX" + datastreamId);
            observationsTable.CreateIfNotExists();
            return observationsTable;
        }

        private CloudTable GetCurrentTable()
        {
            if (this.currentTable == null)
            {
                this.currentTable = tableClient.GetTableReference("iotlatestobservations");
                this.currentTable.CreateIfNotExists();
            }
            return this.currentTable;
        }

        private CloudTable GetDataStreamTable()
        {
            if (this.datastreamTable == null)
            {
                this.datastreamTable = tableClient.GetTableReference("iotdatastream");
                this.datastreamTable.CreateIfNotExists();
            }
            return this.datastreamTable;
        }

        public void StoreObservations(string dataStreamId, string entityPid, string propertyPid, List<IotStateObservation> observationsTotal)
        {
            const int bulkSize = 250; //seems to be the maximum
            if (observationsTotal.Count == 0) return;

            // Read before any write, so the comparison further down uses the latest time stored
            // before this call.
            var currentObservationTime = this.GetCurrentObservationTime(dataStreamId);
            // Ascending order fills wide rows hour by hour; the first observation in a new hour
            // closes the previous row.
            observationsTotal = observationsTotal.OrderBy(s => s.PhenomenonTime).ToList();

            var table = GetWideObservationTable();

            // Null means no row is open yet; StoreInWideTableRow loads or creates one on the first
            // observation and swaps it as hours change.
            DynamicTableEntity latestWideTableRow = null;

            // Slicing into groups of 250 does not batch storage writes: each observation still
            // goes to StoreInWideTableRow one at a time, sharing the same open row.
            for (int observationsIndex = 0; observationsIndex < observationsTotal.Count; observationsIndex += bulkSize)
            {
                List<IotStateObservation> observations = observationsTotal.Skip(observationsIndex).Take(bulkSize).ToList();

                for (int bulkIndex = 0; bulkIndex < observations.Count; bulkIndex++)
                {
                    var obs = observations[bulkIndex];
                    StoreInWideTableRow(dataStreamId, obs.PhenomenonTime, obs.Value, ref latestWideTableRow);
                }
            }

            // Rows are written inside StoreWideTableRow only when the hour changes or a row is
            // full. The row still held after the loop is written here, with its aggregates.
            StoreWideTableRow(dataStreamId, latestWideTableRow);

            // The list is non-empty and already sorted ascending, so this yields its last element
            // and is never null.
            var latestObservation = observationsTotal.OrderByDescending(o => o.PhenomenonTime).FirstOrDefault();

            var currentTable = GetCurrentTable();
            var batch = new TableBatchOperation();
            // Example: a stored time of 10:05 and a newest incoming 10:20 replace the latest-value
            // row, while an incoming 10:00 leaves it unchanged. With no stored row the time is
            // DateTime.MinValue, so the first write always happens.
            if (latestObservation.PhenomenonTime.ToLsTime() > currentObservationTime)
            {
                var obs = new DynamicTableEntity();

                obs.ETag = "*";
                // Both keys are the stream id, so each stream has exactly one latest-value row.
                obs.PartitionKey = dataStreamId;
                obs.RowKey = dataStreamId;
                obs["EntityId"] = new EntityProperty(entityPid);
                obs["PropertyId"] = new EntityProperty(propertyPid);
                obs["Value"] = new EntityProperty(latestObservation.Value);
                obs["PhenomenonTime"] = new EntityProperty(latestObservation.PhenomenonTime.ToLsTime());
                obs["ResultTime"] = new EntityProperty(latestObservation.ResultTime.ToLsTime());
                if (latestObservation.KeyValues != null && latestObservation.KeyValues.Count > 0)
                {
                    foreach (var kvp in latestObservation.KeyValues)
                    {
                        // Each pair becomes its own column with the five-character _KVP_ prefix,
                        // which the list methods strip on read.
                        obs["_KVP_" + kvp.Key] = new EntityProperty(kvp.Value);
                    }
                }

                // InsertOrReplace overwrites the whole stored entity, so _KVP_ columns of an older
                // observation that the new one lacks are dropped.
                batch.InsertOrReplace(obs);
                currentTable.ExecuteBatch(batch);
            }
        }

        /// <summary>
        /// Adds one observation to the open row, closing and starting rows as needed; the caller
        /// must write the row still open after its last call.
        /// </summary>
        private void StoreInWideTableRow(string dataStreamId, string phenomenonTime, string theValue, ref DynamicTableEntity latestWideTableRow)
        {
            // Example: 10:17 rounds to 10:00, and the key is DateTime.MaxValue.Ticks minus the
            // ticks of 10:00; later hours give smaller numbers.
            var currentObservationBaseTimeReverseTicks = GetBaseTimeReverseTicks(phenomenonTime.ToLsTime());
            var currentObservationBaseTimeReverseTicksString = currentObservationBaseTimeReverseTicks.ToString();

            // Runs only for the first observation of a call: it reopens a stored row for this
            // hour, if any, so new values append to it instead of starting another row.
            if (latestWideTableRow == null)
            {
                latestWideTableRow = GetLastWideTableRowForBaseTime(dataStreamId, currentObservationBaseTimeReverseTicksString); 

                if (latestWideTableRow == null)
                {
                    // generate new row
                    GenerateNewWideTableRow(dataStreamId, ref latestWideTableRow, currentObservationBaseTimeReverseTicks, currentObservationBaseTimeReverseTicksString);
                }
            }

            // Row keys are "<hour reverse ticks>_<creation reverse ticks>"; the underscore keeps
            // one number from matching as the prefix of a longer one. A mismatch means the
            // observation lies in another hour, so the open row is written and a new one begun.
            if (!latestWideTableRow.RowKey.StartsWith(currentObservationBaseTimeReverseTicksString + "_"))
            {
                // too early!
                StoreWideTableRow(dataStreamId, latestWideTableRow);
                GenerateNewWideTableRow(dataStreamId, ref latestWideTableRow, currentObservationBaseTimeReverseTicks, currentObservationBaseTimeReverseTicksString); // generate new row
            }

            // A row holds BaseTime plus up to 250 "O" columns (fewer once Aggregates is set),
            // keeping it with its Aggregates within the table service's limit of 252 properties
            // per entity. With BaseTime and 250 values, the count is 251 and the next value starts
            // a new row for the same hour.
            if (latestWideTableRow.Properties.Count > 250)
            {
                // too full
                StoreWideTableRow(dataStreamId, latestWideTableRow);
                GenerateNewWideTableRow(dataStreamId, ref latestWideTableRow, currentObservationBaseTimeReverseTicks, currentObservationBaseTimeReverseTicksString); // generate new row
            }

            // store observation in latestWideTableRow at position (phenomenonTime - basetime)
            var actualBaseTime = (DateTime)latestWideTableRow["BaseTime"].DateTime;
            // Example: with BaseTime 10:00 and an observation at 10:15:30, the offset is
            // 9,300,000,000 ticks, giving column O9300000000. Two observations at the same instant
            // share a column, and the later value replaces the earlier.
            var offsetTicks = phenomenonTime.ToLsTime().Subtract(actualBaseTime).Ticks;
            latestWideTableRow["O" + offsetTicks.ToString()] = new EntityProperty(theValue);

            // BaseTime must equal the start of the observation's hour, and the offset must not
            // pass one hour; either failure throws and ends the whole StoreObservations call.
            if (actualBaseTime != GetTimeFromReverseTicks(currentObservationBaseTimeReverseTicks))
            { throw new Exception("Wrong BaseTime! is " + actualBaseTime + ", currentObs is " + GetTimeFromReverseTicks(currentObservationBaseTimeReverseTicks) + " phenomenontime is " + phenomenonTime); }
            if (actualBaseTime.AddTicks(offsetTicks) > actualBaseTime.AddHours(1))
            { throw new Exception("Wrong offset! basetime is " + actualBaseTime + ", currentObs is " + actualBaseTime.AddTicks(offsetTicks) + " phenomenontime is " + phenomenonTime); }
            
        }

        /// <summary>
        /// Builds the row in memory only; it reaches storage later through StoreWideTableRow.
        /// BaseTime is rebuilt from the reverse ticks, so it is the start of the hour.
        /// </summary>
        private void GenerateNewWideTableRow(string dataStreamId, ref DynamicTableEntity latestWideTableRow, long baseTimeForCurrentObservation, string startOfRowKeyForCurrentObservation)
        {
            var rowkey = GenerateNewWideTableRowKey(startOfRowKeyForCurrentObservation);
            latestWideTableRow = new DynamicTableEntity()
            {
                ETag = "*",
                PartitionKey = dataStreamId,
                RowKey = rowkey 
            };
            latestWideTableRow["BaseTime"] = new EntityProperty(GetTimeFromReverseTicks(baseTimeForCurrentObservation));
        }

        /// <summary>
        /// A reopened row is written back whole with its old and new columns, and Aggregates is
        /// recomputed over all its O columns on every write.
        /// </summary>
        private void StoreWideTableRow(string dataStreamId, DynamicTableEntity latestWideTableRow)
        {
            var aggregatesTable = GetWideObservationTable();

            // Calculate aggregation - min, max, sum is stored for each row
            var observationColumns = latestWideTableRow.Properties.Where(p => p.Key.StartsWith("O"));
            double firstValue = 0;
            // A row with no O columns is still written, without Aggregates.
            if (observationColumns.Count() > 0)
            {
                // Only the first O column is test-parsed; Max, Min and Sum then parse every O
                // column with double.Parse. Example: values 2, 5 and 3 give "max:5;min:2;sum:10".
                if (double.TryParse(observationColumns.FirstOrDefault().Value.StringValue, out firstValue))
                {
                    latestWideTableRow["Aggregates"] = new EntityProperty(
                        "max:" + observationColumns.Max(o => double.Parse(o.Value.StringValue)) +
                       ";min:" + observationColumns.Min(o => double.Parse(o.Value.StringValue)) +
                       ";sum:" + observationColumns.Sum(o => double.Parse(o.Value.StringValue)));
                }
            }
            aggregatesTable.Execute(TableOperation.InsertOrReplace(latestWideTableRow));
        }

        private string GenerateNewWideTableRowKey(string startOfRowKey)
        {
            // The suffix is the reverse ticks of the current UTC clock, so among rows of one hour
            // the most recently created one has the smallest key.
            var rowkey = startOfRowKey + "_" + GetReverseTicks(DateTime.UtcNow);
            return rowkey;
        }

        private DynamicTableEntity GetLastWideTableRowForBaseTime(string dataStreamId, string startOfRowKey)
        {
            var wideTable = GetWideObservationTable();
            // The bound of the prefix plus many nines takes in this hour's rows and those of later
            // hours, whose keys are smaller. All matching rows are fetched and sorted in memory;
            // the first is the newest row, and if it belongs to a later hour, the caller's prefix
            // check closes it and starts a fresh one.
            var query = new TableQuery().Where(
                TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", "eq", dataStreamId),
                    "and",
                    TableQuery.GenerateFilterCondition("RowKey", "lt", startOfRowKey + "_99999999999999999999999999")
                    )
                );

            var result = wideTable.ExecuteQuery(query);

            return result.OrderBy(x => x.RowKey).FirstOrDefault();
        }

        private long GetBaseTimeReverseTicks(DateTime dateTime)
        {
            // Gives the reverse-tick value of the hour, used as the RowKey prefix.
            var baseTime = RoundDownToBaseTime(dateTime);
            return GetReverseTicks(baseTime);
        }

        private static DateTime RoundDownToBaseTime(DateTime dateTime)
        {
            // Drops minutes, seconds and fractions and labels the result UTC without converting
            // it: 10:47:12.5 becomes 10:00:00.
            var baseTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, 0, 0, DateTimeKind.Utc);
            return baseTime;
        }

        private long GetReverseTicks(DateTime time)
        {
            // Counts ticks from the time up to DateTime.MaxValue, so the value shrinks as time
            // advances and ascending RowKey order lists newer times first. The input's Kind plays
            // no part.
            var ticksBetween = DateTime.MaxValue.Subtract(time).Ticks;
            return ticksBetween;
        }

        private DateTime GetTimeFromReverseTicks(long reverseTicks)
        {
            // Inverse of GetReverseTicks, returning a time labelled UTC.
            return new DateTime(DateTime.MaxValue.Ticks - reverseTicks, DateTimeKind.Utc);
        }

        private string GetLatestWideTableRowKey(string dataStreamId)
        {
            // The metadata row holds the key in its latestWideTableRowKey column; without that row
            // the result is an empty string.
            var latestWideTableData = GetWideTableData(dataStreamId);
            if (latestWideTableData == null)
            {
                return string.Empty;
            }
            return latestWideTableData["latestWideTableRowKey"].StringValue;
        }

        private DateTime GetCurrentObservationTime(string dataStreamId)
        {
            // Returns the PhenomenonTime of the stream's latest-value row, or DateTime.MinValue
            // when the row or its time is absent, so any incoming observation counts as newer.
            var currentObservationsTable = GetCurrentTable();
            var query = new TableQuery().Where(
                                TableQuery.CombineFilters(
                                    TableQuery.GenerateFilterCondition("PartitionKey", "eq", dataStreamId),
                                    "and",
                                    TableQuery.GenerateFilterCondition("RowKey", "eq", dataStreamId)
                                )
                            );
            var queryResults = currentObservationsTable.ExecuteQuery(query);
            if (queryResults.Count() > 0)
            {
                var current = queryResults.FirstOrDefault();
                if (current != null)
                {
                    if (current.Properties.Keys.Contains("PhenomenonTime"))
                    {
                        if (current.Properties["PhenomenonTime"].DateTime != null)
                        {
                            return current.Properties["PhenomenonTime"].DateTime.Value;
                        }
                    }
                }
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Retrieve observations for a query
        /// Only entity, property and time is supported (no ontology)
        /// </summary>
        public List<IotEntity> ListEntityObservations(DeviceQuery query)
        {
            // Uses the same filter builder as the latest-value table, so the filter targets
            // EntityId, PropertyId or the key columns. Rows are grouped by EntityId and then by
            // PropertyId, giving one IotEntity per entity and one IotProperty per property.
            var tableName = GetObservationTable();
            var tableQuery = GenerateCurrentTableQuery(query);
            var results = tableName.ExecuteQuery(tableQuery);
            // Each row must hold EntityId, PropertyId, Value, PhenomenonTime and ResultTime.
            // IotPropertyId is taken from the PartitionKey, and KeyValues from the _KVP_ columns
            // with the prefix removed.
            var listOfEntities = results
                .GroupBy(a => a["EntityId"].StringValue)
                .Select(aG => new IotEntity
                {
                    Pid = aG.Key,
                    Properties = aG.GroupBy(b => b["PropertyId"].StringValue).Select(bG => new IotProperty
                    {
                        Id = bG.Key,
                        Observations = bG.Select(ao => new IotStateObservation
                        {
                            Value = ao["Value"].StringValue,
                            PhenomenonTime = ao["PhenomenonTime"].DateTime.Value.ToLsString(),
                            ResultTime = ao["ResultTime"].DateTime.Value.ToLsString(),
                            IotEntityId = ao["EntityId"].StringValue,
                            IotPropertyId = ao.PartitionKey,
                            KeyValues = ao.Properties.Where(kvp => kvp.Key.StartsWith("_KVP_")).Select(k => new IotKeyedValue(k.Key.Substring(5, k.Key.Length - 5), k.Value.StringValue)).ToList()
                        }).ToList(),
                    }).ToList(),
                }).ToList();
            return listOfEntities;
        }

        /// <summary>
        /// takes into account propertyId and dataStreamId
        /// </summary>
        private static TableQuery<DynamicTableEntity> GenerateCurrentTableQuery(DeviceQuery query)
        {
            // Each non-empty criterion below replaces the filter built so far instead of joining
            // it, so only one applies, with priority DataStreamId, then PropertyId, DeviceId and
            // DeviceIdLike.
            string filterString = string.Empty;
            if (!string.IsNullOrEmpty(query.DeviceIdLike))
            {
                // Prefix match as a range: raising the last character gives an exclusive upper
                // bound, so "abc" selects EntityId from "abc" up to but excluding "abd", which is
                // every value starting with "abc".
                char lastChar = query.DeviceIdLike[query.DeviceIdLike.Length - 1];
                var topGuidString = System.Convert.ToString(query.DeviceIdLike.Substring(0, query.DeviceIdLike.Length - 1) + (char)(lastChar + 1));
                filterString = TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("EntityId", QueryComparisons.GreaterThanOrEqual, query.DeviceIdLike),
                TableOperators.And,
                    TableQuery.GenerateFilterCondition("EntityId", QueryComparisons.LessThan, topGuidString));
            }
            if (!string.IsNullOrEmpty(query.DeviceId))
            {
                filterString = TableQuery.GenerateFilterCondition("EntityId", QueryComparisons.Equal, query.DeviceId);
            }
            if (!string.IsNullOrEmpty(query.PropertyId))
            {
                filterString = TableQuery.GenerateFilterCondition("PropertyId", QueryComparisons.Equal, query.PropertyId);
            }
            if (!string.IsNullOrEmpty(query.DataStreamId))
            {
                // Matches the single row whose PartitionKey and RowKey both equal the stream id,
                // the layout of the latest-value table.
                filterString = TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, query.DataStreamId),
                    TableOperators.And,
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, query.DataStreamId)
                    );
            }
            var tableQuery = new TableQuery<DynamicTableEntity>().Where(filterString);
            // A Take of zero means no limit.
            if (query.Take != 0)
            {
                tableQuery = tableQuery.Take(query.Take);
            }
            return tableQuery;
        }

        /// <summary>
        /// takes into account propertyId and dataStreamId
        /// </summary>
        internal List<IotStateObservation> ListCurrentObservations(DeviceQuery query)
        {
            // EntityId is optional on these rows, unlike in ListEntityObservations.
            var dataTable = GetCurrentTable();
            var tableQuery = GenerateCurrentTableQuery(query);
            var results = dataTable.ExecuteQuery(tableQuery);

            // process results into IotStateObservation list
            var stateObservations = results.Select(ao =>
                new IotStateObservation
                {
                    Value = ao["Value"].StringValue,
                    PhenomenonTime = ao["PhenomenonTime"].DateTime.Value.ToLsString(),
                    ResultTime = ao["ResultTime"].DateTime.Value.ToLsString(),
                    IotEntityId = ao.Properties.Keys.Contains("EntityId") ? ao["EntityId"].StringValue : null,
                    IotPropertyId = ao.PartitionKey,
                    KeyValues = ao.Properties.Where(kvp => kvp.Key.StartsWith("_KVP_")).Select(k => new IotKeyedValue(k.Key.Substring(5, k.Key.Length - 5), k.Value.StringValue)).ToList()
                });


            // Sorting compares the strings produced by ToLsString, not DateTime values.
            if (query.OrderByAscending)
            {
                stateObservations = stateObservations.OrderBy(x => x.PhenomenonTime);
            }
            else
            {
                stateObservations = stateObservations.OrderByDescending(x => x.PhenomenonTime);
            }
            return stateObservations.ToList();
        }

        internal void StoreObservations(List<IotStateObservation> observations)
        {
            // The stream is the property id or, when that is empty, the entity id; entity and
            // property ids are part of the key too. Example: entity e1 with property p1 goes to
            // stream p1, while e1 with no property goes to stream e1.
            var groupedObservations = observations.GroupBy(o => new { DS = (string.IsNullOrEmpty(o.IotPropertyId) ? o.IotEntityId : o.IotPropertyId), E = o.IotEntityId, P = o.IotPropertyId });
            foreach (var groupedObservation in groupedObservations)
            {
                StoreObservations(groupedObservation.Key.DS, groupedObservation.Key.E, groupedObservation.Key.P, groupedObservation.ToList());
                // Each group's stream is registered after its observations are stored.
                StoreDataStream(groupedObservation.Key.DS);
            }
        }

        internal void StoreDataStream(string dataStreamId)
        {
            // The registry row has only keys; InsertOrReplace means repeated calls leave a single
            // row per stream.
            var dataStreamTable = GetDataStreamTable();
            dynamic dataStream = new DynamicTableEntity();
            dataStream.ETag = "*";
            dataStream.PartitionKey = dataStreamId;
            dataStream.RowKey = dataStreamId;
            var tableOperation = TableOperation.InsertOrReplace(dataStream);
            dataStreamTable.Execute(tableOperation);
        }

        /// <summary>
        /// get dynamicTableEntity of type DataStream
        /// </summary>
        internal DynamicTableEntity GetDataStream(string dataStreamId)
        {
            // Returns the stream's registry row, or null when it was never registered.
            var dataStreamTable = GetDataStreamTable();
            var query = new TableQuery().Where(
                                TableQuery.CombineFilters(
                                    TableQuery.GenerateFilterCondition("PartitionKey", "eq", dataStreamId),
                                    "and",
                                    TableQuery.GenerateFilterCondition("RowKey", "eq", dataStreamId)
                                )
                            );
            var queryResults = dataStreamTable.ExecuteQuery(query);
            return queryResults.FirstOrDefault();
        }

        /// <summary>
        /// get dynamicTableEntity of type WideTableData
        /// </summary>
        internal DynamicTableEntity GetWideTableData(string dataStreamId)
        {
            // Metadata rows sit in the wide table under partition "META" plus the stream id, apart
            // from the stream's data partition; the result is null when absent.
            var wideObservationTable = GetWideObservationTable();
            var query = new TableQuery().Where(
                                TableQuery.CombineFilters(
                                    TableQuery.GenerateFilterCondition("PartitionKey", "eq", "META" + dataStreamId),
                                    "and",
                                    TableQuery.GenerateFilterCondition("RowKey", "eq", dataStreamId)
                                )
                            );
            var queryResults = wideObservationTable.ExecuteQuery(query);
            return queryResults.FirstOrDefault();
        }

        public List<IotStateObservation> ListObservationsWideTable(DeviceQuery query)
        {
            // Expands wide rows into one observation per O column, filters them by exact time and
            // sorts them. Only the stream id and value come back; ResultTime is set to the
            // phenomenon time, and entity id and key-value pairs are not kept in wide rows.
            var tableName = GetWideObservationTable();
            var tableQuery = GenerateWideTableQuery(query);

            var wideTableData = tableName.ExecuteQuery(tableQuery).ToList();

            var resultingObservationsList = new List<IotStateObservation>();

            foreach (var wideTableDataRow in wideTableData)
            {
                // Each row must carry BaseTime, which every generated row has.
                var basetime = wideTableDataRow.Properties["BaseTime"].DateTime.Value;
                var offsets = wideTableDataRow.Properties.Where(p => p.Key.StartsWith("O"));
                
                foreach (var offset in offsets)
                {
                    // Removing the O leaves the tick offset: O9300000000 added to a 10:00 base
                    // gives 10:15:30. Aggregates and BaseTime do not start with O and are skipped.
                    var thisObservationTime = basetime.AddTicks(long.Parse(offset.Key.Replace("O", "")));
                    // Rows are selected by whole hours, so this filters individual values. Both
                    // ends are inclusive; a bound the row filter leaves open is open here too.
                    if ((thisObservationTime <= query.Before || query.Before == DateTime.MinValue) && (thisObservationTime >= query.After || query.After == DateTime.MaxValue))
                    {
                        resultingObservationsList.Add(
                            new IotStateObservation()
                            {
                                IotPropertyId = wideTableDataRow.PartitionKey,
                                Value = offset.Value.StringValue,
                                PhenomenonTime = thisObservationTime.ToLsString(),
                                ResultTime = thisObservationTime.ToLsString(),
                            }
                            );
                    }
                }
            }

            // As in ListCurrentObservations, the ordering compares formatted strings.
            if (query.OrderByAscending)
            {
                resultingObservationsList = resultingObservationsList.OrderBy(x => x.PhenomenonTime).ToList();
            }
            else
            {
                resultingObservationsList = resultingObservationsList.OrderByDescending(x => x.PhenomenonTime).ToList();
            }

            return resultingObservationsList;
        }

        private TableQuery<DynamicTableEntity> GenerateWideTableQuery(DeviceQuery query)
        {
            // PartitionKey is the stream id and RowKey starts with the hour's reverse ticks. Each
            // id criterion replaces the one before, and the time bounds then join whichever id
            // filter is left.
            string filterString = "";
            if (!string.IsNullOrEmpty(query.DeviceIdLike))
            {
                char lastChar = query.DeviceIdLike[query.DeviceIdLike.Length - 1];
                var topGuidString = System.Convert.ToString(query.DeviceIdLike.Substring(0, query.DeviceIdLike.Length - 1) + (char)(lastChar + 1));
                // Same prefix range as in GenerateCurrentTableQuery, applied to PartitionKey.
                filterString = TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.GreaterThanOrEqual, query.DeviceIdLike),
                TableOperators.And,
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.LessThan, topGuidString));
            }
            if (!string.IsNullOrEmpty(query.DeviceId))
            {
                // DeviceId and PropertyId are both compared with PartitionKey, the stream id of
                // wide rows.
                filterString = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, query.DeviceId);
            }
            if (!string.IsNullOrEmpty(query.PropertyId))
            {
                filterString = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, query.PropertyId);
            }
            if (!string.IsNullOrEmpty(query.DataStreamId))
            {
                // The literal true leaves the result equal to the PartitionKey condition alone.
                filterString = TableQuery.CombineFilters(
                    "true",
                    TableOperators.And,
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, query.DataStreamId)
                    );
            }

            // Reverse ticks invert time order, so "after" becomes an upper bound on RowKey. The
            // bound uses the hour of After, so rows of that hour are included. MinValue and
            // MaxValue mean no bound. Without an id filter, "true" is the left operand.
            if (query.After != DateTime.MaxValue && query.After != DateTime.MinValue)
            {
                var time = RoundDownToBaseTime(query.After);
                // Example: After 10:20 rounds to 10:00, and RowKey <= "<reverse ticks of
                // 10:00>_999…" keeps rows of 10:00 and of every later hour.
                filterString = TableQuery.CombineFilters(
                    filterString.Length == 0 ? "true" : filterString,
                    TableOperators.And,
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.LessThanOrEqual, GetReverseTicks(time) + "_99999999999999999999999999"));
            }

            if (query.Before != DateTime.MaxValue && query.Before != DateTime.MinValue)
            {
                var time = RoundDownToBaseTime(query.Before);
                // Example: Before 12:40 rounds to 12:00, and RowKey >= "<reverse ticks of 12:00>_"
                // keeps rows of 12:00 and earlier hours, whose keys are larger.
                filterString = TableQuery.CombineFilters(
                    filterString.Length == 0 ? "true" : filterString,
                    TableOperators.And,
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.GreaterThanOrEqual, GetReverseTicks(time) + "_"));
            }

            var tableQuery = new TableQuery<DynamicTableEntity>().Where(filterString);

            // Take limits rows, not observations, since one row holds many values; zero means no
            // limit.
            if (query.Take != 0)
            {
                tableQuery = tableQuery.Take(query.Take);
            }

            return tableQuery;
        }
    }
}

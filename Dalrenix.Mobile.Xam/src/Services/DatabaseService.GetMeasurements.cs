/*
 * Reads measurement data for the signed-in company from the local SQLite store and turns it into
 * mobile contract objects. Each public method locks the chosen connection and runs one main SQL
 * query, where COALESCE columns let an asset's own settings override a type's defaults. It then
 * runs a follow-up query for each type flagged as having valid values, to fill that type's list.
 * Two methods attach the closest earlier measurement as a previous value through a correlated
 * subquery. The upload method reuses the measurement reader on the same connection while holding
 * its lock, then puts deleted rows from the trash table in front. A failure in the query step
 * gives null instead of an exception, so callers must treat null as an error distinct from an
 * empty list.
 */
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Utilities;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrenix.Mobile.Xam.Services
{
    internal sealed partial class DatabaseService
    {
        /// <summary>
        /// Get a list of measurement types for a particular asset with the most recent value associated with each type
        /// </summary>
        /// <param name="numericTypesOnly">Option to filter results to include only types with a numeric data type</param>
        public List<MobileMeasurementType> GetMeasurementTypesWithPreviousValue(Guid assetId, DateTime effectiveDate, bool numericTypesOnly = false,
            IDatabaseConnection customConnection = null)
        {
            // A connection passed in by the caller is used before the default one, so another
            // method in this class can keep working on a connection it already holds.
            var connection = (customConnection ?? _defaultConnection).SqlConnection;

            // The lock covers both the main query and the per-type valid-value queries, so no
            // other thread using this connection can run commands between them. Monitor locks are
            // reentrant, so a caller that already holds this lock on the same thread can enter
            // again.
            lock (connection)
            {
                try
                {
                    // The arguments are positional and must match the '?' marks in order: override
                    // join, measurement join, date bound, subquery asset, company, asset-type
                    // lookup, then the numeric flag. The date is passed as text because stored
                    // dates are read back as strings. EffectiveDate <= ? is therefore a text
                    // comparison, which only orders correctly when both sides use the same format.
                    var args = new List<object>()
                    {
                        assetId, assetId, ((DateTime?)effectiveDate).TruncateToSeconds().ToUniversalIsoString(), assetId, UserService.Instance.CompanyId,
                        assetId, numericTypesOnly
                    };

                    // Returns each measurement type of the asset's type for the current company.
                    // The subquery picks this type's latest effective date on or before the bound.
                    // For example, readings on the 1st and 10th with a bound of the 5th join the
                    // reading from the 1st, and a bound earlier than every reading leaves the
                    // Previous columns null. If two readings share that winning date, the type
                    // appears once per reading. NOT(?) is true when numericTypesOnly is false, so
                    // nothing is filtered; when it is true, only decimal and integer types remain.
                    string query = @"SELECT mt.MeasurementTypeId, COALESCE(amt.Label, mt.Name) AS MeasurementTypeName, mt.AssetTypeId, mt.DataTypeId,
                              COALESCE(amt.MinValue, mt.MinValue) AS MinValue, COALESCE(amt.MaxValue, mt.MaxValue) AS MaxValue,
                              COALESCE(amt.MinLength, mt.MinLength) AS MinLength, COALESCE(amt.MaxLength, mt.MaxLength) AS MaxLength,
                              COALESCE(amt.FrequencyNeeded, mt.FrequencyNeeded) AS FrequencyNeeded,
                              mt.IsAccumulator, mt.UnitOfMeasureId, mt.UnitOfMeasureCode, amt.HasValueNeeded,
                              (CASE WHEN EXISTS (SELECT 1 FROM MeasurementTypeValidValue
                                 WHERE MeasurementTypeId = mt.MeasurementTypeId) THEN 1 ELSE 0 END) AS HasValidValues,
                              mt.CompanyId, mt.CreateDate, mt.CreateUser, mt.LastModifiedDate, mt.LastModifiedUser,
                              m.MeasurementId AS PreviousValueId, m.EffectiveDate AS PreviousEffectiveDate, 
                              m.ValueText as PreviousValueText, m.IsValid AS PreviousIsValid,
                              m.WellKnownText AS PreviousWellKnownText, m.CompanyId AS PreviousCompanyId, 
                              m.CreateDate as PreviousCreateDate, m.CreateUser AS PreviousCreateUser,
                              m.LastModifiedDate AS PreviousLastModifiedDate, m.LastModifiedUser AS PreviousLastModifiedUser
                           FROM MeasurementType mt
                              LEFT JOIN AssetMeasurementType amt ON (mt.MeasurementTypeId = amt.MeasurementTypeId AND amt.AssetId = ?)
                              LEFT JOIN Measurement m ON (mt.MeasurementTypeId = m.MeasurementTypeId AND m.AssetId = ? AND m.EffectiveDate = (
                                 SELECT q.EffectiveDate
                                 FROM Measurement q
                                 WHERE mt.MeasurementTypeId = q.MeasurementTypeId
                                    AND EffectiveDate <= ?
                                    AND q.AssetId = ?
                                 ORDER BY EffectiveDate DESC LIMIT 1))
                           WHERE mt.CompanyId = ? AND mt.AssetTypeId = (SELECT a.AssetTypeId FROM Asset a WHERE a.AssetId = ?)
                              AND (NOT(?) OR (mt.DataTypeId = '" + DataType.DecimalTypeId + "' OR mt.DataTypeId = '" + DataType.IntegerTypeId + @"'))
                           ORDER BY mt.Name";

                    // Each row is mapped by column alias, and Guid.Parse or DateTime.Parse throw
                    // on unexpected text, which the catch turns into null. Lengths pass through
                    // decimal before the cast to int, so a stored 12.7 becomes 12 and a value
                    // outside the int range throws. FrequencyNeeded is unboxed directly, so the
                    // column must hold a boxed int or null. HasValueNeeded comes only from the
                    // override row; when no such row exists, Convert.ToBoolean(null) gives false.
                    // Unit and PreviousValue stay null when their key columns are null.
                    var data = connection.CustomQuery(query, args.ToArray())
                        .Select(row => new MobileMeasurementType
                        {
                            MeasurementTypeId = Guid.Parse((string)row["MeasurementTypeId"]),
                            Name = (string)row["MeasurementTypeName"],
                            AssetType = new AssetType
                            {
                                AssetTypeId = Guid.Parse((string)row["AssetTypeId"])
                            },
                            DataType = new DataType
                            {
                                DataTypeId = Guid.Parse((string)row["DataTypeId"])
                            },
                            MinValue = row["MinValue"] != null ? (decimal?)Convert.ToDecimal(row["MinValue"]) : null,
                            MaxValue = row["MaxValue"] != null ? (decimal?)Convert.ToDecimal(row["MaxValue"]) : null,
                            MinLength = row["MinLength"] != null ? (int?)Convert.ToDecimal(row["MinLength"]) : null,
                            MaxLength = row["MaxLength"] != null ? (int?)Convert.ToDecimal(row["MaxLength"]) : null,
                            FrequencyNeeded = (int?)row["FrequencyNeeded"],
                            IsAccumulator = Convert.ToBoolean(row["IsAccumulator"]),
                            Unit = row["UnitOfMeasureId"] != null ? new Unit
                            {
                                UnitId = Guid.Parse((string)row["UnitOfMeasureId"]),
                                Code = (string)row["UnitOfMeasureCode"]
                            } : null,
                            HasValueNeeded = Convert.ToBoolean(row["HasValueNeeded"]),
                            HasValidValues = Convert.ToBoolean(row["HasValidValues"]),
                            CompanyId = Guid.Parse((string)row["CompanyId"]),
                            CreateDate = DateTime.Parse((string)row["CreateDate"]),
                            CreateUser = (string)row["CreateUser"],
                            LastModifiedDate = DateTime.Parse((string)row["LastModifiedDate"]),
                            LastModifiedUser = (string)row["LastModifiedUser"],
                            PreviousValue = row["PreviousValueId"] != null ? new MobileMeasurement
                            {
                                MeasurementId = Guid.Parse((string)row["PreviousValueId"]),
                                EffectiveDate = DateTime.Parse((string)row["PreviousEffectiveDate"]),
                                ValueText = Convert.ToString(row["PreviousValueText"]),
                                IsValid = Convert.ToBoolean(row["PreviousIsValid"]),
                                MeasurementType = new MobileMeasurementType
                                {
                                    MeasurementTypeId = Guid.Parse((string)row["MeasurementTypeId"]),
                                    Name = (string)row["MeasurementTypeName"]
                                },
                                WellKnownText = (string)row["PreviousWellKnownText"],
                                CompanyId = Guid.Parse((string)row["PreviousCompanyId"]),
                                CreateDate = DateTime.Parse((string)row["PreviousCreateDate"]),
                                CreateUser = (string)row["PreviousCreateUser"],
                                LastModifiedDate = DateTime.Parse((string)row["PreviousLastModifiedDate"]),
                                LastModifiedUser = (string)row["PreviousLastModifiedUser"]
                            } : null
                        })
                        .ToList();

                    // Valid values are loaded only for types flagged by the EXISTS column, at the
                    // cost of one query per flagged type; the other types keep ValidValues unset.
                    // The sort is by text, so "10" comes before "9".
                    string validValueQuery = "SELECT ValueText FROM MeasurementTypeValidValue WHERE MeasurementTypeId = ? ORDER BY ValueText";

                    foreach (var measurementType in data)
                    {
                        if (measurementType.HasValidValues)
                        {
                            measurementType.ValidValues = connection.CustomQuery(validValueQuery, measurementType.MeasurementTypeId)
                                .Select(row => (string)row["ValueText"])
                                .ToList();
                        }
                    }

                    return data;
                }
                catch (Exception)
                {
                    // Any error, including a parse failure in the mapping above, is swallowed and
                    // reported as null; a partial list is never returned.
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets a list of measured/recorded type/value pairs for a particular asset, whether or not they have been synced to the web server
        /// </summary>
        public List<MobileMeasurement> GetMeasurements(Guid? assetId, Guid? measurementTypeId = null,
            bool includeSynced = true, IDatabaseConnection customConnection = null)
        {
            var connection = (customConnection ?? _defaultConnection).SqlConnection;

            lock (connection)
            {
                try
                {
                    // Company is always the first placeholder. Each optional filter below appends
                    // its clause and its argument together, so the '?' marks and the values stay
                    // in step.
                    var args = new List<object>() { UserService.Instance.CompanyId };

                    // Here the previous measurement is the latest one strictly before each
                    // measurement's own date, so a measurement never counts as its own previous
                    // value. The earliest measurement of a type on an asset gets null Previous
                    // columns. The inner joins to MeasurementType and Asset drop any measurement
                    // whose type or asset row is missing. HasValueNeeded is not selected, so these
                    // types do not carry it.
                    string query = @"SELECT
                              m.MeasurementId, m.ValueText, m.IsValid, m.EffectiveDate, m.AssetId, a.Name AS AssetName,
                              m.MeasurementTypeId, COALESCE(amt.Label, mt.Name) AS MeasurementTypeName, mt.DataTypeId, mt.DataTypeName,
                              COALESCE(amt.MinValue, mt.MinValue) AS MinValue, COALESCE(amt.MaxValue, mt.MaxValue) AS MaxValue,
                              COALESCE(amt.MinLength, mt.MinLength) AS MinLength, COALESCE(amt.MaxLength, mt.MaxLength) AS MaxLength,
                              COALESCE(amt.FrequencyNeeded, mt.FrequencyNeeded) AS FrequencyNeeded,
                              mt.IsAccumulator, mt.UnitOfMeasureId, mt.UnitOfMeasureCode,
                              (CASE WHEN EXISTS (SELECT 1 FROM MeasurementTypeValidValue
                                 WHERE MeasurementTypeId = mt.MeasurementTypeId) THEN 1 ELSE 0 END) AS HasValidValues,
                              pm.MeasurementId AS PreviousMeasurementId, pm.EffectiveDate AS PreviousEffectiveDate,
                              pm.ValueText AS PreviousValueText, pm.IsValid AS PreviousIsValid, 
                              pm.WellKnownText AS PreviousWellKnownText, pm.CompanyId AS PreviousCompanyId,
                              pm.CreateDate AS PreviousCreateDate, pm.CreateUser AS PreviousCreateUser,
                              pm.LastModifiedDate AS PreviousLastModifiedDate, pm.LastModifiedUser AS PreviousLastModifiedUser,
                              m.WellKnownText, m.CompanyId, m.SourceSystemId, m.CreateDate, m.CreateUser, m.LastModifiedDate,
                              m.LastModifiedUser, m.IsNew
                           FROM Measurement m
                              INNER JOIN MeasurementType mt ON (m.MeasurementTypeId = mt.MeasurementTypeId)
                              LEFT JOIN AssetMeasurementType amt ON (mt.MeasurementTypeId = amt.MeasurementTypeId AND m.AssetId = amt.AssetId)
                              INNER JOIN Asset a ON (m.AssetId = a.AssetId)
                              LEFT JOIN Measurement pm ON (mt.MeasurementTypeId = pm.MeasurementTypeId AND pm.AssetId = a.AssetId
                                 AND pm.EffectiveDate = (
                                    SELECT q.EffectiveDate FROM Measurement q WHERE mt.MeasurementTypeId = q.MeasurementTypeId
                                       AND q.AssetId = a.AssetId AND q.EffectiveDate < m.EffectiveDate ORDER BY EffectiveDate DESC LIMIT 1))
                           WHERE m.CompanyId = ?";

                    // A null assetId leaves the query covering every asset of the company, which
                    // is how GetUnsyncedMeasurements reads all pending rows.
                    if (assetId.HasValue)
                    {
                        query += " AND m.AssetId = ?";
                        args.Add(assetId);
                    }

                    if (measurementTypeId.HasValue)
                    {
                        query += " AND m.MeasurementTypeId = ?";
                        args.Add(measurementTypeId);
                    }

                    // When includeSynced is false, only rows whose IsSynced is false are kept.
                    // When it is true, no sync filter is added, so synced and unsynced rows both
                    // appear.
                    if (!includeSynced)
                    {
                        query += " AND m.IsSynced = ?";
                        args.Add(false);
                    }

                    // Newest first; rows with the same date are ordered by type name and then by
                    // asset name. Dates are compared as stored text.
                    query += " ORDER BY m.EffectiveDate DESC, mt.Name, a.Name";

                    // ValueText goes through Convert.ToString, so a non-text value becomes its
                    // string form and null becomes an empty string. The nested previous value's
                    // type carries only its id and name, not the limits set on the outer type.
                    var data = connection.CustomQuery(query, args.ToArray())
                        .Select(row => new MobileMeasurement
                        {
                            MeasurementId = Guid.Parse((string)row["MeasurementId"]),
                            ValueText = Convert.ToString(row["ValueText"]),
                            IsValid = Convert.ToBoolean(row["IsValid"]),
                            EffectiveDate = DateTime.Parse((string)row["EffectiveDate"]),
                            Asset = new MobileAsset
                            {
                                AssetId = Guid.Parse((string)row["AssetId"]),
                                Name = (string)row["AssetName"]
                            },
                            MeasurementType = new MobileMeasurementType
                            {
                                MeasurementTypeId = Guid.Parse((string)row["MeasurementTypeId"]),
                                Name = (string)row["MeasurementTypeName"],
                                DataType = new DataType
                                {
                                    DataTypeId = Guid.Parse((string)row["DataTypeId"]),
                                    Name = (string)row["DataTypeName"]
                                },
                                MinValue = row["MinValue"] != null ? (decimal?)Convert.ToDecimal(row["MinValue"]) : null,
                                MaxValue = row["MaxValue"] != null ? (decimal?)Convert.ToDecimal(row["MaxValue"]) : null,
                                MinLength = row["MinLength"] != null ? (int?)Convert.ToDecimal(row["MinLength"]) : null,
                                MaxLength = row["MaxLength"] != null ? (int?)Convert.ToDecimal(row["MaxLength"]) : null,
                                FrequencyNeeded = (int?)row["FrequencyNeeded"],
                                IsAccumulator = Convert.ToBoolean(row["IsAccumulator"]),
                                Unit = row["UnitOfMeasureId"] != null ? new Unit
                                {
                                    UnitId = Guid.Parse((string)row["UnitOfMeasureId"]),
                                    Code = (string)row["UnitOfMeasureCode"],
                                } : null,
                                HasValidValues = Convert.ToBoolean(row["HasValidValues"])
                            },
                            PreviousValue = row["PreviousMeasurementId"] != null ? new MobileMeasurement
                            {
                                MeasurementId = Guid.Parse((string)row["PreviousMeasurementId"]),
                                EffectiveDate = DateTime.Parse((string)row["PreviousEffectiveDate"]),
                                ValueText = Convert.ToString(row["PreviousValueText"]),
                                IsValid = Convert.ToBoolean(row["PreviousIsValid"]),
                                MeasurementType = new MobileMeasurementType
                                {
                                    MeasurementTypeId = Guid.Parse((string)row["MeasurementTypeId"]),
                                    Name = (string)row["MeasurementTypeName"]
                                },
                                WellKnownText = (string)row["PreviousWellKnownText"],
                                CompanyId = Guid.Parse((string)row["PreviousCompanyId"]),
                                CreateDate = DateTime.Parse((string)row["PreviousCreateDate"]),
                                CreateUser = (string)row["PreviousCreateUser"],
                                LastModifiedDate = DateTime.Parse((string)row["PreviousLastModifiedDate"]),
                                LastModifiedUser = (string)row["PreviousLastModifiedUser"]
                            } : null,
                            WellKnownText = (string)row["WellKnownText"],
                            CompanyId = Guid.Parse((string)row["CompanyId"]),
                            SourceSystemId = (string)row["SourceSystemId"],
                            CreateDate = DateTime.Parse((string)row["CreateDate"]),
                            CreateUser = (string)row["CreateUser"],
                            LastModifiedDate = DateTime.Parse((string)row["LastModifiedDate"]),
                            LastModifiedUser = (string)row["LastModifiedUser"],
                            IsNew = Convert.ToBoolean(row["IsNew"])
                        })
                        .ToList();

                    // This is the same follow-up as in the type query. A type shared by many
                    // measurements is queried once for each of them, and each measurement gets its
                    // own list.
                    string validValueQuery = "SELECT ValueText FROM MeasurementTypeValidValue WHERE MeasurementTypeId = ? ORDER BY ValueText";

                    foreach (var measurement in data)
                    {
                        if (measurement.MeasurementType.HasValidValues)
                        {
                            measurement.MeasurementType.ValidValues = connection.CustomQuery(validValueQuery, measurement.MeasurementType.MeasurementTypeId)
                                .Select(row => (string)row["ValueText"])
                                .ToList();
                        }
                    }

                    return data;
                }
                catch (Exception)
                {
                    // Null reports a failure, as distinct from an empty list when nothing matches
                    // the filters.
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets all unsynced measurements (new and updated) and deleted measurements and combines them into a 
        /// single list to be uploaded to the web application
        /// </summary>
        public List<MobileMeasurement> GetUnsyncedMeasurements(IDatabaseConnection customConnection = null)
        {
            // The IDatabaseConnection wrapper is kept, not just its SqlConnection, so the same
            // connection can be passed on to GetMeasurements.
            var dbConn = customConnection ?? _defaultConnection;
            var connection = dbConn.SqlConnection;

            // Holding the lock here makes the unsynced read and the trash read one unit on this
            // connection. The lock inside GetMeasurements re-enters on the same thread rather than
            // blocking.
            lock (connection)
            {
                // This call is outside the try, but GetMeasurements catches its own errors and
                // returns null. If trash rows exist, a null list makes the Insert below throw and
                // the catch returns null; if there are none, the null is returned directly. Either
                // way a failed read gives null.
                var measurements = GetMeasurements(null, null, false, dbConn);

                try
                {
                    // Only the company filters the trash query; no sync flag is checked, so every
                    // trashed measurement for the company is included.
                    var args = new List<object>() { UserService.Instance.CompanyId };

                    // Trash rows carry fewer columns, so deleted entries hold only ids, names,
                    // value, date, company and IsNew, with no previous value and no type limits.
                    string query = @"SELECT 
                              m.MeasurementId, m.MeasurementTypeId, COALESCE(amt.Label, mt.Name) AS MeasurementTypeName,
                              m.AssetId, a.Name AS AssetName, m.ValueText, m.EffectiveDate, m.CompanyId, m.IsNew
                           FROM MeasurementTrash m
                              INNER JOIN MeasurementType mt ON mt.MeasurementTypeId = m.MeasurementTypeId
                              INNER JOIN Asset a ON a.AssetId = m.AssetId
                              LEFT JOIN AssetMeasurementType amt ON (mt.MeasurementTypeId = amt.MeasurementTypeId AND m.AssetId = amt.AssetId)
                           WHERE m.CompanyId = ?";

                    // Each trash row is inserted at index 0, so deleted entries come before all
                    // new and updated ones, in reverse of the order the query returns them. For
                    // example, trash rows A then B give [B, A, unsynced…]. The trash query has no
                    // ORDER BY, so that order is whatever SQLite returns.
                    foreach (var row in connection.CustomQuery(query, args.ToArray()))
                    {
                        // ValueText is cast directly here, so the stored value must be text or
                        // null, unlike the Convert.ToString mapping above. IsDeleted is set so
                        // these entries are uploaded as deletions.
                        measurements.Insert(0, new MobileMeasurement
                        {
                            MeasurementId = Guid.Parse((string)row["MeasurementId"]),
                            MeasurementType = new MobileMeasurementType
                            {
                                MeasurementTypeId = Guid.Parse((string)row["MeasurementTypeId"]),
                                Name = (string)row["MeasurementTypeName"]
                            },
                            Asset = new MobileAsset
                            {
                                AssetId = Guid.Parse((string)row["AssetId"]),
                                Name = (string)row["AssetName"]
                            },
                            ValueText = (string)row["ValueText"],
                            EffectiveDate = DateTime.Parse((string)row["EffectiveDate"]),
                            CompanyId = Guid.Parse((string)row["CompanyId"]),
                            IsNew = Convert.ToBoolean(row["IsNew"]),
                            IsDeleted = true
                        });
                    }

                    return measurements;
                }
                catch (Exception)
                {
                    // Any error here discards the whole combined list, including the unsynced
                    // measurements already read.
                    return null;
                }
            }
        }
    }
}

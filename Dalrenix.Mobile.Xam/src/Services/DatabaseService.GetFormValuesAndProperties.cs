using System;
using System.Collections.Generic;
using System.Linq;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Models;
using Dalrenix.Mobile.Xam.Utilities;
using SQLite;

namespace Dalrenix.Mobile.Xam.Services
{
    internal sealed partial class DatabaseService
    {
        #region Internal methods

        /// <summary>
        /// Retrieves, for each field of a form type, the value that was stored at the effective date for this asset
        /// (depending of the includeNulls option, explicit nulls are returned or the last value prior to the effective
        /// date is returned).  AssetId and EffectiveDate are required.  The form type is required.
        /// </summary>
        /// <param name="excludeFormId">FormId to exclude from the results, which is the current form to prevent taking its values into account.</param>
        /// <param name="includeNulls">Includes fields that were blank in the most recent prior instance of the form.</param>
        public List<MobileFormFieldValue> GetPreviousFormFieldValues(Guid assetId, Guid formTypeId, DateTime effectiveDate,
            Guid? excludeFormId, bool includeNulls = false, IDatabaseConnection customConnection = null)
        {
            var connection = customConnection ?? _defaultConnection;
            var sqlConnection = connection.SqlConnection;
            try
            {
                // This lock serialises use of one connection across threads. It is held for the
                // whole query and the mapping.
                lock (sqlConnection)
                {
                    // The order of these parameters must match the "?" placeholders in the final
                    // text. The subquery spliced into the JOIN takes asset, date and excluded
                    // form, and the outer WHERE takes the form type last. Adding a placeholder
                    // anywhere means re-ordering this list.
                    var prms = new List<object> { assetId, DateTimeUtil.ToUniversalIsoString(DateTimeUtil.TruncateToSeconds(effectiveDate)) };
                    // Guid.Empty stands in when there is no form to exclude. In SQL, "FormId !=
                    // NULL" is never true and would filter out every earlier form.
                    prms.Add(excludeFormId ?? Guid.Empty);
                    prms.Add(formTypeId);

                    // With includeNulls, the single most recent earlier form is chosen, and its
                    // values are taken as they are, so a field left blank there comes back blank.
                    // Without it, each field independently takes its latest non-blank text or
                    // file. For example, field A may come from last week's form and field B from
                    // last month's. If two forms share the same EffectiveDate, LIMIT 1 picks one
                    // of them with no defined order.
                    var formIdQueryStr = includeNulls ?
                        @" pffv.FormId = (
                        SELECT if.FormId
                        FROM Form if
                        WHERE if.FormTypeId = ftf.FormTypeId
                           AND if.AssetId = ?
                           AND if.EffectiveDate < ?
                           AND if.FormId != ?
                        ORDER BY if.EffectiveDate DESC LIMIT 1)" :
                        @" pffv.FormFieldValueId = (
                        SELECT iffv.FormFieldValueId
                        FROM FormFieldValue iffv
                           INNER JOIN Form if
                              ON iffv.FormId = if.FormId
                        WHERE iffv.FormTypeFieldId = ftf.FormTypeFieldId
                           AND if.AssetId = ?
                           AND if.EffectiveDate < ?
                           AND if.FormId != ?
                           AND (iffv.ValueText IS NOT NULL OR iffv.FileName IS NOT NULL)
                        ORDER BY if.EffectiveDate DESC LIMIT 1)";

                    // The LEFT JOIN returns every field of the form type, even one with no earlier
                    // value. In that case all pffv columns are null, so FormFieldValueId is null.
                    // HasValidValues is only a 0/1 flag; the valid values themselves are not
                    // loaded here.
                    const string queryFmt = @"SELECT pffv.FormFieldValueId, pffv.ValueText, pffv.FileName, pffv.FileType, pffv.FileSize,
                              ftf.FormTypeFieldId, ftf.Name, ftf.Label, ftf.DataTypeId, ftf.DataTypeName, ftf.IsMultiline,
                              ftf.MinValue, ftf.MaxValue, ftf.MinLength, ftf.MaxLength, 
                              ftf.UnitOfMeasureId, ftf.UnitOfMeasureCode, ftf.Description,
                              ftf.Expression, ftf.IsRequired, ftf.IsAccumulator, ftf.IsAttachment,
                              (CASE WHEN EXISTS (SELECT 1 FROM FormTypeFieldValidValue
                              WHERE FormTypeFieldId = ftf.FormTypeFieldId) THEN 1 ELSE 0 END) AS HasValidValues
                           FROM FormTypeField ftf
                              LEFT JOIN FormFieldValue pffv
                                 ON pffv.FormTypeFieldId = ftf.FormTypeFieldId
                                    AND {0}
                           WHERE ftf.FormTypeId = ?
                           ORDER BY ftf.DisplayOrder";

                    // Only the fixed subquery texts above are spliced in here. All caller values
                    // go through parameters.
                    var finalQueryStr = string.Format(queryFmt, formIdQueryStr);
                    // Length columns are read through decimal and then cast, so they work whether
                    // SQLite returns them as integer or real. A stored 5.9 becomes 5.
                    var result = sqlConnection.CustomQuery(finalQueryStr, prms.ToArray())
                        .Select(row => new MobileFormFieldValue
                        {
                            FormFieldValueId = row["FormFieldValueId"] == null ? (Guid?)null : Guid.Parse((string)row["FormFieldValueId"]),
                            ValueText = (string)row["ValueText"],
                            FileName = (string)row["FileName"],
                            FileType = (string)row["FileType"],
                            FileSize = row["FileSize"] == null ? (long?)null : Convert.ToInt64(row["FileSize"]),
                            FormTypeField = new MobileFormTypeField
                            {
                                FormTypeFieldId = Guid.Parse((string)row["FormTypeFieldId"]),
                                Name = (string)row["Name"],
                                Label = (string)row["Label"],
                                DataType = row["DataTypeId"] == null ? null : new DataType
                                {
                                    DataTypeId = Guid.Parse((string)row["DataTypeId"]),
                                    Name = (string)row["DataTypeName"]
                                },
                                IsMultiline = Convert.ToBoolean(row["IsMultiline"]),
                                MinValue = row["MinValue"] == null ? (decimal?)null : Convert.ToDecimal(row["MinValue"]),
                                MaxValue = row["MaxValue"] == null ? (decimal?)null : Convert.ToDecimal(row["MaxValue"]),
                                MinLength = row["MinLength"] == null ? (int?)null : (int)Convert.ToDecimal(row["MinLength"]),
                                MaxLength = row["MaxLength"] == null ? (int?)null : (int)Convert.ToDecimal(row["MaxLength"]),
                                Unit = row["UnitOfMeasureId"] == null ? null : new Unit
                                {
                                    UnitId = Guid.Parse((string)row["UnitOfMeasureId"]),
                                    Code = (string)row["UnitOfMeasureCode"]
                                },
                                Description = (string)row["Description"],
                                Expression = (string)row["Expression"],
                                IsRequired = Convert.ToBoolean(row["IsRequired"]),
                                IsAccumulator = Convert.ToBoolean(row["IsAccumulator"]),
                                IsAttachment = Convert.ToBoolean(row["IsAttachment"]),
                                HasValidValues = Convert.ToBoolean(row["HasValidValues"])
                            }
                        }).ToList();
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Any failure yields null rather than an empty list. An empty list means the form
                // type has no fields.
                return null;
            }
        }

        /// <summary>
        /// Loads property types from the local database, that apply to an asset, including the current property value if it exists.
        /// </summary>
        public List<MobilePropertyType> GetPropertyTypesWithCurrentValue(Guid assetId, IDatabaseConnection customConnection = null)
        {
            var connection = customConnection ?? _defaultConnection;
            var sqlConnection = connection.SqlConnection;
            lock (sqlConnection)
            {
                try
                {
                    // assetId appears twice because it fills the LEFT JOIN condition and the
                    // asset-type subquery. The company goes in between, matching the placeholder
                    // order.
                    var prms = new List<object> { assetId, UserService.Instance.CompanyId, assetId };
                    // If the asset is not in the local table, the subquery yields NULL, and the
                    // result is an empty list. A property type without a Property row for this
                    // asset still appears, with CurrentValue left null.
                    const string query = @"SELECT pt.PropertyTypeId, pt.Name, pt.AssetTypeId, pt.DataTypeId, 
                              pt.MinValue, pt.MaxValue, pt.MinLength, pt.MaxLength,
                              pt.UnitOfMeasureId, pt.UnitOfMeasureCode,
                              (CASE WHEN EXISTS (SELECT 1 FROM PropertyTypeValidValue
                                 WHERE PropertyTypeId = pt.PropertyTypeId) THEN 1 ELSE 0 END) AS HasValidValues,
                              pt.CompanyId, pt.CreateDate, pt.CreateUser, pt.LastModifiedDate, pt.LastModifiedUser,
                              p.PropertyId, p.ValueText, p.IsValid, p.AssetId,
                              p.CreateDate AS PropertyCreateDate, p.CreateUser AS PropertyCreateUser, 
                              p.LastModifiedDate AS PropertyLastModifiedDate, p.LastModifiedUser AS PropertyLastModifiedUser
                           FROM PropertyType pt
                              LEFT JOIN Property p ON (pt.PropertyTypeId = p.PropertyTypeId AND p.AssetId = ?)
                           WHERE pt.CompanyId = ? AND pt.AssetTypeId = (SELECT a.AssetTypeId FROM Asset a WHERE a.AssetId = ?)
                           ORDER BY pt.Name";

                    var result = sqlConnection.CustomQuery(query, prms.ToArray())
                        .Select(row => new MobilePropertyType
                        {
                            PropertyTypeId = Guid.Parse((string)row["PropertyTypeId"]),
                            Name = (string)row["Name"],
                            AssetType = new AssetType
                            {
                                AssetTypeId = Guid.Parse((string)row["AssetTypeId"])
                            },
                            DataType = new DataType
                            {
                                DataTypeId = Guid.Parse((string)row["DataTypeId"])
                            },
                            MinValue = row["MinValue"] == null ? (decimal?)null : Convert.ToDecimal(row["MinValue"]),
                            MaxValue = row["MaxValue"] == null ? (decimal?)null : Convert.ToDecimal(row["MaxValue"]),
                            MinLength = row["MinLength"] == null ? (int?)null : (int)Convert.ToDecimal(row["MinLength"]),
                            MaxLength = row["MaxLength"] == null ? (int?)null : (int)Convert.ToDecimal(row["MaxLength"]),
                            Unit = row["UnitOfMeasureId"] == null ? null : new Unit
                            {
                                UnitId = Guid.Parse((string)row["UnitOfMeasureId"]),
                                Code = (string)row["UnitOfMeasureCode"]
                            },
                            HasValidValues = Convert.ToBoolean(row["HasValidValues"]),

                            CompanyId = Guid.Parse((string)row["CompanyId"]),
                            CreateDate = DateTime.Parse((string)row["CreateDate"]),
                            CreateUser = (string)row["CreateUser"],
                            LastModifiedDate = DateTime.Parse((string)row["LastModifiedDate"]),
                            LastModifiedUser = (string)row["LastModifiedUser"],

                            CurrentValue = row["PropertyId"] == null ? null : new MobileProperty
                            {
                                PropertyId = Guid.Parse((string)row["PropertyId"]),
                                ValueText = Convert.ToString(row["ValueText"]),
                                IsValid = Convert.ToBoolean(row["IsValid"]),
                                PropertyType = new PropertyType
                                {
                                    PropertyTypeId = Guid.Parse((string)row["PropertyTypeId"]),
                                    Name = (string)row["Name"]
                                },
                                Asset = new MobileAsset
                                {
                                    AssetId = Guid.Parse((string)row["AssetId"])
                                },
                                CompanyId = Guid.Parse((string)row["CompanyId"]),
                                CreateDate = DateTime.Parse((string)row["PropertyCreateDate"]),
                                CreateUser = (string)row["PropertyCreateUser"],
                                LastModifiedDate = DateTime.Parse((string)row["PropertyLastModifiedDate"]),
                                LastModifiedUser = (string)row["PropertyLastModifiedUser"]
                            }
                        }).ToList();

                    //Load valid values for property types that have them
                    const string validValuesQuery = "SELECT ValueText FROM PropertyTypeValidValue WHERE PropertyTypeId = ? ORDER BY ValueText";
                    // Valid values are fetched with one extra query per property type that has
                    // them. This runs under the same lock, so no other thread can interleave on
                    // the connection.
                    foreach (var prop in result)
                    {
                        if (prop.HasValidValues)
                        {
                            prop.ValidValues = sqlConnection.CustomQuery(validValuesQuery, prop.PropertyTypeId)
                                .Select(row => (string)row["ValueText"]).ToList();
                        }
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    // On any failure, null is returned, even if the main query has already
                    // succeeded.
                    return null;
                }
            }
        }

        /// <summary>
        /// Loads properties from the local database, that apply to an asset, and indicates if the property is recorded in the DB (Synced) or only in memory.
        /// </summary>
        public List<MobileProperty> GetProperties(Guid? assetId, bool includeSynced = true, IDatabaseConnection customConnection = null)
        {
            var connection = customConnection ?? _defaultConnection;
            var sqlConnection = connection.SqlConnection;
            lock (sqlConnection)
            {
                try
                {
                    // The INNER JOINs drop any property whose type or asset is missing locally.
                    var prms = new List<object> { UserService.Instance.CompanyId };
                    var query = @"SELECT
                              p.PropertyId, p.ValueText, p.IsValid, p.AssetId, a.Name AS AssetName, a.Description AS AssetDescription, a.AssetGroupId,
                              pt.PropertyTypeId, pt.Name AS PropertyTypeName, pt.DataTypeId, pt.DataTypeName,
                              p.CompanyId, p.SourceSystemId, p.CreateDate, p.CreateUser, p.LastModifiedDate, p.LastModifiedUser, p.IsNew
                           FROM Property p
                              INNER JOIN PropertyType pt ON (p.PropertyTypeId = pt.PropertyTypeId)
                              INNER JOIN Asset a ON (p.AssetId = a.AssetId)
                           WHERE p.CompanyId = ?";

                    // Conditions are appended in the same order as their parameters are added. A
                    // null assetId means properties of all assets of the company.
                    if (assetId != null)
                    {
                        query += " AND p.AssetId = ?";
                        prms.Add(assetId);
                    }
                    // With includeSynced false, only rows with IsSynced false are kept. With true,
                    // no sync filter is applied at all.
                    if (!includeSynced)
                    {
                        query += " AND p.IsSynced = ?";
                        prms.Add(false);
                    }
                    // ORDER BY must stay last, after every optional condition.
                    query += " ORDER BY pt.Name, a.Name";

                    var result = sqlConnection.CustomQuery(query, prms.ToArray())
                        .Select(row =>
                        {
                            return MapToPropertyResult(row);
                        }).ToList();

                    return result;
                }
                catch (Exception ex)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns a list of properties that are unsynced, with deleted properties listed first.
        /// </summary>
        public List<MobileProperty> GetUnsyncedProperties(IDatabaseConnection customConnection = null)
        {
            var connection = customConnection ?? _defaultConnection;
            var sqlConnection = connection.SqlConnection;
            lock (sqlConnection)
            {
                // The same connection is passed so that the nested call locks the same object. C#
                // locks are re-entrant on the same thread, so this does not deadlock. If that call
                // fails, it returns null, and the Insert below then ends in the catch and a null
                // result.
                var unsynced = GetProperties(null, false, connection);

                try
                {
                    var prms = new List<object> { UserService.Instance.CompanyId };
                    const string pttQuery = @"SELECT
                              p.PropertyId, p.PropertyTypeId, pt.Name as PropertyTypeName, 
                              p.AssetId, a.Name as AssetName, p.CompanyId, p.IsNew
                           FROM PropertyTrash p
                              INNER JOIN PropertyType pt ON p.PropertyTypeId = pt.PropertyTypeId
                              INNER JOIN Asset a ON p.AssetId = a.AssetId
                           WHERE p.CompanyId = ?";
                    
                    // Each trash row is inserted at index 0, so deleted properties come before the
                    // unsynced ones but in reverse of the order this query reads them.
                    foreach (var row in sqlConnection.CustomQuery(pttQuery, prms.ToArray()))
                    {
                        // Deleted entries carry only ids, names, company and IsNew. Values, dates
                        // and users are left at defaults, and IsDeleted marks them.
                        unsynced.Insert(0, new MobileProperty
                        {
                            PropertyId = Guid.Parse((string)row["PropertyId"]),
                            PropertyType = new MobilePropertyType
                            {
                                PropertyTypeId = Guid.Parse((string)row["PropertyTypeId"]),
                                Name = (string)row["PropertyTypeName"]
                            },
                            Asset = new MobileAsset
                            {
                                AssetId = Guid.Parse((string)row["AssetId"]),
                                Name = (string)row["AssetName"]
                            },
                            CompanyId = Guid.Parse((string)row["CompanyId"]),
                            IsNew = Convert.ToBoolean(row["IsNew"]),
                            IsDeleted = true
                        });
                    }

                    return unsynced;
                }
                catch (Exception ex)
                {
                    // Failure returns null, not the partial list.
                    return null;
                }
            }
        }

        /// <summary>
        /// Loads taskcategories from the local database.
        /// </summary>
        public List<MobileTaskCategory> GetTaskCategories(IDatabaseConnection customConnection = null)
        {
            var connection = customConnection ?? _defaultConnection;
            var sqlConnection = connection.SqlConnection;
            lock (sqlConnection)
            {
                try
                {
                    var prms = new List<object> { UserService.Instance.CompanyId };
                    // No ORDER BY is given, so the order of the categories is whatever SQLite
                    // returns.
                    const string query = @"SELECT
                              tac.TaskCategoryId, tac.Name, tac.CompanyId,
                              tac.CreateDate, tac.CreateUser, tac.LastModifiedDate, tac.LastModifiedUser
                           FROM TaskCategory tac
                           WHERE tac.CompanyId = ?";

                    var result = sqlConnection.CustomQuery(query, prms.ToArray())
                        .Select(row => new MobileTaskCategory
                        {
                            TaskCategoryId = Guid.Parse((string)row["TaskCategoryId"]),
                            Name = (string)row["Name"],
                            CompanyId = Guid.Parse((string)row["CompanyId"]),
                            CreateDate = DateTime.Parse((string)row["CreateDate"]),
                            CreateUser = (string)row["CreateUser"],
                            LastModifiedDate = DateTime.Parse((string)row["LastModifiedDate"]),
                            LastModifiedUser = (string)row["LastModifiedUser"],
                        }).ToList();

                    return result;
                }
                catch (Exception ex)
                {
                    // Null signals a failure; an empty list means the company has no categories.
                    return null;
                }
            }
        }

        #endregion
    }
}

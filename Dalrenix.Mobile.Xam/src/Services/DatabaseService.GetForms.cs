/*
 * Reads form data from the local SQLite store and builds mobile form objects with their type
 * fields and field values. For each field it also attaches the most recent earlier value recorded
 * for the same asset. GetFormFieldValue loads one value; GetForms loads filtered forms in passes
 * (forms, then fields and values per form, then valid-value lists, then optional attachment
 * content); and GetUnsyncedForms puts forms from the trash table, marked deleted, in front of the
 * unsynced forms from GetForms. Every query is scoped to UserService.Instance.CompanyId and runs
 * while holding a lock on the SQLiteConnection, and each public method catches all exceptions and
 * returns null.
 */
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Utilities.Xam;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.Services
{
   internal sealed partial class DatabaseService
   {
      #region FormFieldValue

      /// <summary>
      /// Returns the value with the given id together with its type field definition and previous
      /// value. It returns null when no row matches, when the form belongs to another company, or
      /// when any step throws, and callers cannot tell these cases apart.
      /// </summary>
      public MobileFormFieldValue GetFormFieldValue(Guid? formFieldValueId, IDatabaseConnection customConnection = null)
      {
         // A caller-supplied connection takes precedence; otherwise the default connection is
         // used, and the lock below is taken on that connection's SQLiteConnection object.
         IDatabaseConnection localConnection = customConnection ?? _defaultConnection;
         SQLiteConnection conn = localConnection.SqlConnection;
         // Locking on the SQLiteConnection object serializes this query with the other methods
         // here that lock the same connection.
         lock (conn)
         {
            try
            {
               // The LEFT JOIN to Form is filtered by f.CompanyId in the WHERE clause, so a value
               // whose form row is missing or belongs to another company yields no row. The pffv
               // join picks the previous value: among values of the same type field, on forms for
               // the same asset with a strictly earlier effective date and a non-null text or file
               // name, the one with the latest date. Example: one asset has forms at T1 (value
               // "5"), T2 (no text and no file) and T3; loading a T3 value gives the T1 value as
               // previous.
               string query = @"SELECT
                              ftf.FormTypeFieldId, ftf.Name, ftf.Label, ftf.DataTypeId, ftf.DataTypeName, ftf.IsMultiline,
                              ftf.MinValue, ftf.MaxValue, ftf.MinLength, ftf.MaxLength,
                              ftf.UnitOfMeasureId, ftf.UnitOfMeasureCode, ftf.Description,
                              ftf.Expression, ftf.IsRequired, ftf.IsAccumulator, ftf.IsAttachment,
                              (CASE WHEN EXISTS (SELECT 1 FROM FormTypeFieldValidValue
                              WHERE FormTypeFieldId = ftf.FormTypeFieldId) THEN 1 ELSE 0 END) AS HasValidValues,
                              pffv.FormFieldValueId AS PreviousValueId, pffv.ValueText AS PreviousValueText, pffv.IsValid as PreviousIsValid,
                              pffv.FileName AS PreviousFileName, pffv.FileType AS PreviousFileType, pffv.FileSize AS PreviousFileSize,
                              ffv.FormFieldValueId, ffv.ValueText, ffv.IsValid, ffv.FileName, ffv.FileType, ffv.FileSize, 
                              ffv.SourceSystemId, ffv.IsNew
                           FROM FormFieldValue ffv
                              LEFT JOIN Form f ON f.FormId = ffv.FormId
                              LEFT JOIN FormTypeField ftf ON ftf.FormTypeFieldId = ffv.FormTypeFieldId
                              LEFT JOIN FormFieldValue pffv
                                 ON pffv.FormTypeFieldId = ftf.FormTypeFieldId
                                    AND pffv.FormFieldValueId = (
                                       SELECT iffv.FormFieldValueId
                                       FROM FormFieldValue iffv
                                          INNER JOIN Form if 
                                             ON iffv.FormId = if.FormId
                                       WHERE iffv.FormTypeFieldId = ftf.FormTypeFieldId
                                          AND if.AssetId = f.AssetId
                                          AND if.EffectiveDate < f.EffectiveDate
                                          AND (iffv.ValueText IS NOT NULL OR iffv.FileName IS NOT NULL)
                                       ORDER BY if.EffectiveDate DESC LIMIT 1
                                    )
                           WHERE f.CompanyId = ? AND ffv.FormFieldValueId = ?";

               // Parameters bind in order to the two placeholders: company id first, then value
               // id. FirstOrDefault keeps the first mapped row and yields null when the query
               // returns none.
               return conn.CustomQuery(query, UserService.Instance.CompanyId, formFieldValueId)
                  .Select(row =>
                  {
                     MobileFormFieldValue formFieldValue = new MobileFormFieldValue();
                     // Nullable columns become null properties, and DataType, Unit and
                     // PreviousValue are only built when their id column is non-null. Lengths are
                     // read through Convert.ToDecimal and cast to int, which truncates, so a
                     // stored 3.9 becomes 3. HasValidValues comes from the CASE EXISTS expression,
                     // which yields 1 or 0 and converts to true or false.
                     formFieldValue.MobileFormTypeField = new MobileFormTypeField
                     {
                        FormTypeFieldId = Guid.Parse((string)row["FormTypeFieldId"]),
                        Name = (string)row["Name"],
                        Label = (string)row["Label"],
                        DataType = row["DataTypeId"] != null ?
                           new DataType
                           {
                              DataTypeId = Guid.Parse((string)row["DataTypeId"]),
                              Name = (string)row["DataTypeName"]
                           } : null,
                        IsMultiline = Convert.ToBoolean(row["IsMultiline"]),
                        MinValue = row["MinValue"] != null ? Convert.ToDecimal(row["MinValue"]) : (decimal?)null,
                        MaxValue = row["MaxValue"] != null ? Convert.ToDecimal(row["MaxValue"]) : (decimal?)null,
                        MinLength = row["MinLength"] != null ? (int)Convert.ToDecimal(row["MinLength"]) : (int?)null,
                        MaxLength = row["MaxLength"] != null ? (int)Convert.ToDecimal(row["MaxLength"]) : (int?)null,
                        Unit = row["UnitOfMeasureId"] != null ?
                           new Unit
                           {
                              UnitId = Guid.Parse((string)row["UnitOfMeasureId"]),
                              Code = (string)row["UnitOfMeasureCode"]
                           } : null,
                        Description = (string)row["Description"],
                        Expression = (string)row["Expression"],
                        IsRequired = Convert.ToBoolean(row["IsRequired"]),
                        IsAccumulator = Convert.ToBoolean(row["IsAccumulator"]),
                        IsAttachment = Convert.ToBoolean(row["IsAttachment"]),
                        HasValidValues = Convert.ToBoolean(row["HasValidValues"]),
                        PreviousValue = row["PreviousValueId"] != null ?
                           new FormFieldValue
                           {
                              FormFieldValueId = Guid.Parse((string)row["PreviousValueId"]),
                              ValueText = (string)row["PreviousValueText"],
                              IsValid = Convert.ToBoolean(row["PreviousIsValid"]),
                              FileName = (string)row["PreviousFileName"],
                              FileType = (string)row["PreviousFileType"],
                              FileSize = row["PreviousFileSize"] != null ? Convert.ToInt64(row["PreviousFileSize"]) : (long?)null
                           } : null
                     };
                     // The value columns come from ffv, which the WHERE clause requires to match
                     // the requested id.
                     formFieldValue.FormFieldValueId = Guid.Parse((string)row["FormFieldValueId"]);
                     formFieldValue.ValueText = (string)row["ValueText"];
                     formFieldValue.IsValid = Convert.ToBoolean(row["IsValid"]);
                     formFieldValue.FileName = (string)row["FileName"];
                     formFieldValue.FileType = (string)row["FileType"];
                     formFieldValue.FileSize = row["FileSize"] != null ? Convert.ToInt64(row["FileSize"]) : (long?)null;
                     formFieldValue.SourceSystemId = (string)row["SourceSystemId"];
                     formFieldValue.IsNew = Convert.ToBoolean(row["IsNew"]);

                     return formFieldValue;
                  })
                  .ToList()
                  .FirstOrDefault();
            }
            catch (Exception ex)
            {
               // Any failure, including a Guid.Parse or cast on an unexpected column value, ends
               // here; the exception is discarded and the caller sees only null.
               return null;
            }
         }
      }

      #endregion FormFieldValue

      #region Form

      /// <summary>
      /// Returns forms of the current company, newest effective date first, optionally restricted
      /// to one asset and one form type; when includeSynced is false, only rows with IsSynced false
      /// are kept. Each form gets its type's fields in display order, the values it has, each
      /// field's previous value and valid values. If includeAttachmentContent is set, it also gets
      /// the file content of attachment values. Returns null on any exception.
      /// </summary>
      public async Task<List<MobileForm>> GetForms(Guid? assetId, Guid? formTypeId = null, bool includeSynced = true, bool includeAttachmentContent = false, IDatabaseConnection customConnection = null)
      {
         IDatabaseConnection localConnection = customConnection ?? _defaultConnection;
         SQLiteConnection conn = localConnection.SqlConnection;
         // Assigned inside the lock and read after it, when attachments are loaded.
         List<MobileForm> returnList;

         try
         {
            // The database reads happen under the lock. Attachment loading further down uses
            // await, which C# does not allow inside a lock block, so it runs after the lock is
            // released.
            lock (conn)
            {
               // Arguments are appended in the same order as their placeholders are appended to
               // the query, which keeps each ? bound to its value; the company id always fills the
               // first one.
               List<object> args = new List<object>();
               args.Add(UserService.Instance.CompanyId);

               string formQuery = @"SELECT
                              f.FormId, f.EffectiveDate, f.AssetId, a.Name AS AssetName, f.FormTypeId, ft.Name AS FormTypeName, f.WellKnownText, 
                              f.CompanyId, f.SourceSystemId, f.CreateDate, f.CreateUser, f.LastModifiedDate, f.LastModifiedUser, f.IsNew
                           FROM Form f
                              INNER JOIN FormType ft ON (f.FormTypeId = ft.FormTypeId)
                              INNER JOIN Asset a ON (f.AssetId = a.AssetId)
                           WHERE f.CompanyId = ?";

               // A null filter adds no condition, so passing null for both assetId and formTypeId
               // returns forms for every asset and type.
               if (assetId != null)
               {
                  formQuery += " AND f.AssetId = ?";
                  args.Add(assetId);
               }

               if (formTypeId != null)
               {
                  formQuery += " AND f.FormTypeId = ?";
                  args.Add(formTypeId);
               }

               // Example: includeSynced false with an assetId binds company, asset and false in
               // that order, matching only forms of that asset whose IsSynced is false.
               if (!includeSynced)
               {
                  formQuery += " AND f.IsSynced = ?";
                  args.Add(false);
               }

               // Order by the newest forms first.
               formQuery += " ORDER BY f.EffectiveDate DESC, ft.Name, a.Name";

               // The inner joins drop forms whose type or asset row is missing. EffectiveDate and
               // the audit dates are read as strings and parsed with DateTime.Parse.
               returnList = conn.CustomQuery(formQuery, args.ToArray())
                  .Select(row => new MobileForm
                  {
                     // Form
                     FormId = Guid.Parse((string)row["FormId"]),
                     EffectiveDate = DateTime.Parse((string)row["EffectiveDate"]),
                     Asset = new MobileAsset
                     {
                        AssetId = Guid.Parse((string)row["AssetId"]),
                        Name = (string)row["AssetName"]
                     },
                     FormType = new MobileFormType
                     {
                        FormTypeId = Guid.Parse((string)row["FormTypeId"]),
                        Name = (string)row["FormTypeName"]
                     },
                     WellKnownText = (string)row["WellKnownText"],

                     // DalrenixXamarinEntity
                     CompanyId = Guid.Parse((string)row["CompanyId"]),
                     SourceSystemId = (string)row["SourceSystemId"],
                     CreateDate = DateTime.Parse((string)row["CreateDate"]),
                     CreateUser = (string)row["CreateUser"],
                     LastModifiedDate = DateTime.Parse((string)row["LastModifiedDate"]),
                     LastModifiedUser = (string)row["LastModifiedUser"],
                     IsNew = Convert.ToBoolean(row["IsNew"])
                  })
                  .ToList();

               // Load the fields (with joined field values) for each form.
               string fieldQuery = @"SELECT ftf.FormTypeFieldId, ftf.Name, ftf.Label, ftf.DataTypeId, ftf.DataTypeName, ftf.IsMultiline,
                                          ftf.MinValue, ftf.MaxValue, ftf.MinLength, ftf.MaxLength,
                                          ftf.UnitOfMeasureId, ftf.UnitOfMeasureCode, ftf.Description,
                                          ftf.Expression, ftf.IsRequired, ftf.IsAccumulator, ftf.IsAttachment,
                                          (CASE WHEN EXISTS (SELECT 1 FROM FormTypeFieldValidValue
                                          WHERE FormTypeFieldId = ftf.FormTypeFieldId) THEN 1 ELSE 0 END) AS HasValidValues,
                                          pffv.FormFieldValueId AS PreviousValueId, pffv.ValueText AS PreviousValueText, pffv.IsValid AS PreviousIsValid,
                                          pffv.FileName AS PreviousFileName, pffv.FileType AS PreviousFileType, pffv.FileSize AS PreviousFileSize,
                                          ffv.FormFieldValueId, ffv.ValueText, ffv.IsValid, ffv.FileName, ffv.FileType, ffv.FileSize, 
                                          ffv.SourceSystemId, ffv.IsNew
                                       FROM FormTypeField ftf
                                          LEFT JOIN FormFieldValue ffv
                                             ON ffv.FormTypeFieldId = ftf.FormTypeFieldId
                                                AND ffv.FormId = ?
                                          LEFT JOIN FormFieldValue pffv
                                             ON pffv.FormTypeFieldId = ftf.FormTypeFieldId
                                                AND pffv.FormFieldValueId = (
                                                   SELECT iffv.FormFieldValueId
                                                   FROM FormFieldValue iffv
                                                      INNER JOIN Form if 
                                                         ON iffv.FormId = if.FormId
                                                   WHERE iffv.FormTypeFieldId = ftf.FormTypeFieldId
                                                      AND if.AssetId = ?
                                                      AND if.EffectiveDate < ?
                                                      AND (iffv.ValueText IS NOT NULL OR iffv.FileName IS NOT NULL)
                                                   ORDER BY if.EffectiveDate DESC LIMIT 1
                                                )
                                       WHERE ftf.FormTypeId = ?
                                       ORDER BY ftf.DisplayOrder";

               // The field query runs once per form. Its placeholders bind in order to the form id
               // (for the form's own values), the asset id and effective date (for the
               // previous-value subquery), and the form type id (for the field list).
               foreach (MobileForm form in returnList)
               {
                  List<MobileFormTypeField> fields = new List<MobileFormTypeField>();
                  List<MobileFormFieldValue> values = new List<MobileFormFieldValue>();
                  MobileFormType ft = form.MobileFormType;

                  // Because FormFieldValue is left-joined, every field of the type produces a row,
                  // with null value columns when this form has no value for it. The effective date
                  // is bound as a string from DateTimeUtil.ToUniversalIsoString, matching how
                  // Form.EffectiveDate is read back as text for the < comparison in the subquery.
                  foreach (Dictionary<string, object> row in conn.CustomQuery(fieldQuery, form.FormId, form.Asset?.AssetId, DateTimeUtil.ToUniversalIsoString(form.EffectiveDate), ft.FormTypeId))
                  {
                     MobileFormTypeField field = new MobileFormTypeField
                     {
                        FormTypeFieldId = Guid.Parse((string)row["FormTypeFieldId"]),
                        Name = (string)row["Name"],
                        Label = (string)row["Label"],
                        DataType = row["DataTypeId"] != null ?
                           new DataType
                           {
                              DataTypeId = Guid.Parse((string)row["DataTypeId"]),
                              Name = (string)row["DataTypeName"]
                           } : null,
                        IsMultiline = Convert.ToBoolean(row["IsMultiline"]),
                        MinValue = row["MinValue"] != null ? Convert.ToDecimal(row["MinValue"]) : (decimal?)null,
                        MaxValue = row["MaxValue"] != null ? Convert.ToDecimal(row["MaxValue"]) : (decimal?)null,
                        MinLength = row["MinLength"] != null ? (int)Convert.ToDecimal(row["MinLength"]) : (int?)null,
                        MaxLength = row["MaxLength"] != null ? (int)Convert.ToDecimal(row["MaxLength"]) : (int?)null,
                        Unit = row["UnitOfMeasureId"] != null ?
                           new Unit
                           {
                              UnitId = Guid.Parse((string)row["UnitOfMeasureId"]),
                              Code = (string)row["UnitOfMeasureCode"]
                           } : null,
                        Description = (string)row["Description"],
                        Expression = (string)row["Expression"],
                        IsRequired = Convert.ToBoolean(row["IsRequired"]),
                        IsAccumulator = Convert.ToBoolean(row["IsAccumulator"]),
                        IsAttachment = Convert.ToBoolean(row["IsAttachment"]),
                        HasValidValues = Convert.ToBoolean(row["HasValidValues"]),
                        PreviousValue = row["PreviousValueId"] != null ?
                           new FormFieldValue
                           {
                              FormFieldValueId = Guid.Parse((string)row["PreviousValueId"]),
                              ValueText = (string)row["PreviousValueText"],
                              IsValid = Convert.ToBoolean(row["PreviousIsValid"]),
                              FileName = (string)row["PreviousFileName"],
                              FileType = (string)row["PreviousFileType"],
                              FileSize = row["PreviousFileSize"] != null ? Convert.ToInt64(row["PreviousFileSize"]) : (long?)null
                           } : null
                     };
                     fields.Add(field);

                     // A value object is added only when the form has a value row for the field,
                     // so values can hold fewer entries than fields. Each value points at the same
                     // field object added to fields.
                     if (row["FormFieldValueId"] != null)
                     {
                        values.Add(new MobileFormFieldValue
                        {
                           FormFieldValueId = Guid.Parse((string)row["FormFieldValueId"]),
                           MobileFormTypeField = field,
                           ValueText = (string)row["ValueText"],
                           IsValid = Convert.ToBoolean(row["IsValid"]),
                           FileName = (string)row["FileName"],
                           FileType = (string)row["FileType"],
                           FileSize = row["FileSize"] != null ? Convert.ToInt64(row["FileSize"]) : (long?)null,
                           SourceSystemId = (string)row["SourceSystemId"],
                           IsNew = Convert.ToBoolean(row["IsNew"])
                        });
                     }

                     // Both lists are reassigned on every row with the same list instances, so
                     // after the loop they hold all rows. If the query returns no rows, these
                     // assignments never run and the form type and form keep whatever collections
                     // they had.
                     ft.MobileFields = fields;
                     form.MobileValues = values;
                  }

                  // Load the valid values for each type field.
                  string validValueQuery = @"SELECT ValueText FROM FormTypeFieldValidValue WHERE FormTypeFieldId = ? ORDER BY ValueText";
                  // Valid values are fetched with a separate query per field, only for fields
                  // whose HasValidValues flag was set by the EXISTS check, and are ordered by
                  // ValueText.
                  if (ft.Fields != null)
                  {
                     foreach (FormTypeField field in ft.Fields)
                     {
                        if (field.HasValidValues)
                        {
                           field.ValidValues = conn.CustomQuery(validValueQuery, field.FormTypeFieldId)
                              .Select(row => (string)row["ValueText"])
                              .ToList();
                        }
                     }
                  }
               }
            }

            // Load the file content for any attachments if specified.
            if (includeAttachmentContent && returnList != null)
            {
               // The attachment service is resolved through the Xamarin.Forms DependencyService,
               // which returns the implementation registered for AbstractAttachmentService.
               AbstractAttachmentService attachmentService = DependencyService.Get<AbstractAttachmentService>();

               foreach (MobileForm form in returnList)
               {
                  if (form.Values != null)
                  {
                     foreach (FormFieldValue formFieldValue in form.Values)
                     {
                        // Values without a type field count as non-attachments through the ??
                        // false, so only values whose field has IsAttachment set are loaded.
                        if (formFieldValue.FormTypeField?.IsAttachment ?? false)
                        {
                           // Each attachment value is wrapped in an adapter, loaded one at a time
                           // with await, and its Content is copied back into FileContent. A
                           // freshly created CancellationToken is never cancelled, so a load
                           // cannot be interrupted from here, and an exception from any load ends
                           // the whole call with null.
                           FormFieldAttachmentAdapter attachment = new FormFieldAttachmentAdapter(formFieldValue);
                           await attachmentService.LoadAttachmentContent(attachment, new System.Threading.CancellationToken());
                           formFieldValue.FileContent = attachment.Content;
                        }
                     }
                  }
               }
            }

            // When no error occurs this is a list, empty if no form matched the filters.
            return returnList;
         }
         catch (Exception ex)
         {
            return null;
         }
      }

      #endregion Form

      #region Unsynced Items

      /// <summary>
      /// Returns the current company's unsynced forms with attachment content, preceded by the
      /// forms in FormTrash marked as deleted. Returns null when GetForms returned null or when the
      /// trash query or its parsing throws.
      /// </summary>
      public async Task<List<MobileForm>> GetUnsyncedForms(IDatabaseConnection customConnection = null)
      {
         IDatabaseConnection localConnection = customConnection ?? _defaultConnection;
         SQLiteConnection conn = localConnection.SqlConnection;

         // Arguments: no asset or type filter, includeSynced false, attachment content included,
         // same connection. GetForms takes and releases the connection lock itself, and the lock
         // below is acquired separately afterwards, since the await cannot sit inside a lock
         // block.
         List<MobileForm> mobileForms = await GetForms(null, null, false, true, localConnection);

         lock (conn)
         {
            try
            {
               List<object> args = new List<object>();
               args.Add(UserService.Instance.CompanyId);

               // Trash rows carry only identifying data: form, type and asset with their names,
               // effective date, company and IsNew. The inner joins skip trash rows whose type or
               // asset row is missing.
               string query = @"SELECT 
                              f.FormId, f.FormTypeId, ft.Name AS FormTypeName, 
                              f.AssetId, a.Name AS AssetName, f.EffectiveDate, f.CompanyId, f.IsNew
                           FROM FormTrash f
                              INNER JOIN FormType ft ON (f.FormTypeId = ft.FormTypeId)
                              INNER JOIN Asset a ON (f.AssetId = a.AssetId)
                           WHERE f.CompanyId = ?";

               foreach (Dictionary<string, object> row in conn.CustomQuery(query, args.ToArray()))
               {
                  // Each trash form is inserted at index 0, so trash forms come before the
                  // unsynced forms and in reverse query order: rows A then B give B, A, then the
                  // GetForms results. Only the listed properties are set, so trash forms carry no
                  // fields or values, and IsDeleted distinguishes them from the forms returned by
                  // GetForms.
                  mobileForms.Insert(0, new MobileForm
                  {
                     // Form
                     FormId = Guid.Parse((string)row["FormId"]),
                     FormType = new MobileFormType
                     {
                        FormTypeId = Guid.Parse((string)row["FormTypeId"]),
                        Name = (string)row["FormTypeName"]
                     },
                     Asset = new MobileAsset
                     {
                        AssetId = Guid.Parse((string)row["AssetId"]),
                        Name = (string)row["AssetName"]
                     },
                     EffectiveDate = DateTime.Parse((string)row["EffectiveDate"]),

                     // DalrenixXamarinEntity
                     CompanyId = Guid.Parse((string)row["CompanyId"]),
                     IsNew = Convert.ToBoolean(row["IsNew"]),
                     IsDeleted = true
                  });
               }

               return mobileForms;
            }
            catch (Exception ex)
            {
               // The exception is discarded, and the caller gets null even when GetForms itself
               // succeeded.
               return null;
            }
         }
      }

      #endregion Unsynced Items
   }
}

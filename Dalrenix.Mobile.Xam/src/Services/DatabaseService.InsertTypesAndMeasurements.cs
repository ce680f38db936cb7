using System;
using System.Linq;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.Services
{
   /// <summary>
   /// Functions for inserting/updating/deleting local SQLite database records.
   /// </summary>
   internal sealed partial class DatabaseService
   {
      #region PropertyType

      /// <summary>
      /// Inserts updates to a local database property type.
      /// </summary>
      /// <param name="propertyType">A MobilePropertyType containing the data to be inserted.</param>
      /// <param name="customConnection">An optional custom connection to use for the transaction.</param>
      /// <returns>The inserted MobilePropertyType.</returns>
      public MobilePropertyType InsertPropertyType(MobilePropertyType propertyType, IDatabaseConnection customConnection = null)
      {
         IDatabaseConnection connObj = customConnection ?? _defaultConnection;
         SQLiteConnection conn = connObj.SqlConnection;

         // Locking the connection keeps the upsert pairs from interleaving with other threads'
         // statements, which would corrupt changes().
         lock (conn)
         {
            // If we already have a transaction in progress, we don't want to nest more transactions within it.
            bool wasAlreadyInTransaction = conn.IsInTransaction;

            try
            {
               BeginTransaction(connObj);

               // Remove existing valid values.
               conn.Execute("DELETE FROM PropertyTypeValidValue WHERE PropertyTypeId = ?", propertyType.PropertyTypeId);

               conn.Execute(@"UPDATE PropertyType SET Name = ?, AssetTypeId = ?, DataTypeId = ?, DataTypeName = ?, MinValue = ?, MaxValue = ?,
                  MinLength = ?, MaxLength = ?, UnitOfMeasureId = ?, UnitOfMeasureCode = ?, CompanyId = ?, CreateDate = ?, CreateUser = ?,
                  CreateMachine = ?, LastModifiedDate = ?, LastModifiedUser = ?, LastModifiedMachine = ? WHERE PropertyTypeId = ?",
                  propertyType.Name, propertyType.AssetType.AssetTypeId, propertyType.DataType.DataTypeId, propertyType.DataType.Name,
                  propertyType.MinValue, propertyType.MaxValue, propertyType.MinLength, propertyType.MaxLength, propertyType.Unit?.UnitId,
                  propertyType.Unit?.Code, propertyType.CompanyId, DateTimeUtil.ToUniversalIsoString(propertyType.CreateDate),
                  propertyType.CreateUser, propertyType.CreateMachine, DateTimeUtil.ToUniversalIsoString(propertyType.LastModifiedDate),
                  propertyType.LastModifiedUser, propertyType.LastModifiedMachine, propertyType.PropertyTypeId);

               // Upsert half two: changes() counts rows touched by the most recent statement on
               // this connection, so the row is inserted only when the UPDATE just above matched
               // nothing. Nothing may execute between the two statements, or changes() would
               // describe that statement instead.
               conn.Execute(@"INSERT INTO PropertyType(PropertyTypeId, Name, AssetTypeId, DataTypeId, DataTypeName, MinValue, MaxValue, MinLength, MaxLength,
                  UnitOfMeasureId, UnitOfMeasureCode, CompanyId, CreateDate, CreateUser, CreateMachine, LastModifiedDate, LastModifiedUser, LastModifiedMachine)
                  SELECT ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ? WHERE changes() = 0",
                  propertyType.PropertyTypeId, propertyType.Name, propertyType.AssetType.AssetTypeId, propertyType.DataType.DataTypeId,
                  propertyType.DataType.Name, propertyType.MinValue, propertyType.MaxValue, propertyType.MinLength, propertyType.MaxLength,
                  propertyType.Unit?.UnitId, propertyType.Unit?.Code, propertyType.CompanyId, DateTimeUtil.ToUniversalIsoString(propertyType.CreateDate),
                  propertyType.CreateUser, propertyType.CreateMachine, DateTimeUtil.ToUniversalIsoString(propertyType.LastModifiedDate),
                  propertyType.LastModifiedUser, propertyType.LastModifiedMachine);

               // Insert valid values.
               if (propertyType.ValidValues != null)
               {
                  foreach (string validValue in propertyType.ValidValues)
                  {
                     // INSERT OR REPLACE lets a duplicate value in the incoming list collapse
                     // instead of failing the transaction.
                     conn.Execute("INSERT OR REPLACE INTO PropertyTypeValidValue VALUES(?, ?)", propertyType.PropertyTypeId, validValue);
                  }
               }

               // Only the call that opened the transaction commits it. When nested in a caller's
               // transaction, the commit is left to that caller.
               if (conn.IsInTransaction && !wasAlreadyInTransaction)
               {
                  CommitTransaction(connObj);
               }

               return propertyType;
            }
            catch (Exception ex)
            {
               // A nested call does not roll back, so the outer caller's transaction stays open.
               // The null return is the only sign of failure here.
               if (conn.IsInTransaction && !wasAlreadyInTransaction)
               {
                  RollbackTransaction(connObj);
               }

               // Failures are reported as null instead of an exception.
               return null;
            }
         }
      }

      #endregion

      #region FormType

      /// <summary>
      /// Inserts updates to a local database form type.
      /// </summary>
      /// <param name="formType">A MobileFormType containing the data to be inserted.</param>
      /// <param name="customConnection">An optional custom connection to use for the transaction.</param>
      /// <returns>The inserted MobileFormType.</returns>
      public MobileFormType InsertFormType(MobileFormType formType, IDatabaseConnection customConnection = null)
      {
         IDatabaseConnection connObj = customConnection ?? _defaultConnection;
         SQLiteConnection conn = connObj.SqlConnection;

         lock (conn)
         {
            // If we already have a transaction in progress, we don't want to nest more transactions within it.
            bool wasAlreadyInTransaction = conn.IsInTransaction;

            try
            {
               BeginTransaction(connObj);

               // Remove fields that don't exist on the form type anymore.
               string selectQuery = @"SELECT ftf.FormTypeFieldId FROM FormTypeField ftf WHERE ftf.FormTypeId = ? ORDER BY ftf.DisplayOrder";
               // Only the ids are loaded; they are compared against the incoming fields to find
               // those dropped from the form type.
               var field = conn.CustomQuery(selectQuery, formType.FormTypeId).Select(row =>
                  new FormTypeField { FormTypeFieldId = Guid.Parse((string)row["FormTypeFieldId"]) }).ToList();
               foreach (FormTypeField fieldItem in field)
               {
                  // A null Fields list removes every stored field of the form type, and is not
                  // treated as "leave fields unchanged".
                  if (formType.Fields == null || !formType.Fields.Exists(f => f.FormTypeFieldId == fieldItem.FormTypeFieldId))
                  {
                     conn.Execute("DELETE FROM FormTypeField WHERE FormTypeFieldId = ?", fieldItem.FormTypeFieldId);
                  }
               }

               conn.Execute(@"UPDATE FormType SET Name = ?, AssetTypeId = ?, FrequencyNeeded = ?, CompanyId = ?, CreateDate = ?, CreateUser = ?,
                  CreateMachine = ?, LastModifiedDate = ?, LastModifiedUser = ?, LastModifiedMachine = ? WHERE FormTypeId = ?",
                  formType.Name, formType.AssetType.AssetTypeId, formType.FrequencyNeeded, formType.CompanyId,
                  DateTimeUtil.ToUniversalIsoString(formType.CreateDate), formType.CreateUser,
                  formType.CreateMachine, DateTimeUtil.ToUniversalIsoString(formType.LastModifiedDate),
                  formType.LastModifiedUser, formType.LastModifiedMachine, formType.FormTypeId);

               // Inserts only when the FormType UPDATE matched no row; it must directly follow
               // that UPDATE because changes() reports the last statement only.
               conn.Execute(@"INSERT INTO FormType(FormTypeId, Name, AssetTypeId, FrequencyNeeded, CompanyId, CreateDate, CreateUser,
                  CreateMachine, LastModifiedDate, LastModifiedUser, LastModifiedMachine) SELECT ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ? WHERE changes() = 0",
                  formType.FormTypeId, formType.Name, formType.AssetType.AssetTypeId, formType.FrequencyNeeded, formType.CompanyId,
                  DateTimeUtil.ToUniversalIsoString(formType.CreateDate), formType.CreateUser,
                  formType.CreateMachine, DateTimeUtil.ToUniversalIsoString(formType.LastModifiedDate),
                  formType.LastModifiedUser, formType.LastModifiedMachine);

               if (formType.Fields != null)
               {
                  foreach (FormTypeField fieldItem in formType.Fields)
                  {
                     // Remove field property valid values.
                     conn.Execute("DELETE FROM FormTypeFieldValidValue WHERE FormTypeFieldId = ?", fieldItem.FormTypeFieldId);

                     conn.Execute(@"UPDATE FormTypeField SET Name = ?, Label = ?, FormTypeId = ?, DataTypeId = ?, DataTypeName = ?, IsMultiline = ?, DisplayOrder = ?,
                        MinValue = ?, MaxValue = ?, MinLength = ?, MaxLength = ?, UnitOfMeasureId = ?, UnitOfMeasureCode = ?, Description = ?, Expression = ?,
                        IsRequired = ?, IsAttachment = ?, DefaultValue = ?, IsAccumulator = ? WHERE FormTypeFieldId = ?",
                        fieldItem.Name, fieldItem.Label, formType.FormTypeId, fieldItem.DataType.DataTypeId, fieldItem.DataType.Name, fieldItem.IsMultiline, fieldItem.DisplayOrder,
                        fieldItem.MinValue, fieldItem.MaxValue, fieldItem.MinLength, fieldItem.MaxLength, fieldItem.Unit?.UnitId,
                        fieldItem.Unit?.Code, fieldItem.Description, fieldItem.Expression, fieldItem.IsRequired,
                        fieldItem.IsAttachment, fieldItem.DefaultValue, fieldItem.IsAccumulator, fieldItem.FormTypeFieldId);

                     // Same upsert pairing per field: the INSERT runs only if the field UPDATE
                     // above touched no row. The valid-value DELETE comes before the UPDATE so
                     // that it cannot be the statement changes() reads.
                     conn.Execute(@"INSERT INTO FormTypeField(FormTypeFieldId, Name, Label, FormTypeId, DataTypeId, DataTypeName, IsMultiline, DisplayOrder, MinValue,
                        MaxValue, MinLength, MaxLength, UnitOfMeasureId, UnitOfMeasureCode, Description, Expression, IsRequired, IsAttachment, DefaultValue, IsAccumulator)
                        SELECT ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ? WHERE changes() = 0",
                        fieldItem.FormTypeFieldId, fieldItem.Name, fieldItem.Label, formType.FormTypeId, fieldItem.DataType.DataTypeId,
                        fieldItem.DataType.Name, fieldItem.IsMultiline, fieldItem.DisplayOrder, fieldItem.MinValue, fieldItem.MaxValue, fieldItem.MinLength, fieldItem.MaxLength, fieldItem.Unit?.UnitId,
                        fieldItem.Unit?.Code, fieldItem.Description, fieldItem.Expression, fieldItem.IsRequired,
                        fieldItem.IsAttachment, fieldItem.DefaultValue, fieldItem.IsAccumulator);

                     // Insert field property valid values.
                     if (fieldItem.ValidValues != null)
                     {
                        foreach (string validValueItem in fieldItem.ValidValues)
                        {
                           // A duplicate value within one field's list is replaced rather than
                           // raising a constraint error.
                           conn.Execute("INSERT OR REPLACE INTO FormTypeFieldValidValue VALUES(?, ?)", fieldItem.FormTypeFieldId, validValueItem);
                        }
                     }
                  }
               }

               if (conn.IsInTransaction && !wasAlreadyInTransaction)
               {
                  CommitTransaction(connObj);
               }

               return formType;
            }
            catch (Exception ex)
            {
               if (conn.IsInTransaction && !wasAlreadyInTransaction)
               {
                  RollbackTransaction(connObj);
               }

               return null;
            }
         }
      }

      #endregion

      #region AssetFormType

      /// <summary>
      /// Inserts updates to a local database asset form type.
      /// </summary>
      /// <param name="assetFormType">A MobileAssetFormType containing the data to be inserted.</param>
      /// <param name="customConnection">An optional custom connection to use for the transaction.</param>
      /// <returns>The inserted MobileAssetFormType.</returns>
      public MobileAssetFormType InsertAssetFormType(MobileAssetFormType assetFormType, IDatabaseConnection customConnection = null)
      {
         IDatabaseConnection connObj = customConnection ?? _defaultConnection;
         SQLiteConnection conn = connObj.SqlConnection;

         lock (conn)
         {
            // If we already have a transaction in progress, we don't want to nest more transactions within it.
            bool wasAlreadyInTransaction = conn.IsInTransaction;

            try
            {
               BeginTransaction(connObj);

               // The row count is kept because an existing assignment must refresh the needed
               // flags even when HasValueNeeded is now false, which may clear a flag set earlier.
               // OriginalHasValueNeeded is overwritten with the same incoming value.
               int affectedRows = conn.Execute(@"UPDATE AssetFormType SET AssetId = ?, FormTypeId = ?, HasValueNeeded = ?, OriginalHasValueNeeded = ?,
                  CompanyId = ?, CreateDate = ?, CreateUser = ?, CreateMachine = ?, LastModifiedDate = ?, LastModifiedUser = ?, LastModifiedMachine = ?
                  WHERE AssetFormTypeId = ?", assetFormType.Asset.AssetId, assetFormType.FormType.FormTypeId, assetFormType.HasValueNeeded, assetFormType.HasValueNeeded,
                  assetFormType.CompanyId, DateTimeUtil.ToUniversalIsoString(assetFormType.CreateDate), assetFormType.CreateUser,
                  assetFormType.CreateMachine, DateTimeUtil.ToUniversalIsoString(assetFormType.LastModifiedDate),
                  assetFormType.LastModifiedUser, assetFormType.LastModifiedMachine, assetFormType.AssetFormTypeId);

               // Upsert insert path; changes() is 0 only when the UPDATE above found no
               // AssetFormType row.
               conn.Execute(@"INSERT INTO AssetFormType(AssetFormTypeId, AssetId, FormTypeId, HasValueNeeded, OriginalHasValueNeeded, 
                  CompanyId, CreateDate, CreateUser, CreateMachine, LastModifiedDate, LastModifiedUser, LastModifiedMachine)
                  SELECT ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?
                  WHERE changes() = 0", assetFormType.AssetFormTypeId, assetFormType.Asset.AssetId, assetFormType.FormType.FormTypeId,
                  assetFormType.HasValueNeeded, assetFormType.HasValueNeeded,
                  assetFormType.CompanyId, DateTimeUtil.ToUniversalIsoString(assetFormType.CreateDate),
                  assetFormType.CreateUser, assetFormType.CreateMachine, DateTimeUtil.ToUniversalIsoString(assetFormType.LastModifiedDate),
                  assetFormType.LastModifiedUser, assetFormType.LastModifiedMachine);

               Asset asset = assetFormType.Asset;

               // Refresh the validation of asset form required state.
               if (assetFormType.HasValueNeeded || affectedRows > 0)
               {
                  // Runs inside the same transaction, so a failure here also rolls back the
                  // upsert. asset.AssetId.Value throws if the asset has no id, which ends in the
                  // catch and a null return.
                  RefreshAssetHasFormValueNeeded(asset.AssetId.Value, asset.ParentAsset?.AssetId, asset.AssetGroup?.AssetGroupId, assetFormType.HasValueNeeded, connObj);
               }

               if (conn.IsInTransaction && !wasAlreadyInTransaction)
               {
                  CommitTransaction(connObj);
               }

               return assetFormType;
            }
            catch (Exception ex)
            {
               if (conn.IsInTransaction && !wasAlreadyInTransaction)
               {
                  RollbackTransaction(connObj);
               }

               return null;
            }
         }
      }

      #endregion

      #region Measurement

      /// <summary>
      /// Inserts updates to a local database measurement, or updates an existing record.
      /// </summary>
      /// <param name="measurement">A MobileMeasurement containing the data to be inserted/updated.</param>
      /// <param name="isModified">True if the user modified the record; otherwise, false if the record is from the server.</param>
      /// <param name="customConnection">An optional custom connection to use for the transaction.</param>
      /// <returns>The inserted MobileMeasurement.</returns>
      public MobileMeasurement InsertMeasurement(MobileMeasurement measurement, bool isModified = true, IDatabaseConnection customConnection = null)
      {
         IDatabaseConnection connObj = customConnection ?? _defaultConnection;
         SQLiteConnection conn = connObj.SqlConnection;

         lock (conn)
         {
            // If we already have a transaction in progress, we don't want to nest more transactions within it.
            bool wasAlreadyInTransaction = conn.IsInTransaction;

            // Stays true unless a server record is found to have pending local changes.
            bool isSingleMeasurementInsert = true;

            try
            {
               BeginTransaction(connObj);

               // Check if we have a transient ID mapping, which occurs if the record was just synced and assigned a new ID.
               Guid? localId = GetTransientIdMapping(measurement.MeasurementId, connObj);
               // A mapping redirects the write to the local id, so the row just synced is updated
               // instead of duplicated under the server-assigned id.
               if (localId != null)
               {
                  measurement.MeasurementId = localId;
                  measurement.IsNew = false;
               }

               // A null id means a record that was never stored, so the metadata is stamped here
               // with local time and the current user and device. CompanyId falls back to an empty
               // id when the user has none.
               if (measurement.MeasurementId == null)
               {
                  // No transient ID mapping, therefore we must be inserting a new record and need to set all the metadata fields.
                  measurement.MeasurementId = Guid.NewGuid();
                  // Create and last-modified values start equal for a new record.
                  measurement.CreateDate = measurement.LastModifiedDate = DateTime.Now;
                  measurement.CreateUser = measurement.LastModifiedUser = UserService.Instance.UserName;
                  measurement.CreateMachine = measurement.LastModifiedMachine = DeviceUtil.GetDeviceNameOrModel();
                  measurement.CompanyId = (UserService.Instance.CompanyId ?? Guid.Empty);

                  Asset asset = measurement.Asset;

                  // We must refresh/expire the HasMeasurementValueNeeded flag for all the combinations of [AssetId, ParentAssetId, AssetGroupId, MeasurementTypeId].
                  // Due to inheritance, if any asset has the flag true due to the inserted measurement, then so might all of its subassets, and any measurements
                  // of those same types assigned to those assets.
                  if (conn.Execute(@"UPDATE AssetMeasurementType
                     SET HasValueNeeded = 0
                     WHERE AssetId = ?
                        AND MeasurementTypeId = ?
                        AND HasValueNeeded > 0", asset.AssetId, measurement.MeasurementType.MeasurementTypeId) > 0)
                  {
                     RefreshAssetHasMeasurementValueNeeded(asset.AssetId.Value, asset.ParentAsset?.AssetId, asset.AssetGroup?.AssetGroupId, false, connObj);
                  }
               }
               else if (isModified)
               {
                  // If a measurement existed for this effective date but had been deleted, and the synced record is being re-added, we want to set it as modified
                  // so it will sync back to the server instead of being removed again. The last modified date is also set to 'now' to ensure validation continues
                  // to treat this as the most recent measurement, in case it was modified offline.
                  measurement.LastModifiedDate = DateTime.Now;
                  measurement.LastModifiedUser = UserService.Instance.UserName;
                  measurement.LastModifiedMachine = DeviceUtil.GetDeviceNameOrModel();
               }
               else
               {
                  // If the local copy of the record is modified or trashed, we want to retain its existing isSynced and metadata values so it wouldn't get
                  // overwritten until the next sync.
                  string modifiedQuery = @"SELECT COUNT(*) > 0 AS IsModified FROM (
                                                SELECT MeasurementId FROM Measurement WHERE MeasurementId = ? AND IsSynced = 0
                                                UNION
                                                SELECT MeasurementId FROM MeasurementTrash WHERE MeasurementId = ?
                                             )";
                  // When the local row is unsynced or sits in MeasurementTrash, the query returns
                  // true and both SQL commands are skipped, so the server copy does not overwrite
                  // pending local changes. A row that does not exist locally yields false and is
                  // written.
                  isSingleMeasurementInsert = !conn.ExecuteScalar<bool>(modifiedQuery, measurement.MeasurementId, measurement.MeasurementId);
               }

               #region SQL Commands

               if (isSingleMeasurementInsert)
               {
                  conn.Execute(@"UPDATE Measurement SET MeasurementTypeId = ?, AssetId = ?, ValueText = ?, IsValid = ?, EffectiveDate = ?,
                     WellKnownText = ?, CompanyId = ?, SourceSystemId = ?, CreateDate = ?, CreateUser = ?, CreateMachine = ?, LastModifiedDate = ?, LastModifiedUser = ?,
                     LastModifiedMachine = ?, IsSynced = ? 
                     WHERE MeasurementId = ?", measurement.MeasurementType.MeasurementTypeId, measurement.Asset.AssetId,
                     measurement.ValueText, measurement.IsValid, DateTimeUtil.ToUniversalIsoString(measurement.EffectiveDate.TruncateToSeconds()),
                     measurement.WellKnownText, measurement.CompanyId, measurement.SourceSystemId,
                     DateTimeUtil.ToUniversalIsoString(measurement.CreateDate), measurement.CreateUser, measurement.CreateMachine, 
                     DateTimeUtil.ToUniversalIsoString(measurement.LastModifiedDate), measurement.LastModifiedUser,
                     measurement.LastModifiedMachine, !isModified, measurement.MeasurementId);

                  // Inserted only when the UPDATE above matched no row. IsNew is set from
                  // isModified and is written on insert only, so an existing row keeps its IsNew
                  // value. IsSynced is the inverse: user edits store 0 and server records store 1.
                  conn.Execute(@"INSERT INTO Measurement(MeasurementId, MeasurementTypeId, AssetId, ValueText, IsValid,  EffectiveDate, WellKnownText, CompanyId, SourceSystemId,
                     CreateDate, CreateUser, CreateMachine, LastModifiedDate, LastModifiedUser, LastModifiedMachine, IsSynced, IsNew) SELECT 
                     ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ? WHERE changes() = 0", measurement.MeasurementId, measurement.MeasurementType.MeasurementTypeId, measurement.Asset.AssetId,
                     measurement.ValueText, measurement.IsValid, DateTimeUtil.ToUniversalIsoString(measurement.EffectiveDate.TruncateToSeconds()),
                     measurement.WellKnownText, measurement.CompanyId, measurement.SourceSystemId,
                     DateTimeUtil.ToUniversalIsoString(measurement.CreateDate), measurement.CreateUser, measurement.CreateMachine,
                     DateTimeUtil.ToUniversalIsoString(measurement.LastModifiedDate), measurement.LastModifiedUser,
                     measurement.LastModifiedMachine, !isModified, isModified);
               }

               #endregion

               if (conn.IsInTransaction && !wasAlreadyInTransaction)
               {
                  CommitTransaction(connObj);
               }

               return measurement;
            }
            catch (Exception ex)
            {
               if (conn.IsInTransaction && !wasAlreadyInTransaction)
               {
                  RollbackTransaction(connObj);
               }

               // See if it's because there's already a measurement for the asset/type/effective date.
               if (ex is SQLiteException sqliteException && sqliteException.Result == SQLite3.Result.Constraint)
               {
                  // By this point the transaction has already been rolled back when this call
                  // owned it.
                  throw new DatabaseConstraintException($"This asset already has a measurement for {measurement.MeasurementType.Name} for the specified effective date.", ex);
               }

               return null;
            }
         }
      }

      #endregion

      #region AttachmentCategory

      /// <summary>
      /// Inserts or updates a local database attachment category.
      /// </summary>
      /// <param name="attachmentCategory">An AttachmentCategory containing the data to be inserted.</param>
      /// <param name="customConnection">An optional custom connection to use for the transaction.</param>
      /// <returns>The inserted AttachmentCategory.</returns>
      public AttachmentCategory InsertAttachmentCategory(AttachmentCategory attachmentCategory, IDatabaseConnection customConnection = null)
      {
         IDatabaseConnection connObj = customConnection ?? _defaultConnection;
         SQLiteConnection conn = connObj.SqlConnection;

         lock (conn)
         {
            // Unlike the other writers, this one opens no transaction of its own. The two
            // statements run inside a caller's transaction only when one is already active.
            try
            {
               conn.Execute(@"UPDATE AttachmentCategory SET Name = ?, CompanyId = ?, 
                  CreateDate = ?, CreateUser = ?, CreateMachine = ?, LastModifiedDate = ?, LastModifiedUser = ?, LastModifiedMachine = ?
                  WHERE AttachmentCategoryId = ?", attachmentCategory.Name, attachmentCategory.CompanyId,
                  DateTimeUtil.ToUniversalIsoString(attachmentCategory.CreateDate), attachmentCategory.CreateUser,
                  attachmentCategory.CreateMachine, DateTimeUtil.ToUniversalIsoString(attachmentCategory.LastModifiedDate),
                  attachmentCategory.LastModifiedUser, attachmentCategory.LastModifiedMachine,
                  attachmentCategory.AttachmentCategoryId);

               // The row is inserted only if the preceding UPDATE changed nothing.
               conn.Execute(@"INSERT INTO AttachmentCategory(AttachmentCategoryId, Name, CompanyId, 
                  CreateDate, CreateUser, CreateMachine, LastModifiedDate, LastModifiedUser, LastModifiedMachine)
                  SELECT ?, ?, ?, ?, ?, ?, ?, ?, ? WHERE changes() = 0", attachmentCategory.AttachmentCategoryId, attachmentCategory.Name,
                  attachmentCategory.CompanyId, DateTimeUtil.ToUniversalIsoString(attachmentCategory.CreateDate),
                  attachmentCategory.CreateUser, attachmentCategory.CreateMachine, DateTimeUtil.ToUniversalIsoString(attachmentCategory.LastModifiedDate),
                  attachmentCategory.LastModifiedUser, attachmentCategory.LastModifiedMachine);

               return attachmentCategory;
            }
            catch (Exception ex)
            {
               // Errors are swallowed and reported as null.
               return null;
            }
         }
      }

      #endregion
   }
}

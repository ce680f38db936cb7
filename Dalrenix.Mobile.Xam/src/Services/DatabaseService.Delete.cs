/*
 * Removes records from the local database for each entity kind, either permanently or by moving a
 * summary row into a matching trash table, and prunes old synced history. Every method locks the
 * SqlConnection of the custom connection, or of the default one when none is given, so calls on
 * the same connection run one at a time. Methods that touch more than one table begin a
 * transaction, and they commit or roll back only if they started it, so deletes can nest inside
 * each other or inside a caller's transaction. Deleting measurements, forms, their types, assets
 * or asset groups recalculates the 'value needed' flags of the affected assets and groups.
 * Failures come back as false, except in DeleteHistoricalData, which lets exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Contract.Xam;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Utilities.Xam;

namespace Dalrenix.Mobile.Xam.Services
{
   /// <summary>
   /// This file holds all DatabaseService methods used for
   /// DELETE operations.
   /// </summary>
   internal sealed partial class DatabaseService
	{
        /*************************************************************/
        /**** DELETE methods
        /*************************************************************/
        /// <summary>
        /// This deletes historical data based on the
        /// Max Number of Measurements, Notes, Forms, Attachments and Tasks
        /// from the settings. Should only be called after
        /// the successful sync of measurements, notes, and tasks.
        /// </summary>
        /// <returns>true on success; otherwise false.</returns>
        public async Task<bool> DeleteHistoricalData(CancellationToken token, IDatabaseConnection customConnection = null)
        {
            // success is never set to false, so the method returns true whenever it finishes;
            // failures reach the caller as exceptions instead.
            var success = true;
            // Unlike most other methods here, no transaction is opened, so each of the five DELETE
            // statements below stands on its own.
            var connection = (customConnection ?? _defaultConnection).SqlConnection;

            // The lock covers only the synchronous SQL deletes. C# does not allow await inside a
            // lock body, so the attachment cache work further down runs after the lock is
            // released.
            lock (connection)
            {
                try
                {
                    // Keeps only the newest MaxNumberOfMeasurements synced measurements per asset
                    // and measurement type. For each synced row, the subquery counts synced rows
                    // of the same asset and type whose EffectiveDate is the same or later, itself
                    // included. Rows whose count exceeds the limit are deleted. Example with a
                    // limit of 3 and five synced rows dated d1 < d2 < d3 < d4 < d5: the counts are
                    // 5, 4, 3, 2, 1, so d1 and d2 go. Rows with equal dates count each other.
                    // Unsynced rows are never deleted and never counted.
                    connection.Execute(@"DELETE FROM Measurement WHERE IsSynced = ? AND MeasurementId IN (
                  SELECT
                     m1.MeasurementId
                  FROM Measurement m1
                  WHERE m1.IsSynced = ? AND
                     (SELECT COUNT(*)
                        FROM Measurement m2
                        WHERE m2.IsSynced = ?
                           AND m1.EffectiveDate <= m2.EffectiveDate
                           AND m1.AssetId = m2.AssetId
                           AND m1.MeasurementTypeId = m2.MeasurementTypeId) > ?
               )", true, true, true, SettingsService.MaxNumberOfMeasurements);

                    // Same newest-N rule for synced notes, but grouped only by asset and limited
                    // by MaxNumberOfNotes. With a limit of 2 and three synced notes on one asset,
                    // only the oldest note has a count of 3 and is removed.
                    connection.Execute(@"DELETE FROM Note WHERE IsSynced = ? AND NoteId IN (
                  SELECT
                     n1.NoteId
                  FROM Note n1
                  WHERE n1.IsSynced = ? AND
                     (SELECT COUNT(*)
                        FROM Note n2
                        WHERE n2.IsSynced = ?
                           AND n1.EffectiveDate <= n2.EffectiveDate
                           AND n1.AssetId = n2.AssetId) > ?
               )", true, true, true, SettingsService.MaxNumberOfNotes);

                    // Same newest-N rule for synced forms, grouped by asset only, so forms of
                    // different form types on one asset share the MaxNumberOfForms limit.
                    connection.Execute(@"DELETE FROM Form WHERE IsSynced = ? AND FormId IN (
                  SELECT
                     f1.FormId
                  FROM Form f1
                  WHERE f1.IsSynced = ? AND
                     (SELECT COUNT(*)
                        FROM Form f2
                        WHERE f2.IsSynced = ?
                           AND f1.EffectiveDate <= f2.EffectiveDate
                           AND f1.AssetId = f2.AssetId) > ?
               )", true, true, true, SettingsService.MaxNumberOfForms);

                    // Attachments follow the same rule per asset, but they are ordered by
                    // CreateDate rather than EffectiveDate and limited by MaxNumberOfAttachments.
                    connection.Execute(@"DELETE FROM Attachment WHERE IsSynced = ? AND AttachmentId IN (
                  SELECT
                     a1.AttachmentId
                  FROM Attachment a1
                  WHERE a1.IsSynced = ? AND
                     (SELECT COUNT(*)
                        FROM Attachment a2
                        WHERE a2.IsSynced = ?
                           AND a1.CreateDate <= a2.CreateDate
                           AND a1.AssetId = a2.AssetId) > ?
               )", true, true, true, SettingsService.MaxNumberOfAttachments);

                    // Tasks are pruned only among synced tasks whose TaskStatusTypeId is the
                    // completed type, grouped by asset and ordered by AssignedOnDate. Open tasks
                    // and unsynced tasks are never removed. The placeholders bind in order: synced
                    // flag, synced flag, completed type id, synced flag, completed type id, then
                    // the MaxNumberOfTasks limit. Example with a limit of 1: two completed synced
                    // tasks on one asset give the older one a count of 2, so it is deleted.
                    connection.Execute(@"DELETE FROM Task WHERE IsSynced = ? AND TaskId IN (
                  SELECT
                     t1.TaskId
                  FROM Task t1
                  WHERE t1.IsSynced = ? 
                     AND t1.TaskStatusTypeId = ? 
                     AND (SELECT COUNT(*)
                        FROM Task t2
                        WHERE t2.IsSynced = ?
                           AND t2.TaskStatusTypeId = ?
                           AND t1.AssignedOnDate <= t2.AssignedOnDate
                           AND t1.AssetId = t2.AssetId) > ?
                  )", true, true, TaskStatusType.CompletedTypeId, true, TaskStatusType.CompletedTypeId, SettingsService.MaxNumberOfTasks, UserService.Instance.UserId, true, TaskStatusType.CompletedTypeId, SettingsService.MaxNumberOfTasks);
                }
                catch (Exception)
                {
                    // The rethrow keeps the original exception and stack trace, and the lock is
                    // released as the exception leaves the lock block.
                    throw;
                }

            }

            // If cancellation is requested here, the database rows removed above stay removed.
            // Only the cache shrinking below is skipped.
            token.ThrowIfCancellationRequested();

            //
            // Now we need to see what attachments we can
            // remove from the file system -- if the number of attachments in the
            // cache directory exceeds the max cache size.
            //
            var allAttachmentsTask = GetAttachments(null, true, false, customConnection);
            // Both lookup tasks are obtained before either is awaited.
            var allFormsTask = GetForms(null, null, true, false, customConnection);
            // The attachment and form PDF services are resolved through the Xamarin.Forms
            // DependencyService, so a platform implementation must be registered for each.
            var attachmentService = DependencyService.Get<AbstractAttachmentService>();
            // The limit is read once here in megabytes and passed to ShrinkCache unchanged.
            var maxAttachmentsCacheSizeMB = SettingsService.MaxAttachmentsCacheSizeMb;
            // The as-cast turns any item that is not an Attachment into a null entry instead of
            // throwing, so the list keeps the same count as the query result.
            var allAttachments = (await allAttachmentsTask)
               .Select(mobileAttachment =>
               {
                  return mobileAttachment as Attachment;
               })
               .ToList();

            //
            // With Forms -- you need to add the attachment
            // Form Field values to the list of all attachments
            // too, because if the DataLink is "Image", this "attachment"
            // will be the Photo reference for the form fields.
            //
            foreach (var form in await allFormsTask)
            {
               // Forms with no Values collection add nothing.
               if (form.Values != null)
               {
                  foreach (var formFieldValue in form.Values)
                  {
                     // The null-conditional chain skips null field values and values without a
                     // FormTypeField. Only fields whose IsAttachment is exactly true are added.
                     if (formFieldValue?.FormTypeField?.IsAttachment == true)
                     {
                        // Each qualifying form field value is wrapped in an adapter so it can be
                        // passed to ShrinkCache in the same list as the real attachments.
                        allAttachments.Add(
                           new Utilities.FormFieldAttachmentAdapter(formFieldValue));
                     }
                  }
               }
            }

            // A second cancellation check, made after both lookups finish, so a cancel requested
            // during the queries stops the run before the cache is shrunk.
            token.ThrowIfCancellationRequested();
            // The token is also handed to ShrinkCache, so cancellation can stop the shrinking part
            // way through.
            await attachmentService.ShrinkCache(maxAttachmentsCacheSizeMB, allAttachments, token);
            // The form PDF cache is cleared on every run that gets this far, whether or not
            // ShrinkCache removed anything.
            DependencyService.Get<AbstractFormPdfService>().ClearFormsCache();
            // Returns the success flag, which is still true at this point.
            return success;
        }

        /// <summary>
        /// Removes one User row by id. A missing id still returns true, because Execute does not
        /// fail when no row matches. Any exception is swallowed and reported as false.
        /// </summary>
        public bool DeleteUser(Guid userId, IDatabaseConnection customConnection = null)
        {
            var connection = (customConnection ?? _defaultConnection).SqlConnection;

            lock (connection)
            {
                try
                {
                    var sql = @"DELETE FROM User WHERE UserId = ?";
                    connection.Execute(sql, userId);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes an asset group and its child groups, depth first, in one transaction. It then
        /// refreshes the parent group's value-needed flags when updateValueNeeded is true. Returns
        /// false, and rolls back if this call began the transaction, when any step throws or any
        /// child delete fails.
        /// </summary>
        public bool DeleteAssetGroup(Guid assetGroupId, IDatabaseConnection customConnection = null,
                                     bool updateValueNeeded = true)
        {
            // The ancestor cache is emptied before any work, so it is cleared even if the delete
            // fails and is rolled back.
            _ancestorGroupCache.Clear();
            var newConnection = customConnection ?? _defaultConnection;
            var connection = newConnection.SqlConnection;

            lock (connection)
            {
                // Captured before BeginTransaction. A true value means an outer caller or
                // recursive parent owns the transaction, and this call must neither commit nor
                // roll it back.
                var wasInTransaction = connection.IsInTransaction;
                try
                {
                    // Nested calls reach this point with a transaction already open. The commit
                    // and rollback checks below rely on wasInTransaction, not on this call, to
                    // tell which level owns it.
                    BeginTransaction(newConnection);

                    // Children are deleted before their parent. The Monitor lock is re-entrant, so
                    // the recursive calls can take the same connection lock on this thread.
                    var childAssetGroups = GetAssetGroups(assetGroupId, null, null);
                    foreach (var childAssetGroup in childAssetGroups)
                    {
                        // Children are deleted with updateValueNeeded false. The flags are then
                        // recalculated once, for the top group's parent, instead of once per
                        // descendant.
                        if (!DeleteAssetGroup(childAssetGroup.AssetGroupId.Value, newConnection, false))
                        {
                            // Turning a false child result into an exception sends control to the
                            // catch block. There, the outermost call rolls back everything deleted
                            // so far.
                            throw new InvalidOperationException("A child asset group could not be deleted.");
                        }
                    }

                    // The group is read before the DELETE because its flags and ParentGroup are
                    // needed afterwards, when the row no longer exists.
                    MobileAssetGroup existingAssetGroup = null;
                    if (updateValueNeeded)
                    {
                        existingAssetGroup = GetAssetGroup(assetGroupId, newConnection);
                    }

                    var sql = @"DELETE FROM AssetGroup WHERE AssetGroupId = ?";
                    connection.Execute(sql, assetGroupId);

                    // existingAssetGroup is null when the lookup finds no group or
                    // updateValueNeeded is false, and then no refresh takes place.
                    if (updateValueNeeded && existingAssetGroup != null)
                    {
                        if (existingAssetGroup.HasMeasurementValueNeeded)
                        {
                            // Only the flag that was set on the deleted group is recalculated. The
                            // parent id may be null for a top-level group and is passed through as
                            // is.
                            RefreshAssetGroupHasMeasurementValueNeeded(existingAssetGroup.ParentGroup?.AssetGroupId, false, newConnection);
                        }

                        if (existingAssetGroup.HasFormValueNeeded)
                        {
                            RefreshAssetGroupHasFormValueNeeded(existingAssetGroup.ParentGroup?.AssetGroupId, false, newConnection);
                        }
                    }

                    // Commits only when this call opened the transaction. For a nested call
                    // wasInTransaction is true, so the outer call commits the whole tree.
                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        CommitTransaction(newConnection);
                    }
                    return true;
                }
                catch (Exception)
                {
                    // Rollback follows the same ownership rule. A nested failure leaves the
                    // transaction open for the outer call, which sees false and throws.
                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        RollbackTransaction(newConnection);
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes an asset and its child assets, depth first, in one transaction. It follows the
        /// same ownership rules for commit and rollback as DeleteAssetGroup. When updateValueNeeded
        /// is true, it then refreshes the value-needed flags of the parent asset or, failing that,
        /// the asset group.
        /// </summary>
        public bool DeleteAsset(Guid assetId, IDatabaseConnection customConnection = null, bool updateValueNeeded = true)
        {
            // Like the group cache above, the ancestor asset cache is emptied first, even if the
            // delete later fails.
            _ancestorAssetCache.Clear();
            var newConnection = customConnection ?? _defaultConnection;
            var connection = newConnection.SqlConnection;

            lock (connection)
            {
                var wasInTransaction = connection.IsInTransaction;
                try
                {
                    BeginTransaction(newConnection);

                    // Child assets are found by passing assetId as the second argument. Each child
                    // is deleted with updateValueNeeded false so that only this top call refreshes
                    // flags.
                    var childAssets = GetAssets(null, assetId, null, null);
                    foreach (var childAsset in childAssets)
                    {
                        if (!DeleteAsset(childAsset.AssetId.Value, newConnection, false))
                        {
                            throw new InvalidOperationException("A child asset could not be deleted.");
                        }
                    }

                    // The asset, its parent asset and its group are read before the DELETE, since
                    // they cannot be loaded once the row is gone. When updateValueNeeded is false,
                    // all three stay null.
                    var existingAsset = updateValueNeeded ? GetAsset(assetId, newConnection) : null;
                    var assetParentAsset = existingAsset?.ParentAsset;
                    var assetGroup = existingAsset?.AssetGroup;

                    var sql = @"DELETE FROM Asset WHERE AssetId = ?";                    
                    connection.Execute(sql, assetId);

                    // The measurement flag is refreshed only when the deleted asset had it set.
                    if (updateValueNeeded && existingAsset != null && existingAsset.HasMeasurementValueNeeded)
                    {
                        // The parent asset takes precedence. The group is refreshed directly only
                        // for an asset with no parent asset, so exactly one of the two is
                        // refreshed.
                        if (assetParentAsset != null)
                        {
                            RefreshAssetHasMeasurementValueNeeded(
                                assetParentAsset.AssetId.Value, null, null, false, newConnection);
                        }
                        else if (assetGroup != null)
                        {
                            RefreshAssetGroupHasMeasurementValueNeeded(assetGroup.AssetGroupId, false, newConnection);
                        }
                    }

                    // The same precedence, parent asset before group, applies to the form
                    // value-needed flag.
                    if (updateValueNeeded && existingAsset != null && existingAsset.HasFormValueNeeded)
                    {
                        if (assetParentAsset != null)
                        {
                            RefreshAssetHasFormValueNeeded(
                                assetParentAsset.AssetId.Value, null, null, false, newConnection);
                        }
                        else if (assetGroup != null)
                        {
                            RefreshAssetGroupHasFormValueNeeded(assetGroup.AssetGroupId, false, newConnection);
                        }
                    }

                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        CommitTransaction(newConnection);
                    }
                    return true;
                }
                catch (Exception)
                {
                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        RollbackTransaction(newConnection);
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes a measurement type and recalculates the measurement value-needed flag for every
        /// asset whose AssetMeasurementType row for that type had HasValueNeeded set. All of this
        /// runs in one transaction with the usual ownership rules.
        /// </summary>
        public bool DeleteMeasurementType(Guid measurementTypeId, IDatabaseConnection customConnection = null)
        {
            var newConnection = customConnection ?? _defaultConnection; 
            var connection = newConnection.SqlConnection;

            lock (connection)
            {
                var wasInTransaction = connection.IsInTransaction;
                try
                {
                    BeginTransaction(newConnection);

                    //
                    // Since this is a delete, we need to know what AssetMeasurementTypes
                    // we are going to impact.  Therefore, we must grab any MeasurementType
                    // values that may be impacted.
                    //
                    var valuesToParse = new List<object>();
                    valuesToParse.Add(measurementTypeId);
                    var sqlAssetMeasurementTypesToImpact = @"SELECT AssetId
                  FROM AssetMeasurementType
                  WHERE MeasurementTypeId = ?
                     AND HasValueNeeded > 0";
                    // The affected asset ids are collected before the DELETE, so the list reflects
                    // the state before the type is removed. Guid.Parse throws on a value that is
                    // not a GUID string, which leads to rollback and false.
                    var assetIdsToRefreshHasValueNeeded =
                       connection.CustomQuery(sqlAssetMeasurementTypesToImpact, valuesToParse.ToArray())
                                 .Select(row => Guid.Parse((string)row["AssetId"]))
                                 .ToList();

                    //
                    // Now, (and only now) can we actually delete.
                    //
                    var sqlDeleteMeasurementType = @"DELETE FROM MeasurementType WHERE MeasurementTypeId = ?";

                    connection.Execute(sqlDeleteMeasurementType, measurementTypeId);

                    // Each collected asset is refreshed with no parent asset or group ids and
                    // false as the fourth argument, the same pattern DeleteAsset uses for a parent
                    // asset.
                    foreach (var assetIdToRefreshHasValueNeeded in assetIdsToRefreshHasValueNeeded)
                    {
                        RefreshAssetHasMeasurementValueNeeded(
                                   assetIdToRefreshHasValueNeeded, null, null, false, newConnection);
                    }

                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        CommitTransaction(newConnection);
                    }
                    return true;
                }
                catch (Exception)
                {
                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        RollbackTransaction(newConnection);
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Moves a measurement to MeasurementTrash by calling DeleteMeasurement with moveToTrash
        /// set to true.
        /// </summary>
        public bool TrashMeasurement(MobileMeasurement measurement, IDatabaseConnection customConnection = null)
        {
            return DeleteMeasurement(measurement, customConnection, true);
        }

        /// <summary>
        /// Deletes a measurement. It may restore the asset's 'value needed' state first, then
        /// either copies a summary row to MeasurementTrash or removes any trash row with the same
        /// id. The steps run in one transaction, committed only when this call began it.
        /// </summary>
        public bool DeleteMeasurement(MobileMeasurement measurement, IDatabaseConnection customConnection = null,
                                      bool moveToTrash = false)
        {
            var newConnection = customConnection ?? _defaultConnection;
            var connection = newConnection.SqlConnection;

            lock (connection)
            {
                var wasInTransaction = connection.IsInTransaction;
                try
                {
                    BeginTransaction(newConnection);

                    //
                    // If the measurement is new, then it will have a transient id
                    // so we need to translate it to a real measurement id.
                    // In the case of delete, it likely will not be found in
                    // the PendingTransientMeasurementId table, but might in
                    // the rare case where the measurement was created in the
                    // app and deleted some time later before any sync
                    // was ever attempted.
                    //
                    var translatedMeasurementId =
                        GetTransientIdMapping(measurement.MeasurementId, newConnection);

                    // The caller's measurement object is changed in place. A later rollback does
                    // not reset MeasurementId or IsNew.
                    if (translatedMeasurementId != null)
                    {
                        measurement.MeasurementId = translatedMeasurementId;
                        measurement.IsNew = false;
                    }

                    // The value-needed flag is restored only when the measurement's IsDeleted is
                    // false.
                    if (!measurement.IsDeleted)
                    {
                        // Sets HasValueNeeded back to 1 only if it is currently 0, was originally
                        // above 0, and no other unsynced measurement of this asset and type
                        // remains. Example: if the asset's only pending reading is this one, the
                        // NOT EXISTS holds, one row updates and updateCount is 1. If a second
                        // unsynced reading exists, nothing changes. The measurement's own id is
                        // excluded, so the result does not depend on this row being deleted later.
                        var updateCount = connection.Execute(@"UPDATE AssetMeasurementType
                     SET HasValueNeeded = 1 
                     WHERE AssetId = ?
                        AND MeasurementTypeId = ?
                        AND HasValueNeeded = 0
                        AND OriginalHasValueNeeded > 0
                        AND NOT EXISTS (
                           SELECT MeasurementId
                           FROM Measurement
                           WHERE MeasurementTypeId = ?
                              AND AssetId = ?
                              AND MeasurementId <> ?
                              AND IsSynced = ?)",
                                measurement.Asset.AssetId,
                                measurement.MeasurementType.MeasurementTypeId,
                                measurement.MeasurementType.MeasurementTypeId,
                                measurement.Asset.AssetId,
                                measurement.MeasurementId,
                                false);

                        // The asset's flag, and through the passed parent asset and group ids its
                        // ancestors, is recalculated only when a row actually changed.
                        if (updateCount > 0)
                        {
                            RefreshAssetHasMeasurementValueNeeded(measurement.Asset.AssetId.Value,
                                                                  measurement.Asset.ParentAsset?.AssetId,
                                                                  measurement.Asset.AssetGroup?.AssetGroupId,
                                                                  true, newConnection);
                        }
                    }

                    var sql = @"DELETE FROM Measurement WHERE MeasurementId = ?";
                    connection.Execute
                        (sql, measurement.MeasurementId);

                    if (moveToTrash)
                    {
                        // The INSERT lists no columns, so the seven values must follow
                        // MeasurementTrash's column order. The effective date is truncated to
                        // whole seconds and stored as a universal ISO string.
                        var sqlMove = @"INSERT INTO MeasurementTrash VALUES(?, ?, ?, ?, ?, ?, ?)";
                        connection.Execute(sqlMove,
                            measurement.MeasurementId,
                            measurement.MeasurementType.MeasurementTypeId,
                            measurement.Asset.AssetId,
                            measurement.ValueText,
                            measurement.EffectiveDate.TruncateToSeconds().ToUniversalIsoString(),
                            measurement.CompanyId,
                            measurement.IsNew);
                    }
                    else
                    {
                        // A permanent delete also removes any earlier trash copy with this id, so
                        // the measurement leaves no trace in either table.
                        var sqlDelete = @"DELETE FROM MeasurementTrash WHERE MeasurementId = ?";
                        connection.Execute(sqlDelete, measurement.MeasurementId);
                    }

                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        CommitTransaction(newConnection);
                    }

                    return true;
                }
                catch (Exception)
                {
                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        RollbackTransaction(newConnection);
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Removes one AttachmentCategory row by id. No transaction is used, a missing id returns
        /// true, and any exception returns false.
        /// </summary>
        public bool DeleteAttachmentCategory(Guid attachmentCategoryId, IDatabaseConnection customConnection = null)
        {
            var connection = (customConnection ?? _defaultConnection).SqlConnection;

            lock (connection)
            {
                try
                {
                    var sql = @"DELETE FROM AttachmentCategory WHERE AttachmentCategoryId = ?";
                    connection.Execute(sql, attachmentCategoryId);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Moves an attachment to AttachmentTrash by calling DeleteAttachment with moveToTrash set
        /// to true.
        /// </summary>
        public bool TrashAttachment(MobileAttachment attachment, IDatabaseConnection customConnection = null)
        {
            return DeleteAttachment(attachment, customConnection, true);
        }

        /// <summary>
        /// Deletes an attachment row, then either records it in AttachmentTrash or removes any
        /// trash copy. The attachment's stored content is deleted in both cases. There is no
        /// value-needed recalculation for attachments.
        /// </summary>
        public bool DeleteAttachment(MobileAttachment attachment, IDatabaseConnection customConnection = null,
                                     bool moveToTrash = false)
        {
            var newConnection = customConnection ?? _defaultConnection;
            var connection = newConnection.SqlConnection;

            lock (connection)
            {
                var wasInTransaction = connection.IsInTransaction;
                try
                {
                    BeginTransaction(newConnection);

                    //
                    // If the attachment is new, then it will have a transient id
                    // so we need to translate it to a real attachment id.
                    // In the case of delete, it likely will not be found in
                    // the PendingTransientAttachmentId table, but might in
                    // the rare case where the attachment was created in the
                    // app and deleted some time later before any sync
                    // was ever attempted.
                    //
                    var translatedAttachmentId =
                        GetTransientIdMapping(attachment.AttachmentId, newConnection);

                    // As with measurements, the caller's attachment gets the translated id and
                    // IsNew false, and these changes remain even if the transaction is rolled
                    // back.
                    if (translatedAttachmentId != null)
                    {
                        attachment.AttachmentId = translatedAttachmentId;
                        attachment.IsNew = false;
                    }

                    var sql = @"DELETE FROM Attachment WHERE AttachmentId = ?";
                    connection.Execute(sql, attachment.AttachmentId);

                    if (moveToTrash)
                    {
                        // Six positional values in AttachmentTrash column order. CreateDate is
                        // converted to a universal ISO string without the truncation to seconds
                        // used for measurements, notes and forms.
                        var sqlMove = @"INSERT INTO AttachmentTrash VALUES(?, ?, ?, ?, ?, ?)";
                        connection.Execute(sqlMove,
                            attachment.AttachmentId,
                            attachment.Asset.AssetId,
                            attachment.Name,
                            attachment.CreateDate.ToUniversalIsoString(),
                            attachment.CompanyId,
                            attachment.IsNew);
                    }
                    else
                    {
                        var sqlDelete = @"DELETE FROM AttachmentTrash WHERE AttachmentId = ?";
                        connection.Execute(sqlDelete, attachment.AttachmentId);
                    }

                    // Content is deleted even when the row goes to trash. The call runs before the
                    // commit, so an exception here rolls back the row changes when this call owns
                    // the transaction and returns false.
                    DependencyService.Get<AbstractAttachmentService>().DeleteAttachmentContent(attachment);

                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        CommitTransaction(newConnection);
                    }
                    return true;
                }
                catch (Exception)
                {
                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        RollbackTransaction(newConnection);
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Moves a note to NoteTrash by calling DeleteNote with moveToTrash set to true.
        /// </summary>
        public bool TrashNote(MobileNote Note, IDatabaseConnection customConnection = null)
        {
            return DeleteNote(Note, customConnection, true);
        }

        /// <summary>
        /// Deletes a note, translating a transient id first, then either writes a trash row or
        /// clears any existing one. It runs inside a transaction committed or rolled back only by
        /// the call that began it.
        /// </summary>
        public bool DeleteNote(MobileNote note, IDatabaseConnection customConnection = null,
                               bool moveToTrash = false)
        {
            var newConnection = customConnection ?? _defaultConnection;
            var connection = newConnection.SqlConnection;

            lock (connection)
            {
                var wasInTransaction = connection.IsInTransaction;
                try
                {
                    BeginTransaction(newConnection);

                    //
                    // If the note is new, then it will have a transient id
                    // so we need to translate it to a real note id.
                    // In the case of delete, it likely will not be found in
                    // the PendingTransientNoteId table, but might in
                    // the rare case where the note was created in the
                    // app and deleted some time later before any sync
                    // was ever attempted.
                    //
                    var translatedNoteId = GetTransientIdMapping(note.NoteId, newConnection);

                    if (translatedNoteId != null)
                    {
                        // The translated id is written back to the caller's note and is not
                        // restored on rollback.
                        note.NoteId = translatedNoteId;
                        note.IsNew = false;
                    }

                    var sql = @"DELETE FROM Note WHERE NoteId = ?";
                    connection.Execute(sql, note.NoteId);

                    if (moveToTrash)
                    {
                        // Five positional values in NoteTrash column order, with the effective
                        // date truncated to seconds as for measurements.
                        var sqlMove = @"INSERT INTO NoteTrash VALUES(?, ?, ?, ?, ?)";
                        connection.Execute(sqlMove,
                            note.NoteId,
                            note.Asset.AssetId,
                            note.EffectiveDate.TruncateToSeconds().ToUniversalIsoString(),
                            note.CompanyId,
                            note.IsNew);
                    }
                    else
                    {
                        var sqlDelete = @"DELETE FROM NoteTrash WHERE NoteId = ?";
                        connection.Execute(sqlDelete, note.NoteId);
                    }

                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        CommitTransaction(newConnection);
                    }
                    return true;
                }
                catch (Exception)
                {
                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        RollbackTransaction(newConnection);
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Removes one PropertyType row by id. No transaction is used, a missing id still returns
        /// true, and any exception returns false.
        /// </summary>
        public bool DeletePropertyType(Guid propertyTypeId, IDatabaseConnection customConnection = null)
        {
            var connection = (customConnection ?? _defaultConnection).SqlConnection;

            lock (connection)
            {
                try
                {
                    var sql = @"DELETE FROM PropertyType WHERE PropertyTypeId = ?";
                    connection.Execute(sql, propertyTypeId);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Moves a property to PropertyTrash by calling DeleteProperty with moveToTrash set to
        /// true.
        /// </summary>
        public bool TrashProperty(MobileProperty property, IDatabaseConnection customConnection = null)
        {
            return DeleteProperty(property, customConnection, true);
        }

        /// <summary>
        /// Deletes a property with the same transient-id translation and trash handling as notes.
        /// Properties have no date, and no value-needed recalculation is done.
        /// </summary>
        public bool DeleteProperty(MobileProperty property, IDatabaseConnection customConnection = null,
                                      bool moveToTrash = false)
        {
            var newConnection = customConnection ?? _defaultConnection;
            var connection = newConnection.SqlConnection;

            lock (connection)
            {
                var wasInTransaction = connection.IsInTransaction;
                try
                {
                    BeginTransaction(newConnection);

                    //
                    // If the property is new, then it will have a transient id
                    // so we need to translate it to a real property id.
                    // In the case of delete, it likely will not be found in
                    // the PendingTransientPropertyId table, but might in
                    // the rare case where the property was created in the
                    // app and deleted some time later before any sync
                    // was ever attempted.
                    //
                    var translatedPropertyId =
                        GetTransientIdMapping(property.PropertyId, newConnection);

                    if (translatedPropertyId != null)
                    {
                        property.PropertyId = translatedPropertyId;
                        property.IsNew = false;
                    }

                    var sql = @"DELETE FROM Property WHERE PropertyId = ?";
                    connection.Execute(sql, property.PropertyId);

                    if (moveToTrash)
                    {
                        // Six positional values in PropertyTrash column order: ids for the
                        // property, its type and its asset, then the value text, company id and
                        // new flag.
                        var sqlMove = @"INSERT INTO PropertyTrash VALUES(?, ?, ?, ?, ?, ?)";
                        connection.Execute(sqlMove,
                            property.PropertyId,
                            property.PropertyType.PropertyTypeId,
                            property.Asset.AssetId,
                            property.ValueText,
                            property.CompanyId,
                            property.IsNew);
                    }
                    else
                    {
                        var sqlDelete = @"DELETE FROM PropertyTrash WHERE PropertyId = ?";
                        connection.Execute(sqlDelete, property.PropertyId);
                    }

                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        CommitTransaction(newConnection);
                    }
                    return true;
                }
                catch (Exception)
                {
                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        RollbackTransaction(newConnection);
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes a form type and recalculates the form value-needed flag for each asset whose
        /// AssetFormType row for the type had HasValueNeeded set. It follows the same steps as
        /// DeleteMeasurementType.
        /// </summary>
        public bool DeleteFormType(Guid formTypeId, IDatabaseConnection customConnection = null)
        {
            var newConnection = customConnection ?? _defaultConnection;
            var connection = newConnection.SqlConnection;

            lock (connection)
            {
                var wasInTransaction = connection.IsInTransaction;
                try
                {
                    BeginTransaction(newConnection);

                    //
                    // Since this is a delete, we need to know what AssetFormTypes
                    // we are going to impact.  Therefore, we must grab any FormType
                    // values that may be impacted.
                    //
                    var valuesToParse = new List<object>();
                    valuesToParse.Add(formTypeId);
                    var sqlAssetFormTypesToImpact = @"SELECT AssetId
                  FROM AssetFormType
                  WHERE FormTypeId = ?
                     AND HasValueNeeded > 0";
                    // The ids are gathered before the DELETE, so the refresh list reflects the
                    // state before removal. A non-GUID AssetId makes Guid.Parse throw, causing
                    // rollback and false.
                    var assetIdsToRefreshHasValueNeeded =
                       connection.CustomQuery(sqlAssetFormTypesToImpact, valuesToParse.ToArray())
                                 .Select(row => Guid.Parse((string)row["AssetId"]))
                                 .ToList();

                    //
                    // Now, (and only now) can we actually delete.
                    //
                    var sqlDeleteFormType = @"DELETE FROM FormType WHERE FormTypeId = ?";

                    connection.Execute(sqlDeleteFormType, formTypeId);

                    // Each affected asset is refreshed without parent asset or group ids, after
                    // the form type row is gone.
                    foreach (var assetIdToRefreshHasValueNeeded in assetIdsToRefreshHasValueNeeded)
                    {
                        RefreshAssetHasFormValueNeeded(
                                   assetIdToRefreshHasValueNeeded, null, null, false, newConnection);
                    }

                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        CommitTransaction(newConnection);
                    }
                    return true;
                }
                catch (Exception)
                {
                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        RollbackTransaction(newConnection);
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Moves a form to FormTrash by calling DeleteForm with moveToTrash set to true.
        /// </summary>
        public bool TrashForm(MobileForm form, IDatabaseConnection customConnection = null)
        {
            return DeleteForm(form, customConnection, true);
        }

        /// <summary>
        /// Deletes a form. When IsDeleted is false it may first restore the asset's form
        /// value-needed state, then it writes or clears the FormTrash row. The transaction and
        /// ownership rules are the same as for measurements.
        /// </summary>
        public bool DeleteForm(MobileForm form, IDatabaseConnection customConnection = null,
                               bool moveToTrash = false)
        {
            var newConnection = customConnection ?? _defaultConnection;
            var connection = newConnection.SqlConnection;

            lock (connection)
            {
                var wasInTransaction = connection.IsInTransaction;
                try
                {
                    BeginTransaction(newConnection);

                    //
                    // If the form is new, then it will have a transient id
                    // so we need to translate it to a real form id.
                    // In the case of delete, it likely will not be found in
                    // the PendingTransientFormId table, but might in
                    // the rare case where the form was created in the
                    // app and deleted some time later before any sync
                    // was ever attempted.
                    //
                    var translatedFormId =
                        GetTransientIdMapping(form.FormId, newConnection);

                    // The caller's form object keeps the translated FormId and IsNew false even if
                    // the work is rolled back.
                    if (translatedFormId != null)
                    {
                        form.FormId = translatedFormId;
                        form.IsNew = false;
                    }

                    if (!form.IsDeleted)
                    {
                        // Restores HasValueNeeded to 1 only when it is 0, was originally above 0,
                        // and no other unsynced form of this asset and type remains. The form's
                        // own id is excluded from that check. Example: deleting the single pending
                        // inspection form for an asset updates one row, so the refresh below runs.
                        var updateCount = connection.Execute(@"UPDATE AssetFormType
                     SET HasValueNeeded = 1 
                     WHERE AssetId = ?
                        AND FormTypeId = ?
                        AND HasValueNeeded = 0
                        AND OriginalHasValueNeeded > 0
                        AND NOT EXISTS (
                           SELECT FormId
                           FROM Form
                           WHERE FormTypeId = ?
                              AND AssetId = ?
                              AND FormId <> ?
                              AND IsSynced = ?)",
                                form.Asset.AssetId,
                                form.FormType.FormTypeId,
                                form.FormType.FormTypeId,
                                form.Asset.AssetId,
                                form.FormId,
                                false);

                        if (updateCount > 0)
                        {
                            // Passing the parent asset and group ids with true lets the refresh
                            // carry the restored flag up to ancestors. It runs only when the
                            // update changed a row.
                            RefreshAssetHasFormValueNeeded(form.Asset.AssetId.Value,
                                                                  form.Asset.ParentAsset?.AssetId,
                                                                  form.Asset.AssetGroup?.AssetGroupId,
                                                                  true, newConnection);
                        }
                    }

                    var sql = @"DELETE FROM Form WHERE FormId = ?";
                    connection.Execute
                        (sql, form.FormId);

                    if (moveToTrash)
                    {
                        // Six positional values in FormTrash column order, with the effective date
                        // truncated to seconds before conversion to a universal ISO string.
                        var sqlMove = @"INSERT INTO FormTrash VALUES(?, ?, ?, ?, ?, ?)";
                        connection.Execute(sqlMove,
                            form.FormId,
                            form.FormType.FormTypeId,
                            form.Asset.AssetId,                            
                            form.EffectiveDate.TruncateToSeconds().ToUniversalIsoString(),
                            form.CompanyId,
                            form.IsNew);
                    }
                    else
                    {
                        var sqlDelete = @"DELETE FROM FormTrash WHERE FormId = ?";
                        connection.Execute(sqlDelete, form.FormId);
                    }

                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        CommitTransaction(newConnection);
                    }
                    return true;
                }
                catch (Exception)
                {
                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        RollbackTransaction(newConnection);
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Removes one TaskCategory row by id. No transaction is used, a missing id still returns
        /// true, and any exception returns false.
        /// </summary>
        public bool DeleteTaskCategory(Guid taskCategoryId, IDatabaseConnection customConnection = null)
        {
            var connection = (customConnection ?? _defaultConnection).SqlConnection;

            lock (connection)
            {
                try
                {
                    var sql = @"DELETE FROM TaskCategory WHERE TaskCategoryId = ?";
                    connection.Execute(sql, taskCategoryId);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Moves a task to TaskTrash by calling DeleteTask with moveToTrash set to true.
        /// </summary>
        public bool TrashTask(MobileTask task, IDatabaseConnection customConnection = null)
        {
            return DeleteTask(task, customConnection, true);
        }

        /// <summary>
        /// Deletes a task, translating a transient id first, then writes or clears its TaskTrash
        /// row in a transaction owned by the outermost caller. Tasks trigger no value-needed
        /// recalculation.
        /// </summary>
        public bool DeleteTask(MobileTask task, IDatabaseConnection customConnection = null,
            bool moveToTrash = false)
        {
            var newConnection = customConnection ?? _defaultConnection;
            var connection = newConnection.SqlConnection;

            lock (connection)
            {
                var wasInTransaction = connection.IsInTransaction;
                try
                {
                    BeginTransaction(newConnection);

                    // If the task is new, translate a transient id
                    var translatedTaskId = GetTransientIdMapping(task.TaskId, newConnection);
                    if (translatedTaskId != null)
                    {
                        // As in the other deletes, the translated TaskId and IsNew false stay on
                        // the caller's task object even after a rollback.
                        task.TaskId = translatedTaskId;
                        task.IsNew = false;
                    }

                    var sql = @"DELETE FROM Task WHERE TaskId = ?";
                    connection.Execute(sql, task.TaskId);

                    if (moveToTrash)
                    {
                        // Five positional values in TaskTrash column order. Asset is read with a
                        // null-conditional, so a task without an asset stores a null asset id
                        // rather than throwing.
                        var sqlMove = @"INSERT INTO TaskTrash VALUES(?, ?, ?, ?, ?)";
                        connection.Execute(sqlMove,
                            task.TaskId,
                            task.Title,
                            task.Asset?.AssetId,
                            task.CompanyId,
                            task.IsNew);
                    }
                    else
                    {
                        // A permanent delete also clears any earlier trash copy of this task.
                        var sqlDelete = @"DELETE FROM TaskTrash WHERE TaskId = ?";
                        connection.Execute(sqlDelete, task.TaskId);
                    }

                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        CommitTransaction(newConnection);
                    }
                    return true;
                }
                catch (Exception)
                {
                    if (connection.IsInTransaction && !wasInTransaction)
                    {
                        RollbackTransaction(newConnection);
                    }
                    return false;
                }
            }
        }
   }
}

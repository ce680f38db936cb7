using System;
using System.Collections.Generic;
using System.Linq;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Utilities.Xam;
using Dalrenix.Mobile.Xam.Utilities;
using Newtonsoft.Json;

using SQLite;

using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.Services
{
    /// <summary>
    /// Manages the SQLite databases
    /// </summary>
    internal sealed partial class DatabaseService
    {
        #region Forms
        /// <summary>
        /// Inserts the specified form into the database. If the form already exists, it will be updated.
        /// </summary>
        /// <param name="form">Mobile form containing data and attachments to be inserted</param>
        /// <param name="isModified">Flag to indicate if insert call was from a user modifying the form or if it's from sync downloading form</param>
        /// <param name="customConnection">Optional custom database connection</param>
        /// <returns>Inserted mobile form on success, otherwise null</returns>
        public MobileForm InsertForm(MobileForm form, bool isModified = true, IDatabaseConnection customConnection = null)
        {
            var connection = customConnection ?? _defaultConnection;
            var db = connection.SqlConnection;

            // Use locks as SQLite thread-safety mode won't work for BeginTransaction/CommitTransaction/RollbackTransaction
            // https://www.sqlite.org/compile.html#threadsafe
            lock (db)
            {
                // A caller that already opened a transaction owns its commit and rollback. This
                // method only ends a transaction it started itself.
                var isAlreadyTransaction = db.IsInTransaction;
                var isNewRec = true;

                try
                {
                    BeginTransaction(connection);

                    // We need to check if the form id exists in the id mapping table because it
                    // may have been synchronized with the server after it was created whilst offline
                    var actualId = GetTransientIdMapping(form.FormId, connection);
                    // A mapped id replaces the offline id, so later writes update the row under
                    // its server id and are not inserted as a duplicate.
                    if (actualId.HasValue)
                    {
                        // The record is treated as existing on the server once a mapping has been
                        // found.
                        form.FormId = actualId;
                        form.IsNew = false;
                    }

                    // If there is no form id, this is a new form
                    if (form.FormId == null)
                    {
                        form.FormId = Guid.NewGuid();

                        // A new form has the same create and modify stamps. The casts below throw
                        // if the user has no company id or the asset has no id, and that failure
                        // is turned into a null result.
                        form.CreateDate = form.LastModifiedDate = DateTime.Now;
                        form.CreateUser = form.LastModifiedUser = UserService.Instance.UserName;
                        form.CreateMachine = form.LastModifiedMachine = DeviceUtil.GetDeviceNameOrModel();
                        form.CompanyId = (Guid)UserService.Instance.CompanyId;

                        var asset = form.Asset;

                        // The first form of this type for the asset clears the "value needed"
                        // flag. The asset's roll-up flags are refreshed only when a row actually
                        // changed.
                        var firstTimeUpdateRowCount = db.Execute(@"UPDATE AssetFormType
                             SET HasValueNeeded = 0
                             WHERE AssetId = ?
                                AND FormTypeId = ?
                                AND HasValueNeeded > 0", asset.AssetId, form.FormType.FormTypeId);

                        if (firstTimeUpdateRowCount > 0)
                        {
                            RefreshAssetHasFormValueNeeded((Guid)asset.AssetId, asset.ParentAsset?.AssetId, asset.AssetGroup?.AssetGroupId, false, connection);
                        }
                    }
                    else
                    {
                        // Modify stamps change only for user edits. Synced records keep the
                        // server's stamps.
                        if (isModified)
                        {
                            form.LastModifiedDate = DateTime.Now;
                            form.LastModifiedUser = UserService.Instance.UserName;
                            form.LastModifiedMachine = DeviceUtil.GetDeviceNameOrModel();
                        }
                        else
                        {
                            const string sqlNewRec = @"SELECT COUNT(*) > 0 AS IsModified FROM (
                                                SELECT FormId FROM Form WHERE FormId = ? AND IsSynced = 0
                                                UNION
                                                SELECT FormId FROM FormTrash WHERE FormId = ?
                                             )";

                            // When sync downloads a form, the local write is skipped only if this
                            // device still holds unsynced edits to it or has trashed it, so server
                            // data never overwrites pending local changes.
                            isNewRec = !db.ExecuteScalar<bool>(sqlNewRec, form.FormId, form.FormId);
                        }
                    }

                    var existingFormValues = new Dictionary<Guid, FormFieldValue>();

                    // We use this in the transaction later to determine if there is any attachment content for the form values
                    // We need to retrieve this list in advance because we delete the form values inside the transaction
                    if (form.Values != null)
                    {
                        // Only attachment values that already have an id are looked up, so the
                        // cached files of the stored rows can be found after the delete below
                        // removes them.
                        var attachmentFormFieldValues =
                            form.Values.Where(m => m.FormFieldValueId != null && m.FormTypeField.IsAttachment);

                        foreach (var formFieldValue in attachmentFormFieldValues)
                        {
                            // Add throws on a duplicate FormFieldValueId. The catch then rolls
                            // back and the method returns null.
                            existingFormValues.Add((Guid)formFieldValue.FormFieldValueId,
                                GetFormFieldValue(formFieldValue.FormFieldValueId, customConnection));
                        }
                    }

                    if (isNewRec)
                    {
                        db.Execute("DELETE FROM FormFieldValue WHERE FormId = ?", form.FormId);

                        // The field values for this form were deleted just above and are
                        // reinserted afterwards, so the form row ends up holding exactly the
                        // values passed in. IsSynced is true only for sync downloads.
                        db.Execute(@"UPDATE Form SET FormTypeId = ?, AssetId = ?, EffectiveDate = ?, WellKnownText = ?, CompanyId = ?, SourceSystemId = ?,
                     CreateDate = ?, CreateUser = ?, CreateMachine = ?, LastModifiedDate = ?, LastModifiedUser = ?, LastModifiedMachine = ?, IsSynced = ? 
                     WHERE FormId = ?", form.FormType.FormTypeId, form.Asset.AssetId,
                       DateTimeUtil.ToUniversalIsoString(DateTimeUtil.TruncateToSeconds(form.EffectiveDate)),
                       form.WellKnownText, form.CompanyId, form.SourceSystemId, DateTimeUtil.ToUniversalIsoString(form.CreateDate),
                       form.CreateUser, form.CreateMachine, DateTimeUtil.ToUniversalIsoString(form.LastModifiedDate), form.LastModifiedUser,
                       form.LastModifiedMachine, !isModified, form.FormId);

                        // Upsert idiom: this insert runs only when the preceding UPDATE touched no
                        // row, because changes() reports the rows changed by the last statement on
                        // this connection. Nothing may execute between the two statements.
                        db.Execute(@"INSERT INTO Form(FormId, FormTypeId, AssetId, EffectiveDate, WellKnownText, CompanyId, SourceSystemId,
                     CreateDate, CreateUser, CreateMachine, LastModifiedDate, LastModifiedUser, LastModifiedMachine, IsSynced, IsNew) 
                     SELECT ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ? WHERE changes() = 0", form.FormId, form.FormType.FormTypeId, form.Asset.AssetId,
                       DateTimeUtil.ToUniversalIsoString(DateTimeUtil.TruncateToSeconds(form.EffectiveDate)),
                       form.WellKnownText, form.CompanyId, form.SourceSystemId, DateTimeUtil.ToUniversalIsoString(form.CreateDate),
                       form.CreateUser, form.CreateMachine, DateTimeUtil.ToUniversalIsoString(form.LastModifiedDate), form.LastModifiedUser,
                       form.LastModifiedMachine, !isModified, isModified);

                        // Need to do this last as we have two foreign keys dependent on this table
                        if (form.Values != null)
                        {
                            var attachmentService = DependencyService.Get<AbstractAttachmentService>();

                            foreach (var value in form.Values)
                            {
                                FormFieldValue existingValue = null;
                                var isNewValue = value is MobileFormFieldValue mValue && mValue.IsNew;

                                if (value.FormFieldValueId == null)
                                {
                                    value.FormFieldValueId = Guid.NewGuid();
                                    isNewValue = true; // The form field value does not exist in the database
                                }
                                else if (value.FormTypeField.IsAttachment)
                                {
                                    // Every attachment value with an id was stored in the
                                    // dictionary above. The stored row may still be missing, in
                                    // which case the lookup can return no record and no cached
                                    // file is replaced.
                                    existingValue = existingFormValues[(Guid)value.FormFieldValueId];
                                }

                                db.Execute(@"INSERT INTO FormFieldValue(FormFieldValueId, FormId, FormTypeFieldId, ValueText, IsValid,
                           FileName, FileType, FileSize, SourceSystemId, IsNew) VALUES(?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                                    value.FormFieldValueId, form.FormId, value.FormTypeField.FormTypeFieldId, value.ValueText,
                                    value.IsValid, value.FileName, value.FileType, value.FileSize, value.SourceSystemId, isModified && isNewValue);

                                // Empty content counts as no content. The existing cached file is
                                // kept and only its details are updated from the new value.
                                if (value.FileContent != null && value.FileContent.Length > 0)
                                {
                                    if (existingValue != null)
                                    {
                                        // Delete the file from the cache if there is existing content (e.g. updating the form)
                                        attachmentService.DeleteAttachmentContent(
                                            new FormFieldAttachmentAdapter(existingValue));
                                    }

                                    // Cache the file on disk. SQLite can't handle large BLOB data.
                                    attachmentService.SaveAttachmentContent(new FormFieldAttachmentAdapter(value));
                                }
                                else if (existingValue != null)
                                {
                                    attachmentService.UpdateCachedAttachment(
                                        new FormFieldAttachmentAdapter(existingValue), new FormFieldAttachmentAdapter(value));
                                }
                            }
                        }
                    }

                    if (db.IsInTransaction && !isAlreadyTransaction)
                    {
                        CommitTransaction(connection);
                    }

                    return form;
                }
                catch (Exception exc)
                {
                    if (db.IsInTransaction && !isAlreadyTransaction)
                    {
                        RollbackTransaction(connection);
                    }

                    // Is the exception a SQLite constraint violation?
                    if (exc is SQLiteException {Result: SQLite3.Result.Constraint})
                    {
                        throw new DatabaseConstraintException("This asset already has a form for " + form.FormType.Name +
                                                              " for the specified effective date.", exc);
                    }

                    // The transaction is rolled back before returning null. Files that were
                    // already written stay on disk.
                    return null;
                }
            }
        }
        #endregion

        #region Task Category

        /// <summary>
        /// Inserts the specified task category into the database. If the task category already exists, it will be updated.
        /// </summary>
        /// <param name="taskCategory">Mobile task category containing data to be inserted</param>
        /// <param name="customConnection">Optional custom database connection</param>
        /// <returns>Inserted mobile task  category on success, otherwise null</returns>
        public TaskCategory InsertTaskCategory(TaskCategory taskCategory, IDatabaseConnection customConnection = null)
        {
            var connection = customConnection ?? _defaultConnection;
            var db = connection.SqlConnection;

            // Use locks as SQLite thread-safety mode won't work for BeginTransaction/CommitTransaction/RollbackTransaction
            // https://www.sqlite.org/compile.html#threadsafe
            lock (db)
            {
                try
                {
                    db.Execute(@"UPDATE TaskCategory SET Name = ?, CompanyId = ?, 
                  CreateDate = ?, CreateUser = ?, CreateMachine = ?, LastModifiedDate = ?, LastModifiedUser = ?, LastModifiedMachine = ?
                  WHERE TaskCategoryId = ?", taskCategory.Name, taskCategory.CompanyId,
                      DateTimeUtil.ToUniversalIsoString(taskCategory.CreateDate),
                      taskCategory.CreateUser, taskCategory.CreateMachine, DateTimeUtil.ToUniversalIsoString(taskCategory.LastModifiedDate),
                      taskCategory.LastModifiedUser, taskCategory.LastModifiedMachine, taskCategory.TaskCategoryId);

                    // Same UPDATE-then-INSERT upsert as the one used for forms. No transaction is
                    // opened here, so the two statements are not atomic across other connections.
                    db.Execute(@"INSERT INTO TaskCategory(TaskCategoryId, Name, CompanyId, 
                  CreateDate, CreateUser, CreateMachine, LastModifiedDate, LastModifiedUser, LastModifiedMachine)
                  SELECT ?, ?, ?, ?, ?, ?, ?, ?, ? WHERE changes() = 0", taskCategory.TaskCategoryId, taskCategory.Name, taskCategory.CompanyId,
                      DateTimeUtil.ToUniversalIsoString(taskCategory.CreateDate),
                      taskCategory.CreateUser, taskCategory.CreateMachine, DateTimeUtil.ToUniversalIsoString(taskCategory.LastModifiedDate),
                      taskCategory.LastModifiedUser, taskCategory.LastModifiedMachine);

                    return taskCategory;
                }
                catch (Exception)
                {
                    // Every failure, including one that names the wrong column, comes back only as
                    // null.
                    return null;
                }
            }
        }
        #endregion

        #region Tasks
        /// <summary>
        /// Inserts the specified task into the database. If the task already exists, it will be updated.
        /// </summary>
        /// <param name="task">Mobile task containing data and attachments to be inserted</param>
        /// <param name="isModified">Flag to indicate if insert call was from a user modifying the task or if it's from sync downloading task</param>
        /// <param name="customConnection">Optional custom database connection</param>
        /// <returns>Inserted mobile task on success, otherwise null</returns>
        public MobileTask InsertTask(MobileTask task, bool isModified = true, IDatabaseConnection customConnection = null)
        {
            var connection = customConnection ?? _defaultConnection;
            var db = connection.SqlConnection;

            // Use locks as SQLite thread-safety mode won't work for BeginTransaction/CommitTransaction/RollbackTransaction
            // https://www.sqlite.org/compile.html#threadsafe
            lock (db)
            {
                var isAlreadyTransaction = db.IsInTransaction;
                var isNewRec = true;

                try
                {
                    BeginTransaction(connection);

                    // We need to check if the task id exists in the id mapping table because it
                    // may have been synchronized with the server after it was created whilst offline
                    var actualId = GetTransientIdMapping(task.TaskId, connection);
                    if (actualId.HasValue)
                    {
                        task.TaskId = actualId;
                        task.IsNew = false;
                    }

                    // If there is no task id, this is a new task
                    if (task.TaskId == null)
                    {
                        task.TaskId = Guid.NewGuid();

                        task.CreateDate = task.LastModifiedDate = DateTime.Now;
                        task.CreateUser = task.LastModifiedUser = UserService.Instance.UserName;
                        task.CreateMachine = task.LastModifiedMachine = DeviceUtil.GetDeviceNameOrModel();
                        task.CompanyId = (Guid)UserService.Instance.CompanyId;
                    }
                    else
                    {
                        if (isModified)
                        {
                            task.LastModifiedDate = DateTime.Now;
                            task.LastModifiedUser = UserService.Instance.UserName;
                            task.LastModifiedMachine = DeviceUtil.GetDeviceNameOrModel();
                        }
                        else
                        {
                            const string sqlNewRec = @"SELECT COUNT(*) > 0 AS IsModified FROM (
                                                SELECT TaskId FROM Task WHERE TaskId = ? AND IsSynced = 0
                                                UNION
                                                SELECT TaskId FROM TaskTrash WHERE TaskId = ?
                                             )";

                            // Same guard as for forms: pending local edits or a trashed task stop
                            // a sync download from overwriting it.
                            isNewRec = !db.ExecuteScalar<bool>(sqlNewRec, task.TaskId, task.TaskId);
                        }
                    }

                    var existingAttachments = new Dictionary<Guid, TaskAttachment>();

                    // We use this in the transaction later to determine if there is any existing content for the attachments
                    // We need to retrieve this list in advance because we delete the attachments inside the transaction
                    if (task.Attachments != null)
                    {
                        var attachments = task.Attachments.Where(m => m.TaskAttachmentId != null);

                        foreach (var attachment in attachments)
                        {
                            existingAttachments.Add((Guid)attachment.TaskAttachmentId, GetTaskAttachment(attachment.TaskAttachmentId, connection));
                        }
                    }

                    if (isNewRec)
                    {
                        db.Execute("DELETE FROM TaskAttachment WHERE TaskId = ?", task.TaskId);

                        db.Execute(@"UPDATE Task SET 
                     AssetId = ?, TaskCategoryId = ?, TaskStatusTypeId = ?,
                     Title = ?, Description = ?, Priority = ?,
                     AssignedOnDate = ?, AssignedToUserId = ?, AssignedByUserId = ?,
                     DueDate = ?, CompletedDate = ?, 
                     CompanyId = ?, SourceSystemId = ?, 
                     CreateDate = ?, CreateUser = ?, CreateMachine = ?, 
                     LastModifiedDate = ?, LastModifiedUser = ?, LastModifiedMachine = ?,
                     SendNotification = ?, IsSynced = ? WHERE TaskId = ?", task.Asset?.AssetId, task.TaskCategory?.TaskCategoryId, task.TaskStatusType.TaskStatusTypeId,
                       task.Title, task.Description, task.Priority,
                       DateTimeUtil.ToUniversalIsoString(DateTimeUtil.TruncateToSeconds(task.AssignedOnDate)), task.AssignedToUser?.UserId, task.AssignedByUser?.UserId,
                       DateTimeUtil.ToUniversalIsoString(DateTimeUtil.TruncateToSeconds(task.DueDate)), DateTimeUtil.ToUniversalIsoString(DateTimeUtil.TruncateToSeconds(task.CompletedDate)),
                       task.CompanyId, task.SourceSystemId,
                       DateTimeUtil.ToUniversalIsoString(task.CreateDate), task.CreateUser, task.CreateMachine,
                       DateTimeUtil.ToUniversalIsoString(task.LastModifiedDate), task.LastModifiedUser, task.LastModifiedMachine,
                       task.SendNotification, !isModified, task.TaskId);

                        // Inserted only if the UPDATE above matched no TaskId, since changes()
                        // describes the last statement. Asset, category and users may be null, but
                        // a null TaskStatusType throws.
                        db.Execute(@"INSERT INTO Task(TaskId, AssetId, TaskCategoryId, TaskStatusTypeId, Title, Description, Priority,
                     AssignedOnDate, AssignedToUserId, AssignedByUserId, DueDate, CompletedDate, CompanyId, SourceSystemId, 
                     CreateDate, CreateUser, CreateMachine, LastModifiedDate, LastModifiedUser, LastModifiedMachine, SendNotification, IsSynced, IsNew)
                     SELECT ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ? WHERE changes() = 0", task.TaskId, task.Asset?.AssetId, task.TaskCategory?.TaskCategoryId, task.TaskStatusType.TaskStatusTypeId,
                       task.Title, task.Description, task.Priority,
                       DateTimeUtil.ToUniversalIsoString(DateTimeUtil.TruncateToSeconds(task.AssignedOnDate)), task.AssignedToUser?.UserId, task.AssignedByUser?.UserId,
                       DateTimeUtil.ToUniversalIsoString(DateTimeUtil.TruncateToSeconds(task.DueDate)), DateTimeUtil.ToUniversalIsoString(DateTimeUtil.TruncateToSeconds(task.CompletedDate)),
                       task.CompanyId, task.SourceSystemId,
                       DateTimeUtil.ToUniversalIsoString(task.CreateDate), task.CreateUser, task.CreateMachine,
                       DateTimeUtil.ToUniversalIsoString(task.LastModifiedDate), task.LastModifiedUser, task.LastModifiedMachine,
                       task.SendNotification, !isModified, isModified);

                        // Need to do this last as we have two foreign keys dependent on this table
                        if (task.Attachments != null)
                        {
                            var attachmentService = DependencyService.Get<AbstractAttachmentService>();

                            foreach (var attachment in task.Attachments)
                            {
                                TaskAttachment existingAttachment = null;
                                var isNewAttachment = attachment is MobileTaskAttachment mAttachment && mAttachment.IsNew;

                                if (attachment.TaskAttachmentId == null)
                                {
                                    attachment.TaskAttachmentId = Guid.NewGuid();
                                    isNewAttachment = true; // The task attachment does not exist in the database
                                }
                                else
                                {
                                    // Every task attachment with an id was cached above, so this
                                    // lookup cannot miss a key.
                                    existingAttachment = existingAttachments[(Guid)attachment.TaskAttachmentId];
                                }

                                db.Execute(@"INSERT INTO TaskAttachment(TaskAttachmentId, TaskId, 
                           Name, FileType, FileSize, SourceSystemId, IsNew) VALUES(?, ?, ?, ?, ?, ?, ?)",
                                    attachment.TaskAttachmentId, task.TaskId, attachment.Name, attachment.FileType,
                                    attachment.FileSize, attachment.SourceSystemId, isModified && isNewAttachment);

                                // A non-empty Content replaces the cached file. With null or empty
                                // content the existing file is kept and its details are updated.
                                if (attachment.Content != null && attachment.Content.Length > 0)
                                {
                                    if (existingAttachment != null)
                                    {
                                        // Delete the file from the cache if there is existing content (e.g. updating the task)
                                        attachmentService.DeleteAttachmentContent(new TaskAttachmentAdapter(existingAttachment));
                                    }

                                    // Cache the file on disk. SQLite can't handle large BLOB data.
                                    attachmentService.SaveAttachmentContent(new TaskAttachmentAdapter(attachment));
                                }
                                else if (existingAttachment != null)
                                {
                                    attachmentService.UpdateCachedAttachment(
                                        new TaskAttachmentAdapter(existingAttachment), new TaskAttachmentAdapter(attachment));
                                }
                            }
                        }
                    }

                    if (db.IsInTransaction && !isAlreadyTransaction)
                    {
                        CommitTransaction(connection);
                    }

                    return task;
                }
                catch (Exception)
                {
                    // The rollback removes the database rows, but attachment files already saved
                    // or deleted on disk are not restored.
                    if (db.IsInTransaction && !isAlreadyTransaction)
                    {
                        RollbackTransaction(connection);
                    }

                    return null;
                }
            }
        }
        #endregion
    }
}

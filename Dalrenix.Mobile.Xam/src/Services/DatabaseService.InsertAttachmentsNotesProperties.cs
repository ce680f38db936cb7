using System;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Contract.Xam.Mobile;
using SQLite;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.Services {
    internal sealed partial class DatabaseService {

        #region Insert methods

        // Caution: if called during a transaction, this must not call transaction methods itself. The caller should be handling transactions.
        public MobileAttachment InsertAttachment(MobileAttachment attachment, bool isModified = true, IDatabaseConnection customConnection = null) {
            // Without a custom connection the default one is used. The lock serializes all inserts
            // sharing that SQLiteConnection, including its transaction state checks.
            IDatabaseConnection connection = customConnection ?? this._defaultConnection;
            SQLiteConnection sqlConnection = connection.SqlConnection;
            lock (sqlConnection) {
                // This is captured before BeginTransaction so that commit and rollback below only
                // happen when this call opened the transaction. An enclosing caller's transaction
                // is left for that caller to finish.
                bool wasInTransaction = sqlConnection.IsInTransaction;
                bool isDifferent = true;
                try {
                    //Need a transaction here since this method performs multiple database modifying actions
                    BeginTransaction(connection);
                    MobileAttachment cachedAttachment = null;
                    // A mapped id replaces the incoming one, so a record known under a temporary
                    // id is written to the row that already exists for it.
                    Guid? transientId = this.GetTransientIdMapping(attachment.AttachmentId, connection);
                    if (transientId != null) {
                        attachment.AttachmentId = transientId;
                        attachment.IsNew = false; //handles case where an old pm imports a new work request
                    }
                    if (attachment.AttachmentId == null) {
                        attachment.AttachmentId = Guid.NewGuid();
                        // Creation and last-modified stamps share the same instant for a new
                        // record.
                        attachment.CreateDate = attachment.LastModifiedDate = DateTime.Now;
                        attachment.CreateUser = attachment.LastModifiedUser = UserService.Instance.UserName;
                        attachment.CreateMachine = attachment.LastModifiedMachine = DeviceUtil.GetDeviceNameOrModel();
                        // CompanyId.Value throws when no company is set. The catch below turns
                        // that into a null result.
                        attachment.CompanyId = UserService.Instance.CompanyId.Value;
                    } else {
                        // Local edits are re-stamped with the current user, device and time. Sync
                        // writes keep the stamps they arrived with.
                        if (isModified) {
                            attachment.LastModifiedDate = DateTime.Now;
                            attachment.LastModifiedUser = UserService.Instance.UserName;
                            attachment.LastModifiedMachine = DeviceUtil.GetDeviceNameOrModel();
                        } else {
                            //If the entry has been modified or is different than the one in the DB, return; full sync will make a clean insert
                            string countQuery = @"SELECT COUNT(*) > 0 AS IsModified FROM (
                                                   SELECT AttachmentId FROM Attachment WHERE AttachmentId = ? AND IsSynced = 0
                                                   UNION
                                                   SELECT AttachmentId FROM AttachmentTrash WHERE AttachmentId = ?
                                                )";
                            // The query is true when the row has unsynced local edits (IsSynced =
                            // 0) or sits in AttachmentTrash. In that case isDifferent becomes
                            // false and the incoming sync copy is not written, so local edits and
                            // pending deletes survive the sync.
                            isDifferent = !sqlConnection.ExecuteScalar<bool>(countQuery, attachment.AttachmentId, attachment.AttachmentId);
                        }
                        // This is read before the upsert, so it reflects the stored row as it was.
                        // Its content can then be deleted or updated to match the new values.
                        cachedAttachment = this.GetAttachment(attachment.AttachmentId, connection);
                    }
                    //Use upsert query to prevent deleting relationships to database records and cascade to related records
                    //FAILURE TO DO THIS WILL CAUSE CASCADING TO MULTIPLE TABLES
                    //Do not use Insert or overloaded Update since this method will end up being asynchronous and cause concurrency modification exception
                    if (isDifferent) {
                        // Dates are written as universal ISO strings. IsSynced = !isModified marks
                        // local edits as pending upload.
                        sqlConnection.Execute(@"UPDATE Attachment SET AssetId = ?, Name = ?, AttachmentCategoryId = ?, FileType = ?, UploadDate = ?, Description = ?, FileSize = ?,
                     CompanyId = ?, SourceSystemId = ?, CreateDate = ?, CreateUser = ?, CreateMachine = ?, LastModifiedDate = ?, LastModifiedUser = ?, LastModifiedMachine = ?, IsSynced = ?
                     WHERE AttachmentId = ?", attachment.Asset.AssetId, attachment.Name, attachment.AttachmentCategory?.AttachmentCategoryId, attachment.FileType,
                             attachment.UploadDate.ToUniversalIsoString(), attachment.Description, attachment.FileSize, attachment.CompanyId, attachment.SourceSystemId,
                             attachment.CreateDate.ToUniversalIsoString(), attachment.CreateUser, attachment.CreateMachine, attachment.LastModifiedDate.ToUniversalIsoString(), attachment.LastModifiedUser,
                             attachment.LastModifiedMachine, !isModified, attachment.AttachmentId);

                        // The SELECT only produces a row when changes() = 0, meaning the UPDATE
                        // just above matched no existing AttachmentId. The pair acts as an upsert
                        // that never deletes the existing row. It relies on nothing else running
                        // on this connection between the two statements, which the lock and
                        // transaction ensure.
                        sqlConnection.Execute(@"INSERT INTO Attachment(AttachmentId, AssetId, Name, AttachmentCategoryId, FileType, UploadDate, Description, FileSize, CompanyId, SourceSystemId,
                     CreateDate, CreateUser, CreateMachine, LastModifiedDate, LastModifiedUser, LastModifiedMachine, IsSynced, IsNew) 
                     SELECT ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ? WHERE changes() = 0",
                             attachment.AttachmentId, attachment.Asset.AssetId, attachment.Name, attachment.AttachmentCategory?.AttachmentCategoryId, attachment.FileType,
                             attachment.UploadDate.ToUniversalIsoString(), attachment.Description, attachment.FileSize, attachment.CompanyId, attachment.SourceSystemId,
                             attachment.CreateDate.ToUniversalIsoString(), attachment.CreateUser, attachment.CreateMachine, attachment.LastModifiedDate.ToUniversalIsoString(), attachment.LastModifiedUser,
                             attachment.LastModifiedMachine, !isModified, isModified);
                    }
                    AbstractAttachmentService dependencyService
                        = Xamarin.Forms.DependencyService.Get<AbstractAttachmentService>();
                    // When the row was written, non-empty content replaces the stored file: the old
                    // file is deleted first, then the new one is saved. With empty or null content,
                    // only the existing cached file is brought in line with the new record.
                    if (isDifferent && attachment.Content != null && attachment.Content.Length > 0) {
                        if (cachedAttachment != null) {
                            dependencyService.DeleteAttachmentContent(cachedAttachment);
                        }
                        dependencyService.SaveAttachmentContent(attachment);
                    } else if (isDifferent && cachedAttachment != null) {
                        dependencyService.UpdateCachedAttachment(cachedAttachment, attachment);
                    }
                    // Commit only a transaction this call started. Inside an outer transaction,
                    // the work becomes durable only when the outer caller commits.
                    if (sqlConnection.IsInTransaction && !wasInTransaction) {
                        this.CommitTransaction(connection);
                    }
                    return attachment;
                } catch (Exception) {
                    // Every exception is swallowed and null is returned, so callers must treat
                    // null as failure. Inside an outer transaction nothing is rolled back here,
                    // and the outer caller decides.
                    if (sqlConnection.IsInTransaction && !wasInTransaction) {
                        this.RollbackTransaction(connection);
                    }
                    return null;

                }
            }

        }

        // Caution: if called during a transaction, this must not call transaction methods itself. The caller should be handling transactions.
        public MobileNote InsertNote(MobileNote note, bool isModified = true, IDatabaseConnection customConnection = null) {
            IDatabaseConnection connection = customConnection ?? this._defaultConnection;
            SQLiteConnection sqlConnection = connection.SqlConnection;
            lock (sqlConnection) {
                bool wasInTransaction = sqlConnection.IsInTransaction;
                bool isDifferent = true;
                try {
                    //Need a transaction here since this method performs multiple database modifying actions
                    BeginTransaction(connection);
                    Guid? transientId = this.GetTransientIdMapping(note.NoteId, connection);
                    if (transientId != null) {
                        note.NoteId = transientId;
                        note.IsNew = false; //handles case where an old pm imports a new work request
                    }
                    if (note.NoteId == null) {
                        note.NoteId = Guid.NewGuid();
                        note.CreateDate = note.LastModifiedDate = DateTime.Now;
                        note.CreateUser = note.LastModifiedUser = UserService.Instance.UserName;
                        note.CreateMachine = note.LastModifiedMachine = DeviceUtil.GetDeviceNameOrModel();
                        note.CompanyId = UserService.Instance.CompanyId.Value;
                    } else if (isModified) {
                        note.LastModifiedDate = DateTime.Now;
                        note.LastModifiedUser = UserService.Instance.UserName;
                        note.LastModifiedMachine = DeviceUtil.GetDeviceNameOrModel();
                    } else {
                        //If the entry has been modified or is different than the one in the DB, return; full sync will make a clean insert
                        string countQuery = @"SELECT COUNT(*) > 0 AS IsModified FROM (
                                                SELECT NoteId FROM Note WHERE NoteId = ? AND IsSynced = 0
                                                UNION
                                                SELECT NoteId FROM NoteTrash WHERE NoteId = ?
                                             )";
                        // True when the note has unsynced local edits or is in NoteTrash. Either
                        // case skips the write so the local state wins over the incoming sync
                        // copy.
                        isDifferent = !sqlConnection.ExecuteScalar<bool>(countQuery, note.NoteId, note.NoteId);
                    }
                    //Use upsert query to prevent deleting relationships to database records and cascade to related records
                    //FAILURE TO DO THIS WILL CAUSE CASCADING TO MULTIPLE TABLES
                    //Do not use Insert or overloaded Update since this method will end up being asynchronous and cause concurrency modification exception
                    if (isDifferent) {
                        sqlConnection.Execute(@"UPDATE Note SET AssetId = ?, NoteHTML = ?, EffectiveDate = ?, CompanyId = ?, SourceSystemId = ?, CreateDate = ?,
                     CreateUser = ?, CreateMachine = ?, LastModifiedDate = ?, LastModifiedUser = ?, LastModifiedMachine = ?, IsSynced = ? 
                     WHERE NoteId = ?", note.Asset.AssetId, note.NoteHTML, note.EffectiveDate.TruncateToSeconds().ToUniversalIsoString(), note.CompanyId, note.SourceSystemId, note.CreateDate.ToUniversalIsoString(),
                             note.CreateUser, note.CreateMachine, note.LastModifiedDate.ToUniversalIsoString(), note.LastModifiedUser, note.LastModifiedMachine, !isModified, note.NoteId);

                        // Same upsert pattern as for attachments. The row is inserted only when
                        // the UPDATE above changed zero rows, so an existing Note row is updated
                        // in place and never replaced.
                        sqlConnection.Execute(@"INSERT INTO Note(NoteId, AssetId, NoteHTML, EffectiveDate, CompanyId, SourceSystemId, 
                     CreateDate, CreateUser, CreateMachine, LastModifiedDate, LastModifiedUser, LastModifiedMachine, IsSynced, IsNew)
                     SELECT ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ? WHERE changes() = 0",

                            note.NoteId, note.Asset.AssetId, note.NoteHTML, note.EffectiveDate.TruncateToSeconds().ToUniversalIsoString(), note.CompanyId, note.SourceSystemId, note.CreateDate.ToUniversalIsoString(),
                            note.CreateUser, note.CreateMachine, note.LastModifiedDate.ToUniversalIsoString(), note.LastModifiedUser, note.LastModifiedMachine, !isModified, isModified);
                    }
                    if (sqlConnection.IsInTransaction && !wasInTransaction) {
                        this.CommitTransaction(connection);
                    }
                    return note;
                } catch (Exception) {
                    if (sqlConnection.IsInTransaction && !wasInTransaction) {
                        this.RollbackTransaction(connection);
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// This saves a property keyed by PropertyId, with one row per property type and asset. The
        /// locking, transaction and sync-skip rules are the same as InsertAttachment.
        /// </summary>
        public MobileProperty InsertProperty(MobileProperty property, bool isModified = true, IDatabaseConnection customConnection = null) {
            IDatabaseConnection connection = customConnection ?? this._defaultConnection;
            SQLiteConnection sqlConnection = connection.SqlConnection;
            lock (sqlConnection) {
                bool wasInTransaction = sqlConnection.IsInTransaction;
                bool isDifferent = true;
                try {
                    //Need a transaction here since this method performs multiple database modifying actions
                    BeginTransaction(connection);
                    Guid? transientId = this.GetTransientIdMapping(property.PropertyId, connection);
                    if (transientId != null) {
                        property.PropertyId = transientId;
                        property.IsNew = false; //handles case where an old pm imports a new work request
                    }
                    // isNew is true only when this call generates the id, and it is stored in the
                    // IsNew column.
                    bool isNew = false;
                    if (property.PropertyId == null) {
                        isNew = true;
                        property.PropertyId = Guid.NewGuid();
                        property.CreateDate = property.LastModifiedDate = DateTime.Now;
                        property.CreateUser = property.LastModifiedUser = UserService.Instance.UserName;
                        property.CreateMachine = property.LastModifiedMachine = DeviceUtil.GetDeviceNameOrModel();
                        property.CompanyId = UserService.Instance.CompanyId.Value;
                    } else if (isModified) {
                        property.LastModifiedDate = DateTime.Now;
                        property.LastModifiedUser = UserService.Instance.UserName;
                        property.LastModifiedMachine = DeviceUtil.GetDeviceNameOrModel();
                    } else {
                        //If the entry has been modified or is different than the one in the DB, return; full sync will make a clean insert
                        string countQuery = @"SELECT COUNT(*) > 0 AS IsModified FROM (
                                                SELECT PropertyId FROM Property WHERE PropertyId = ? AND IsSynced = 0
                                                UNION
                                                SELECT PropertyId FROM PropertyTrash WHERE PropertyId = ?
                                             )";
                        // True when the property has unsynced local edits or is in PropertyTrash.
                        // Either case skips the write so the local state wins.
                        isDifferent = !sqlConnection.ExecuteScalar<bool>(countQuery, property.PropertyId, property.PropertyId);
                    }
                    //Use upsert query to prevent deleting relationships to database records and cascade to related records
                    //FAILURE TO DO THIS WILL CAUSE CASCADING TO MULTIPLE TABLES
                    //Do not use Insert or overloaded Update since this method will end up being asynchronous and cause concurrency modification exception
                    if (isDifferent) {
                        // This removes any row for the same type and asset, even one with a
                        // different PropertyId. Without it, the INSERT OR REPLACE below would only
                        // resolve a clash on the key it happens to hit. For example, existing (id
                        // A, type T, asset X) plus incoming (id B, type T, asset X) leaves only
                        // the B row.
                        sqlConnection.Execute(@"DELETE FROM Property WHERE PropertyTypeId = ? AND AssetId = ?", property.PropertyType.PropertyTypeId, property.Asset.AssetId); //There is a unique index on PropertyTypeId, AssetId because they may not match but have the same PrimaryKey of PropertyTypeId.  This attempts to mitigate it
                        // INSERT OR REPLACE is used only after the delete above. IsSynced is the
                        // inverse of isModified, so local edits are stored as unsynced and sync
                        // copies as synced. IsNew is true only when this call generated the id.
                        sqlConnection.Execute(@"INSERT OR REPLACE INTO Property(PropertyId, PropertyTypeId, AssetId, ValueText, IsValid, CompanyId, SourceSystemId,
                     CreateDate, CreateUser, CreateMachine, LastModifiedDate, LastModifiedUser, LastModifiedMachine, IsSynced, IsNew) 
                     VALUES(?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", property.PropertyId, property.PropertyType.PropertyTypeId, property.Asset.AssetId, property.ValueText, property.IsValid, property.CompanyId, property.SourceSystemId,
                            property.CreateDate.ToUniversalIsoString(), property.CreateUser, property.CreateMachine, property.LastModifiedDate.ToUniversalIsoString(), property.LastModifiedUser, property.LastModifiedMachine,
                            !isModified, isNew);
                    }
                    if (sqlConnection.IsInTransaction && !wasInTransaction) {
                        this.CommitTransaction(connection);
                    }
                    return property;
                } catch (Exception) {
                    if (sqlConnection.IsInTransaction && !wasInTransaction) {
                        this.RollbackTransaction(connection);
                    }
                    return null;
                }
            }
        }
        #endregion
    }
}

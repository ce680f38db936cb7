/*
 * Writes mobile-side records into a local SQLite database: single-column updates that stamp
 * modification data and clear sync flags, plus upserts of users, asset groups, assets, measurement
 * types and asset measurement types passed in as model objects. Every method resolves its
 * connection the same way, using the caller's IDatabaseConnection when given and the shared
 * _defaultConnection otherwise, and locks the underlying SQLite connection object so callers
 * sharing it run one at a time. Upserts run an UPDATE keyed on the row id and then an INSERT
 * guarded by changes() = 0, so a row is created only when the UPDATE matched nothing. Group, asset
 * and asset measurement type upserts then push their value-needed flags up the hierarchy through
 * the Refresh helpers, inside a transaction the method commits or rolls back only if it opened it.
 * Failures come back as false or null rather than exceptions, except for a barcode constraint
 * clash.
 */
using System;
using Dalrenix.Mobile.Xam.Models;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Contract.Xam;
using SQLite;
using Dalrenix.Contract.Xam.Mobile;

namespace Dalrenix.Mobile.Xam.Services
{
    internal sealed partial class DatabaseService
    {
        #region Utilities

        /// <summary>
        /// Stores lastSyncDate, converted by ToUniversalIsoString, beside the current user's
        /// CompanyId. INSERT OR REPLACE deletes any existing row the new one would clash with on a
        /// uniqueness constraint and then inserts, so a repeated call replaces the old row instead
        /// of failing. Returns true on success and false if any exception is raised.
        /// </summary>
        public bool UpdateLastSyncDate(DateTime? lastSyncDate, IDatabaseConnection customConnection = null)
        {
            // A null customConnection falls back to _defaultConnection; every method below
            // resolves its connection this way.
            var connection = customConnection ?? _defaultConnection;
            var sqlConnection = connection.SqlConnection;
            // Locking the SQLite connection object serializes all callers of this class that share
            // it, so statements from different threads never interleave on one connection.
            lock (sqlConnection)
            {
                try
                {
                    sqlConnection.Execute("INSERT OR REPLACE INTO MobileInfo(CompanyId, LastSyncDate) VALUES(?, ?)", UserService.Instance.CompanyId, lastSyncDate.ToUniversalIsoString());
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Records that temporaryId maps to permanentId. The plain INSERT has no conflict clause,
        /// so if the table rejects the row, for instance on a key constraint, the exception is
        /// swallowed, false is returned and any existing mapping stays as it was.
        /// </summary>
        public bool InsertTransientIdMapping(Guid temporaryId, Guid permanentId, IDatabaseConnection customConnection = null)
        {
            var connection = customConnection ?? _defaultConnection;
            var sqlConnection = connection.SqlConnection;
            lock (sqlConnection)
            {
                try
                {
                    sqlConnection.Execute("INSERT INTO TransientIdMap(TemporaryId, PermanentId) SELECT ?, ?", temporaryId, permanentId);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        #endregion

        #region Updates

        /// <summary>
        /// Stores new geometry text for one asset and stamps LastModifiedDate with the local clock
        /// converted to universal ISO form, LastModifiedUser with the current user name and
        /// LastModifiedMachine with null. Setting IsLocationSynced to false marks only the location
        /// as unsynced, separate from the barcode flag that UpdateAssetBarcode clears. The row
        /// count from Execute is ignored, so an assetId that matches no row still returns true.
        /// </summary>
        public bool UpdateAssetLocation(Guid assetId, string wellKnownText, IDatabaseConnection customConnection = null)
        {
            var connection = customConnection ?? _defaultConnection;
            var sqlConnection = connection.SqlConnection;
            lock (sqlConnection)
            {
                try
                {
                    sqlConnection.Execute(
                        @"UPDATE Asset SET WellKnownText = ?, LastModifiedDate = ?, LastModifiedUser = ?,
                  LastModifiedMachine = ?, IsLocationSynced = ? WHERE AssetId = ?",
                        wellKnownText, DateTimeUtil.ToUniversalIsoString(DateTime.Now), UserService.Instance.UserName, null, false, assetId);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Same pattern as UpdateAssetLocation for a Measurement row, but it clears the row-wide
        /// IsSynced flag rather than a location-specific one; an unknown measurementId still
        /// returns true.
        /// </summary>
        public bool UpdateMeasurementLocation(Guid measurementId, string wellKnownText, IDatabaseConnection customConnection = null)
        {
            var connection = customConnection ?? _defaultConnection;
            var sqlConnection = connection.SqlConnection;
            lock (sqlConnection)
            {
                try
                {
                    sqlConnection.Execute(
                        @"UPDATE Measurement SET WellKnownText = ?, LastModifiedDate = ?, LastModifiedUser = ?,
                  LastModifiedMachine = ?, IsSynced = ? WHERE MeasurementId = ?",
                        wellKnownText, DateTimeUtil.ToUniversalIsoString(DateTime.Now), UserService.Instance.UserName, null, false, measurementId);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Same as UpdateMeasurementLocation for a Form row: geometry, modification stamp and
        /// IsSynced = false in one statement; returns true even when formId matches nothing.
        /// </summary>
        public bool UpdateFormLocation(Guid formId, string wellKnownText, IDatabaseConnection customConnection = null)
        {
            var connection = customConnection ?? _defaultConnection;
            var sqlConnection = connection.SqlConnection;
            lock (sqlConnection)
            {
                try
                {
                    sqlConnection.Execute(
                        @"UPDATE Form SET WellKnownText = ?, LastModifiedDate = ?, LastModifiedUser = ?,
                  LastModifiedMachine = ?, IsSynced = ? WHERE FormId = ?",
                        wellKnownText, DateTimeUtil.ToUniversalIsoString(DateTime.Now), UserService.Instance.UserName, null, false, formId);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Sets or clears an asset's barcode and marks it unsynced through IsBarcodeSynced. A null
        /// barcode writes null into both Barcode and BarcodeFormat through the null-conditional
        /// accesses.
        /// </summary>
        public bool UpdateAssetBarcode(Guid assetId, Barcode barcode, IDatabaseConnection customConnection = null)
        {
            var connection = customConnection ?? _defaultConnection;
            var sqlConnection = connection.SqlConnection;
            lock (sqlConnection)
            {
                try
                {
                    sqlConnection.Execute(
                        @"UPDATE Asset SET Barcode = ?, BarcodeFormat = ?, LastModifiedDate = ?, LastModifiedUser = ?,
                  LastModifiedMachine = ?, IsBarcodeSynced = ? WHERE AssetId = ?",
                        barcode?.Code, barcode?.Format, DateTimeUtil.ToUniversalIsoString(DateTime.Now), UserService.Instance.UserName, null, false, assetId);
                    return true;
                }
                catch (Exception ex) when (ex is SQLiteException e && e.Result == SQLite3.Result.Constraint)
                {
                    throw new DatabaseConstraintException("There is already an asset with this barcode.", ex);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        #endregion
        
        #region Inserts

        /// <summary>
        /// Upserts a user row keyed on UserId with no transaction, returning the same object it was
        /// given, or null if either statement throws.
        /// </summary>
        public MobileUser InsertUser(MobileUser user, IDatabaseConnection customConnection = null)
        {
            var connection = customConnection ?? _defaultConnection;
            var sqlConnection = connection.SqlConnection;
            lock (sqlConnection)
            {
                try
                {
                    // The UPDATE leaves changes() at the number of rows it modified, and the
                    // INSERT selects its row only when that count is 0, meaning no user with this
                    // UserId existed. The two must run back to back on one connection, because
                    // changes() reflects only the most recent INSERT, UPDATE or DELETE there; the
                    // lock keeps other callers of this class from slipping a statement in between.
                    sqlConnection.Execute("UPDATE User SET UserName = ?, FullName = ?, Email = ?, CompanyId = ? WHERE UserId = ?",
                        user.UserName, user.FullName, user.Email, user.CompanyId, user.UserId);
                    sqlConnection.Execute(
                        @"INSERT INTO User(UserId, UserName, FullName, Email, CompanyId) 
                  SELECT ?, ?, ?, ?, ? WHERE changes() = 0", user.UserId, user.UserName, user.FullName, user.Email, user.CompanyId);
                    return user;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Upserts an asset group and then updates the value-needed flags of its ancestor groups.
        /// </summary>
        public MobileAssetGroup InsertAssetGroup(MobileAssetGroup assetGroup, IDatabaseConnection customConnection = null)
        {
            // The cache is cleared before any database work, so it is emptied even when the method
            // then fails and returns null.
            _ancestorGroupCache.Clear();
            var connection = customConnection ?? _defaultConnection;
            var sqlConnection = connection.SqlConnection;
            lock (sqlConnection)
            {
                // Recording whether a transaction was already open lets this method join a
                // caller's transaction: it commits or rolls back only when it began the
                // transaction itself, and otherwise leaves that decision, even after a failure
                // that returns null, to the caller.
                bool wasInTransaction = sqlConnection.IsInTransaction;
                try
                {
                    BeginTransaction(connection);
                    
                    // updated is true when an existing group row was overwritten, and false
                    // when the INSERT below creates the row.
                    var updated = sqlConnection.Execute("UPDATE AssetGroup SET ParentGroupId = ?, Name = ?, Description = ?, DisplayOrder = ?, HasMeasurementValueNeeded = ?, HasFormValueNeeded = ?,\r\n" +
                        "                  CompanyId = ?, CreateDate = ?, CreateUser = ?, CreateMachine = ?, LastModifiedDate = ?, LastModifiedUser = ?, LastModifiedMachine = ? WHERE AssetGroupId = ?;",
                        assetGroup.ParentGroup?.AssetGroupId, assetGroup.Name, assetGroup.Description, assetGroup.DisplayOrder, assetGroup.HasMeasurementValueNeeded, assetGroup.HasFormValueNeeded, assetGroup.CompanyId,
                        assetGroup.CreateDate.ToUniversalIsoString(), assetGroup.CreateUser, assetGroup.CreateMachine, assetGroup.LastModifiedDate.ToUniversalIsoString(), assetGroup.LastModifiedUser, assetGroup.LastModifiedMachine, assetGroup.AssetGroupId) > 0;
                        
                    sqlConnection.Execute("INSERT INTO AssetGroup(AssetGroupId, ParentGroupId, Name, Description, DisplayOrder, HasMeasurementValueNeeded, HasFormValueNeeded, CompanyId, \r\n" +
                        "                  CreateDate, CreateUser, CreateMachine, LastModifiedDate, LastModifiedUser, LastModifiedMachine) \r\n" +
                        "                  SELECT ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ? WHERE changes() = 0",
                        assetGroup.AssetGroupId, assetGroup.ParentGroup?.AssetGroupId, assetGroup.Name, assetGroup.Description, assetGroup.DisplayOrder, assetGroup.HasMeasurementValueNeeded, assetGroup.HasFormValueNeeded, assetGroup.CompanyId,
                        assetGroup.CreateDate.ToUniversalIsoString(), assetGroup.CreateUser, assetGroup.CreateMachine, assetGroup.LastModifiedDate.ToUniversalIsoString(), assetGroup.LastModifiedUser, assetGroup.LastModifiedMachine);
                    // Example: a new group with HasMeasurementValueNeeded true and
                    // HasFormValueNeeded false runs only the measurement refresh, while an
                    // existing group runs both refreshes whatever its flags are. Both refreshes
                    // start from the parent group id, which is null when ParentGroup is null.
                    if (updated || assetGroup.HasMeasurementValueNeeded)
                    {
                        RefreshAssetGroupHasMeasurementValueNeeded(assetGroup.ParentGroup?.AssetGroupId, assetGroup.HasMeasurementValueNeeded, connection);
                    }
                    if (updated || assetGroup.HasFormValueNeeded)
                    {
                        RefreshAssetGroupHasFormValueNeeded(assetGroup.ParentGroup?.AssetGroupId, assetGroup.HasFormValueNeeded, connection);
                    }
                    // Committing after the refreshes makes the row change and the ancestor flag
                    // changes land together; when this call owns the transaction, a throw inside a
                    // refresh rolls back both.
                    if (sqlConnection.IsInTransaction && !wasInTransaction)
                    {
                        CommitTransaction(connection);
                    }
                    return assetGroup;
                }
                catch (Exception)
                {
                    if (sqlConnection.IsInTransaction && !wasInTransaction)
                    {
                        RollbackTransaction(connection);
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Upserts an asset, then refreshes the value-needed flags of its parent asset or, for an
        /// asset without a parent, of its group. _ancestorAssetCache is cleared before the work
        /// starts, whatever the outcome.
        /// </summary>
        public MobileAsset InsertAsset(MobileAsset asset, IDatabaseConnection customConnection = null)
        {
            _ancestorAssetCache.Clear();
            var connection = customConnection ?? _defaultConnection;
            var sqlConnection = connection.SqlConnection;
            lock (sqlConnection)
            {
                bool wasInTransaction = sqlConnection.IsInTransaction;
                try
                {
                    BeginTransaction(connection);
                    
                    // A format is stored only alongside a code: a Barcode with a null Code gives
                    // null for both columns whatever its Format, and a null Barcode gives null as
                    // well.
                    int? barcodeFormat = asset.Barcode?.Code != null ? (int?)asset.Barcode?.Format : null;
                    // On an existing row the UPDATE sets IsLocationSynced and IsBarcodeSynced to
                    // true, so the passed asset's values replace any local edit made through
                    // UpdateAssetLocation or UpdateAssetBarcode and mark both as synced again. The
                    // INSERT lists neither column, so a new row takes whatever the table gives
                    // them.
                    var updateCount = sqlConnection.Execute(
                        @"UPDATE Asset SET AssetGroupId = ?, ParentAssetId = ?, AssetTypeId = ?, AssetTypeName = ?, Name = ?, Description = ?, DisplayOrder = ?, 
                  WellKnownText = ?, Barcode = ?, BarcodeFormat = ?, HasMeasurementValueNeeded = ?, HasFormValueNeeded = ?, CompanyId = ?,
                  CreateDate = ?, CreateUser = ?, CreateMachine = ?, LastModifiedDate = ?, LastModifiedUser = ?, LastModifiedMachine = ?, 
                  IsLocationSynced = ?, IsBarcodeSynced = ? WHERE AssetId = ?",
                        asset.AssetGroup.AssetGroupId, asset.ParentAsset?.AssetId, asset.AssetType.AssetTypeId, asset.AssetType.Name, asset.Name, asset.Description,
                        asset.DisplayOrder, asset.WellKnownText, asset.Barcode?.Code, barcodeFormat, asset.HasMeasurementValueNeeded, asset.HasFormValueNeeded, asset.CompanyId,
                        asset.CreateDate.ToUniversalIsoString(), asset.CreateUser, asset.CreateMachine, asset.LastModifiedDate.ToUniversalIsoString(), asset.LastModifiedUser, asset.LastModifiedMachine, true, true, asset.AssetId);
                    
                    sqlConnection.Execute(
                        @"INSERT INTO Asset(AssetId, AssetGroupId, ParentAssetId, AssetTypeId, AssetTypeName, Name, Description, DisplayOrder, WellKnownText, Barcode, BarcodeFormat,
                  HasMeasurementValueNeeded, HasFormValueNeeded, CompanyId, CreateDate, CreateUser, CreateMachine, LastModifiedDate, LastModifiedUser, LastModifiedMachine) 
                  SELECT ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ? WHERE changes() = 0",
                        asset.AssetId, asset.AssetGroup.AssetGroupId, asset.ParentAsset?.AssetId, asset.AssetType.AssetTypeId, 
                        asset.AssetType.Name, asset.Name, asset.Description, asset.DisplayOrder, asset.WellKnownText, asset.Barcode?.Code, barcodeFormat, asset.HasMeasurementValueNeeded, asset.HasFormValueNeeded, asset.CompanyId, 
                        asset.CreateDate.ToUniversalIsoString(), asset.CreateUser, asset.CreateMachine, asset.LastModifiedDate.ToUniversalIsoString(), asset.LastModifiedUser, asset.LastModifiedMachine);
                    
                    // updated is true only when the UPDATE changed an existing row. As for groups,
                    // a changed row refreshes its parent's flags, which may have to be cleared,
                    // and a new row only pushes up the flags that are true.
                    bool updated = updateCount > 0;
                    var parent = asset.ParentAsset;
                    var parentId = parent?.AssetId;
                    var groupId = asset.AssetGroup?.AssetGroupId;
                    if (updated || asset.HasMeasurementValueNeeded || asset.HasFormValueNeeded)
                    {
                        // A parent asset takes precedence: the parent's flags are refreshed,
                        // passing the parent's own parent and group ids along with the child's
                        // flag, and the group is used only when there is no parent. An asset with
                        // neither a parent nor a group triggers no refresh.
                        if (parentId != null)
                        {
                            if (updated || asset.HasMeasurementValueNeeded)
                            {
                                RefreshAssetHasMeasurementValueNeeded(parentId.Value, parent.ParentAsset?.AssetId, parent.AssetGroup?.AssetGroupId, asset.HasMeasurementValueNeeded, connection);
                            }
                            if (updated || asset.HasFormValueNeeded)
                            {
                                RefreshAssetHasFormValueNeeded(parentId.Value, parent.ParentAsset?.AssetId, parent.AssetGroup?.AssetGroupId, asset.HasFormValueNeeded, connection);
                            }
                        }
                        else if (groupId != null)
                        {
                            if (updated || asset.HasMeasurementValueNeeded)
                            {
                                RefreshAssetGroupHasMeasurementValueNeeded(groupId, asset.HasMeasurementValueNeeded, connection);
                            }
                            if (updated || asset.HasFormValueNeeded)
                            {
                                RefreshAssetGroupHasFormValueNeeded(groupId, asset.HasFormValueNeeded, connection);
                            }
                        }
                    }
                    if (sqlConnection.IsInTransaction && !wasInTransaction)
                    {
                        CommitTransaction(connection);
                    }
                    return asset;
                }
                catch (Exception)
                {
                    if (sqlConnection.IsInTransaction && !wasInTransaction)
                    {
                        RollbackTransaction(connection);
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Replaces a measurement type row and its list of valid values. Unlike the group and asset
        /// upserts it clears no cache and refreshes no flags. All steps share one transaction, so
        /// when this call owns it, a failure also restores the deleted valid values.
        /// </summary>
        public MobileMeasurementType InsertMeasurementType(MobileMeasurementType measurementType, IDatabaseConnection customConnection = null)
        {
            var connection = customConnection ?? _defaultConnection;
            var sqlConnection = connection.SqlConnection;
            lock (sqlConnection)
            {
                bool wasInTransaction = sqlConnection.IsInTransaction;
                try
                {
                    BeginTransaction(connection);
                    
                    // Deleting first makes the valid-value list a full replacement rather than a
                    // merge; with ValidValues null the type ends up with no valid values. The
                    // DELETE does not disturb the changes() check below, because the UPDATE that
                    // follows resets changes() to its own count, which is 0 when no row matched.
                    sqlConnection.Execute("DELETE FROM MeasurementTypeValidValue WHERE MeasurementTypeId = ?", measurementType.MeasurementTypeId);
                    // A null Unit writes null into both UnitOfMeasureId and UnitOfMeasureCode.
                    sqlConnection.Execute(
                        @"UPDATE MeasurementType SET Name = ?, AssetTypeId = ?, DataTypeId = ?, DataTypeName = ?,
                  MinValue = ?, MaxValue = ?, MinLength = ?, MaxLength = ?, FrequencyNeeded = ?, IsAccumulator = ?, UnitOfMeasureId = ?, UnitOfMeasureCode = ?,
                  CompanyId = ?, CreateDate = ?, CreateUser = ?, CreateMachine = ?, LastModifiedDate = ?, LastModifiedUser = ?, LastModifiedMachine = ? WHERE MeasurementTypeId = ?",
                          measurementType.Name, measurementType.AssetType.AssetTypeId, measurementType.DataType.DataTypeId, measurementType.DataType.Name, measurementType.MinValue, measurementType.MaxValue,
                          measurementType.MinLength, measurementType.MaxLength, measurementType.FrequencyNeeded, measurementType.IsAccumulator, measurementType.Unit?.UnitId, measurementType.Unit?.Code,
                          measurementType.CompanyId, measurementType.CreateDate.ToUniversalIsoString(), measurementType.CreateUser, measurementType.CreateMachine,
                          measurementType.LastModifiedDate.ToUniversalIsoString(), measurementType.LastModifiedUser, measurementType.LastModifiedMachine, measurementType.MeasurementTypeId);

                    sqlConnection.Execute("INSERT INTO MeasurementType(MeasurementTypeId, Name, AssetTypeId, DataTypeId, DataTypeName, MinValue, MaxValue, MinLength, MaxLength,\r\n" +
                        "                  FrequencyNeeded, IsAccumulator, UnitOfMeasureId, UnitOfMeasureCode, CompanyId, CreateDate, CreateUser, CreateMachine, LastModifiedDate, LastModifiedUser,\r\n" +
                        "                  LastModifiedMachine) SELECT ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ? WHERE changes() = 0",
                        measurementType.MeasurementTypeId, measurementType.Name, measurementType.AssetType.AssetTypeId, measurementType.DataType.DataTypeId, measurementType.DataType.Name, measurementType.MinValue, measurementType.MaxValue,
                        measurementType.MinLength, measurementType.MaxLength, measurementType.FrequencyNeeded, measurementType.IsAccumulator, measurementType.Unit?.UnitId, measurementType.Unit?.Code,
                        measurementType.CompanyId, measurementType.CreateDate.ToUniversalIsoString(), measurementType.CreateUser, measurementType.CreateMachine,
                        measurementType.LastModifiedDate.ToUniversalIsoString(), measurementType.LastModifiedUser, measurementType.LastModifiedMachine);

                    if (measurementType.ValidValues != null)
                    {
                        foreach (var value in measurementType.ValidValues)
                        {
                            // With no column list, this INSERT needs MeasurementTypeValidValue to
                            // have exactly two columns, taking the type id first and the value
                            // second.
                            sqlConnection.Execute("INSERT INTO MeasurementTypeValidValue VALUES(?, ?)", measurementType.MeasurementTypeId, value);
                        }
                    }
                    if (sqlConnection.IsInTransaction && !wasInTransaction)
                    {
                        CommitTransaction(connection);
                    }
                    return measurementType;
                }
                catch (Exception)
                {
                    if (sqlConnection.IsInTransaction && !wasInTransaction)
                    {
                        RollbackTransaction(connection);
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Upserts the link between an asset and a measurement type, then refreshes the owning
        /// asset's measurement value-needed flag.
        /// </summary>
        public MobileAssetMeasurementType InsertAssetMeasurementType(MobileAssetMeasurementType assetMeasurementType, IDatabaseConnection customConnection = null)
        {
            var connection = customConnection ?? _defaultConnection;
            var sqlConnection = connection.SqlConnection;
            lock (sqlConnection)
            {
                bool wasInTransaction = sqlConnection.IsInTransaction;
                try
                {
                    BeginTransaction(connection);
                    
                    // HasValueNeeded is bound twice, into HasValueNeeded and
                    // OriginalHasValueNeeded, so each upsert resets both columns to the passed
                    // value.
                    var updateCount = sqlConnection.Execute(
                        @"UPDATE AssetMeasurementType SET AssetId = ?, MeasurementTypeId = ?, Label = ?, MinValue = ?, MaxValue = ?,
                  DisplayOrder = ?, MinLength = ?, MaxLength = ?, FrequencyNeeded = ?, HasValueNeeded = ?, OriginalHasValueNeeded = ?,
                  CompanyId = ?, CreateDate = ?, CreateUser = ?, CreateMachine = ?, LastModifiedDate = ?, LastModifiedUser = ?, LastModifiedMachine = ?
                  WHERE AssetMeasurementTypeId = ?",
                        assetMeasurementType.Asset.AssetId, assetMeasurementType.MeasurementType.MeasurementTypeId, assetMeasurementType.Label, assetMeasurementType.MinValue, assetMeasurementType.MaxValue,
                        assetMeasurementType.DisplayOrder, assetMeasurementType.MinLength, assetMeasurementType.MaxLength, assetMeasurementType.FrequencyNeeded, assetMeasurementType.HasValueNeeded, assetMeasurementType.HasValueNeeded,
                        assetMeasurementType.CompanyId, assetMeasurementType.CreateDate.ToUniversalIsoString(), assetMeasurementType.CreateUser, assetMeasurementType.CreateMachine,
                        assetMeasurementType.LastModifiedDate.ToUniversalIsoString(), assetMeasurementType.LastModifiedUser, assetMeasurementType.LastModifiedMachine, assetMeasurementType.AssetMeasurementTypeId);

                    sqlConnection.Execute("INSERT INTO AssetMeasurementType(AssetMeasurementTypeId, AssetId, MeasurementTypeId, Label, MinValue, MaxValue,\r\n" +
                        "                  DisplayOrder, MinLength, MaxLength, FrequencyNeeded, HasValueNeeded, OriginalHasValueNeeded, CompanyId, CreateDate, CreateUser,\r\n" +
                        "                  CreateMachine, LastModifiedDate, LastModifiedUser, LastModifiedMachine) SELECT ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?\r\n" +
                        "                  WHERE changes() = 0",
                        assetMeasurementType.AssetMeasurementTypeId, assetMeasurementType.Asset.AssetId, assetMeasurementType.MeasurementType.MeasurementTypeId, assetMeasurementType.Label, assetMeasurementType.MinValue, assetMeasurementType.MaxValue,
                        assetMeasurementType.DisplayOrder, assetMeasurementType.MinLength, assetMeasurementType.MaxLength, assetMeasurementType.FrequencyNeeded, assetMeasurementType.HasValueNeeded, assetMeasurementType.HasValueNeeded,
                        assetMeasurementType.CompanyId, assetMeasurementType.CreateDate.ToUniversalIsoString(), assetMeasurementType.CreateUser, assetMeasurementType.CreateMachine,
                        assetMeasurementType.LastModifiedDate.ToUniversalIsoString(), assetMeasurementType.LastModifiedUser, assetMeasurementType.LastModifiedMachine);
                    
                    var asset = assetMeasurementType.Asset;
                    bool updated = updateCount > 0;
                    // Example: an existing row with HasValueNeeded false still triggers the
                    // refresh so that the asset's flag can drop, while a new row with false skips
                    // it. The refresh starts at the owning asset, passing that asset's parent
                    // asset and group ids.
                    if (assetMeasurementType.HasValueNeeded || updated)
                    {
                        // AssetId is nullable; if it is null, .Value throws
                        // InvalidOperationException, which the catch turns into a null result,
                        // with a rollback when this call owns the transaction.
                        var assetId = asset.AssetId;
                        RefreshAssetHasMeasurementValueNeeded(assetId.Value, asset.ParentAsset?.AssetId, asset.AssetGroup?.AssetGroupId, assetMeasurementType.HasValueNeeded, connection);
                    }
                    if (sqlConnection.IsInTransaction && !wasInTransaction)
                    {
                        CommitTransaction(connection);
                    }
                    return assetMeasurementType;
                }
                catch (Exception)
                {
                    if (sqlConnection.IsInTransaction && !wasInTransaction)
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

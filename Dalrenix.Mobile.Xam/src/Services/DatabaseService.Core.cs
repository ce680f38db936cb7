// The core the DatabaseService pieces stand on: the singleton, the signed-in user's connection, the
// transaction helpers, the ancestor caches and the schema of the local database.
using System;
using System.Collections.Generic;
using Dalrenix.Contract.Xam.Mobile;
using SQLite;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.Services
{
    internal sealed partial class DatabaseService
    {
        #region Singleton

        /// <summary>
        /// Stays null until the first read of Instance or the first call to ReinitializeDatabase.
        /// After that it is only ever replaced by a new instance and never set back to null, so
        /// every later read returns the current database without building one.
        /// </summary>
        private static DatabaseService _instance;

        /// <summary>
        /// The database of the signed-in user, opened on first use.
        /// </summary>
        public static DatabaseService Instance
        {
            // The getter builds the instance lazily, so the first caller pays for opening the
            // connection and running CreateSchema. Later callers get the stored reference.
            get
            {
                // The null check and the construction run as one step under the lock that
                // ReinitializeDatabase also takes. Two threads reading Instance at once therefore
                // build only one DatabaseService. A getter can also never see the old, closed
                // instance while a reinitialization is switching it.
                lock (_instanceLock)
                {
                    // The instance is created on first use only. A caller that keeps the returned
                    // reference keeps that object even after ReinitializeDatabase has replaced it.
                    if (_instance == null)
                    {
                        // The constructor opens the connection and creates any missing tables, so
                        // the object returned here is ready to query.
                        _instance = new DatabaseService();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Closes the current database and opens the signed-in user's one, creating its tables when
        /// they are missing. The new instance starts with empty ancestor caches.
        /// </summary>
        public static void ReinitializeDatabase()
        {
            // The same lock as the Instance getter, so a reader waits until the old database is
            // closed and the new one is stored.
            lock (_instanceLock)
            {
                // The old connection is closed before the new one is opened. Any code still
                // holding the old instance now has a closed connection and must read Instance
                // again. On the very first call there is nothing to close, and the
                // null-conditional skips the call.
                _instance?.CloseAllConnections();
                // Building a fresh object also gives fresh, empty ancestor dictionaries. Nothing
                // in this part clears them in place, so replacing the instance is what empties
                // them.
                _instance = new DatabaseService();
            }
        }

        #endregion Singleton

        /// <summary>
        /// The single connection of this instance. Its SQLiteConnection object is also the lock
        /// that every method here takes around a statement. Calls from different threads on this
        /// connection therefore run one after another.
        /// </summary>
        private readonly IDatabaseConnection _defaultConnection;

        /// <summary>
        /// Lists of asset groups keyed by a Guid. They live as long as this instance and start
        /// empty with each new one.
        /// </summary>
        private readonly Dictionary<Guid, List<MobileAssetGroup>> _ancestorGroupCache = new Dictionary<Guid, List<MobileAssetGroup>>();

        /// <summary>
        /// Lists of assets keyed by a Guid, with the same lifetime as the group cache. They start
        /// empty with each new instance.
        /// </summary>
        private readonly Dictionary<Guid, List<MobileAsset>> _ancestorAssetCache = new Dictionary<Guid, List<MobileAsset>>();

        /// <summary>
        /// Private, so the only way to get an instance is through Instance or ReinitializeDatabase.
        /// </summary>
        private DatabaseService()
        {
            // The platform's ISQLite gives the SQLiteConnection. It is wrapped so that callers see
            // IDatabaseConnection rather than the raw connection.
            _defaultConnection = new DatabaseConnection(DependencyService.Get<ISQLite>().GetConnection());
            // Runs on every construction. The statements use IF NOT EXISTS, so an existing
            // database is left as it is and a new one gets every table before the first query.
            CreateSchema(_defaultConnection.SqlConnection);
        }

        /// <summary>
        /// True when the company has at least one asset group to work in.
        /// </summary>
        public bool HasConfigurationData()
        {
            // Taken once into a local so the lock and the query use the same connection object.
            var sqlConnection = _defaultConnection.SqlConnection;
            // Serialises this query with any other statement running on the connection from
            // another thread.
            lock (sqlConnection)
            {
                // The ? is bound to UserService.Instance.CompanyId, so only groups of the
                // signed-in user's company count. For example, three rows for another company and
                // none for this one give a count of 0, so the method returns false.
                return sqlConnection.ExecuteScalar<int>("SELECT COUNT(*) FROM AssetGroup WHERE CompanyId = ?", UserService.Instance.CompanyId) > 0;
            }
        }

        /// <summary>
        /// Closes the one default connection. It is called before the instance is replaced.
        /// </summary>
        public void CloseAllConnections()
        {
            var sqlConnection = _defaultConnection.SqlConnection;
            // Holding the connection's lock means the close waits for a statement that another
            // thread is running and cannot cut into it.
            lock (sqlConnection)
            {
                // After this, every method of this instance that uses _defaultConnection works on
                // a closed connection. ReinitializeDatabase replaces the instance straight after.
                _defaultConnection.Close();
            }
        }

        #region Transactions

        /// <summary>
        /// Opens a transaction unless the connection is already in one; the caller that opened it
        /// commits or rolls it back.
        /// </summary>
        public void BeginTransaction(IDatabaseConnection connection)
        {
            // Works on the connection the caller passes, not necessarily the default one. The lock
            // is that connection's own object.
            var sqlConnection = connection.SqlConnection;
            // The check and the begin must not be split by another thread's begin on the same
            // connection, so both sit under one lock.
            lock (sqlConnection)
            {
                // A nested call on a connection that is already in a transaction does nothing. The
                // work then joins the outer transaction, and only the caller that actually opened
                // it should commit or roll back.
                if (!sqlConnection.IsInTransaction)
                {
                    sqlConnection.BeginTransaction();
                }
            }
        }

        /// <summary>
        /// Commits whatever transaction is open on the connection, under the same lock as the other
        /// statements. The method does not check IsInTransaction first.
        /// </summary>
        public void CommitTransaction(IDatabaseConnection connection)
        {
            var sqlConnection = connection.SqlConnection;
            lock (sqlConnection)
            {
                // Ends the transaction on this connection. Work done by nested callers is
                // committed along with it.
                sqlConnection.Commit();
            }
        }

        /// <summary>
        /// Undoes everything since the outermost BeginTransaction on this connection, including
        /// work done by nested callers that joined that transaction.
        /// </summary>
        public void RollbackTransaction(IDatabaseConnection connection)
        {
            var sqlConnection = connection.SqlConnection;
            lock (sqlConnection)
            {
                // Runs under the connection's lock, like Commit.
                sqlConnection.Rollback();
            }
        }

        #endregion Transactions

        /// <summary>
        /// A thin wrapper that hands out the SQLiteConnection and forwards Close and Dispose to it.
        /// Being private, it can only be created inside DatabaseService.
        /// </summary>
        private sealed class DatabaseConnection : IDatabaseConnection
        {
            /// <summary>
            /// Keeps the connection it is given. The wrapper does not open or configure it itself.
            /// </summary>
            public DatabaseConnection(SQLiteConnection sqlConnection)
            {
                SqlConnection = sqlConnection;
            }

            /// <summary>
            /// Read-only, so a wrapper stays tied to one connection for its whole life. Callers
            /// lock on this object.
            /// </summary>
            public SQLiteConnection SqlConnection { get; }

            /// <summary>
            /// Forwards to SQLiteConnection.Close. CloseAllConnections uses this, not Dispose.
            /// </summary>
            public void Close()
            {
                SqlConnection.Close();
            }

            /// <summary>
            /// Forwards to SQLiteConnection.Dispose, so disposing the wrapper releases the
            /// connection it wraps.
            /// </summary>
            public void Dispose()
            {
                SqlConnection.Dispose();
            }
        }

        #region Schema

        /// <summary>
        /// Ids and dates are text (dates as universal ISO strings), flags and counts integers, limits
        /// real. The unique constraints are the ones the inserts turn into DatabaseConstraintException;
        /// a row goes with the row it belongs to, since each Delete removes only its own row.
        /// </summary>
        private static readonly string[] Schema =
        {
            @"CREATE TABLE IF NOT EXISTS MobileInfo(CompanyId TEXT PRIMARY KEY, LastSyncDate TEXT)",
            @"CREATE TABLE IF NOT EXISTS TransientIdMap(TemporaryId TEXT PRIMARY KEY, PermanentId TEXT)",
            @"CREATE TABLE IF NOT EXISTS User(UserId TEXT PRIMARY KEY, UserName TEXT, FullName TEXT, Email TEXT, CompanyId TEXT)",
            @"CREATE TABLE IF NOT EXISTS AssetGroup(AssetGroupId TEXT PRIMARY KEY, ParentGroupId TEXT, Name TEXT, Description TEXT, DisplayOrder INTEGER,
                HasMeasurementValueNeeded INTEGER, HasFormValueNeeded INTEGER,
                CompanyId TEXT, CreateDate TEXT, CreateUser TEXT, CreateMachine TEXT, LastModifiedDate TEXT, LastModifiedUser TEXT, LastModifiedMachine TEXT)",
            @"CREATE TABLE IF NOT EXISTS Asset(AssetId TEXT PRIMARY KEY, AssetGroupId TEXT REFERENCES AssetGroup(AssetGroupId) ON DELETE CASCADE,
                ParentAssetId TEXT, AssetTypeId TEXT, AssetTypeName TEXT, Name TEXT, Description TEXT, DisplayOrder INTEGER, WellKnownText TEXT,
                Barcode TEXT, BarcodeFormat INTEGER, HasMeasurementValueNeeded INTEGER, HasFormValueNeeded INTEGER,
                CompanyId TEXT, CreateDate TEXT, CreateUser TEXT, CreateMachine TEXT, LastModifiedDate TEXT, LastModifiedUser TEXT, LastModifiedMachine TEXT,
                IsLocationSynced INTEGER NOT NULL DEFAULT 1, IsBarcodeSynced INTEGER NOT NULL DEFAULT 1,
                UNIQUE(Barcode, BarcodeFormat))",
            @"CREATE TABLE IF NOT EXISTS MeasurementType(MeasurementTypeId TEXT PRIMARY KEY, Name TEXT, AssetTypeId TEXT, DataTypeId TEXT, DataTypeName TEXT,
                MinValue REAL, MaxValue REAL, MinLength INTEGER, MaxLength INTEGER, FrequencyNeeded INTEGER, IsAccumulator INTEGER,
                UnitOfMeasureId TEXT, UnitOfMeasureCode TEXT,
                CompanyId TEXT, CreateDate TEXT, CreateUser TEXT, CreateMachine TEXT, LastModifiedDate TEXT, LastModifiedUser TEXT, LastModifiedMachine TEXT)",
            @"CREATE TABLE IF NOT EXISTS MeasurementTypeValidValue(MeasurementTypeId TEXT REFERENCES MeasurementType(MeasurementTypeId) ON DELETE CASCADE, ValueText TEXT)",
            @"CREATE TABLE IF NOT EXISTS AssetMeasurementType(AssetMeasurementTypeId TEXT PRIMARY KEY,
                AssetId TEXT REFERENCES Asset(AssetId) ON DELETE CASCADE, MeasurementTypeId TEXT REFERENCES MeasurementType(MeasurementTypeId) ON DELETE CASCADE,
                Label TEXT, MinValue REAL, MaxValue REAL, DisplayOrder INTEGER, MinLength INTEGER, MaxLength INTEGER, FrequencyNeeded INTEGER,
                HasValueNeeded INTEGER, OriginalHasValueNeeded INTEGER,
                CompanyId TEXT, CreateDate TEXT, CreateUser TEXT, CreateMachine TEXT, LastModifiedDate TEXT, LastModifiedUser TEXT, LastModifiedMachine TEXT)",
            @"CREATE TABLE IF NOT EXISTS PropertyType(PropertyTypeId TEXT PRIMARY KEY, Name TEXT, AssetTypeId TEXT, DataTypeId TEXT, DataTypeName TEXT,
                MinValue REAL, MaxValue REAL, MinLength INTEGER, MaxLength INTEGER, UnitOfMeasureId TEXT, UnitOfMeasureCode TEXT,
                CompanyId TEXT, CreateDate TEXT, CreateUser TEXT, CreateMachine TEXT, LastModifiedDate TEXT, LastModifiedUser TEXT, LastModifiedMachine TEXT)",
            @"CREATE TABLE IF NOT EXISTS PropertyTypeValidValue(PropertyTypeId TEXT REFERENCES PropertyType(PropertyTypeId) ON DELETE CASCADE, ValueText TEXT,
                PRIMARY KEY(PropertyTypeId, ValueText))",
            @"CREATE TABLE IF NOT EXISTS FormType(FormTypeId TEXT PRIMARY KEY, Name TEXT, AssetTypeId TEXT, FrequencyNeeded INTEGER,
                CompanyId TEXT, CreateDate TEXT, CreateUser TEXT, CreateMachine TEXT, LastModifiedDate TEXT, LastModifiedUser TEXT, LastModifiedMachine TEXT)",
            @"CREATE TABLE IF NOT EXISTS FormTypeField(FormTypeFieldId TEXT PRIMARY KEY, Name TEXT, Label TEXT,
                FormTypeId TEXT REFERENCES FormType(FormTypeId) ON DELETE CASCADE, DataTypeId TEXT, DataTypeName TEXT, IsMultiline INTEGER, DisplayOrder INTEGER,
                MinValue REAL, MaxValue REAL, MinLength INTEGER, MaxLength INTEGER, UnitOfMeasureId TEXT, UnitOfMeasureCode TEXT, Description TEXT, Expression TEXT,
                IsRequired INTEGER, IsAttachment INTEGER, DefaultValue TEXT, IsAccumulator INTEGER)",
            @"CREATE TABLE IF NOT EXISTS FormTypeFieldValidValue(FormTypeFieldId TEXT REFERENCES FormTypeField(FormTypeFieldId) ON DELETE CASCADE, ValueText TEXT,
                PRIMARY KEY(FormTypeFieldId, ValueText))",
            @"CREATE TABLE IF NOT EXISTS AssetFormType(AssetFormTypeId TEXT PRIMARY KEY,
                AssetId TEXT REFERENCES Asset(AssetId) ON DELETE CASCADE, FormTypeId TEXT REFERENCES FormType(FormTypeId) ON DELETE CASCADE,
                HasValueNeeded INTEGER, OriginalHasValueNeeded INTEGER,
                CompanyId TEXT, CreateDate TEXT, CreateUser TEXT, CreateMachine TEXT, LastModifiedDate TEXT, LastModifiedUser TEXT, LastModifiedMachine TEXT)",
            @"CREATE TABLE IF NOT EXISTS Measurement(MeasurementId TEXT PRIMARY KEY,
                MeasurementTypeId TEXT REFERENCES MeasurementType(MeasurementTypeId) ON DELETE CASCADE, AssetId TEXT REFERENCES Asset(AssetId) ON DELETE CASCADE,
                ValueText TEXT, IsValid INTEGER, EffectiveDate TEXT, WellKnownText TEXT, SourceSystemId TEXT,
                CompanyId TEXT, CreateDate TEXT, CreateUser TEXT, CreateMachine TEXT, LastModifiedDate TEXT, LastModifiedUser TEXT, LastModifiedMachine TEXT,
                IsSynced INTEGER, IsNew INTEGER,
                UNIQUE(AssetId, MeasurementTypeId, EffectiveDate))",
            @"CREATE TABLE IF NOT EXISTS Note(NoteId TEXT PRIMARY KEY, AssetId TEXT REFERENCES Asset(AssetId) ON DELETE CASCADE,
                NoteHTML TEXT, EffectiveDate TEXT, SourceSystemId TEXT,
                CompanyId TEXT, CreateDate TEXT, CreateUser TEXT, CreateMachine TEXT, LastModifiedDate TEXT, LastModifiedUser TEXT, LastModifiedMachine TEXT,
                IsSynced INTEGER, IsNew INTEGER)",
            @"CREATE TABLE IF NOT EXISTS AttachmentCategory(AttachmentCategoryId TEXT PRIMARY KEY, Name TEXT,
                CompanyId TEXT, CreateDate TEXT, CreateUser TEXT, CreateMachine TEXT, LastModifiedDate TEXT, LastModifiedUser TEXT, LastModifiedMachine TEXT)",
            @"CREATE TABLE IF NOT EXISTS Attachment(AttachmentId TEXT PRIMARY KEY, AssetId TEXT REFERENCES Asset(AssetId) ON DELETE CASCADE, Name TEXT,
                AttachmentCategoryId TEXT REFERENCES AttachmentCategory(AttachmentCategoryId) ON DELETE SET NULL,
                FileType TEXT, UploadDate TEXT, Description TEXT, FileSize INTEGER, SourceSystemId TEXT,
                CompanyId TEXT, CreateDate TEXT, CreateUser TEXT, CreateMachine TEXT, LastModifiedDate TEXT, LastModifiedUser TEXT, LastModifiedMachine TEXT,
                IsSynced INTEGER, IsNew INTEGER)",
            @"CREATE TABLE IF NOT EXISTS Property(PropertyId TEXT PRIMARY KEY,
                PropertyTypeId TEXT REFERENCES PropertyType(PropertyTypeId) ON DELETE CASCADE, AssetId TEXT REFERENCES Asset(AssetId) ON DELETE CASCADE,
                ValueText TEXT, IsValid INTEGER, SourceSystemId TEXT,
                CompanyId TEXT, CreateDate TEXT, CreateUser TEXT, CreateMachine TEXT, LastModifiedDate TEXT, LastModifiedUser TEXT, LastModifiedMachine TEXT,
                IsSynced INTEGER, IsNew INTEGER,
                UNIQUE(PropertyTypeId, AssetId))",
            @"CREATE TABLE IF NOT EXISTS Form(FormId TEXT PRIMARY KEY,
                FormTypeId TEXT REFERENCES FormType(FormTypeId) ON DELETE CASCADE, AssetId TEXT REFERENCES Asset(AssetId) ON DELETE CASCADE,
                EffectiveDate TEXT, WellKnownText TEXT, SourceSystemId TEXT,
                CompanyId TEXT, CreateDate TEXT, CreateUser TEXT, CreateMachine TEXT, LastModifiedDate TEXT, LastModifiedUser TEXT, LastModifiedMachine TEXT,
                IsSynced INTEGER, IsNew INTEGER,
                UNIQUE(AssetId, FormTypeId, EffectiveDate))",
            @"CREATE TABLE IF NOT EXISTS FormFieldValue(FormFieldValueId TEXT PRIMARY KEY,
                FormId TEXT REFERENCES Form(FormId) ON DELETE CASCADE, FormTypeFieldId TEXT REFERENCES FormTypeField(FormTypeFieldId) ON DELETE CASCADE,
                ValueText TEXT, IsValid INTEGER, FileName TEXT, FileType TEXT, FileSize INTEGER, SourceSystemId TEXT, IsNew INTEGER)",
            @"CREATE TABLE IF NOT EXISTS TaskCategory(TaskCategoryId TEXT PRIMARY KEY, Name TEXT,
                CompanyId TEXT, CreateDate TEXT, CreateUser TEXT, CreateMachine TEXT, LastModifiedDate TEXT, LastModifiedUser TEXT, LastModifiedMachine TEXT)",
            @"CREATE TABLE IF NOT EXISTS Task(TaskId TEXT PRIMARY KEY, AssetId TEXT,
                TaskCategoryId TEXT REFERENCES TaskCategory(TaskCategoryId) ON DELETE SET NULL, TaskStatusTypeId TEXT,
                Title TEXT, Description TEXT, Priority INTEGER, AssignedOnDate TEXT, AssignedToUserId TEXT, AssignedByUserId TEXT,
                DueDate TEXT, CompletedDate TEXT, SourceSystemId TEXT,
                CompanyId TEXT, CreateDate TEXT, CreateUser TEXT, CreateMachine TEXT, LastModifiedDate TEXT, LastModifiedUser TEXT, LastModifiedMachine TEXT,
                SendNotification INTEGER, IsSynced INTEGER, IsNew INTEGER)",
            @"CREATE TABLE IF NOT EXISTS TaskAttachment(TaskAttachmentId TEXT PRIMARY KEY, TaskId TEXT REFERENCES Task(TaskId) ON DELETE CASCADE,
                Name TEXT, FileType TEXT, FileSize INTEGER, SourceSystemId TEXT, IsNew INTEGER)",
            // The trash tables are filled positionally (INSERT INTO xTrash VALUES(...)), in this column order.
            @"CREATE TABLE IF NOT EXISTS MeasurementTrash(MeasurementId TEXT PRIMARY KEY, MeasurementTypeId TEXT, AssetId TEXT, ValueText TEXT,
                EffectiveDate TEXT, CompanyId TEXT, IsNew INTEGER)",
            @"CREATE TABLE IF NOT EXISTS AttachmentTrash(AttachmentId TEXT PRIMARY KEY, AssetId TEXT, Name TEXT, CreateDate TEXT, CompanyId TEXT, IsNew INTEGER)",
            @"CREATE TABLE IF NOT EXISTS NoteTrash(NoteId TEXT PRIMARY KEY, AssetId TEXT, EffectiveDate TEXT, CompanyId TEXT, IsNew INTEGER)",
            @"CREATE TABLE IF NOT EXISTS PropertyTrash(PropertyId TEXT PRIMARY KEY, PropertyTypeId TEXT, AssetId TEXT, ValueText TEXT, CompanyId TEXT, IsNew INTEGER)",
            @"CREATE TABLE IF NOT EXISTS FormTrash(FormId TEXT PRIMARY KEY, FormTypeId TEXT, AssetId TEXT, EffectiveDate TEXT, CompanyId TEXT, IsNew INTEGER)",
            @"CREATE TABLE IF NOT EXISTS TaskTrash(TaskId TEXT PRIMARY KEY, Title TEXT, AssetId TEXT, CompanyId TEXT, IsNew INTEGER)"
        };

        /// <summary>
        /// Turns on the foreign keys (per connection, outside a transaction) and creates every table
        /// that is missing.
        /// </summary>
        private static void CreateSchema(SQLiteConnection sqlConnection)
        {
            sqlConnection.Execute("PRAGMA foreign_keys = ON");
            // All the CREATE statements run in one transaction, which sqlite-net rolls back if one
            // of them throws. A failure therefore leaves none of this run's new tables behind.
            sqlConnection.RunInTransaction(() =>
            {
                // The statements run in array order. A table with a REFERENCES clause comes after
                // the table it points to.
                foreach (var statement in Schema)
                {
                    // IF NOT EXISTS makes each statement a no-op for a table that already exists.
                    // A column added to a statement later does not reach a device whose table was
                    // created earlier.
                    sqlConnection.Execute(statement);
                }
            });
        }

        #endregion Schema
    }
}

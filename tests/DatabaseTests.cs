// Tests of the local database and the stored credentials: the schema of a new user's database, the
// SQL of the DatabaseService pieces, a round trip per entity the jobs save, and the rules they rest on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Models;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Tests.Harness;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace Dalrenix.Tests
{
    /// <summary>
    /// Each test gets a fresh device harness, a newly signed-in user and a reinitialized database
    /// seeded with one group, asset, measurement type, form type and property type. Dispose puts
    /// back the network state and closes the connections.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so the device is up before SignIn writes
        /// credentials.
        /// </summary>
        readonly AppHarness _device = AppHarness.StartDevice();
        readonly MobileAssetGroup _group;
        readonly MobileAsset _asset;
        readonly MobileMeasurementType _measurementType;
        readonly MobileFormType _formType;
        readonly MobilePropertyType _propertyType;
        /// <summary>
        /// Used as the EffectiveDate of rows made in the tests. The previous-value queries are
        /// asked one day later so that these rows count as earlier.
        /// </summary>
        readonly DateTime _date = new DateTime(2024, 3, 5, 10, 30, 0);

        /// <summary>
        /// Reads DatabaseService.Instance on each access.
        /// </summary>
        DatabaseService Db => DatabaseService.Instance;

        public DatabaseTests()
        {
            // A new user id each time. The schema test finds the database file by UserService's
            // UserId.
            SignIn(Guid.NewGuid(), "user@example.com", "secret");
            // Sign-in has to come first, because Stamp reads UserService's CompanyId.Value, which
            // throws while it is null.
            DatabaseService.ReinitializeDatabase();

            // The asset type is never inserted on its own. The seeded asset and types only
            // reference it.
            var assetType = new AssetType { AssetTypeId = Guid.NewGuid(), Name = "Pump" };
            _group = Db.InsertAssetGroup(Stamp(new MobileAssetGroup { AssetGroupId = Guid.NewGuid(), Name = "Plant", DisplayOrder = 1 }));
            _asset = Db.InsertAsset(Stamp(new MobileAsset { AssetId = Guid.NewGuid(), AssetGroup = _group, AssetType = assetType, Name = "P1", DisplayOrder = 1 }));
            // One Decimal data type is shared by the measurement type, the form field and the
            // property type.
            var decimalType = new DataType { DataTypeId = DataType.DecimalTypeId, Name = "Decimal" };
            _measurementType = Db.InsertMeasurementType(Stamp(new MobileMeasurementType { MeasurementTypeId = Guid.NewGuid(), Name = "Pressure", AssetType = assetType, DataType = decimalType }));
            // The form type carries its single field, which FormWithValuesRoundTrip and the delete
            // test read as MobileFields[0].
            _formType = Db.InsertFormType(Stamp(new MobileFormType
            {
                FormTypeId = Guid.NewGuid(), Name = "Check", AssetType = assetType,
                MobileFields = new List<MobileFormTypeField> { new MobileFormTypeField { FormTypeFieldId = Guid.NewGuid(), Name = "Remark", Label = "Remark", DataType = decimalType, DisplayOrder = 1 } }
            }));
            // PropertyRoundTrip expects these valid values back from
            // GetPropertyTypesWithCurrentValue.
            _propertyType = Db.InsertPropertyType(Stamp(new MobilePropertyType { PropertyTypeId = Guid.NewGuid(), Name = "Serial", AssetType = assetType, DataType = decimalType, ValidValues = new List<string> { "1", "2" } }));
            // A null return from any insert above fails every test at construction.
            Assert.All(new object[] { _group, _asset, _measurementType, _formType, _propertyType }, Assert.NotNull);
        }

        static void SignIn(Guid userId, string userName, string password)
        {
            // With no network access, ValidateUser has to succeed from the credentials written on
            // the next line.
            DeviceState.NetworkAccess = NetworkAccess.None;
            // Wait blocks on the asynchronous write so the credentials exist before they are
            // validated.
            CredentialService.WriteCredentials(new MobileCredentials { UserName = userName, Password = password, UserId = userId, CompanyId = Guid.NewGuid() }).Wait();
            Assert.True(UserService.Instance.ValidateUser(userName, password, true).Result.Success);
        }

        /// <summary>Hands the table's trashed rows to another company kept in the same device database.</summary>
        static void GiveTrashToAnotherCompany(string table)
        {
            // With no WHERE clause, every row of the table moves to a random company. The unsynced
            // queries that then come back empty show that they filter on the signed-in company.
            // The table name is put into the SQL text as given, so only the fixed trash table
            // names are passed.
            using (var connection = DependencyService.Get<ISQLite>().GetConnection())
                connection.Execute($"UPDATE {table} SET CompanyId = ?", Guid.NewGuid());
        }

        public void Dispose()
        {
            // DeviceState is static, so network access is restored for the tests that follow.
            DeviceState.NetworkAccess = NetworkAccess.Internet;
            // Connections are closed before the device harness is disposed.
            DatabaseService.Instance.CloseAllConnections();
            _device.Dispose();
        }

        /// <summary>
        /// Fills in what a row from the server carries: the signed-in company, one fixed create and
        /// modify date, and "server" as user. Rows made with it play synced rows, while rows made
        /// without it, such as device measurements, read back as new.
        /// </summary>
        static T Stamp<T>(T entity) where T : DalrenixXamarinEntity
        {
            entity.CompanyId = UserService.Instance.CompanyId.Value;
            entity.CreateDate = entity.LastModifiedDate = new DateTime(2024, 1, 1);
            entity.CreateUser = entity.LastModifiedUser = "server";
            return entity;
        }

        [Fact]
        public void NewDatabaseHasTheSchemaAndEveryStatementOfThePiecesPrepares()
        {
            var personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The file name carries the signed-in user's id.
            var file = Path.Combine(personal, $"DalrenixDatabase-{UserService.Instance.UserId}.db3");
            Assert.True(File.Exists(file));

            var count = 0;
            using (var connection = DependencyService.Get<ISQLite>().GetConnection())
            {
                // Each statement is prepared against the new schema without being run. One that
                // names a missing table or column fails to prepare and throws here, and Finalize
                // frees each prepared statement.
                foreach (var sql in StatementsOfThePieces())
                {
                    SQLite3.Finalize(SQLite3.Prepare2(connection.Handle, sql));
                    count++;
                }
            }
            // More than 100 statements shows the extractor found the pieces, so an empty scan
            // cannot pass. The count is the failure message.
            Assert.True(count > 100, count.ToString());
        }

        [Fact]
        public void MeasurementRoundTripClearsAndRestoresTheValueNeededFlags()
        {
            // A synced asset's flag reaches its parent and group when it is new, and leaves them when it is cleared.
            var child = Db.InsertAsset(Stamp(new MobileAsset { AssetId = Guid.NewGuid(), ParentAsset = _asset, AssetGroup = _group, AssetType = _asset.AssetType, Name = "P1a", DisplayOrder = 2, HasMeasurementValueNeeded = true }));
            // A new child that needs a value raises the flag on its group too.
            Assert.True(Db.GetAssetGroup(_group.AssetGroupId.Value).HasMeasurementValueNeeded);
            child.HasMeasurementValueNeeded = false;
            // Inserting the same AssetId again updates the row. Clearing the child's flag clears
            // its parent asset and group.
            Db.InsertAsset(child);
            Assert.False(Db.GetAsset(_asset.AssetId.Value).HasMeasurementValueNeeded);
            Assert.False(Db.GetAssetGroup(_group.AssetGroupId.Value).HasMeasurementValueNeeded);

            // An asset measurement type that needs a value raises the flag on its asset and group.
            Db.InsertAssetMeasurementType(Stamp(new MobileAssetMeasurementType { AssetMeasurementTypeId = Guid.NewGuid(), Asset = _asset, MeasurementType = _measurementType, HasValueNeeded = true }));
            Assert.True(Db.GetAsset(_asset.AssetId.Value).HasMeasurementValueNeeded);
            Assert.True(Db.GetAssetGroup(_group.AssetGroupId.Value).HasMeasurementValueNeeded);

            // Recording the needed value clears both flags again.
            var measurement = Db.InsertMeasurement(new MobileMeasurement { Asset = _asset, MeasurementType = _measurementType, ValueText = "12.5", IsValid = true, EffectiveDate = _date });
            Assert.False(Db.GetAsset(_asset.AssetId.Value).HasMeasurementValueNeeded);
            Assert.False(Db.GetAssetGroup(_group.AssetGroupId.Value).HasMeasurementValueNeeded);
            var stored = Assert.Single(Db.GetMeasurements(_asset.AssetId));
            // A measurement made on the device reads back as new.
            Assert.Equal(("12.5", _date, true), (stored.ValueText, stored.EffectiveDate.Value, stored.IsNew));

            measurement.ValueText = "13";
            // Inserting an existing measurement updates it, so there is still a single row.
            Db.InsertMeasurement(measurement);
            Assert.Equal("13", Assert.Single(Db.GetMeasurements(_asset.AssetId)).ValueText);
            // Asked one day later, the previous value is the updated text.
            Assert.Equal("13", Assert.Single(Db.GetMeasurementTypesWithPreviousValue(_asset.AssetId.Value, _date.AddDays(1))).PreviousValue.ValueText);

            // Trashing hides the measurement from reads but keeps a deleted row for sync. The
            // asset and group need a value again.
            Assert.True(Db.TrashMeasurement(measurement));
            Assert.Empty(Db.GetMeasurements(_asset.AssetId));
            Assert.True(Assert.Single(Db.GetUnsyncedMeasurements()).IsDeleted);
            Assert.True(Db.GetAsset(_asset.AssetId.Value).HasMeasurementValueNeeded);
            Assert.True(Db.GetAssetGroup(_group.AssetGroupId.Value).HasMeasurementValueNeeded);
            GiveTrashToAnotherCompany("MeasurementTrash");
            Assert.Empty(Db.GetUnsyncedMeasurements());
        }

        [Fact]
        public void DuplicateMeasurementOrBarcodeIsAConstraintError()
        {
            Db.InsertMeasurement(new MobileMeasurement { Asset = _asset, MeasurementType = _measurementType, ValueText = "1", IsValid = true, EffectiveDate = _date });
            // Only 300 ms after the first, this still collides with it on the same asset and type,
            // and the first row is kept.
            var duplicate = new MobileMeasurement { Asset = _asset, MeasurementType = _measurementType, ValueText = "2", IsValid = true, EffectiveDate = _date.AddMilliseconds(300) };
            Assert.Throws<DatabaseConstraintException>(() => Db.InsertMeasurement(duplicate));
            Assert.Equal("1", Assert.Single(Db.GetMeasurements(_asset.AssetId)).ValueText);

            var other = Db.InsertAsset(Stamp(new MobileAsset { AssetId = Guid.NewGuid(), AssetGroup = _group, AssetType = _asset.AssetType, Name = "P2", DisplayOrder = 2 }));
            // Code and format together may belong to one asset only.
            Assert.True(Db.UpdateAssetBarcode(_asset.AssetId.Value, new Barcode { Code = "0042", Format = BarcodeFormat.QRCode }));
            Assert.Throws<DatabaseConstraintException>(() => Db.UpdateAssetBarcode(other.AssetId.Value, new Barcode { Code = "0042", Format = BarcodeFormat.QRCode }));
            // A lookup by code alone, without a format, finds the first asset.
            Assert.Equal("P1", Assert.Single(Db.GetAsset(new Barcode { Code = "0042" })).Name);
        }

        [Fact]
        public void NoteRoundTrip()
        {
            var note = Db.InsertNote(new MobileNote { Asset = _asset, NoteHTML = "<p>leak</p>", EffectiveDate = _date });
            Assert.Equal("<p>leak</p>", Assert.Single(Db.GetNotes(_asset.AssetId)).NoteHTML);
            note.NoteHTML = "<p>fixed</p>";
            Db.InsertNote(note);
            // An edited note made on the device is unsynced, so it is still listed when synced
            // notes are left out.
            Assert.Equal("<p>fixed</p>", Assert.Single(Db.GetNotes(_asset.AssetId, includeSynced: false)).NoteHTML);
            Assert.True(Db.TrashNote(note));
            Assert.Empty(Db.GetNotes(_asset.AssetId));
            // The trashed note is reported for sync as deleted, under the same id.
            Assert.Equal(note.NoteId, Assert.Single(Db.GetUnsyncedNotes(), n => n.IsDeleted).NoteId);
            GiveTrashToAnotherCompany("NoteTrash");
            Assert.Empty(Db.GetUnsyncedNotes());
        }

        [Fact]
        public void FormWithValuesRoundTrip()
        {
            var field = _formType.MobileFields[0];
            var form = Db.InsertForm(new MobileForm { Asset = _asset, FormType = _formType, EffectiveDate = _date,
                MobileValues = new List<MobileFormFieldValue> { new MobileFormFieldValue { MobileFormTypeField = field, ValueText = "4", IsValid = true } } });
            var stored = Assert.Single(Db.GetForms(_asset.AssetId).Result);
            Assert.Equal("4", Assert.Single(stored.MobileValues).ValueText);

            // The returned form exposes its stored values, including their FormFieldValueId.
            form.Values[0].ValueText = "5";
            Db.InsertForm(form);
            Assert.Equal("5", Assert.Single(Assert.Single(Db.GetForms(_asset.AssetId).Result).MobileValues).ValueText);
            Assert.Equal("5", Db.GetFormFieldValue(form.Values[0].FormFieldValueId).ValueText);
            Assert.Equal("5", Assert.Single(Db.GetPreviousFormFieldValues(_asset.AssetId.Value, _formType.FormTypeId.Value, _date.AddDays(1), null)).ValueText);
            // With the extra flag set, the same previous value comes back.
            Assert.Equal("5", Assert.Single(Db.GetPreviousFormFieldValues(_asset.AssetId.Value, _formType.FormTypeId.Value, _date.AddDays(1), null, true)).ValueText);
            // A second form for the same asset, form type and date breaks a constraint.
            Assert.Throws<DatabaseConstraintException>(() => Db.InsertForm(new MobileForm { Asset = _asset, FormType = _formType, EffectiveDate = _date }));

            Assert.True(Db.TrashForm(form));
            Assert.Empty(Db.GetForms(_asset.AssetId).Result);
            // Trashing the form also removes its field values.
            Assert.Null(Db.GetFormFieldValue(form.Values[0].FormFieldValueId));
            Assert.True(Assert.Single(Db.GetUnsyncedForms().Result).IsDeleted);
        }

        [Fact]
        public void PropertyRoundTrip()
        {
            var property = Db.InsertProperty(new MobileProperty { Asset = _asset, PropertyType = _propertyType, ValueText = "1", IsValid = true });
            var type = Assert.Single(Db.GetPropertyTypesWithCurrentValue(_asset.AssetId.Value));
            Assert.Equal("1", type.CurrentValue.ValueText);
            Assert.Equal(new[] { "1", "2" }, type.ValidValues);
            property.ValueText = "2";
            Db.InsertProperty(property);
            Assert.Equal("2", Assert.Single(Db.GetProperties(_asset.AssetId)).ValueText);
            Assert.True(Db.TrashProperty(property));
            // After trashing, the type is still listed, but with no current value.
            Assert.Null(Assert.Single(Db.GetPropertyTypesWithCurrentValue(_asset.AssetId.Value)).CurrentValue);
            Assert.True(Assert.Single(Db.GetUnsyncedProperties()).IsDeleted);
            GiveTrashToAnotherCompany("PropertyTrash");
            Assert.Empty(Db.GetUnsyncedProperties());
        }

        [Fact]
        public void AttachmentRowRoundTrip()
        {
            var attachment = Db.InsertAttachment(new MobileAttachment { Asset = _asset, Name = "photo.jpg", FileType = "image/jpeg", FileSize = 3 });
            Assert.Equal("photo.jpg", Assert.Single(Db.GetAttachments(_asset.AssetId).Result).Name);
            attachment.Description = "valve";
            attachment.Content = new byte[] { 1, 2, 3 };
            Db.InsertAttachment(attachment);
            Assert.Equal("valve", Db.GetAttachment(attachment.AttachmentId).Description);
            // A sync copy of an attachment edited here is not written, and neither is its file.
            Assert.NotNull(Db.InsertAttachment(Stamp(new MobileAttachment { AttachmentId = attachment.AttachmentId, Asset = _asset, Name = "photo.jpg", FileType = "image/jpeg", FileSize = 1, Content = new byte[] { 9 } }), false));
            // The file still holds the device's bytes, not the sync copy's.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(DependencyService.Get<AbstractAttachmentService>().GetAttachmentFilePath(attachment, false)));
            Assert.True(Db.TrashAttachment(attachment));
            Assert.Empty(Db.GetAttachments(_asset.AssetId).Result);
            Assert.True(Assert.Single(Db.GetUnsyncedAttachments().Result).IsDeleted);
            // 5,000,000,000 is above Int32's 2,147,483,647, so a correct read-back shows the size
            // is stored in 64 bits.
            var video = Db.InsertAttachment(Stamp(new MobileAttachment { AttachmentId = Guid.NewGuid(), Asset = _asset, Name = "survey.mp4", FileType = "video/mp4", FileSize = 5_000_000_000 }), false);
            Assert.Equal(5_000_000_000, Db.GetAttachment(video.AttachmentId).FileSize);
            GiveTrashToAnotherCompany("AttachmentTrash");
            Assert.Empty(Db.GetUnsyncedAttachments().Result);
        }

        [Fact]
        public void TaskRoundTrip()
        {
            var task = Db.InsertTask(new MobileTask { Asset = _asset, Title = "Grease", Priority = TaskPriority.High, AssignedOnDate = _date,
                TaskStatusType = new TaskStatusType { TaskStatusTypeId = TaskStatusType.NewTypeId } });
            // GetTasks(null) lists every task, and a task id narrows the list to that task.
            var stored = Assert.Single(Db.GetTasks(null).Result);
            Assert.Equal(("Grease", TaskPriority.High, "P1"), (stored.Title, stored.Priority, stored.Asset.Name));
            task.Title = "Grease bearings";
            Db.InsertTask(task);
            Assert.Equal("Grease bearings", Assert.Single(Db.GetTasks(task.TaskId).Result).Title);
            Assert.True(Db.TrashTask(task));
            Assert.Empty(Db.GetTasks(null).Result);
            Assert.True(Assert.Single(Db.GetUnsyncedTasks().Result).IsDeleted);
            GiveTrashToAnotherCompany("TaskTrash");
            Assert.Empty(Db.GetUnsyncedTasks().Result);
        }

        [Fact]
        public void DeletesTakeAlongTheRowsThatBelongToTheDeletedRow()
        {
            Db.InsertAssetMeasurementType(Stamp(new MobileAssetMeasurementType { AssetMeasurementTypeId = Guid.NewGuid(), Asset = _asset, MeasurementType = _measurementType, HasValueNeeded = true }));
            // Deleting the measurement type removes its asset links, which clears the flags they
            // set.
            Assert.True(Db.DeleteMeasurementType(_measurementType.MeasurementTypeId.Value));
            Assert.False(Db.GetAsset(_asset.AssetId.Value).HasMeasurementValueNeeded);
            Assert.False(Db.GetAssetGroup(_group.AssetGroupId.Value).HasMeasurementValueNeeded);

            Db.InsertForm(new MobileForm { Asset = _asset, FormType = _formType, EffectiveDate = _date,
                MobileValues = new List<MobileFormFieldValue> { new MobileFormFieldValue { MobileFormTypeField = _formType.MobileFields[0], ValueText = "4" } } });
            // Deleting the form type takes its forms, field values and fields with it, as the
            // final counts check.
            Assert.True(Db.DeleteFormType(_formType.FormTypeId.Value));
            Db.InsertNote(new MobileNote { Asset = _asset, NoteHTML = "n", EffectiveDate = _date });
            Db.InsertProperty(new MobileProperty { Asset = _asset, PropertyType = _propertyType, ValueText = "1" });

            // A child that cannot be deleted fails its parent's delete, which then keeps the whole tree.
            var line = Db.InsertAssetGroup(Stamp(new MobileAssetGroup { AssetGroupId = Guid.NewGuid(), ParentGroup = _group, Name = "Line", DisplayOrder = 2 }));
            Db.InsertAsset(Stamp(new MobileAsset { AssetId = Guid.NewGuid(), ParentAsset = _asset, AssetGroup = line, AssetType = _asset.AssetType, Name = "M1", DisplayOrder = 1 }));
            using (var connection = DependencyService.Get<ISQLite>().GetConnection())
            {
                // The trigger aborts any delete of asset M1. M1 is a child of the seeded asset and
                // sits in the child group "Line".
                connection.Execute("CREATE TRIGGER KeepM1 BEFORE DELETE ON Asset WHEN old.Name = 'M1' BEGIN SELECT RAISE(ABORT, 'kept'); END");
                // The failed child delete fails its parent's delete, and the parent is still
                // there.
                Assert.False(Db.DeleteAsset(_asset.AssetId.Value));
                Assert.NotNull(Db.GetAsset(_asset.AssetId.Value));
                // The group fails as well, because M1 sits in its child group.
                Assert.False(Db.DeleteAssetGroup(_group.AssetGroupId.Value));
                Assert.NotNull(Db.GetAssetGroup(_group.AssetGroupId.Value));
                // Dropping the trigger lets the final group delete go through.
                connection.Execute("DROP TRIGGER KeepM1");
            }
            Assert.True(Db.DeleteAssetGroup(_group.AssetGroupId.Value));
            using (var connection = DependencyService.Get<ISQLite>().GetConnection())
            {
                // After the group delete, assets, notes, properties, forms and form fields are all
                // gone.
                foreach (var table in new[] { "Form", "FormFieldValue", "FormTypeField", "Asset", "Note", "Property" })
                    Assert.Equal(0, connection.ExecuteScalar<int>($"SELECT COUNT(*) FROM {table}"));
            }
        }

        [Fact]
        public void LocationSearchReadsTheStoredCoordinatesWhateverTheDevicesCulture()
        {
            // In WKT the point is written longitude first. The search below takes latitude 52.4
            // and longitude 4.9, so it asks for the same point.
            Assert.True(Db.UpdateAssetLocation(_asset.AssetId.Value, "POINT (4.9 52.4)"));
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // de-DE uses a comma as the decimal separator, so the stored "4.9" must not be
                // read with the current culture.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.True(Assert.Single(Db.SearchForAssetsByLocation(52.4, 4.9, CancellationToken.None)).Distance < 1);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void RolledBackTransactionLeavesNothingAndInnerInsertsDoNotCommitIt()
        {
            using (var connection = new Connection(DependencyService.Get<ISQLite>().GetConnection()))
            {
                Db.BeginTransaction(connection);
                // Beginning twice on the same connection nests the transaction.
                Db.BeginTransaction(connection);
                // With a connection passed, the inserts must not commit. The transaction is still
                // open after them.
                Assert.NotNull(Db.InsertMeasurement(new MobileMeasurement { Asset = _asset, MeasurementType = _measurementType, ValueText = "1", IsValid = true, EffectiveDate = _date }, true, connection));
                Assert.NotNull(Db.InsertNote(new MobileNote { Asset = _asset, NoteHTML = "n", EffectiveDate = _date }, true, connection));
                Assert.True(connection.SqlConnection.IsInTransaction);
                // The rollback undoes both inserts.
                Db.RollbackTransaction(connection);
            }
            Assert.Empty(Db.GetMeasurements(_asset.AssetId));
            Assert.Empty(Db.GetNotes(_asset.AssetId));
        }

        [Fact]
        public void StoredCredentialsSignInOfflineUntilDeleted()
        {
            Assert.Equal("user@example.com", CredentialService.ReadCredentials().Result.UserName);
            Assert.False(UserService.Instance.ValidateUser("user@example.com", "wrong", true).Result.Success);
            // The user name matches regardless of case. Passing false stores RememberMe as false.
            Assert.True(UserService.Instance.ValidateUser("USER@example.com", "secret", false).Result.Success);
            Assert.False(CredentialService.ReadCredentials().Result.RememberMe);

            UserService.Instance.DeleteCredentials();
            Assert.Null(CredentialService.ReadCredentials().Result);
            // Deleting the credentials also clears the signed-in user id.
            Assert.Null(UserService.Instance.UserId);
            // Offline, with no stored credentials, validation fails with this message.
            Assert.Equal("Failed to validate user. An internet connection is required.", UserService.Instance.ValidateUser("user@example.com", "secret", true).Result.ErrorMessage);
        }

        /// <summary>
        /// A bare IDatabaseConnection around a raw SQLiteConnection, so a test can hand its own
        /// connection to DatabaseService and check IsInTransaction.
        /// </summary>
        sealed class Connection : IDatabaseConnection
        {
            public Connection(SQLiteConnection sqlConnection) => SqlConnection = sqlConnection;
            public SQLiteConnection SqlConnection { get; }
            public void Close() => SqlConnection.Close();
            public void Dispose() => SqlConnection.Dispose();
        }

        /// <summary>
        /// The SQL string literals of DatabaseService*.cs, with literals joined by + (and an operand
        /// between two of them) taken as one statement.
        /// </summary>
        static IEnumerable<string> StatementsOfThePieces()
        {
            var dir = AppContext.BaseDirectory;
            // Walks up from the test output folder to the folder that holds the app project.
            while (!Directory.Exists(Path.Combine(dir, "Dalrenix.Mobile.Xam")))
                dir = Path.GetDirectoryName(dir);
            // Group 1 is a verbatim literal, in which "" stands for a quote. Group 2 is a regular
            // literal with backslash escapes.
            var literal = new Regex(@"@""((?:[^""]|"""")*)""|""((?:[^""\\]|\\.)*)""");
            // Matches the text between two literals when it is only a +, or + operand +. For
            // example, "LIMIT " + count + " OFFSET 0" becomes "LIMIT 0 OFFSET 0".
            var glue = new Regex(@"^\s*\+\s*([\w.]+\s*\+\s*)?$");
            foreach (var file in Directory.GetFiles(Path.Combine(dir, "Dalrenix.Mobile.Xam/src/Services"), "DatabaseService*.cs"))
            {
                var text = File.ReadAllText(file);
                var statements = new List<string>();
                // The end of the previous literal, or -1 before the first one.
                var end = -1;
                foreach (Match m in literal.Matches(text))
                {
                    var value = m.Groups[1].Success ? m.Groups[1].Value.Replace("\"\"", "\"") : Regex.Unescape(m.Groups[2].Value);
                    // The first literal gets Match.Empty, whose Success is false, so it starts a
                    // new statement.
                    var gap = end < 0 ? Match.Empty : glue.Match(text.Substring(end, m.Index - end));
                    if (gap.Success)
                        statements[statements.Count - 1] += (gap.Groups[1].Success ? "0" : "") + value;
                    else
                        statements.Add(value);
                    end = m.Index + m.Length;
                }
                // Only text that starts with SELECT, INSERT, UPDATE, DELETE or WITH counts.
                // Fragments and names are dropped, and the check is case-sensitive.
                foreach (var sql in statements.Select(s => s.Trim()).Where(s => Regex.IsMatch(s, @"^(SELECT|INSERT|UPDATE|DELETE|WITH)\b")))
                    yield return Regex.Replace(sql, @"(?<!')\{0\}", "1");
            }
        }
    }
}

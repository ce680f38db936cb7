// Tests of signing in and syncing through UserService, SyncService and DatabaseService on the stand-in
// device, against the stand-in server started in-process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Tests.Harness;
using Xamarin.Essentials;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace Dalrenix.Tests
{
    /// <summary>
    /// Runs sign-in and sync end to end: each test builds its own ServerHarness and device
    /// AppHarness, signs in through UserService, runs SyncService against that server and then
    /// checks DatabaseService's local data and the server's data. The app's awaits continue on a
    /// main-thread queue that the device harness pumps, so every async call goes through Run, which
    /// pumps that queue until the task ends and then rethrows any failure. Network access and
    /// connection profiles are static device state shared between tests, so the tests that change
    /// them put them back in Dispose or in a finally block.
    /// </summary>
    public class SyncTests : IDisposable
    {
        /// <summary>
        /// Id of the asset named "Pump P-101" in the server's data; FirstSyncFillsTheLocalDatabase
        /// checks that name, its child and its values.
        /// </summary>
        static readonly Guid PumpId = Guid.Parse("30000000-0000-0000-0000-000000000001");

        readonly ServerHarness _server = new ServerHarness();
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh device and server.
        /// </summary>
        readonly AppHarness _device = AppHarness.StartDevice();

        DatabaseService Db => DatabaseService.Instance;

        public SyncTests()
        {
            // Writes this server's address into the preferences that the services read;
            // SyncWithAnUnreachableServerFailsAndLeavesTheLocalData later overwrites the same key
            // through ServerHarness.ServiceUrlKey.
            _server.PresetServiceUrl();
        }

        public void Dispose()
        {
            // NetworkAccess is static, so the None set by LogInOfflineChecksTheSavedCredentials
            // would otherwise carry into the next test.
            DeviceState.NetworkAccess = NetworkAccess.Internet;
            // Connections are closed before either harness is disposed.
            DatabaseService.Instance.CloseAllConnections();
            _server.Dispose();
            _device.Dispose();
        }

        /// <summary>
        /// Collects every progress report of one sync; the lock keeps the list consistent if
        /// reports arrive from more than one thread.
        /// </summary>
        class Recorder : IProgress<SyncProgress>
        {
            public readonly List<SyncProgress> Steps = new List<SyncProgress>();
            public void Report(SyncProgress value) { lock (Steps) Steps.Add(value); }
        }

        /// <summary>Runs the main-thread queue (where the app's awaits continue) until task ends.</summary>
        T Run<T>(Task<T> task)
        {
            // Run(Task) has already rethrown any failure, so Result here only reads the value of a
            // completed task and cannot block.
            Run((Task)task);
            return task.Result;
        }

        void Run(Task task)
        {
            // Pumps the queue for up to 60 seconds; without this pumping, continuations posted to
            // the main thread would never run and the task would never complete.
            _device.RunUntil(() => task.IsCompleted, TimeSpan.FromSeconds(60), "the task");
            // GetResult rethrows the task's own exception rather than an AggregateException, which
            // is what lets Assert.Throws<SyncException> and
            // Assert.ThrowsAny<OperationCanceledException> match.
            task.GetAwaiter().GetResult();
        }

        bool LogIn(string userName, string password) => Run(UserService.Instance.ValidateUser(userName, password, true)).Success;

        List<SyncProgress> Sync(bool resetSync = false)
        {
            var recorder = new Recorder();
            // A plain sync when resetSync is false;
            // LocalChangesReachTheServerAndComeBackAfterAResetSync passes true to reload the local
            // data from the server.
            Run(SyncService.Instance.Sync(recorder, CancellationToken.None, resetSync));
            return recorder.Steps;
        }

        List<SyncProgress> SignInAndSync()
        {
            Assert.True(LogIn("tech", "tech123"));
            // The local database is reinitialised after the sign-in and before the first sync;
            // every test that needs synced data starts from here.
            DatabaseService.ReinitializeDatabase();
            return Sync();
        }

        [Fact]
        public void LogInOnlineChecksThePasswordWithTheServer()
        {
            var wrong = Run(UserService.Instance.ValidateUser("tech", "wrong", true));
            Assert.False(wrong.Success);
            Assert.Equal("Failed to validate user. Incorrect email or password.", wrong.ErrorMessage);

            // The user name is matched without regard to case: "TECH" signs in, and UserName then
            // reads "tech".
            Assert.True(LogIn("TECH", "tech123"));
            Assert.Equal(("tech", Guid.Parse("10000000-0000-0000-0000-000000000002"), "Operator"),
                (UserService.Instance.UserName, UserService.Instance.UserId.Value, UserService.Instance.Role.Name));
        }

        [Fact]
        public void LogInOfflineChecksTheSavedCredentials()
        {
            Assert.True(LogIn("tech", "tech123"));
            // The online sign-in above saved the credentials; with no network, ValidateUser checks
            // against those instead of the server.
            DeviceState.NetworkAccess = NetworkAccess.None;

            var wrong = Run(UserService.Instance.ValidateUser("tech", "tech124", true));
            Assert.Equal((false, "Failed to validate user. Incorrect email or password."), (wrong.Success, wrong.ErrorMessage));
            // The offline check also ignores case, and "Tech" is stored back as "tech".
            Assert.True(LogIn("Tech", "tech123"));
            Assert.Equal("tech", UserService.Instance.UserName);
        }

        [Fact]
        public void FirstSyncFillsTheLocalDatabase()
        {
            var steps = SignInAndSync();

            // Distinct keeps the order in which steps were first reported, and Assert.Equal
            // compares sequences in order, so a first, non-reset sync must report every
            // SyncProgressSteps value except DeleteAllConfigurationData, in declaration order.
            var expected = Enum.GetValues(typeof(SyncProgressSteps)).Cast<SyncProgressSteps>().Where(s => s != SyncProgressSteps.DeleteAllConfigurationData);
            Assert.Equal(expected, steps.Select(s => s.CurrentStep).Distinct());
            Assert.NotNull(Db.GetLastSyncDate());
            Assert.Equal(3, Db.GetUsers().Count);
            // Root groups are those whose parent id is Guid.Empty; the data has exactly one.
            var root = Assert.Single(Db.GetAssetGroups(Guid.Empty));
            Assert.Equal("North Plant", root.Name);
            Assert.Equal(new[] { "Pump House" }, Db.GetAssetGroups(root.AssetGroupId).Select(g => g.Name));
            Assert.Equal(new[] { "Motor M-101", "Pump P-101", "Tank T-1" }, Db.GetAssets().Select(a => a.Name).OrderBy(n => n));
            var pump = Db.GetAsset(PumpId);
            // The pump and its root group are both flagged as needing a measurement value, and
            // GetAssets(null, PumpId) lists the pump's single child.
            Assert.Equal((true, true, "Motor M-101"), (pump.HasMeasurementValueNeeded, root.HasMeasurementValueNeeded, Assert.Single(Db.GetAssets(null, PumpId)).Name));
            Assert.Equal(new[] { "Condition", "Discharge Pressure" }, Db.GetMeasurementTypesWithPreviousValue(PumpId, DateTime.Now).Select(t => t.Name).OrderBy(n => n));
            Assert.Equal(3, Assert.Single(Db.GetFormTypes(PumpId, pump.AssetType.AssetTypeId.Value)).Fields.Count);
            Assert.Equal("SN-4411", Db.GetPropertyTypesWithCurrentValue(PumpId).Single(t => t.Name == "Serial Number").CurrentValue.ValueText);
            Assert.Equal("72.5", Assert.Single(Db.GetMeasurements(Db.GetAssets().Single(a => a.Name == "Tank T-1").AssetId)).ValueText);
            Assert.Equal("<p>Commissioned.</p>", Assert.Single(Db.GetNotes(PumpId)).NoteHTML);
            // GetTasks returns a task, so it is driven through Run; with null it returns every
            // task.
            Assert.Equal("Replace seal", Assert.Single(Run(Db.GetTasks(null))).Title);
            Assert.Equal((2, 2), (Db.GetAttachmentCategories().Count, Db.GetTaskCategories().Count));
        }

        [Fact]
        public void LocalChangesReachTheServerAndComeBackAfterAResetSync()
        {
            SignInAndSync();
            var pump = Db.GetAsset(PumpId);
            // Every record below is dated 09:00 today, so each lands on the same effective date.
            var date = DateTime.Now.Date.AddHours(9);
            var pressure = Db.GetMeasurementTypesWithPreviousValue(PumpId, date).Single(t => t.Name == "Discharge Pressure");
            var formType = Db.GetFormTypes(PumpId, pump.AssetType.AssetTypeId.Value).Single();
            var seal = Db.GetPropertyTypesWithCurrentValue(PumpId).Single(t => t.Name == "Seal Type");
            var measurement = Db.InsertMeasurement(new MobileMeasurement { Asset = pump, MeasurementType = pressure, ValueText = "120", IsValid = true, EffectiveDate = date });
            var note = Db.InsertNote(new MobileNote { Asset = pump, EffectiveDate = date, NoteHTML = "<p>Seal replaced.</p>" });
            var form = Db.InsertForm(new MobileForm
            {
                Asset = pump, FormType = formType, EffectiveDate = date,
                Values = formType.Fields.Select(f => (FormFieldValue)new MobileFormFieldValue { FormTypeField = f, ValueText = f.Name == "Leaks" ? "False" : "Low", IsValid = true }).ToList()
            });
            var property = Db.InsertProperty(new MobileProperty { Asset = pump, PropertyType = seal, ValueText = "Packing", IsValid = true });
            var task = Db.InsertTask(new MobileTask
            {
                Asset = pump, Title = "Check coupling", Priority = TaskPriority.High, AssignedOnDate = date,
                TaskStatusType = new TaskStatusType { TaskStatusTypeId = TaskStatusType.NewTypeId },
                AssignedToUser = new User { UserId = UserService.Instance.UserId }, Attachments = new List<TaskAttachment>()
            });
            // Three bytes of content, matching FileSize, so the server copy can be compared byte
            // for byte.
            var attachment = Db.InsertAttachment(new MobileAttachment { Asset = pump, Name = "seal.txt", FileType = "text/plain", FileSize = 3, Content = new byte[] { 1, 2, 3 } });
            // Each insert must return its record; a null here means the local insert failed before
            // any sync ran.
            Assert.All(new object[] { measurement, note, form, property, task, attachment }, Assert.NotNull);

            var steps = Sync();

            // With one form to upload, the UploadForms step reports item 1 of a total of 1.
            Assert.Contains(steps, s => s.CurrentStep == SyncProgressSteps.UploadForms && s.CurrentItem == 1 && s.TotalItemCount == 1);
            var server = _server.Data;
            var serverMeasurement = server.Measurements.Single(m => m.ValueText == "120");
            var serverNote = server.Notes.Single(n => n.NoteHTML == "<p>Seal replaced.</p>");
            var serverForm = server.Forms.Single(f => f.Asset.AssetId == PumpId);
            var serverTask = server.Tasks.Single(t => t.Title == "Check coupling");
            var serverProperty = server.Properties.Single(p => p.Asset.AssetId == PumpId && p.PropertyType.PropertyTypeId == seal.PropertyTypeId);
            Assert.Equal(("Packing", 3, "tech"), (serverProperty.ValueText, serverForm.Values.Count, serverTask.CreateUser));
            var serverAttachment = server.Attachments.Single(x => x.Name == "seal.txt");
            // The server keeps attachment content in a folder named after its data file without
            // the extension plus "-files", one file per attachment id.
            Assert.Equal(new byte[] { 1, 2, 3 }, System.IO.File.ReadAllBytes(System.IO.Path.ChangeExtension(_server.DataFile, null) + "-files/" + serverAttachment.AttachmentId));
            // The local row was created under a transient id; the server assigns its own id, and
            // GetTransientIdMapping returns that server id for the local one.
            Assert.NotEqual(measurement.MeasurementId, serverMeasurement.MeasurementId);
            Assert.Equal(serverMeasurement.MeasurementId, Db.GetTransientIdMapping(measurement.MeasurementId));
            // After a successful sync, none of the six kinds of record is left unsynced.
            Assert.Empty(Db.GetUnsyncedMeasurements().Concat<object>(Db.GetUnsyncedNotes()).Concat(Run(Db.GetUnsyncedForms())).Concat(Run(Db.GetUnsyncedAttachments()))
                .Concat(Db.GetUnsyncedProperties()).Concat(Run(Db.GetUnsyncedTasks())));

            // The reset sync reloads the local data from the server, so the checks below read the
            // server's ids and values.
            Sync(resetSync: true);

            Assert.Equal(serverMeasurement.MeasurementId, Db.GetMeasurements(PumpId).Single(m => m.ValueText == "120").MeasurementId);
            Assert.Equal(serverNote.NoteId, Db.GetNotes(PumpId).Single(n => n.NoteHTML == "<p>Seal replaced.</p>").NoteId);
            var localForm = Assert.Single(Run(Db.GetForms(PumpId)));
            Assert.Equal((serverForm.FormId, "False"), (localForm.FormId, localForm.Values.Single(v => v.FormTypeField.Name == "Leaks").ValueText));
            Assert.Equal("Packing", Db.GetPropertyTypesWithCurrentValue(PumpId).Single(t => t.Name == "Seal Type").CurrentValue.ValueText);
            Assert.Equal(serverTask.TaskId, (Run(Db.GetTasks(null))).Single(t => t.Title == "Check coupling").TaskId);
            Assert.Equal(serverAttachment.AttachmentId, Assert.Single(Run(Db.GetAttachments(PumpId))).AttachmentId);
            // Still three assets, so the reset did not duplicate the synced data.
            Assert.Equal(3, Db.GetAssets().Count);
        }

        [Fact]
        public void SyncWithAnUnreachableServerFailsAndLeavesTheLocalData()
        {
            SignInAndSync();
            var lastSync = Db.GetLastSyncDate();
            Db.InsertNote(new MobileNote { Asset = Db.GetAsset(PumpId), EffectiveDate = DateTime.Now, NoteHTML = "<p>Offline note</p>" });
            // Port 0 makes the OS pick a free loopback port; once the listener stops, nothing
            // listens there, so connections to that URL are refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Preferences.Set(ServerHarness.ServiceUrlKey, $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
            listener.Stop();

            // The refused connection surfaces as a SyncException.
            Assert.Throws<SyncException>(() => Sync());

            Assert.Equal("<p>Offline note</p>", Assert.Single(Db.GetUnsyncedNotes()).NoteHTML);
            // Two notes for the pump, the synced one and the offline one; the asset count and the
            // last sync date are unchanged.
            Assert.Equal((2, 3, lastSync), (Db.GetNotes(PumpId).Count, Db.GetAssets().Count, Db.GetLastSyncDate()));
        }
        [Fact]
        public void AutoSyncRunsOnlyWhenTheSettingAndTheNetworkAllowIt()
        {
            SignInAndSync();
            Db.InsertNote(new MobileNote { Asset = Db.GetAsset(PumpId), EffectiveDate = DateTime.Now, NoteHTML = "<p>Auto</p>" });
            // Only a cellular connection is left, so the setting alone decides whether
            // AutoSyncIfNecessary syncs.
            DeviceState.ConnectionProfiles.Clear();
            DeviceState.ConnectionProfiles.Add(ConnectionProfile.Cellular);
            try
            {
                SettingsService.AutoSyncOption = AutoSyncOption.Off;
                Run(SyncService.Instance.AutoSyncIfNecessary());
                SettingsService.AutoSyncOption = AutoSyncOption.WifiOnly;
                Run(SyncService.Instance.AutoSyncIfNecessary());
                // Neither Off nor WifiOnly syncs on cellular, so the note stays unsynced.
                Assert.Single(Db.GetUnsyncedNotes());

                SettingsService.AutoSyncOption = AutoSyncOption.WifiAndCellular;
                Run(SyncService.Instance.AutoSyncIfNecessary());
                // WifiAndCellular allows the sync on cellular, and the note reaches the server.
                Assert.Empty(Db.GetUnsyncedNotes());
                Assert.Contains(_server.Data.Notes, n => n.NoteHTML == "<p>Auto</p>");
            }
            finally
            {
                // ConnectionProfiles is shared device state, so WiFi alone is put back even when
                // an assertion fails.
                DeviceState.ConnectionProfiles.Clear();
                DeviceState.ConnectionProfiles.Add(ConnectionProfile.WiFi);
            }
        }

        [Fact]
        public void CancelSyncStopsTheRunningSync()
        {
            SignInAndSync();
            var lastSync = Db.GetLastSyncDate();
            Db.InsertNote(new MobileNote { Asset = Db.GetAsset(PumpId), EffectiveDate = DateTime.Now, NoteHTML = "<p>Kept</p>" });

            var sync = SyncService.Instance.Sync(null, CancellationToken.None, false);
            // Both calls are made before the queue is pumped; running the cancel then lets the
            // sync end as cancelled.
            var cancel = SyncService.Instance.CancelSync(false);
            Run(cancel);

            // ThrowsAny also accepts TaskCanceledException, which derives from
            // OperationCanceledException.
            Assert.ThrowsAny<OperationCanceledException>(() => Run(sync));
            // The note is still unsynced and the last sync date has not moved.
            Assert.Equal((1, lastSync), (Db.GetUnsyncedNotes().Count, Db.GetLastSyncDate()));
        }

        [Fact]
        public void ASyncCancelledWhileAnUploadIsAnsweredKeepsTheServersRow()
        {
            SignInAndSync();
            var date = DateTime.Now.Date.AddHours(9);
            var pressure = Db.GetMeasurementTypesWithPreviousValue(PumpId, date).Single(t => t.Name == "Discharge Pressure");
            Db.InsertMeasurement(new MobileMeasurement { Asset = Db.GetAsset(PumpId), MeasurementType = pressure, ValueText = "120", IsValid = true, EffectiveDate = date });
            // The server stores the automatic sync's upload, then holds its answer until the user's
            // sync has cancelled the automatic one.
            var stored = new TaskCompletionSource<bool>();
            var answer = new TaskCompletionSource<bool>();
            _server.Use = async (ctx, next) =>
            {
                // Only POSTs to a path ending in "/Measurements" are held; every other request
                // passes straight through.
                if (ctx.Request.Method != "POST" || !ctx.Request.Path.Value.EndsWith("/Measurements")) { await next(); return; }
                var body = ctx.Response.Body;
                // The server's answer goes into a memory stream, so the row is stored while the
                // reply can be withheld.
                ctx.Response.Body = new System.IO.MemoryStream();
                await next();
                // Signals that the row is stored, then waits for the test's release before copying
                // the buffered answer to the real response body.
                stored.TrySetResult(true);
                await answer.Task;
                ctx.Response.Body.Position = 0;
                await ctx.Response.Body.CopyToAsync(body);
            };

            // The automatic sync's upload blocks in the handler above; the user's sync is started
            // only after the row is stored, and the answer is released only after that.
            var auto = SyncService.Instance.AutoSyncIfNecessary();
            _device.RunUntil(() => stored.Task.IsCompleted, what: "the upload stored");
            var sync = SyncService.Instance.Sync(null, CancellationToken.None, false);
            answer.SetResult(true);
            Run(auto);
            Run(sync);
            // A third sync runs after both have ended; the server must still hold the measurement
            // once and the device must hold it once, without a duplicate from the repeated upload.
            Sync();

            Assert.Single(_server.Data.Measurements, m => m.ValueText == "120");
            Assert.Single(Db.GetMeasurements(PumpId), m => m.ValueText == "120");
        }
    }
}

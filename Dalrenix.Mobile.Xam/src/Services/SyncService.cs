// Syncs the local database with the company's server: uploads what is unsynced, then downloads what
// changed since the last sync (endpoints mobile/Sync/{kind} under SettingsService.ServiceUrl, HTTP Basic auth).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Task = System.Threading.Tasks.Task;

namespace Dalrenix.Mobile.Xam.Services
{
    /// <summary>
    /// Holds at most one running sync. _syncLock decides who runs. _runningCancelSource and
    /// _isAutoSync describe the running sync, so Sync and CancelSync can stop it from outside.
    /// </summary>
    internal sealed class SyncService
    {
        /// <summary>
        /// The only instance, because the constructor is private. The same object serves every
        /// signed-in user in turn.
        /// </summary>
        public static readonly SyncService Instance = new SyncService();

        // One sync at a time, whether started by the user or automatically.
        private readonly SemaphoreSlim _syncLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set by the outer Run for the length of one sync and reset to null in its finally. Sync
        /// and CancelSync only read it to call Cancel.
        /// </summary>
        private CancellationTokenSource _runningCancelSource;
        /// <summary>
        /// True only while a sync started by AutoSyncIfNecessary is running. It lets a user's sync
        /// and CancelSync(true) stop an automatic sync but not a user's one.
        /// </summary>
        private bool _isAutoSync;

        /// <summary>
        /// Private, so Instance is the only SyncService.
        /// </summary>
        private SyncService()
        {
        }

        /// <summary>
        /// Stops a running automatic sync, waits for any other to end, then syncs. Failures come as
        /// SyncException, cancellation as OperationCanceledException.
        /// </summary>
        public async Task Sync(IProgress<SyncProgress> progress, CancellationToken token, bool resetSync)
        {
            // Only an automatic sync is cancelled here. If the running sync was started by the
            // user, this call simply queues behind it at the semaphore.
            if (_isAutoSync) _runningCancelSource?.Cancel();
            // If the caller's token is cancelled while waiting, this throws
            // OperationCanceledException without taking the semaphore. That is why the try/finally
            // that releases it starts only after this line.
            await _syncLock.WaitAsync(token);
            try
            {
                // false marks the run as started by the user, so a later user sync will not cancel
                // it.
                await Run(progress, token, resetSync, false);
            }
            finally
            {
                // Released even when Run throws, so the next sync can start.
                _syncLock.Release();
            }
        }

        /// <summary>
        /// Syncs in the background when the auto sync setting allows it on the current network and
        /// no other sync is running; the outcome is not shown.
        /// </summary>
        public async Task AutoSyncIfNecessary()
        {
            // Read once, so the whole check uses one value of the setting.
            var option = SettingsService.AutoSyncOption;
            // Three cases stop here: the setting is Off, there is no internet access, or the
            // setting is WifiOnly and no connection profile is WiFi. For example, WifiOnly on a
            // cellular-only connection returns without syncing.
            if (option == AutoSyncOption.Off || Connectivity.NetworkAccess != NetworkAccess.Internet ||
                (option == AutoSyncOption.WifiOnly && !Connectivity.ConnectionProfiles.Contains(ConnectionProfile.WiFi)))
            {
                // Returns silently. An automatic sync gives no feedback.
                return;
            }
            // A timeout of 0 returns false at once if a sync already holds the semaphore. An
            // automatic sync never waits in line.
            if (!await _syncLock.WaitAsync(0))
            {
                // Skipped rather than queued, so automatic syncs cannot pile up behind a long user
                // sync.
                return;
            }
            try
            {
                // No progress and no caller token. Only _runningCancelSource, cancelled by Sync or
                // CancelSync, can stop this run.
                await Run(null, CancellationToken.None, false, true);
            }
            catch (SyncException)
            {
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Released on success, on the swallowed failures and on any other exception that
                // escapes.
                _syncLock.Release();
            }
        }

        /// <summary>
        /// Cancels the running sync (only an automatic one when auto is true) and completes once no
        /// sync is running.
        /// </summary>
        public async Task CancelSync(bool auto)
        {
            // With auto true and a user sync running, nothing is cancelled, but the method still
            // waits below until that sync ends.
            if (!auto || _isAutoSync) _runningCancelSource?.Cancel();
            // Taking and at once releasing the semaphore is how the method waits for the running
            // sync to finish, without starting one.
            await _syncLock.WaitAsync();
            // Released straight away, so the next Sync or AutoSyncIfNecessary can run.
            _syncLock.Release();
        }

        /// <summary>
        /// Stops any sync before the user signs out; the instance stays usable for the next user.
        /// </summary>
        public Task Dispose()
        {
            // Returns a Task rather than being IDisposable.Dispose. Callers must await it to know
            // the sync has stopped.
            return CancelSync(false);
        }

        /// <summary>
        /// Wraps one sync. It records the cancel source and whether the run is automatic, and it
        /// turns every failure other than cancellation into a SyncException.
        /// </summary>
        private async Task Run(IProgress<SyncProgress> progress, CancellationToken token, bool resetSync, bool auto)
        {
            // Linked to the caller's token, so either that token or a Cancel from Sync or
            // CancelSync stops the run. It is disposed when the run ends.
            using (var cancelSource = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Published before the work starts, so a cancel from another caller can reach this
                // run from its first step.
                _runningCancelSource = cancelSource;
                _isAutoSync = auto;
                try
                {
                    // The inner Run gets the linked token, so both cancel paths reach every Report
                    // and download.
                    await Run(progress, cancelSource.Token, resetSync);
                }
                catch (OperationCanceledException) when (cancelSource.IsCancellationRequested)
                {
                    // Cancellation that this run asked for passes through unchanged, so callers
                    // can tell "cancelled" apart from "failed".
                    throw;
                }
                catch (SyncException)
                {
                    // Already carries a message for the user, so it is not wrapped again. This
                    // catch must come before the general Exception catch.
                    throw;
                }
                catch (OperationCanceledException ex)
                {
                    // Reached when an OperationCanceledException arrives while the linked source
                    // was not cancelled, for example HttpClient raising TaskCanceledException on
                    // its own timeout.
                    throw new SyncException("The server did not answer in time.", ex);
                }
                catch (HttpRequestException ex)
                {
                    // Network failures such as DNS or connection errors reach the user as this
                    // message, with the original kept inside.
                    throw new SyncException("Unable to reach the server.", ex);
                }
                catch (Exception ex)
                {
                    // Any other exception keeps its own message behind the prefix, for example an
                    // exception from a local database call.
                    throw new SyncException($"Sync failed: {ex.Message}", ex);
                }
                finally
                {
                    // Cleared before the using block disposes the source, so CancelSync does not
                    // find a source that is about to be disposed.
                    _runningCancelSource = null;
                    // Reset so that the next user sync does not treat a finished automatic run as
                    // still running.
                    _isAutoSync = false;
                }
            }
        }

        /// <summary>
        /// The sync itself. It validates the user, reads all unsynced local rows, uploads them kind
        /// by kind, optionally wipes local data, downloads changes kind by kind, stores the sync
        /// date and cleans up.
        /// </summary>
        private async Task Run(IProgress<SyncProgress> progress, CancellationToken token, bool resetSync)
        {
            // Every step and every uploaded item goes through Report, so these are the points
            // where a cancel takes effect.
            void Report(SyncProgressSteps step, int? item = null, int? count = null)
            {
                // Checked before reporting, so a cancelled run throws here instead of showing a
                // new step.
                token.ThrowIfCancellationRequested();
                // progress is null for automatic syncs, and then nothing is reported.
                progress?.Report(new SyncProgress { CurrentStep = step, CurrentItem = item, TotalItemCount = count });
            }

            // Credentials are validated against the server before any local row is read or sent.
            Report(SyncProgressSteps.ValidateUser);
            // The user name and password are taken from UserService once and used both to validate
            // and to sign every request below.
            var user = UserService.Instance;
            string userName = user.UserName, password = user.Password;
            var validation = await user.ValidateUser(userName, password, user.RememberMe, true);
            // A failed validation stops the sync with the validation's own message.
            if (!validation.Success)
            {
                // Thrown before any upload, so nothing has left the device yet.
                throw new SyncException(validation.ErrorMessage);
            }

            // All unsynced rows are gathered before the HTTP client exists, so a database read
            // failure stops the sync before anything is sent.
            Report(SyncProgressSteps.PreparingToSync);
            // The instance is taken once, so a ReinitializeDatabase during the sync does not
            // switch databases halfway.
            var db = DatabaseService.Instance;
            // Each Read<T>(list, what) turns a null from the database into a SyncException that
            // names the kind, for example "measurements".
            var measurements = Read(db.GetUnsyncedMeasurements(), "measurements");
            var notes = Read(db.GetUnsyncedNotes(), "notes");
            var attachments = Read(await db.GetUnsyncedAttachments(), "attachments");
            var forms = Read(await db.GetUnsyncedForms(), "forms");
            var tasks = Read(await db.GetUnsyncedTasks(), "tasks");
            var properties = Read(db.GetUnsyncedProperties(), "properties");
            // Both are read before either upload, because InsertAsset marks location and barcode synced.
            var locations = Read(db.GetUnsyncedAssetLocations(), "asset locations");
            // Location and barcode are read together; the existing comment gives the order reason.
            var barcodes = Read(db.GetUnsyncedAssetBarcodes(), "asset barcodes");

            // One client per sync, disposed when the downloads end. The server address comes from
            // SettingsService.ServiceUrl when the sync starts.
            using (var client = new HttpClient { BaseAddress = new Uri(SettingsService.ServiceUrl) })
            {
                // Basic auth: the UTF-8 bytes of "userName:password" encoded as Base64, sent with
                // every request of this client.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes($"{userName}:{password}")));

                // An uploaded row is replaced by the server's copy: the local one is deleted, a new
                // server id is mapped from the local one, and the copy is stored as synced.
                bool MapId(Guid? localId, Guid? serverId) => localId == serverId || db.InsertTransientIdMapping(localId.Value, serverId.Value);

                // A cancel is honoured between items (Report), never inside one: the server may have
                // stored an upload already, so its answer is always awaited and applied.
                async Task Upload<T, TSaved>(SyncProgressSteps step, string kind, List<T> items, Func<T, TSaved, bool> markSynced, Func<T, TSaved, Task> afterSend = null)
                {
                    // Reports the step before the first item, so an empty list still shows its
                    // step and can be cancelled there.
                    Report(step);
                    for (int i = 0; i < items.Count; i++)
                    {
                        // Items are numbered from 1. With three items the reports are 1/3, 2/3 and
                        // 3/3.
                        Report(step, i + 1, items.Count);
                        // Post takes no token. Once an item is sent, the run waits for its answer
                        // whatever a cancel asks.
                        var saved = await Post<TSaved>(client, $"mobile/Sync/{kind}", items[i]);
                        // Runs before markSynced, so extra content is posted while the local row
                        // still exists. If that post throws, the row stays unsynced and is
                        // uploaded again next time.
                        if (afterSend != null) await afterSend(items[i], saved);
                        // A false from the local update stops the whole upload, so later items
                        // wait for the next sync.
                        if (!markSynced(items[i], saved))
                        {
                            throw new SyncException($"Failed to mark an uploaded item as synced ({kind}).");
                        }
                    }
                }

                // A deleted measurement only needs its local row removed. Otherwise the && chain
                // stops at the first false: the local row is deleted, the id is mapped, and the
                // server's copy is inserted. For example, with local id L and server id S, the map
                // gets L to S. If S equals L, no mapping is inserted.
                await Upload<MobileMeasurement, MobileMeasurement>(SyncProgressSteps.UploadMeasurements, "Measurements", measurements, (m, s) =>
                    m.IsDeleted ? db.DeleteMeasurement(m) : db.DeleteMeasurement(m) && MapId(m.MeasurementId, s.MeasurementId) && db.InsertMeasurement(s, false) != null);
                // The same delete, map and insert chain as for measurements, applied to notes.
                await Upload<MobileNote, MobileNote>(SyncProgressSteps.UploadNotes, "Notes", notes, (n, s) =>
                    n.IsDeleted ? db.DeleteNote(n) : db.DeleteNote(n) && MapId(n.NoteId, s.NoteId) && db.InsertNote(s, false) != null);

                // The content goes separately to the attachment's content endpoint.
                var contents = attachments.ToDictionary(a => a, a => a.Content);
                // The bytes are cleared so the JSON post carries the attachment without them. The
                // dictionary filled just before keeps them, keyed by the same objects.
                attachments.ForEach(a => a.Content = null);
                // Attachment metadata goes first. The content is then posted by the afterSend
                // step, before the local row is replaced.
                await Upload<MobileAttachment, MobileAttachment>(SyncProgressSteps.UploadAttachments, "Attachments", attachments, (a, s) =>
                {
                    if (a.IsDeleted) return db.DeleteAttachment(a);
                    // The server's copy comes back without the bytes, so the local ones are put
                    // back before it is stored.
                    s.Content = contents[a];
                    // The same delete, map and insert chain as the other kinds. The insert keeps
                    // the content restored on the line above.
                    return db.DeleteAttachment(a) && MapId(a.AttachmentId, s.AttachmentId) && db.InsertAttachment(s, false) != null;
                }, async (a, s) =>
                {
                    // A null content gives a null Length, so the comparison is false and nothing
                    // is posted. The path uses the server's attachment id.
                    if (!a.IsDeleted && contents[a]?.Length > 0)
                        await PostContent(client, $"mobile/Attachments/{s.AttachmentId}/Content", contents[a]);
                });

                // Forms follow the same delete, map and insert chain as measurements.
                await Upload<MobileForm, MobileForm>(SyncProgressSteps.UploadForms, "Forms", forms, (f, s) =>
                    f.IsDeleted ? db.DeleteForm(f) : db.DeleteForm(f) && MapId(f.FormId, s.FormId) && db.InsertForm(s, false) != null);

                // Only task attachments that carry bytes are collected. Tasks without an
                // attachment list are skipped.
                var taskContents = tasks.Where(t => t.Attachments != null).SelectMany(t => t.Attachments)
                    .Where(a => a.Content?.Length > 0).ToList();
                // Keyed by TaskAttachmentId. ToDictionary throws if two attachments in this sync
                // share an id.
                var taskAttachmentBytes = taskContents.ToDictionary(a => a.TaskAttachmentId.Value, a => a.Content);
                // Cleared so the task JSON goes up without file bytes. They are posted separately
                // in afterSend.
                taskContents.ForEach(a => a.Content = null);
                // Deleted tasks are only removed locally. The others are replaced by the server's
                // copy, like the other kinds.
                await Upload<MobileTask, MobileTask>(SyncProgressSteps.UploadTasks, "Tasks", tasks, (t, s) =>
                    t.IsDeleted ? db.DeleteTask(t) : db.DeleteTask(t) && MapId(t.TaskId, s.TaskId) && db.InsertTask(s, false) != null,
                    async (t, s) =>
                    {
                        // A task without an attachment list gives an empty loop.
                        foreach (var a in t.Attachments ?? new List<TaskAttachment>())
                        {
                            // Posts only attachments that had bytes, using the attachment ids of
                            // the local task.
                            if (taskAttachmentBytes.TryGetValue(a.TaskAttachmentId.Value, out var bytes))
                                await PostContent(client, $"mobile/TaskAttachments/{a.TaskAttachmentId}/Content", bytes);
                        }
                    });

                // Properties follow the same delete, map and insert chain as measurements.
                await Upload<MobileProperty, MobileProperty>(SyncProgressSteps.UploadProperties, "Properties", properties, (p, s) =>
                    p.IsDeleted ? db.DeleteProperty(p) : db.DeleteProperty(p) && MapId(p.PropertyId, s.PropertyId) && db.InsertProperty(s, false) != null);

                // The server answers with the whole asset, whose insert marks it synced.
                await Upload<UpdateAssetLocationParameters, MobileAsset>(SyncProgressSteps.UploadAssetLocations, "AssetLocations",
                    locations.Select(a => new UpdateAssetLocationParameters { AssetId = a.AssetId.Value, WellKnownText = a.WellKnownText }).ToList(),
                    (a, s) => db.InsertAsset(s) != null);
                // Same as locations, with only the asset id and barcode sent.
                await Upload<UpdateAssetBarcodeParameters, MobileAsset>(SyncProgressSteps.UploadAssetBarcodes, "AssetBarcodes",
                    barcodes.Select(a => new UpdateAssetBarcodeParameters { AssetId = a.AssetId.Value, Barcode = a.Barcode }).ToList(),
                    (a, s) => db.InsertAsset(s) != null);

                // The wipe comes after every upload, so local changes reach the server before the
                // rows are deleted.
                if (resetSync)
                {
                    // Report here also allows a cancel before the local data is wiped.
                    Report(SyncProgressSteps.DeleteAllConfigurationData);
                    // Throws SyncException if any delete fails, so nothing is downloaded into a
                    // half-cleared database.
                    await DeleteAllData(db);
                }

                // A null date means no query string, so every download returns everything. This
                // happens on a reset or when the database has no last sync date.
                var lastSyncDate = resetSync ? null : db.GetLastSyncDate();
                // Stays null until the first download answer. It is set only once per sync.
                DateTimeOffset? serverTime = null;
                async System.Threading.Tasks.Task<List<T>> Download<T>(string kind)
                {
                    // A cancel is honoured before each kind is fetched.
                    token.ThrowIfCancellationRequested();
                    // The date is sent in round-trip "o" format in universal time and escaped for
                    // the URL. A null date gives an empty query.
                    string query = lastSyncDate == null ? "" : "?lastSyncDate=" + Uri.EscapeDataString(lastSyncDate.Value.ToUniversalTime().ToString("o"));
                    // This request does take the token, so unlike uploads a download can be
                    // cancelled while it is under way.
                    using (var response = await client.GetAsync($"mobile/Sync/{kind}{query}", token))
                    {
                        // The server's clock, from before any row is read, is the next sync's starting point.
                        serverTime = serverTime ?? response.Headers.Date;
                        // Read checks the status and the envelope's Message before returning the
                        // list.
                        return await Read<List<T>>(response);
                    }
                }

                // Configuration first, then data; the server sends groups and assets parents first.
                Report(SyncProgressSteps.DownloadUsers);
                // Each row is inserted or deleted. Apply turns the first failure into a reset
                // request and a SyncException.
                foreach (var u in await Download<MobileUser>("Users"))
                    Apply(u.IsDeleted ? db.DeleteUser(u.UserId.Value) : db.InsertUser(u) != null);

                Report(SyncProgressSteps.DownloadAssets);
                // Groups come before assets, so the rows assets point to already exist.
                foreach (var g in await Download<MobileAssetGroup>("AssetGroups"))
                    Apply(g.IsDeleted ? db.DeleteAssetGroup(g.AssetGroupId.Value) : db.InsertAssetGroup(g) != null);
                // A deleted asset that this device never had counts as applied, without calling
                // DeleteAsset.
                foreach (var a in await Download<MobileAsset>("Assets"))
                    Apply(a.IsDeleted ? db.GetAsset(a.AssetId.Value) == null || db.DeleteAsset(a.AssetId.Value) : db.InsertAsset(a) != null);
                foreach (var c in await Download<MobileAttachmentCategory>("AttachmentCategories"))
                    Apply(c.IsDeleted ? db.DeleteAttachmentCategory(c.AttachmentCategoryId.Value) : db.InsertAttachmentCategory(c) != null);
                foreach (var c in await Download<MobileTaskCategory>("TaskCategories"))
                    Apply(c.IsDeleted ? db.DeleteTaskCategory(c.TaskCategoryId.Value) : db.InsertTaskCategory(c) != null);
                foreach (var t in await Download<MobileMeasurementType>("MeasurementTypes"))
                    Apply(t.IsDeleted ? db.DeleteMeasurementType(t.MeasurementTypeId.Value) : db.InsertMeasurementType(t) != null);
                foreach (var t in await Download<MobilePropertyType>("PropertyTypes"))
                    Apply(t.IsDeleted ? db.DeletePropertyType(t.PropertyTypeId.Value) : db.InsertPropertyType(t) != null);
                foreach (var t in await Download<MobileFormType>("FormTypes"))
                    Apply(t.IsDeleted ? db.DeleteFormType(t.FormTypeId.Value) : db.InsertFormType(t) != null);
                // These rows have no delete branch here. Every row downloaded is inserted.
                foreach (var t in await Download<MobileAssetMeasurementType>("AssetMeasurementTypes"))
                    Apply(db.InsertAssetMeasurementType(t) != null);
                // Like asset measurement types, every row downloaded is inserted.
                foreach (var t in await Download<MobileAssetFormType>("AssetFormTypes"))
                    Apply(db.InsertAssetFormType(t) != null);

                Report(SyncProgressSteps.DownloadMeasurements);
                // Measurements arrive after the types and assets they reference.
                foreach (var m in await Download<MobileMeasurement>("Measurements"))
                    Apply(m.IsDeleted ? db.DeleteMeasurement(m) : db.InsertMeasurement(m, false) != null);
                Report(SyncProgressSteps.DownloadNotes);
                // Notes are applied like measurements, one row at a time through Apply.
                foreach (var n in await Download<MobileNote>("Notes"))
                    Apply(n.IsDeleted ? db.DeleteNote(n) : db.InsertNote(n, false) != null);
                Report(SyncProgressSteps.DownloadAttachments);
                // The downloaded attachment rows are stored like the other kinds, through Apply.
                foreach (var a in await Download<MobileAttachment>("Attachments"))
                    Apply(a.IsDeleted ? db.DeleteAttachment(a) : db.InsertAttachment(a, false) != null);
                Report(SyncProgressSteps.DownloadForms);
                // Forms are applied like measurements, one row at a time through Apply.
                foreach (var f in await Download<MobileForm>("Forms"))
                    Apply(f.IsDeleted ? db.DeleteForm(f) : db.InsertForm(f, false) != null);
                Report(SyncProgressSteps.DownloadTasks);
                // Tasks are handled one by one, so each can be compared with its local copy before
                // it is replaced.
                foreach (var t in await Download<MobileTask>("Tasks"))
                {
                    // Read before the insert so it shows the local state before this download. It
                    // is null for a new task or a deleted one.
                    var known = t.IsDeleted ? null : (await db.GetTasks(t.TaskId))?.SingleOrDefault();
                    // The task is stored or removed before the notification check, so tapping the
                    // notification finds the stored task.
                    Apply(t.IsDeleted ? db.DeleteTask(t) : db.InsertTask(t, false) != null);
                    // A task sent with Notify that is new to this device or newly assigned to the
                    // signed-in user shows a local notification that opens it when tapped
                    // (App.NotificationTapped). The user's own uploads came back theirs already.
                    var userId = UserService.Instance.UserId;
                    // For example, a task now assigned to the signed-in user that was known
                    // locally as another user's shows a notification. One that was already
                    // assigned to the user does not.
                    if (!t.IsDeleted && t.SendNotification && t.AssignedToUser?.UserId == userId && known?.AssignedToUser?.UserId != userId)
                        Xamarin.Forms.DependencyService.Get<INotificationService>().ShowNotification(t.Title, t.Description, "Task", t.TaskId.ToString());
                }
                Report(SyncProgressSteps.DownloadProperties);
                // Properties are the last kind downloaded before the sync date is saved.
                foreach (var p in await Download<MobileProperty>("Properties"))
                    Apply(p.IsDeleted ? db.DeleteProperty(p) : db.InsertProperty(p, false) != null);

                // If no response carried a Date header, the device's UTC time is used instead. The
                // date is saved only after every download has been applied.
                if (!db.UpdateLastSyncDate((serverTime ?? DateTimeOffset.UtcNow).UtcDateTime))
                {
                    // Thrown after all the data is stored. The next sync then starts from the
                    // previous date and downloads the same rows again.
                    throw new SyncException("Failed to save the sync date in the local database.");
                }
            }

            // Runs after the HTTP client is disposed. Clean-up is local only.
            Report(SyncProgressSteps.CleanUp);
            // Takes the token, so a cancel can stop the clean-up.
            if (!await db.DeleteHistoricalData(token))
            {
                throw new SyncException("Failed to clean up the local database.");
            }
        }

        /// <summary>
        /// Lets the list reads above fail with a message that names what could not be read.
        /// </summary>
        private static List<T> Read<T>(List<T> items, string what)
        {
            // Returns the list itself, which may be empty. Only null is treated as a failure.
            return items ?? throw new SyncException($"Failed to read the unsynced {what} from the local database.");
        }

        /// <summary>
        /// A downloaded row that the local database cannot take leaves it out of step with the
        /// server, so the next sync starts over with a reset.
        /// </summary>
        private static void Apply(bool applied)
        {
            // A single false stops the whole download. Rows applied before it stay, and the sync
            // date is not updated.
            if (!applied)
            {
                // Set before the throw, so the request for a reset survives the failed sync.
                SettingsService.ResetSyncRequired = true;
                throw new SyncException("Failed to save the downloaded data in the local database.");
            }
        }

        /// <summary>
        /// A reset starts from an empty database: assets take their data with them, groups their
        /// child groups; types are replaced by the download.
        /// </summary>
        private static async Task DeleteAllData(DatabaseService db)
        {
            // Starts true and is ANDed with each delete. One failure does not stop the remaining
            // deletes, and a single exception is thrown at the end.
            bool ok = true;
            // A null asset list stops the reset at once. For the other kinds, a null list counts
            // as empty.
            foreach (var asset in db.GetAssets() ?? throw new SyncException("Failed to read the local assets."))
                ok &= db.DeleteAsset(asset.AssetId.Value, null, false);
            // Groups are taken from GetAssetGroups(Guid.Empty) and deleted after the assets.
            foreach (var group in db.GetAssetGroups(Guid.Empty) ?? new List<MobileAssetGroup>())
                ok &= db.DeleteAssetGroup(group.AssetGroupId.Value, null, false);
            // Tasks have no foreign key to Asset, so they are deleted on their own.
            foreach (var task in await db.GetTasks(null) ?? new List<MobileTask>())
                ok &= db.DeleteTask(task);
            // Users are removed one by one; a failure only clears ok.
            foreach (var user in db.GetUsers() ?? new List<MobileUser>())
                ok &= db.DeleteUser(user.UserId.Value);
            // Attachments that point to a category get a null category through ON DELETE SET NULL
            // rather than being removed.
            foreach (var category in db.GetAttachmentCategories() ?? new List<MobileAttachmentCategory>())
                ok &= db.DeleteAttachmentCategory(category.AttachmentCategoryId.Value);
            // Tasks are already gone, so task categories are removed last.
            foreach (var category in db.GetTaskCategories() ?? new List<MobileTaskCategory>())
                ok &= db.DeleteTaskCategory(category.TaskCategoryId.Value);
            // Thrown only after every delete has been tried.
            if (!ok)
            {
                throw new SyncException("Failed to delete the local data.");
            }
        }

        /// <summary>
        /// Serialises the item as UTF-8 JSON and posts it without a cancellation token.
        /// </summary>
        private static async System.Threading.Tasks.Task<T> Post<T>(HttpClient client, string path, object item)
        {
            // The response is disposed once Read has finished with it.
            using (var response = await client.PostAsync(path, new StringContent(JsonConvert.SerializeObject(item), Encoding.UTF8, "application/json")))
            {
                // Read does the status and envelope checks for every post.
                return await Read<T>(response);
            }
        }

        /// <summary>
        /// Sends raw bytes, with no JSON and no content type set here.
        /// </summary>
        private static async Task PostContent(HttpClient client, string path, byte[] content)
        {
            // Like Post, this has no token, so a content upload always runs to the end.
            using (var response = await client.PostAsync(path, new ByteArrayContent(content)))
            {
                // The answer is parsed as a long only to check status and Message. The value
                // itself is discarded.
                await Read<long>(response);
            }
        }

        /// <summary>
        /// Shared by every post and download. Results come wrapped in ApiResponse&lt;T&gt;.
        /// </summary>
        private static async System.Threading.Tasks.Task<T> Read<T>(HttpResponseMessage response)
        {
            // Any status outside 2xx fails before the body is read.
            if (!response.IsSuccessStatusCode)
            {
                // For example, a 401 answer becomes "The server answered 401 (Unauthorized)."
                throw new SyncException($"The server answered {(int)response.StatusCode} ({response.ReasonPhrase}).");
            }
            // The whole body is read as a string and deserialised into the envelope.
            var result = JsonConvert.DeserializeObject<ApiResponse<T>>(await response.Content.ReadAsStringAsync());
            // A non-empty Message means failure even with a success status.
            if (!string.IsNullOrEmpty(result.Message))
            {
                // The server's text reaches the user as it is.
                throw new SyncException(result.Message);
            }
            // Data is returned as the envelope holds it, whether that is a list, an item or a
            // long.
            return result.Data;
        }
    }
}

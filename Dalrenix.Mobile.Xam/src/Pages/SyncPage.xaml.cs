/*
 * Runs a sync each time the page appears, and again when the user confirms a reset, showing
 * SyncService progress in a status label and letting the user cancel or dismiss. Before each run
 * starts, it cancels any earlier run through a shared CancellationTokenSource and waits on a
 * countdown event until that run has signalled. It then adds its own count, which SyncStopped
 * signals off again. Step reports are ignored while the count is below one, so late reports from a
 * stopped run cannot overwrite its final message.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dalrenix.Mobile.Xam.Pages
{
    public partial class SyncPage : SafeInsetPage
    {
        /// <summary>
        /// Keys must cover every step the service reports, because UpdateProgress looks steps up
        /// with the indexer rather than TryGetValue.
        /// </summary>
        private static readonly Dictionary<SyncProgressSteps?, string> ProgressStepStringMap =
            new Dictionary<SyncProgressSteps?, string>
            {
                {SyncProgressSteps.ValidateUser, "Validating user credentials"},
                {SyncProgressSteps.PreparingToSync, "Preparing to sync"},
                {SyncProgressSteps.UploadMeasurements, "Uploading measurements"},
                {SyncProgressSteps.UploadNotes, "Uploading notes"},
                {SyncProgressSteps.UploadAttachments, "Uploading attachments"},
                {SyncProgressSteps.UploadForms, "Uploading forms"},
                {SyncProgressSteps.UploadTasks, "Uploading tasks"},
                {SyncProgressSteps.UploadProperties, "Uploading properties"},
                {SyncProgressSteps.UploadAssetLocations, "Uploading facility locations"},
                {SyncProgressSteps.UploadAssetBarcodes, "Uploading facility barcodes"},
                {SyncProgressSteps.DeleteAllConfigurationData, "Deleting configuration data"},
                {SyncProgressSteps.DownloadUsers, "Downloading users"},
                {SyncProgressSteps.DownloadAssets, "Downloading facilities"},
                {SyncProgressSteps.DownloadMeasurements, "Downloading measurements"},
                {SyncProgressSteps.DownloadNotes, "Downloading notes"},
                {SyncProgressSteps.DownloadAttachments, "Downloading attachments"},
                {SyncProgressSteps.DownloadForms, "Downloading forms"},
                {SyncProgressSteps.DownloadTasks, "Downloading tasks"},
                {SyncProgressSteps.DownloadProperties, "Downloading properties"},
                {SyncProgressSteps.CleanUp, "Cleaning up"}
            };

        private readonly SyncCompleteDelegate _completeDelegate;
        private readonly SyncDismissDelegate _dismissDelegate;

        /// <summary>
        /// As used here, this counts runs that have started but not stopped: Sync adds one before
        /// calling the service, and SyncStopped signals one off.
        /// </summary>
        private AutoResetCountdownEvent _syncRunning;
        /// <summary>
        /// Null until the first CancelSync. After that, each CancelSync swaps in a fresh source, so
        /// every run reads a token that only a later cancel affects.
        /// </summary>
        private CancellationTokenSource _syncCancelSource;

        public delegate void SyncCompleteDelegate();
        public delegate void SyncDismissDelegate();

        public SyncPage(SyncCompleteDelegate completeDelegate = null,
            SyncDismissDelegate dismissDelegate = null, bool canResetSync = true)
        {
            _completeDelegate = completeDelegate;
            _dismissDelegate = dismissDelegate;
            _syncRunning = new AutoResetCountdownEvent(0);

            InitializeComponent();
            // Keeps the page padding equal to the safe insets whenever they change.
            PropertyChanged += SyncPage_PropertyChanged;

            // reset sync can also be controlled by setting SettingsService.ResetSyncRequired
            ResetSyncButton.IsVisible = canResetSync;
            ResetSyncButton.Clicked += ResetSyncButton_Clicked;
        }

        private void SyncPage_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (SafeInsetsProperty.PropertyName.Equals(e.PropertyName))
            {
                Padding = SafeInsets;
            }
        }

        /// <summary>
        /// Because this is async void, exceptions are caught here and shown in the label. Any reset
        /// requested in settings is carried into the run.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                await Sync(SettingsService.ResetSyncRequired);
            }
            catch (Exception ex)
            {
                UpdateProgress(ex.Message + " Please contact support if you need assistance.");
            }
        }

        private async Task Sync(bool resetSync = false)
        {
            // The cancel and wait run off the UI thread. The earlier run signals from the UI
            // context after its await, so blocking the UI thread here could keep that signal from
            // ever running.
            await Task.Run(() =>
            {
                CancelSync();
                _syncRunning.Wait();
            });

            // The title changes only for a reset on a device that has synced before.
            if (resetSync && DatabaseService.Instance.GetLastSyncDate(null) != null)
            {
                TitleLabel.Text = "Reset Syncing";
            }

            UpdateProgress("Sync starting...");
            BusyIndicator.IsBusy = true;
            DismissButton.Text = "Cancel";
            // This is read after CancelSync has replaced the source, so the token belongs to this
            // run alone.
            var cancelSyncToken = _syncCancelSource.Token;
            // The count is added before the service call so that UpdateProgress accepts this run's
            // reports.
            _syncRunning.AddCount(1);
            try
            {
                // A Progress created here posts its callbacks back to the captured UI context, so
                // they can set the label directly.
                var progress = new Progress<SyncProgress>(UpdateProgress);
                await SyncService.Instance.Sync(progress, cancelSyncToken, resetSync);
                // The flag is cleared only on success, so a failed or cancelled reset is tried
                // again on the next appearance.
                if (resetSync) SettingsService.ResetSyncRequired = false;
                SyncStopped("Sync completed successfully.");
                // This is invoked after SyncStopped, so the count is already released if the
                // delegate throws.
                _completeDelegate?.Invoke();
            }
            catch (SyncException ex)
            {
                SyncStopped(ex.Message + " Please contact support if you need assistance.");
            }
            catch (OperationCanceledException)
            {
                SyncStopped("Sync cancelled.");
            }
            catch (Exception ex) when (_syncRunning.CurrentCount > 0)
            {
                // Any other failure before SyncStopped takes this run's count away too, so a later
                // Sync does not wait for good.
                SyncStopped(ex.Message + " Please contact support if you need assistance.");
            }
            finally
            {
                // This runs on every outcome. An exception after SyncStopped (from the complete
                // delegate) still propagates after the buttons are reset.
                DismissButton.Text = "OK";
                BusyIndicator.IsBusy = false;
            }
        }

        private async Task Dismiss()
        {
            // Without a delegate, the page pops itself only when a modal page is on the stack.
            if (_dismissDelegate == null)
            {
                if (Navigation.ModalStack.Count > 0)
                {
                    await Navigation.PopModalAsync();
                }
            }
            else
            {
                _dismissDelegate();
            }
        }

        private void UpdateProgress(SyncProgress progress)
        {
            // For example, once SyncStopped has taken the count from 1 to 0, reports still queued
            // from that run change nothing.
            if (_syncRunning.CurrentCount < 1)
            {
                return;
            }
            var progressMessage = ProgressStepStringMap[progress.CurrentStep];
            // For example, UploadNotes with item 3 of 10 gives "Uploading notes (3 of 10)...". If
            // either value is missing, only the step text is shown.
            if (progress.CurrentItem.HasValue && progress.TotalItemCount.HasValue)
            {
                UpdateProgress(
                    $"{progressMessage} ({progress.CurrentItem} of {progress.TotalItemCount})...");
            }
            else
            {
                UpdateProgress($"{progressMessage}...");
            }
        }

        private void UpdateProgress(string progressMessage)
        {
            InfoLabel.Text = progressMessage;
        }

        private void SyncStopped(string infoMessage)
        {
            // Releasing the count lets a waiting Sync proceed and makes UpdateProgress ignore
            // further step reports.
            _syncRunning.Signal(1);
            UpdateProgress(infoMessage);
        }

        private async void DismissButton_Clicked(object sender, EventArgs e)
        {
            // This cancels the token the running Sync passed to the service before the page goes
            // away.
            CancelSync();
            await Dismiss();
        }
        
        private async void ResetSyncButton_Clicked(object sender, EventArgs e)
        {
            bool ok = await DisplayAlert("Reset Sync",
                "Reset sync will clear all of the Dalrenix data on your device and perform a fresh sync. Any unsynced data will be uploaded first, and your settings will not be affected.",
                "OK", "Cancel");
            // The task is not awaited. Sync(true) itself cancels and waits for any run still in
            // progress.
            if (ok) Sync(true).Forget();
        }

        private void CancelSync()
        {
            // The exchange makes sure each old source is cancelled and disposed once, and leaves a
            // new, uncancelled source for the next run.
            var oldCancelSource = Interlocked.Exchange(ref _syncCancelSource, new CancellationTokenSource());
            oldCancelSource?.Cancel();
            oldCancelSource?.Dispose();
        }
    }
}

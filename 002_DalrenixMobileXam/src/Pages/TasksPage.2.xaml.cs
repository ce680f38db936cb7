using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using System.Threading;
using Dalrenix.Utilities;
using Dalrenix.Utilities.Xam;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.Utilities;

namespace Dalrenix.Mobile.Xam.Pages
{
    [XamlFilePath("Pages\\TasksPage.xaml")]
    public partial class TasksPage : AbstractAssetSubpage
    {
        public static readonly Dictionary<Guid, string> TaskStatusTypes = new Dictionary<Guid, string>{
            {TaskStatusType.NewTypeId,        "New"},
            {TaskStatusType.InProgressTypeId, "In Progress"},
            {TaskStatusType.CompletedTypeId,  "Completed"},
            {TaskStatusType.RemovedTypeId,    "Removed"},
        };
        public static readonly Dictionary<TaskPriority, string> TaskPriorities = new Dictionary<TaskPriority, string>{
            {TaskPriority.High,   "High"},
            {TaskPriority.Medium, "Medium"},
            {TaskPriority.Low,    "Low"},
        };

        public class TasksListItem
        {
            public readonly MobileTask Task;

            internal TasksListItem(MobileTask task)
            {
                Task = task;
                return;
            }

            public string Title          => Task.Title;
            public string AssignedOnDate => DateTimeUtil.FormatForUi(Task.AssignedOnDate);
            /// <summary>
            /// Throws KeyNotFoundException if the status id is not one of the four keys in
            /// TaskStatusTypes, and throws if the id is null.
            /// </summary>
            public string Status         => TaskStatusTypes[Task.TaskStatusType.TaskStatusTypeId.Value];

            public Color? StatusColor
            {
                get
                {
                    if(TaskStatusType.NewTypeId.Equals(Task.TaskStatusType.TaskStatusTypeId))
                        return App.CurrentApp.Resources["WarningColor"] as Color?;

                    if(TaskStatusType.InProgressTypeId.Equals(Task.TaskStatusType.TaskStatusTypeId))
                        return App.CurrentApp.Resources["SuccessColor"] as Color?;

                    if(TaskStatusType.RemovedTypeId.Equals(Task.TaskStatusType.TaskStatusTypeId))
                        return App.CurrentApp.Resources["SecondaryTextColor"] as Color?;
                    
                    // Completed, like any other status not listed above, gets no colour.
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the page's current token source on every call, so a source replaced after this
        /// provider is created is still picked up.
        /// </summary>
        class DownloadCancelTokenSourceProvider : IProvider<CancellationTokenSource>
        {
            TasksPage _tasksPage;
            
            internal DownloadCancelTokenSourceProvider(TasksPage TasksPage)
            {
                _tasksPage = TasksPage;
            }

            public CancellationTokenSource Get()
            {
                return _tasksPage._downloadCancelTokenSource;
            }
        }

        async void OnDeleteButtonClick()
        {
            // Only acts when the parent values are a MobileTask; anything else leaves the click
            // with no effect.
            var selectedTask = ParentValues as MobileTask;

            if(selectedTask == null)
                return;

            // Cancels any running sync before trashing, so the sync cannot work on the task while
            // it is being removed locally.
            async System.Threading.Tasks.Task DeleteTaskAsync()
            {
                await SyncService.Instance.CancelSync(auto:true);

                if(!DatabaseService.Instance.TrashTask(selectedTask))
                {
                    // The alert is queued on the main thread and not awaited, so the list refresh
                    // below does not wait for the user to dismiss it.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("Delete Failed", "An error occurred while deleting the task. Please try again or contact support.", "OK");
                    });
                }

                // Notification, refresh and auto-sync happen even when the trash fails, so the
                // list always reflects the stored state.
                MessagingCenter.Send<TasksPage>(this, TasksSaved);
                RefreshTasks();
                SyncService.Instance.AutoSyncIfNecessary().Forget();
            }

            await DeleteTaskAsync();
        }
    }
}

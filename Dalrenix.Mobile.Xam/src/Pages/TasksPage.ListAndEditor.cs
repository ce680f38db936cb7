/*
 * Shows tasks from the local database under one shared filter object, and opens a single task as a
 * column of field rows for viewing or editing. RefreshTasks updates the filter count and starts
 * LoadTasksAsync, which fills the list and calls ShowState to pick between the list and the open
 * task. OpenTask builds one view model per field into TaskEditorStack and records it in
 * _taskFieldModels. CloseTask disposes those rows and cancels their downloads. Saving copies the
 * row values back onto _openTask and inserts it. Delete and TaskItemCompleted both broadcast
 * TasksSaved, reload the list and request a sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Threading;
using Dalrenix.Utilities;
using Dalrenix.Utilities.Xam;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.UiComponents;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.UiComponents.Tasks;

namespace Dalrenix.Mobile.Xam.Pages
{
    [XamlFilePath("Pages\\TasksPage.xaml")]
    public partial class TasksPage : AbstractAssetSubpage
    {
        /// <summary>
        /// Maps each status id to its UI label, and is read in both directions. The list and editor
        /// look up the label by id, and save finds the id by label. An id that is not in the map
        /// throws KeyNotFoundException wherever a label is needed.
        /// </summary>
        public static readonly Dictionary<Guid, string> TaskStatusTypes = new Dictionary<Guid, string>{
            {TaskStatusType.NewTypeId,        "New"},
            {TaskStatusType.InProgressTypeId, "In Progress"},
            {TaskStatusType.CompletedTypeId,  "Completed"},
            {TaskStatusType.RemovedTypeId,    "Removed"},
        };
        /// <summary>
        /// Maps each priority to its label. Save turns the chosen label back into a key with First,
        /// so the labels must stay distinct.
        /// </summary>
        public static readonly Dictionary<TaskPriority, string> TaskPriorities = new Dictionary<TaskPriority, string>{
            {TaskPriority.High,   "High"},
            {TaskPriority.Medium, "Medium"},
            {TaskPriority.Low,    "Low"},
        };

        /// <summary>
        /// One list row. Its properties read the wrapped task on each call, so the row always shows
        /// the task's current values.
        /// </summary>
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
            /// Throws if the task has no status id (the nullable's .Value) or an id with no label.
            /// </summary>
            public string Status         => TaskStatusTypes[Task.TaskStatusType.TaskStatusTypeId.Value];

            /// <summary>
            /// New maps to WarningColor, In Progress to SuccessColor and Removed to
            /// SecondaryTextColor. Completed, and any other id, returns null. A resource that is
            /// not a Color also gives null through the as-cast.
            /// </summary>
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
                    
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the page's token source as it is at each Get call. Rows built by the factory
        /// therefore use the source that OpenTask installs for the current task, not one captured
        /// when the factory was built.
        /// </summary>
        class DownloadCancelTokenSourceProvider : IProvider<CancellationTokenSource>
        {
            TasksPage _tasksPage;
            
            internal DownloadCancelTokenSourceProvider(TasksPage tasksPage)
            {
                _tasksPage = tasksPage;
            }

            public CancellationTokenSource Get()
            {
                return _tasksPage._downloadCancelTokenSource;
            }
        }

        async void OnDeleteButtonClick()
        {
            // Only acts when a task is selected; without one the click has no effect.
            var selectedTask = SelectedTask;

            if(selectedTask == null)
                return;

            // Cancels a running sync before the local delete, so the sync does not work on the
            // task while it is being trashed.
            async System.Threading.Tasks.Task DeleteTaskAsync()
            {
                await SyncService.Instance.CancelSync(auto:true);

                // On failure the alert is only queued on the main thread. The steps below still
                // run, so listeners are notified and the list reloads either way.
                if(!DatabaseService.Instance.TrashTask(selectedTask))
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("Delete Failed", "An error occurred while deleting the task. Please try again or contact support.", "OK");
                    });
                }

                // Notifies subscribers, reloads the list and starts an automatic sync without
                // awaiting it (Forget).
                MessagingCenter.Send<TasksPage>(this, TasksSaved);
                RefreshTasks();
                SyncService.Instance.AutoSyncIfNecessary().Forget();
            }

            await DeleteTaskAsync();
        }

        /// <summary>
        /// Message name sent both after a delete and by TaskItemCompleted.
        /// </summary>
        public const string TasksSaved = "TasksSaved";

        /// <summary>
        /// The list starts with the tasks assigned to the signed-in user, as the toolbar's count.
        /// TaskFiltersView writes its values into this same instance.
        /// </summary>
        private readonly TaskFiltersView.TaskFilters _filters = new TaskFiltersView.TaskFilters { AssignedToUserId = UserService.Instance.UserId };
        /// <summary>
        /// A new source is made for each opened task and cancelled when that task closes.
        /// Cancelling a closed task's downloads therefore never touches the next task's.
        /// </summary>
        private CancellationTokenSource _downloadCancelTokenSource = new CancellationTokenSource();
        private bool _isDirty;
        /// <summary>
        /// The task in the viewer or editor (a new one has no id yet) and one row per field.
        /// </summary>
        private MobileTask _openTask;
        /// <summary>
        /// Rows of the open task, in the same order as their views in TaskEditorStack.
        /// </summary>
        private readonly List<AbstractEntityViewModel<TaskField>> _taskFieldModels = new List<AbstractEntityViewModel<TaskField>>();
        /// <summary>
        /// Named handles for the fixed rows that save reads. Attachment rows live only in
        /// _taskFieldModels.
        /// </summary>
        private AbstractEntityViewModel<TaskField> _titleModel, _descriptionModel, _assetModel, _categoryModel, _statusModel, _priorityModel, _assignedToModel, _dueDateModel;
        /// <summary>
        /// Lookups loaded on each open. Save maps the chosen names back to these objects by their
        /// first name match.
        /// </summary>
        private List<MobileAsset> _assets;
        private List<MobileTaskCategory> _categories;
        private List<MobileUser> _users;
        private TaskFiltersView _filtersView;

        public override bool IsDirty
        {
            get => _isDirty;
            // Keeps the Save button enabled exactly when there are unsaved changes.
            protected set
            {
                _isDirty = value;
                SaveButton.IsEnabled = value;
            }
        }

        /// <summary>
        /// The task selected in the list.
        /// </summary>
        MobileTask SelectedTask => (TasksListView.SelectedItem as TasksListItem)?.Task;

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Reloads on every appearance, so changes made elsewhere show when the page returns.
            RefreshTasks();
        }

        internal void Refresh() => RefreshTasks();

        void RefreshTasks()
        {
            // Counts the filters that are set; a null Priority boxes to null and is not counted.
            // With the initial filters only AssignedToUserId is set, giving "Filters (1)" when the
            // user id is not null.
            var filterCount = new object[] { _filters.AssetId, _filters.CategoryId, _filters.StatusTypeId, _filters.AssignedToUserId, _filters.AssignedByUserId, _filters.Priority }.Count(value => value != null);
            FiltersButton.Text = $"Filters ({filterCount})";
            // Not awaited: the button text changes at once and the list fills when the query
            // returns.
            LoadTasksAsync().Forget();
        }

        async Task LoadTasksAsync()
        {
            BusyIndicator.IsBusy = true;
            // The first argument is passed as null; the rest come straight from the shared
            // filters.
            var tasks = await DatabaseService.Instance.GetTasks(null, _filters.AssetId, _filters.CategoryId, _filters.StatusTypeId,
                _filters.AssignedToUserId, _filters.AssignedByUserId, _filters.Priority);
            BusyIndicator.IsBusy = false;
            // A null result is shown as an empty list.
            TasksListView.ItemsSource = (tasks ?? new List<MobileTask>()).Select(task => new TasksListItem(task)).ToList();
            // Passes the current open state and editor visibility, so a reload while a task is
            // open keeps the viewer or editor on screen.
            ShowState(_openTask != null, EditorButtonsRow.IsVisible);
        }

        /// <summary>
        /// Row 3 shows the list (or its empty label) or the open task; row 5 the buttons that go
        /// with it.
        /// </summary>
        void ShowState(bool isTaskOpen, bool isEditable)
        {
            // A null ItemsSource counts as no tasks, so the empty label shows.
            var hasTasks = TasksListView.ItemsSource?.Cast<object>().Any() == true;
            TasksListView.IsVisible = !isTaskOpen && hasTasks;
            NoTasksLabel.IsVisible = !isTaskOpen && !hasTasks;
            TaskEditorScrollView.IsVisible = isTaskOpen;
            ListButtonsRow.IsVisible = !isTaskOpen;
            ViewerButtonsRow.IsVisible = isTaskOpen && !isEditable;
            EditorButtonsRow.IsVisible = isTaskOpen && isEditable;
            // Filters cannot change while a task is open.
            FiltersButton.IsEnabled = AssignedToMeButton.IsEnabled = !isTaskOpen;
            RefreshButtons();
        }

        void RefreshButtons()
        {
            var hasSelection = TasksListView.SelectedItem != null;
            ViewButton.IsEnabled = hasSelection;
            EditButton.IsEnabled = hasSelection;
            DeleteButton.IsEnabled = hasSelection;
        }

        #region Filters

        void OpenFilters()
        {
            // Ignores the click while the overlay is already open.
            if (_filtersView != null)
                return;
            // The view edits the shared _filters directly and calls RefreshTasks and CloseFilters
            // itself.
            _filtersView = new TaskFiltersView(_filters, RefreshTasks, CloseFilters);
            // Proportional position 0.5, 0.5 centres the overlay; -1 for width and height is
            // AbsoluteLayout's auto-size.
            AbsoluteLayout.SetLayoutBounds(_filtersView, new Rectangle(0.5, 0.5, -1, -1));
            AbsoluteLayout.SetLayoutFlags(_filtersView, AbsoluteLayoutFlags.PositionProportional);
            BusyIndicator.Children.Add(_filtersView);
        }

        void CloseFilters()
        {
            BusyIndicator.Children.Remove(_filtersView);
            // Expects the overlay to be open; a second call would dispose a null view.
            _filtersView.Dispose();
            _filtersView = null;
        }

        void FilterAssignedToMe()
        {
            // Returns to the initial state: every filter cleared except the assignee, which is set
            // to the signed-in user.
            _filters.AssetId = _filters.CategoryId = _filters.StatusTypeId = _filters.AssignedByUserId = null;
            _filters.Priority = null;
            _filters.AssignedToUserId = UserService.Instance.UserId;
            RefreshTasks();
        }

        #endregion

        #region Viewer and editor

        /// <summary>
        /// Opens the task in the viewer; MainPage and a tapped notification come here.
        /// </summary>
        public void OpenTask(MobileTask task) => OpenTask(task, false);

        void OpenNewTask()
        {
            // New tasks open in the editor with status New, Medium priority, assigned by the
            // current user, and no AssignedOnDate, so the first save sets it.
            OpenTask(new MobileTask
            {
                TaskStatusType = new TaskStatusType { TaskStatusTypeId = TaskStatusType.NewTypeId },
                Priority = TaskPriority.Medium,
                AssignedByUser = new User { UserId = UserService.Instance.UserId, UserName = UserService.Instance.UserName },
                IsNew = true,
                Attachments = new List<TaskAttachment>()
            }, true);
        }

        void OpenTask(MobileTask task, bool isEditable)
        {
            if (task == null)
                return;
            // Disposes the previous task's rows and cancels its downloads before this task's rows
            // are built.
            CloseTask();
            _openTask = task;
            // Replaced only after CloseTask has cancelled the old source.
            _downloadCancelTokenSource = new CancellationTokenSource();
            _assets = DatabaseService.Instance.GetAssets();
            _categories = DatabaseService.Instance.GetTaskCategories();
            _users = DatabaseService.Instance.GetUsers();

            // The provider lets every row read the token source for the current task.
            var factory = new TaskInputModelFactory(BusyIndicator, new DownloadCancelTokenSourceProvider(this));
            AbstractEntityViewModel<TaskField> AddField(TaskField field)
            {
                // Fields without a data type are treated as text.
                field.DataType = field.DataType ?? new DataType { DataTypeId = DataType.TextTypeId };
                var model = factory.Create(field, isEditable);
                model.PropertyChanged += (sender, e) =>
                {
                    // Any row changing its dirty flag recomputes the page flag as "any row dirty".
                    // The flag stays false once _openTask is cleared, including while rows are
                    // disposed.
                    if (e.PropertyName == nameof(model.IsDirty))
                        IsDirty = _openTask != null && _taskFieldModels.Any(m => m.IsDirty);
                };
                // Separators go only between rows. For example, eight fixed rows plus one
                // attachment give nine rows and eight separators.
                if (_taskFieldModels.Count > 0)
                    TaskEditorStack.Children.Add(new HorizontalSeparator());
                _taskFieldModels.Add(model);
                TaskEditorStack.Children.Add(model.GetView());
                return model;
            }

            _titleModel = AddField(new TaskField { Name = "Title", ValueText = task.Title, IsRequired = true });
            _descriptionModel = AddField(new TaskField { Name = "Description", ValueText = task.Description, IsMultiline = true, IsNullable = true });
            _assetModel = AddField(new TaskField { Name = "Asset", ValueText = task.Asset?.Name, IsNullable = true,
                ValidValues = _assets.Select(asset => asset.Name).OrderBy(name => name).ToList() });
            _categoryModel = AddField(new TaskField { Name = "Category", ValueText = task.TaskCategory?.Name, IsNullable = true,
                ValidValues = _categories.Select(category => category.Name).ToList() });
            // Like the list, this throws if the task's status id is null or has no label.
            _statusModel = AddField(new TaskField { Name = "Status", ValueText = TaskStatusTypes[task.TaskStatusType.TaskStatusTypeId.Value], IsRequired = true,
                ValidValues = TaskStatusTypes.Values.ToList() });
            _priorityModel = AddField(new TaskField { Name = "Priority", ValueText = TaskPriorities[task.Priority], IsRequired = true,
                ValidValues = TaskPriorities.Values.ToList() });
            _assignedToModel = AddField(new TaskField { Name = "Assigned To", ValueText = task.AssignedToUser?.UserName, IsNullable = true,
                ValidValues = _users.Select(user => user.UserName).ToList() });
            _dueDateModel = AddField(new TaskField { Name = "Due Date", ValueText = DateTimeUtil.FormatForDb(task.DueDate), IsNullable = true,
                DataType = new DataType { DataTypeId = DataType.DateTimeTypeId } });
            // One row per stored attachment, and an empty one to add a file while editing.
            foreach (var attachment in task.MobileAttachments ?? new List<MobileTaskAttachment>())
                AddField(new TaskField { Name = "Attachment", Attachment = attachment, IsAttachment = true, IsNullable = true });
            // The empty row for adding a file exists only in the editor.
            if (isEditable)
                AddField(new TaskField { Name = "Attachment", Attachment = new MobileTaskAttachment { IsNew = true }, IsAttachment = true, IsNullable = true });

            NotifyCheckbox.IsChecked = true;
            // Reset after building so Save starts disabled, whatever the rows reported while they
            // were created.
            IsDirty = false;
            ShowState(true, isEditable);
        }

        /// <summary>
        /// Disposes every row of the open task and goes back to the list.
        /// </summary>
        void CloseTask()
        {
            // Nothing to do when no task is open.
            if (_openTask == null)
                return;
            // Cleared before the rows are disposed, so dirty-flag events raised during disposal
            // set IsDirty to false.
            _openTask = null;
            _downloadCancelTokenSource.Cancel();
            foreach (var model in _taskFieldModels)
                model.Dispose();
            _taskFieldModels.Clear();
            TaskEditorStack.Children.Clear();
            IsDirty = false;
            ShowState(false, false);
        }

        async void SaveButton_Clicked(object sender, EventArgs e)
        {
            var task = _openTask;
            // Captures the task before awaiting, and stops if any row fails validation.
            if (task == null || !await Validate(this, _taskFieldModels))
                return;

            task.Title = _titleModel.CurrentValue;
            task.Description = _descriptionModel.CurrentValue;
            // Find gives null when no name matches, which clears the asset; the category and
            // assignee below work the same way.
            task.Asset = _assets.Find(asset => asset.Name == _assetModel.CurrentValue);
            task.TaskCategory = _categories.Find(category => category.Name == _categoryModel.CurrentValue);
            // First throws if the chosen label is not in the map; the row's valid values come from
            // that same map.
            task.TaskStatusType = new TaskStatusType { TaskStatusTypeId = TaskStatusTypes.First(status => status.Value == _statusModel.CurrentValue).Key };
            task.Priority = TaskPriorities.First(priority => priority.Value == _priorityModel.CurrentValue).Key;
            task.AssignedToUser = _users.Find(user => user.UserName == _assignedToModel.CurrentValue);
            // A new task is assigned when it is first saved.
            task.AssignedOnDate = task.AssignedOnDate ?? DateTime.Now;
            // An empty due date stays null instead of being parsed.
            task.DueDate = _dueDateModel.CurrentValue == null ? default(DateTime?) : DateTimeUtil.ParseFromDb(_dueDateModel.CurrentValue);
            // The first save as Completed stamps the date, and later saves keep it. Saving with
            // any other status clears it.
            if (TaskStatusType.CompletedTypeId.Equals(task.TaskStatusType.TaskStatusTypeId))
                task.CompletedDate = task.CompletedDate ?? DateTime.Now;
            else
                task.CompletedDate = null;
            // Only attachment rows that hold a value are saved, so an unused add row is dropped.
            task.Attachments = _taskFieldModels.OfType<AttachmentEntityViewModel<TaskField>>()
                .Where(model => model.CurrentValue != null)
                .Select(model => TaskAttachmentAdapter.ToTaskAttachment(model.CurrentAttachment)).ToList();
            task.SendNotification = NotifyCheckbox.IsChecked;

            // Stops any running sync before the write, as delete does.
            await SyncService.Instance.CancelSync(auto: true);
            // A null return means the insert failed. The alert is shown and the task stays open
            // for another try.
            if (DatabaseService.Instance.InsertTask(task) == null)
            {
                await DisplayAlert("Save Failed", "An error occurred while saving the task. Please try again or contact support.", "OK");
                return;
            }

            // The editor is not closed here; it is left open on success as well.
            AssetMethods.TasksPage.CompletedAction();
        }

        /// <summary>
        /// After a save: back to the list, then what a delete does.
        /// </summary>
        void TaskItemCompleted()
        {
            // Closing first makes the reload's ShowState return to the list.
            CloseTask();
            MessagingCenter.Send<TasksPage>(this, TasksSaved);
            RefreshTasks();
            SyncService.Instance.AutoSyncIfNecessary().Forget();
        }

        #endregion
    }
}

/*
 * Builds a task filter panel: assets, categories and users are read from DatabaseService, and
 * TaskInputModelFactory creates one input per filter, prefilled from the caller's TaskFilters,
 * with each input's view stacked into TaskEditorStack. Apply maps each chosen display text back to
 * an id or enum value, writes it into that same TaskFilters object, then calls the filters-changed
 * callback and the dismiss callback. Clear empties every input, and Cancel only dismisses. IsDirty
 * is recomputed whenever any input reports a change to its own IsDirty.
 */
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.UiComponents.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrenix.Contract.Xam;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Dalrenix.Mobile.Xam.UiComponents.Entities.AbstractEntityViewModel<Dalrenix.Mobile.Xam.UiComponents.Tasks.TaskField>;
using Dalrenix.Contract.Xam.Mobile;

namespace Dalrenix.Mobile.Xam.UiComponents
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TaskFiltersView : StackLayout
    {
        /// <summary>
        /// Maps each status id to its display label. Prefill reads it forward, and
        /// GetCurrentStatusTypeId scans it in reverse. Labels must stay unique, or the reverse scan
        /// returns the first key whose label matches. A prefilled StatusTypeId that is not a key
        /// throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<Guid, string> TaskStatusTypes = new Dictionary<Guid, string>()
        {
            [TaskStatusType.NewTypeId] = "New",
            [TaskStatusType.InProgressTypeId] = "In Progress",
            [TaskStatusType.CompletedTypeId] = "Completed"
        };

        /// <summary>
        /// Maps each priority to its display label. It is read forward for prefill and scanned in
        /// reverse by GetCurrentPriority, so labels must stay unique, and a Priority that is not a
        /// key throws on prefill.
        /// </summary>
        public static readonly Dictionary<TaskPriority, string> TaskPriorities = new Dictionary<TaskPriority, string>()
        {
            [TaskPriority.High] = "High",
            [TaskPriority.Medium] = "Medium",
            [TaskPriority.Low] = "Low"
        };

        /// <summary>
        /// All six input models are assigned in DrawFilterInputs, so they are non-null after
        /// construction. RefreshIsTaskDirty, Apply and Clear dereference them without null checks.
        /// </summary>
        private AbstractEntityViewModel<TaskField>          _assetModel;
        private AbstractEntityViewModel<TaskField>          _categoryModel;
        private AbstractEntityViewModel<TaskField>          _statusModel;
        private AbstractEntityViewModel<TaskField>          _assignedToModel;
        private AbstractEntityViewModel<TaskField>          _assignedByModel;
        private AbstractEntityViewModel<TaskField>          _priorityModel;
        /// <summary>
        /// This object is owned by the caller and mutated in place on Apply, so the caller sees the
        /// new values through its own reference.
        /// </summary>
        private readonly TaskFilters                        _filterValues;
        private readonly Delegate                           _filtersChangedDelegate;
        private readonly Delegate                           _dismissDelegate;
        /// <summary>
        /// Cached at draw time so that Apply maps names back against the same lists the inputs were
        /// built from.
        /// </summary>
        private List<MobileUser>                            _users;
        private List<MobileAsset>                           _assets;
        private List<MobileTaskCategory>                    _categories;
        
               
        /// <summary>
        /// Fields are assigned before DrawFilterInputs because it reads _filterValues.
        /// InitializeComponent must run first because DrawFilterInputs adds to TaskEditorStack and
        /// the buttons are wired afterwards.
        /// </summary>
        public TaskFiltersView(TaskFilters filterValues, Delegate filtersChangedDelegate, Delegate dismissDelegate)
        {
            _filterValues = filterValues;
            _filtersChangedDelegate = filtersChangedDelegate;
            _dismissDelegate = dismissDelegate;
            InitializeComponent();
            DrawFilterInputs();
            ApplyButton.Clicked += ApplyButton_Clicked;
            ClearButton.Clicked += ClearButton_Clicked;
            CancelButton.Clicked += (s, e) => { Dismiss(); };

            
        }

        public void Dismiss()
        {
            // Invoked without a null check, so a null dismissDelegate throws here, including from
            // Cancel and Apply.
            _dismissDelegate();
        }

        /// <summary>
        /// PropertyChanged handlers attached in AddTaskField are not detached here.
        /// </summary>
        public void Dispose()
        {
            _assetModel?.Dispose();
            _categoryModel?.Dispose();
            _statusModel?.Dispose();
            _assignedToModel?.Dispose();
            _assignedByModel?.Dispose();
            _priorityModel?.Dispose();
        }

        // Private Members
        private void DrawFilterInputs()
        {
            IsDirty = false;
            var inputModelFactory = new TaskInputModelFactory();
            
            // Asset
            _assets = DatabaseService.Instance.GetAssets();
            
            // Asset names are sorted alphabetically, while category and user names keep the order
            // the database returned.
            var assetNames = _assets.Select(asset => asset.Name).OrderBy(assetName => assetName).ToList();

            // ValueText is null when AssetId is null or matches no asset, so the input starts
            // empty.
            _assetModel = inputModelFactory.Create(new TaskField()
            {
                Name = "Asset",
                DataType = new DataType() { DataTypeId = DataType.TextTypeId },
                ValidValues = assetNames,
                ValueText = _assets.Find(asset => asset.AssetId == _filterValues.AssetId)?.Name,
                IsRequired = false,
                IsNullable = true
            }, true);
            // The first field has no separator above it because nothing precedes it in the stack.
            AddTaskField(_assetModel, false);

            // Category
            _categories = DatabaseService.Instance.GetTaskCategories();
            var taskCategoryNames = _categories.Select((category) => category.Name).ToList();

            _categoryModel = inputModelFactory.Create(new TaskField()
            {
                Name = "Category",
                DataType = new DataType() { DataTypeId = DataType.TextTypeId },
                ValidValues = taskCategoryNames,
                ValueText = _categories.Find(category => category.TaskCategoryId == _filterValues.CategoryId)?.Name,
                IsRequired = false,
                IsNullable = true
            }, true);
            // The category input is hidden when there are no categories, but its model still
            // exists, so dirty checks and Apply can read it. Without categories,
            // GetCurrentCategoryId finds no match and returns null.
            if (_categories.Count > 0)
            {
                AddTaskField(_categoryModel);
            }

            // Status
            _statusModel = inputModelFactory.Create(new TaskField()
            {
                Name = "Status",
                DataType = new DataType() { DataTypeId = DataType.TextTypeId },
                ValidValues = TaskStatusTypes.Values.ToList(),
                ValueText = _filterValues.StatusTypeId == null ? null : TaskStatusTypes[_filterValues.StatusTypeId.Value],
                IsRequired = false,
                IsNullable = true
            }, true);
            AddTaskField(_statusModel);

            // Assigned To
            _users = DatabaseService.Instance.GetUsers();
            // One name list feeds both Assigned To and Assigned By.
            var userNames = _users.Select((user) => user.UserName).ToList();
            _assignedToModel = inputModelFactory.Create(new TaskField()
            {
                Name = "Assigned To",
                DataType = new DataType() { DataTypeId = DataType.TextTypeId },
                ValidValues = userNames,
                ValueText = _users.Find(user => user.UserId == _filterValues.AssignedToUserId)?.UserName,
                IsRequired = false,
                IsNullable = true
            }, true);
            AddTaskField(_assignedToModel);

            // Assigned By
            _assignedByModel = inputModelFactory.Create(new TaskField()
            {
                Name = "Assigned By",
                DataType = new DataType() { DataTypeId = DataType.TextTypeId },
                ValidValues = userNames,
                ValueText = _users.Find(user => user.UserId == _filterValues.AssignedByUserId)?.UserName,
                IsRequired = false,
                IsNullable = true
            }, true);
            AddTaskField(_assignedByModel);

            // Priority
            _priorityModel = inputModelFactory.Create(new TaskField()
            {
                Name = "Priority",
                DataType = new DataType() { DataTypeId = DataType.TextTypeId },
                ValidValues = TaskPriorities.Values.ToList(),
                ValueText = _filterValues.Priority == null ? null : TaskPriorities[_filterValues.Priority.Value],
                IsRequired = false,
                IsNullable = true
            }, true);
            AddTaskField(_priorityModel);
        }

        private void AddTaskField(AbstractEntityViewModel<TaskField> fieldModel, bool addSeparator = true)
        {
            // Subscribing here lets each field's IsDirty change roll up into the view's IsDirty.
            fieldModel.PropertyChanged += FieldModel_PropertyChanged;
            if (addSeparator)
            {
                // Places the separator above the field, so it divides the field from the one
                // before it.
                TaskEditorStack.Children.Add(new HorizontalSeparator());
            }
            TaskEditorStack.Children.Add(fieldModel.GetView());
        }

        private void RefreshIsTaskDirty()
        {
            // The view counts as dirty if any one of the six inputs is dirty.
            IsDirty = _assetModel.IsDirty || _categoryModel.IsDirty || _statusModel.IsDirty ||
                _assignedToModel.IsDirty || _assignedByModel.IsDirty || _priorityModel.IsDirty;
        }

        /// <summary>
        /// Matches by exact, case-sensitive name and returns the first hit in _assets, which is
        /// database order rather than the sorted display order. For two assets named "Pump", the
        /// earlier one in the list wins.
        /// </summary>
        private Asset GetCurrentAsset()
        {
            var currentText = _assetModel.CurrentValue;
            if (string.IsNullOrEmpty(currentText)) return null;
            foreach (var asset in _assets)
            {
                if (asset.Name.Equals(currentText)) return asset;
            }
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive name match; the first category with that name supplies the id.
        /// </summary>
        private Guid? GetCurrentCategoryId()
        {
            var currentText = _categoryModel.CurrentValue;
            if (string.IsNullOrEmpty(currentText)) return null;
            foreach (var category in _categories)
            {
                if (category.Name.Equals(currentText)) return category.TaskCategoryId;
            }
            return null;
        }

        /// <summary>
        /// Reverse lookup by label, for example "In Progress" yields
        /// TaskStatusType.InProgressTypeId. Empty text or an unknown label yields null.
        /// </summary>
        private Guid? GetCurrentStatusTypeId()
        {
            var text = _statusModel.CurrentValue;
            if (string.IsNullOrEmpty(text)) return null;
            foreach (var key in TaskStatusTypes.Keys)
            {
                if (TaskStatusTypes[key].Equals(text))
                {
                    return key;
                }
            }
            return null;
        }

        /// <summary>
        /// Reverse lookup by label, for example "Medium" yields TaskPriority.Medium. Empty or
        /// unmatched text yields null.
        /// </summary>
        private TaskPriority? GetCurrentPriority()
        {

            var text = _priorityModel.CurrentValue;
            if (string.IsNullOrEmpty(text)) return null;
            foreach (var key in TaskPriorities.Keys)
            {
                if (text.Equals(TaskPriorities[key]))
                {
                    return key;
                }
            }
            return null;
        }

        /// <summary>
        /// Shared by both user fields. It returns the id of the first user whose UserName equals
        /// the field's text exactly.
        /// </summary>
        private Guid? GetUserId(AbstractEntityViewModel<TaskField> fieldModel)
        {
            if (string.IsNullOrEmpty(fieldModel.CurrentValue)) return null;
            foreach (var user in _users)
            {
                if (user.UserName.Equals(fieldModel.CurrentValue)) return user.UserId;
            }
            return null;
        }

        // Events

        private void FieldModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsDirty changes trigger a recompute, and every other property notification is
            // ignored.
            if (IsDirtyProperty.PropertyName.Equals(e.PropertyName))
            {
                RefreshIsTaskDirty();
            }
        }

        private void ApplyButton_Clicked(object sender, EventArgs e)
        {
            // Each getter turns empty or unmatched text into null, which clears that filter. The
            // caller is notified only after all six values are written, and dismissal follows.
            _filterValues.AssetId = GetCurrentAsset()?.AssetId;
            _filterValues.CategoryId = GetCurrentCategoryId();
            _filterValues.StatusTypeId = GetCurrentStatusTypeId();
            _filterValues.AssignedToUserId = GetUserId(_assignedToModel);
            _filterValues.AssignedByUserId = GetUserId(_assignedByModel);
            _filterValues.Priority = GetCurrentPriority();
            _filtersChangedDelegate();
            Dismiss();
        }

        private void ClearButton_Clicked(object sender, EventArgs e)
        {
            // Only the inputs are reset here; _filterValues keeps its old values until Apply, so
            // Clear followed by Cancel leaves the caller's filters unchanged.
            _assetModel.CurrentValue = null;
            _categoryModel.CurrentValue = null;
            _statusModel.CurrentValue = null;
            _assignedToModel.CurrentValue = null;
            _assignedByModel.CurrentValue = null;
            _priorityModel.CurrentValue = null;
        }

        /// <summary>
        /// Set only inside this class hierarchy: reset on draw and recomputed from the field
        /// models.
        /// </summary>
        public bool IsDirty
        {
            get;
            protected set;
        }

        /// <summary>
        /// A null property shows as an empty input on prefill, and an empty input is written back
        /// as null on Apply.
        /// </summary>
        public class TaskFilters
        {
            public Guid? AssetId { get; set; }
            public Guid? CategoryId { get; set; }
            public Guid? StatusTypeId { get; set; }
            public Guid? AssignedToUserId { get; set; }
            public Guid? AssignedByUserId { get; set; }
            public TaskPriority? Priority { get; set; }
        }

        
        /// <summary>
        /// Inside this class, this nested type hides System.Delegate, so the callback fields and
        /// constructor parameters are parameterless void callbacks.
        /// </summary>
        public delegate void Delegate();
    }
}

/*
 * Shows a browsable list of the asset groups and assets directly under one parent, which is either
 * the top level, a group or an asset, and lets the user drill down by tapping a row. A private
 * parent-entity class, chosen in the constructor, decides which database queries fill the list and
 * how the path label is set. The value-needed switch adds a filter to those queries, and its state
 * is kept in a static flag shared by every page. Loading builds rows on a background task, hands
 * them to the main thread and signals a countdown event that the Select methods wait on before
 * searching the list. Saved-measurement and saved-form messages make the page reload the affected
 * row, and Dispose removes those subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Pages.Navigation;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dalrenix.Mobile.Xam.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssetSelectorPage : SafeInsetPage
    {
        /// <summary>
        /// Assigned as the StyleId of the filter switch in the constructor, so the switch always
        /// carries this fixed identifier.
        /// </summary>
        public const string FilterValueNeededSwitchStyleId = nameof(FilterValueNeededSwitch);

        /// <summary>
        /// Loaded once and shared by every list item. GroupIcon marks group rows, ParentAssetIcon
        /// marks assets with children, and ValueNeededIcon is the callout every row exposes.
        /// </summary>
        static ImageSource GroupIcon = ImageSource.FromFile("GroupIcon");
        static ImageSource ParentAssetIcon = ImageSource.FromFile("ParentAssetIcon");
        static ImageSource ValueNeededIcon = ImageSource.FromFile("ValueNeededIcon");

        readonly IAssetNavigator _assetNavigator;
        private readonly IAssetPage _assetPage;

        /// <summary>
        /// Replaced on each load by CancelLoadAssets, so only the newest load holds a token that
        /// has not been cancelled.
        /// </summary>
        private CancellationTokenSource _loadAssetsCancelSource;
        private readonly object _loadAssetsLock = new object();
        /// <summary>
        /// Created with a count of 1 and signalled by the first load that publishes its rows.
        /// AwaitAssetsLoaded blocks until then, and later signals throw and are ignored.
        /// </summary>
        private CountdownEvent _loadAssetsEvent;

        /// <summary>
        /// Holds the rows currently bound to the list view. Loads and Refresh replace it together
        /// with ItemsSource, which lets the index-based replacement in RefreshHasValueNeeded change
        /// the visible rows.
        /// </summary>
        private ObservableCollection<AbstractListItem> AssetSelectorListViewModel = new ObservableCollection<AbstractListItem>();

        readonly AbstractParentEntity _parentEntity;

        /// <summary>
        /// Static, so the switch state carries across every instance of this page. Each page copies
        /// it into its own switch when it is constructed and whenever it appears.
        /// </summary>
        public static volatile bool IsFilterValueNeededToggled = false;

        public AssetSelectorPage(IAssetNavigator assetNavigator, IAssetPage assetPage)
            : this(assetNavigator, assetPage, null, null)
        {

        }

        public AssetSelectorPage(IAssetNavigator assetNavigator, IAssetPage assetPage, MobileAssetGroup group)
            : this(assetNavigator, assetPage, group, null)
        {

        }

        public AssetSelectorPage(IAssetNavigator assetNavigator, IAssetPage assetPage, MobileAsset asset)
            : this(assetNavigator, assetPage, null, asset)
        {

        }

        /// <summary>
        /// Exactly one parent kind is chosen: an asset wins over a group, and with neither the page
        /// shows the top level.
        /// </summary>
        AssetSelectorPage(IAssetNavigator assetNavigator, IAssetPage assetPage, MobileAssetGroup group, MobileAsset asset)
        {
            _assetNavigator = assetNavigator;
            _assetPage = assetPage;

            if (asset != null)
                _parentEntity = new ParentAsset(asset, this);
            else if (group != null)
                _parentEntity = new ParentAssetGroup(group, this);
            else
                _parentEntity = new TopLevelParentEntity(this);

            // Only the top-level parent has a null name, so only that page falls back to this
            // title.
            Title = _parentEntity.Name ?? "Facilities";

            // The lines below touch the switch, labels and list view, so they must come after this
            // call; the parent entity is built before it because the title needs its name.
            InitializeComponent();

            PropertyChanged += AssetSelectorPage_PropertyChanged;

            // Set before the Toggled handler is attached below, so copying the stored state does
            // not start a second load.
            FilterValueNeededSwitch.IsToggled = IsFilterValueNeededToggled;
            FilterValueNeededSwitch.StyleId = FilterValueNeededSwitchStyleId;

            // Must exist before the first load starts, because that load signals it.
            _loadAssetsEvent = new CountdownEvent(1);

            LoadAssetsAsync().Forget();

            SetAssetPathText();

            AssetSelectorListView.ItemTapped += AssetSelectorListView_ItemTapped;
            FilterValueNeededSwitch.Toggled += FilterValueNeededSwitch_Toggled;

            // Two message names are routed to one method, whose sender overload only forwards to
            // the main thread. These registrations stay active until Dispose is called.
            MessagingCenter.Subscribe<MeasurementsPage, MobileAsset>(this, "MeasurementsSaved", RefreshHasValueNeeded);
            MessagingCenter.Subscribe<FormsPage, MobileAsset>(this, "FormsSaved", RefreshHasValueNeeded);
            MessagingCenter.Subscribe<MeasurementHistoryPage, MobileAsset>(this, "MeasurementsSaved", RefreshHasValueNeeded);
        }

        /// <summary>
        /// Keeps content clear of device insets. For example, insets with Left 44 and Bottom 34
        /// give the filter bar a margin of 44,5,0,34, while a Bottom of 0 still yields 5. The path
        /// label padding never goes below zero.
        /// </summary>
        private void AssetSelectorPage_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (SafeInsetsProperty.PropertyName.Equals(e.PropertyName))
            {
                AssetPathLabel.Padding = new Thickness(System.Math.Max(SafeInsets.Left, 0), 0, 0, 0);
                AssetSelectorListView.Margin = new Thickness(SafeInsets.Left, 0, 0, 0);
                FilterLayout.Margin = new Thickness(SafeInsets.Left, 5, 0, System.Math.Max(SafeInsets.Bottom, 5));
            }
        }

        /// <summary>
        /// Insets are read from the app's main page rather than from this page.
        /// </summary>
        public override Page SafeInsetSource
        {
            get { return App.CurrentApp.MainPage; }
        }

        public IParentEntity ParentEntity
        {
            get { return _parentEntity; }
        }

        /// <summary>
        /// Removes the three MessagingCenter registrations made in the constructor; until this
        /// runs, saved messages keep reaching this page.
        /// </summary>
        public void Dispose()
        {
            MessagingCenter.Unsubscribe<MeasurementsPage, MobileAsset>(this, "MeasurementsSaved");
            MessagingCenter.Unsubscribe<FormsPage, MobileAsset>(this, "FormsSaved");
            MessagingCenter.Unsubscribe<MeasurementHistoryPage, MobileAsset>(this, "MeasurementsSaved");
        }

        /// <summary>
        /// Synchronous counterpart of LoadAssetsAsync. It rereads the parent from the database,
        /// rebuilds every row on the calling thread and tries to keep the current selection.
        /// </summary>
        public void Refresh()
        {
            ObservableCollection<AbstractListItem> newItems = new ObservableCollection<AbstractListItem>();

            _parentEntity.Refresh();
            SetAssetPathText();

            // Selection is remembered by ID, because the rebuilt rows are new objects and the old
            // reference would match none of them.
            AbstractListItem selectedListItem = AssetSelectorListView.SelectedItem as AbstractListItem;
            Guid? previouslySelectedGroupId = (selectedListItem as GroupListItem)?.Group.AssetGroupId;
            Guid? previouslySelectedAssetId = (selectedListItem as AssetListItem)?.Asset.AssetId;

            AbstractListItem newSelectedListItem = null;

            // Groups are added before assets, the same order LoadAssetsAsync uses, so both paths
            // produce the same row layout.
            var groups = _parentEntity.GetChildGroups();
            if (groups != null)
            {
                foreach (MobileAssetGroup assetGroup in groups)
                {
                    AbstractListItem listItem = CreateListItem(assetGroup);
                    
                    newItems.Add(listItem);

                    if (previouslySelectedGroupId == assetGroup.AssetGroupId)
                        newSelectedListItem = listItem;
                }
            }

            var assets = _parentEntity.GetChildAssets();
            if (assets != null)
            {
                foreach (MobileAsset asset in assets)
                {
                    AbstractListItem listItem = CreateListItem(asset);

                    newItems.Add(listItem);

                    if (previouslySelectedAssetId == asset.AssetId)
                        newSelectedListItem = listItem;
                }
            }

            // The source is replaced even when the result is empty; visibility then switches
            // between the list and the empty label.
            AssetSelectorListViewModel = newItems;
            AssetSelectorListView.ItemsSource = newItems;
            AssetSelectorListView.SelectedItem = newSelectedListItem;

            if (newItems.Count == 0)
            {
                AssetSelectorListView.IsVisible = false;
                NoAssetsLabel.IsVisible = true;
            }
            else
            {
                AssetSelectorListView.IsVisible = true;
                NoAssetsLabel.IsVisible = false;
            }
        }

        /// <summary>
        /// Waits for the first load to finish, then scrolls to and selects the row of the given
        /// group. A group without an ID clears the selection, and an ID with no matching row leaves
        /// the selection unchanged.
        /// </summary>
        public async Task Select(AssetGroup group, bool animate)
        {
            await AwaitAssetsLoaded();

            var groupId = group.AssetGroupId;

            if (!groupId.HasValue)
            {
                DeselectAll();
                return;
            }

            foreach (AbstractListItem item in AssetSelectorListViewModel)
            {
                if (item is GroupListItem && ((GroupListItem)item).Group.AssetGroupId.Equals(groupId))
                {
                    AssetSelectorListView.ScrollTo(item, ScrollToPosition.MakeVisible, animate);
                    AssetSelectorListView.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Works like the group overload but for asset rows; a null asset or an asset without an ID
        /// clears the selection.
        /// </summary>
        public async Task Select(Asset asset, bool animate)
        {
            await AwaitAssetsLoaded();

            if (asset?.AssetId == null)
            {
                DeselectAll();
                return;
            }

            foreach (AbstractListItem item in AssetSelectorListViewModel)
            {
                if (item is AssetListItem && ((AssetListItem)item).Asset.AssetId.Equals(asset.AssetId))
                {
                    AssetSelectorListView.ScrollTo(item, ScrollToPosition.MakeVisible, animate);
                    AssetSelectorListView.SelectedItem = item;
                    return;
                }
            }
        }

        public void DeselectAll()
        {
            AssetSelectorListView.SelectedItem = null;
        }

        /// <summary>
        /// Resyncs the switch with the shared flag, which another page may have changed. If the
        /// value differs, Toggled fires and the list reloads with the new filter.
        /// </summary>
        protected override void OnAppearing()
        {
            FilterValueNeededSwitch.IsToggled = IsFilterValueNeededToggled;

            base.OnAppearing();
        }

        void RefreshHasValueNeeded(Page sender, MobileAsset asset)
        {
            // The update touches the list view, so it is posted to the main thread.
            Device.BeginInvokeOnMainThread(() => RefreshHasValueNeeded(asset));
        }

        /// <summary>
        /// Replaces the row affected by a saved asset with a freshly read copy, so that its
        /// value-needed state updates. A group row matches if it is an ancestor group of the asset,
        /// and an asset row matches if it is the asset itself or an ancestor asset. The loop stops
        /// at the first match, so at most one row is replaced per message. The asset must have an
        /// ID and a group with an ID, because both are read through Value.
        /// </summary>
        void RefreshHasValueNeeded(MobileAsset asset)
        {
            AbstractListItem selectedListItem = AssetSelectorListView.SelectedItem as AbstractListItem;
            List<Guid> ancestorAssetIds = null;

            var ancestorAssets = DatabaseService.Instance.GetAncestorAssets(asset.AssetId.Value);

            if (ancestorAssets != null)
                ancestorAssetIds = ancestorAssets.Select(ancestorAsset => ancestorAsset.AssetId.Value).ToList();

            List<Guid> ancestorGroupIds = null;

            var ancestorGroups = DatabaseService.Instance.GetAncestorGroups(asset.AssetGroup.AssetGroupId.Value);

            if (ancestorGroups != null)
                ancestorGroupIds = ancestorGroups.Select(ancestorGroup => ancestorGroup.AssetGroupId.Value).ToList();
          
            for (int i = 0; i < AssetSelectorListViewModel.Count; i++)
            {
                var oldItem = AssetSelectorListViewModel[i];

                if (oldItem is GroupListItem)
                {
                    var groupItem = (GroupListItem)oldItem;
                    MobileAssetGroup group = groupItem.Group;

                    if (ancestorGroupIds?.Contains(group.AssetGroupId.Value) == true)
                    {
                        var updatedGroup = DatabaseService.Instance.GetAssetGroup(group.AssetGroupId.Value);

                        var newItem = new GroupListItem(_assetNavigator, updatedGroup);

                        // Assigning by index to the bound collection updates that single row. The
                        // selection is then moved to the new object, because the old one is no
                        // longer in the list.
                        AssetSelectorListViewModel[i] = newItem;

                        if (selectedListItem == groupItem)
                            AssetSelectorListView.SelectedItem = newItem;

                        break;
                    }
                }
                else
                {
                    // Every row is either a group row or an asset row, so any row that is not a
                    // group row is cast to an asset row.
                    var assetItem = (AssetListItem)oldItem;
                    MobileAsset oldAsset = assetItem.Asset;

                    if (asset.AssetId.Equals(oldAsset.AssetId) || ancestorAssetIds?.Contains(oldAsset.AssetId.Value) == true)
                    {
                        var updatedAsset = DatabaseService.Instance.GetAsset(oldAsset.AssetId.Value);

                        var newItem = new AssetListItem(_assetNavigator, updatedAsset);

                        AssetSelectorListViewModel[i] = newItem;

                        if (selectedListItem == assetItem)
                            AssetSelectorListView.SelectedItem = newItem;

                        break;
                    }
                }
            }
        }

        void SetAssetPathText()
        {
            _parentEntity.UpdateAssetPathText();
        }

        /// <summary>
        /// Builds rows for the current parent on a thread-pool task and publishes them on the main
        /// thread. A load started later cancels this one, which then returns at its next check
        /// without publishing or signalling.
        /// </summary>
        async Task LoadAssetsAsync()
        {
            // Set on the caller's thread before the background work starts. It is cleared only
            // when a load publishes, so a cancelled load leaves it for the newer load to clear.
            BusyIndicator.IsBusy = true;

            await Task.Run(() =>
            {
                // Runs inside Task.Run. A fresh source is stored before the old one is cancelled,
                // so a load still running stops at its next check while this load reads the new
                // token. The lock keeps two loads from swapping the source at once.
                CancellationToken cancellationToken;
                lock (_loadAssetsLock)
                {
                    CancelLoadAssets();
                    cancellationToken = _loadAssetsCancelSource.Token;
                }

                // Rows are collected in a local collection and assigned to the page only on the
                // main thread, so a load that stops early never changes what is displayed.
                var newItems = new ObservableCollection<AbstractListItem>();

                List<MobileAssetGroup> groups = _parentEntity.GetChildGroups();

                if (groups != null)
                {
                    foreach (MobileAssetGroup group in groups)
                    {
                        // Checked for every row, so a superseded load stops between items.
                        if (cancellationToken.IsCancellationRequested)
                            return;

                        newItems.Add(CreateListItem(group));
                    }
                }

                if (cancellationToken.IsCancellationRequested)
                    return;

                var assets = _parentEntity.GetChildAssets();

                if (assets != null)
                {
                    foreach (var asset in assets)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return;

                        newItems.Add(CreateListItem(asset));
                    }
                }

                if (cancellationToken.IsCancellationRequested)
                    return;

                // Controls are updated on the main thread, so visibility, the source and the busy
                // indicator are all set inside this callback.
                Device.BeginInvokeOnMainThread(() =>
                {
                    // With no rows, only visibility changes, and the previous source stays
                    // assigned but hidden.
                    if (newItems.Count == 0)
                    {
                        AssetSelectorListView.IsVisible = false;
                        NoAssetsLabel.IsVisible = true;
                    }
                    else
                    {
                        AssetSelectorListView.IsVisible = true;
                        NoAssetsLabel.IsVisible = false;

                        AssetSelectorListViewModel = newItems;
                        AssetSelectorListView.ItemsSource = newItems;
                    }

                    BusyIndicator.IsBusy = false;

                    // The event starts at 1, so only the first signal counts. Later loads call
                    // Signal on an event that is already set, which throws
                    // InvalidOperationException, and that exception is ignored.
                    try
                    {
                        _loadAssetsEvent.Signal();
                    }
                    catch (System.InvalidOperationException) { }
                });
            });
        }

        /// <summary>
        /// Waits on a thread-pool thread because the signal is raised through
        /// BeginInvokeOnMainThread; blocking the main thread here would keep that signal from ever
        /// running. After the first load has signalled, this returns at once.
        /// </summary>
        async Task AwaitAssetsLoaded()
        {
            await Task.Run(() =>
            {
                _loadAssetsEvent.Wait();
            });
        }

        /// <summary>
        /// The new source is stored before the old one is cancelled and disposed. On the first call
        /// there is no old source, so nothing is cancelled. LoadAssetsAsync calls this under
        /// _loadAssetsLock.
        /// </summary>
        public void CancelLoadAssets()
        {
            var cts = _loadAssetsCancelSource;
            _loadAssetsCancelSource = new CancellationTokenSource();

            cts?.Cancel();
            cts?.Dispose();
        }

        AbstractListItem CreateListItem(MobileAsset asset)
        {
            return new AssetListItem(_assetNavigator, asset);
        }

        AbstractListItem CreateListItem(MobileAssetGroup group)
        {
            return new GroupListItem(_assetNavigator, group);
        }

        /// <summary>
        /// Disables the list while a tap is handled, so a second tap cannot start another
        /// navigation, and the finally block re-enables it even if navigation throws. For an asset
        /// row, the page first checks for unsaved changes. If that check returns false, the
        /// selection moves back to the asset shown by the asset page and no navigation happens.
        /// </summary>
        async void AssetSelectorListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            AssetSelectorListView.IsEnabled = false;
            BusyIndicator.IsBusy = true;

            try
            {
                if (e.Item is AssetListItem)
                {
                    var unsavedAssetChangesWarning = new UnsavedAssetChangesWarning(_assetPage);

                    if (!await unsavedAssetChangesWarning.ShowWarningIfDirty("select another asset"))
                    {
                        await Select(_assetPage.Asset, false);
                        return;
                    }
                }

                await (e.Item as AbstractListItem)?.NavigateTo();
            }
            finally
            {
                AssetSelectorListView.IsEnabled = true;
                BusyIndicator.IsBusy = false;
            }
        }

        /// <summary>
        /// Row model shown by the list view. Each subclass supplies the name, detail, icon and
        /// value-needed flag, and performs navigation to its own target.
        /// </summary>
        abstract class AbstractListItem
        {
            public abstract Task NavigateTo();
            /// <summary>
            /// Without detail text the name spans both rows (2); with detail it spans one.
            /// </summary>
            public int NameRowSpan => HasDetail ? 1 : 2;
            public abstract string Name { get; }
            public abstract string Detail { get; }
            public bool HasDetail => !string.IsNullOrEmpty(Detail);
            public virtual Thickness IconMargin => new Thickness(0, 8, 6, 8);
            public abstract ImageSource Icon { get; }
            public bool HasIcon => Icon != null;
            public abstract bool HasValueNeeded { get; }
            public ImageSource ValueNeededCallout => ValueNeededIcon;
        }

        class GroupListItem : AbstractListItem
        {
            public readonly MobileAssetGroup Group;
            readonly IAssetNavigator _assetNavigator;

            public GroupListItem(IAssetNavigator assetNavigator, MobileAssetGroup group)
            {
                _assetNavigator = assetNavigator;
                Group = group;
            }

            public override async Task NavigateTo()
            {
                await _assetNavigator.NavigateTo(Group);
            }

            public override string Name => Group.Name;

            public override string Detail => Group.Description;

            public override ImageSource Icon => GroupIcon;

            /// <summary>
            /// Reads the flag from the group object captured when the row was built;
            /// RefreshHasValueNeeded swaps in a new row to update it.
            /// </summary>
            public override bool HasValueNeeded => Group.HasValueNeeded;
        }

        class AssetListItem : AbstractListItem
        {
            public readonly MobileAsset Asset;
            readonly IAssetNavigator _assetNavigator;

            public AssetListItem(IAssetNavigator assetNavigator, MobileAsset asset)
            {
                _assetNavigator = assetNavigator;
                Asset = asset;
            }

            public override async Task NavigateTo()
            {
                // Asset rows pass true as the second argument to the navigator, while group rows
                // pass the group alone.
                await _assetNavigator.NavigateTo(Asset, true);
            }

            public override string Name => Asset.Name;

            /// <summary>
            /// Returns the type name alone, or the type name and description on two lines. For
            /// example, type Pump with description North wing gives "Pump\nNorth wing"; a blank
            /// description is left out.
            /// </summary>
            public override string Detail
            {
                get
                {
                    if (!string.IsNullOrWhiteSpace(Asset.Description))
                        return $"{Asset.AssetType.Name}\n{Asset.Description}";

                    return Asset.AssetType.Name;
                }
            }

            /// <summary>
            /// Only assets with children get an icon, so HasIcon is false for assets without
            /// children.
            /// </summary>
            public override ImageSource Icon => Asset.HasChildren ? ParentAssetIcon : null;

            /// <summary>
            /// One unit further left than the base margin of 0,8,6,8.
            /// </summary>
            public override Thickness IconMargin => new Thickness(-1, 8, 6, 8);

            public override bool HasValueNeeded => Asset.HasValueNeeded;
        }

        /// <summary>
        /// Returns true when the switch is on and null otherwise, never false. This value is passed
        /// to every child query.
        /// </summary>
        private bool? IsFilterValueNeeded()
        {
            return FilterValueNeededSwitch.IsToggled ? true : (bool?)null;
        }

        /// <summary>
        /// Stores the state in the shared flag, then reloads; the new load cancels any load still
        /// running.
        /// </summary>
        private void FilterValueNeededSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            IsFilterValueNeededToggled = FilterValueNeededSwitch.IsToggled;

            LoadAssetsAsync().Forget();
        }

        /// <summary>
        /// Read-only view of the parent for code outside the page. At most one of IsGroup and
        /// IsAsset is true, and both are false at the top level.
        /// </summary>
        public interface IParentEntity
        {
            bool IsGroup { get; }
            bool IsAsset { get; }
            Guid? AssetGroupId { get; }
            Guid? AssetId { get; }
            string Name { get; }
        }

        /// <summary>
        /// Per-parent strategy: each subclass decides which child queries run, how the path label
        /// is filled and whether Refresh rereads the parent from the database.
        /// </summary>
        private abstract class AbstractParentEntity : IParentEntity
        {
            protected readonly AssetSelectorPage _assetSelectorPage;

            public abstract bool IsGroup { get; }
            public abstract bool IsAsset { get; }
            public abstract Guid? AssetGroupId { get; }
            public abstract Guid? AssetId { get; }
            public abstract string Name { get; }

            public abstract void UpdateAssetPathText();
            public abstract List<MobileAssetGroup> GetChildGroups();
            public abstract List<MobileAsset> GetChildAssets();

            public AbstractParentEntity(AssetSelectorPage assetSelectorPage)
            {
                _assetSelectorPage = assetSelectorPage;
            }

            public virtual void Refresh() { }

            /// <summary>
            /// Both helpers pass the page's current filter, so child lists follow the switch as it
            /// stands at the moment of the query.
            /// </summary>
            protected List<MobileAssetGroup> GetChildGroups(Guid? parentGroupId)
            {
                return DatabaseService.Instance.GetAssetGroups(parentGroupId, _assetSelectorPage.IsFilterValueNeeded());
            }

            protected List<MobileAsset> GetChildAssets(Guid? parentGroupId, Guid? parentAssetId)
            {
                return DatabaseService.Instance.GetAssets(parentGroupId, parentAssetId, _assetSelectorPage.IsFilterValueNeeded());
            }
        }

        /// <summary>
        /// Top level: groups are queried with Guid.Empty as the parent, no assets are listed, and
        /// the path label is given no group.
        /// </summary>
        private class TopLevelParentEntity : AbstractParentEntity
        {
            public TopLevelParentEntity(AssetSelectorPage assetSelectorPage) : base(assetSelectorPage) { }

            public override bool IsGroup => false;
            public override bool IsAsset => false;
            public override Guid? AssetGroupId => null;
            public override Guid? AssetId => null;
            public override string Name => null;

            public override void UpdateAssetPathText()
            {
                _assetSelectorPage.AssetPathLabel.SetPath((AssetGroup)null);
            }

            public override List<MobileAssetGroup> GetChildGroups()
            {
                return GetChildGroups(Guid.Empty);
            }

            public override List<MobileAsset> GetChildAssets()
            {
                return null;
            }
        }

        private class ParentAssetGroup : AbstractParentEntity
        {
            MobileAssetGroup _assetGroup;

            public ParentAssetGroup(MobileAssetGroup assetGroup, AssetSelectorPage assetSelectorPage) : base(assetSelectorPage)
            {
                this._assetGroup = assetGroup;
            }

            public override bool IsGroup => true;
            public override bool IsAsset => false;
            public override Guid? AssetGroupId => _assetGroup.AssetGroupId;
            public override Guid? AssetId => null;
            public override string Name => _assetGroup.Name;

            public override void UpdateAssetPathText()
            {
                _assetSelectorPage.AssetPathLabel.SetPath(_assetGroup);
                _assetSelectorPage.AssetPathLabel.ScrollToEnd();
            }

            /// <summary>
            /// Rereads the group from the database so its name and path reflect saved changes; the
            /// group must have an ID.
            /// </summary>
            public override void Refresh()
            {
                _assetGroup = DatabaseService.Instance.GetAssetGroup(_assetGroup.AssetGroupId.Value);
            }

            public override List<MobileAssetGroup> GetChildGroups()
            {
                // Child groups and child assets are both queried by this group's ID.
                return GetChildGroups(AssetGroupId);
            }

            public override List<MobileAsset> GetChildAssets()
            {
                return GetChildAssets(AssetGroupId, null);
            }
        }

        /// <summary>
        /// Lists only the child assets of this asset; groups are never shown under an asset.
        /// </summary>
        private class ParentAsset : AbstractParentEntity
        {
            MobileAsset _asset;

            public ParentAsset(MobileAsset asset, AssetSelectorPage assetSelectorPage) : base(assetSelectorPage)
            {
                this._asset = asset;
            }

            public override bool IsGroup => false;
            public override bool IsAsset => true;
            /// <summary>
            /// Null when the asset has no group.
            /// </summary>
            public override Guid? AssetGroupId => _asset.AssetGroup?.AssetGroupId;
            public override Guid? AssetId => _asset.AssetId;
            public override string Name => _asset.Name;

            public override void UpdateAssetPathText()
            {
                _assetSelectorPage.AssetPathLabel.SetPath(_asset, true);
                _assetSelectorPage.AssetPathLabel.ScrollToEnd();
            }

            public override void Refresh()
            {
                // Rereads the asset by ID so its name and path reflect saved changes.
                _asset = DatabaseService.Instance.GetAsset(_asset.AssetId.Value);
            }

            public override List<MobileAssetGroup> GetChildGroups()
            {
                return null;
            }

            public override List<MobileAsset> GetChildAssets()
            {
                return GetChildAssets(null, AssetId);
            }
        }
    }
}

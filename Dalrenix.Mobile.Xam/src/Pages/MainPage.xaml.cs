/*
 * Hosts the app's main screen as a master-detail page. The master side is a navigation stack of
 * AssetSelectorPage instances for walking the asset hierarchy, and the detail side shows the
 * single shared AssetPage. Toolbar commands open search, scan, tasks, sync and settings pages as
 * modals, and all but sign-out are enabled only while the modal stack is empty. After a sync is
 * dismissed, Refresh reconciles the master stack with the database, drops selectors whose entity
 * is gone and rebuilds the stack when it no longer matches the entity's ancestry. The constructor
 * wires everything up and then broadcasts MainPageLoadedMessage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Utilities.Xam;
using Dalrenix.Mobile.Xam.Pages.Navigation;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;

namespace Dalrenix.Mobile.Xam.Pages {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : MasterDetailPage, IAssetMenu {
        /// <summary>
        /// Sent as the constructor's last step, so subscribers hear it only after pages, toolbar
        /// items and subscriptions exist.
        /// </summary>
        public const string MainPageLoadedMessage = "MainPageLoaded";

		private readonly NavigationPage _masterNavPage;
		private readonly AssetPage _assetPage;
		private readonly SearchPage _searchPage;
		private readonly TasksPage _tasksPage;
		private readonly IAssetNavigator _childAssetNavigator;
		private readonly IAssetNavigator _unrelatedAssetNavigator;
        /// <summary>
        /// Kept so RefreshTaskCount can rewrite this item's caption.
        /// </summary>
        private ToolbarItem _tasksMenuItem;

		/* Commands */
		private Command _searchCommand { get; }
		private Command _scanCommand { get; }
        private Command _tasksCommand { get; }
        private Command _syncCommand { get; }
        private Command _settingsCommand { get; }

		/// <summary>
		/// Order matters here: the commands must exist before CreateToolbarItems binds them, and
		/// _tasksMenuItem must exist before RefreshTaskCount writes to it.
		/// </summary>
		public MainPage() {
			Detail = new DetailNavigationPage(_assetPage = new AssetPage());

            _searchCommand = new Command(ExecuteSearchCommand, CanPushModal);
            _scanCommand = new Command(ExecuteScanCommand, CanPushModal);
            _tasksCommand = new Command(ExecuteTasksCommand, CanPushModal);
            _syncCommand = new Command(ExecuteSyncCommand, CanPushModal);
            _settingsCommand = new Command(ExecuteSettingsCommand, CanPushModal);
			CreateToolbarItems();

			// Left page
			_masterNavPage = new MasterNavigationPage() { Title = "Facilities" };
            Master = _masterNavPage;	
			// Each page popped from the master stack is disposed, including pages removed by the
			// close helpers used in Refresh.
			_masterNavPage.Popped += (sender, e) => (e.Page as AssetSelectorPage).Dispose();
            _childAssetNavigator = new ChildAssetNavigator(this);
            _unrelatedAssetNavigator = new UnrelatedAssetNavigator(this);

			// The first selector gets no group or asset, so its ParentEntity is neither, which is
			// what IsRootPage tests for.
			_masterNavPage.PushAsync(new AssetSelectorPage(_childAssetNavigator, _assetPage));

		    _searchPage = new SearchPage(_unrelatedAssetNavigator, _assetPage);

		    _tasksPage = new TasksPage();

			InitializeComponent();

			PropertyChanged += HandlePropertyChanged;
            // TasksPage publishes "TasksSaved" after saving, and the toolbar count is recomputed
            // from the database.
            MessagingCenter.Subscribe<TasksPage>(this, "TasksSaved", HandleTasksSaved);

		    // Reads UserService.Instance.UserId.Value, so a user id must already be set when
		    // MainPage is constructed.
		    RefreshTaskCount();

			ShowAssetMenu();

            MessagingCenter.Send(this, MainPageLoadedMessage);
        }

        private void CreateToolbarItems()
        {
            Detail.ToolbarItems.Add(new ToolbarItem()
            {
                Text = "Search",
                Order = ToolbarItemOrder.Secondary,
                Command = _searchCommand
            });
            Detail.ToolbarItems.Add(new ToolbarItem()
            {
                Text = "Scan",
                Order = ToolbarItemOrder.Secondary,
                Command = _scanCommand
            });
            Detail.ToolbarItems.Add(_tasksMenuItem = new ToolbarItem()
            {
                Text = "Tasks",
                Order = ToolbarItemOrder.Secondary,
                Command = _tasksCommand
            });
            Detail.ToolbarItems.Add(new ToolbarItem() {
				Text = "Sync",
				Order = ToolbarItemOrder.Secondary,
				Command = _syncCommand
			});
            Detail.ToolbarItems.Add(new ToolbarItem()
            {
                Text = "Settings",
                Order = ToolbarItemOrder.Secondary,
                Command = _settingsCommand
            });
            // Sign-out is always executable, even while a modal is open.
            Detail.ToolbarItems.Add(new ToolbarItem()
            {
                Text = "Sign Out",
                Order = ToolbarItemOrder.Secondary,
                Command = new Command(ExecuteLogoutCommand, () => { return true; })
            });
        }

		public void ShowAssetMenu()
		{
			IsPresented = true; // Show master page.
		}

		public void HideAssetMenu()
		{
			IsPresented = false;  // Hide master page.
		}

        /// <summary>
        /// Returns null when the master stack is empty, or when its top page is not an
        /// AssetSelectorPage.
        /// </summary>
        public AssetSelectorPage CurrentAssetSelector
        {
            get 
            {
                IReadOnlyList<Page> myNavStack = _masterNavPage.Navigation.NavigationStack;

                if (myNavStack.Count == 0) {
                    return null;
                } else {
                    return myNavStack[myNavStack.Count - 1] as AssetSelectorPage;
                }
            }
        }

        /// <summary>
        /// Casts every page, so any non-selector page on the master stack throws
        /// InvalidCastException here.
        /// </summary>
        public List<AssetSelectorPage> CurrentAssetSelectors
        {
            get
            {
                var lstOut = new List<AssetSelectorPage>();
                foreach (var myPage in _masterNavPage.Navigation.NavigationStack)
                {
                    lstOut.Add((AssetSelectorPage)myPage);
                }
                return lstOut;
            }
        }

        public async Task<AssetSelectorPage> OpenAssetSelector(MobileAssetGroup assetGroup) {
			AssetSelectorPage nextPage = new AssetSelectorPage(_childAssetNavigator, _assetPage, assetGroup);

			await _masterNavPage.Navigation.PushAsync(nextPage);

			return nextPage;
		}

        /// <summary>
        /// Returns null without pushing anything when the asset has no children, so callers must
        /// handle a null page.
        /// </summary>
        public async Task<AssetSelectorPage> OpenAssetSelector(MobileAsset asset) {
            if(asset.HasChildren == false) {
                return null;
            }
			AssetSelectorPage nextPage = new AssetSelectorPage(_childAssetNavigator, _assetPage, asset);

			await _masterNavPage.Navigation.PushAsync(nextPage);

			return nextPage;
		}

        public async Task<AssetSelectorPage> CloseCurrentAssetSelector()
        {
            // Pops without animation and yields null if the popped page is not a selector.
            return await _masterNavPage.Navigation.PopAsync(false) as AssetSelectorPage;
        }

        public void OpenAsset(MobileAsset asset) {
            _assetPage.Asset = asset;
            // Stores only the id, or null for a null asset, so NavigateToLastAssetViewed can
            // reopen it from the database later.
            SettingsService.LastAssetViewed = asset?.AssetId;
        }

        public async Task OpenTask(MobileTask task) {
            _tasksPage.OpenTask(task);
            await OpenTasksModal();
        }

        public async Task Sync() {
            var prompt = new Pages.Navigation.UnsavedAssetChangesWarning(_assetPage);
            // SyncPage is pushed only when ShowWarningIfDirty returns true, which covers both a
            // clean AssetPage and a confirmed discard.
            if (await prompt.ShowWarningIfDirty("sync"))
                await _masterNavPage.Navigation.PushModalAsync(new SyncPage(dismissDelegate: new SyncPage.SyncDismissDelegate(() => {
                    // The dismiss callback is marshalled to the main thread, pops only if a modal
                    // is still open, and then reconciles the UI with the synced data.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () => {
                        if(Navigation.ModalStack.Count > 0)
                        {
                            await Navigation.PopModalAsync();
                            await Refresh();
                        }                         
                    });
                }), canResetSync: true));
        }

        public AssetPage AssetPage
        {
            get { return _assetPage; }
        }

		/// <summary>
		/// On the first appearance no asset is shown yet, so the last viewed asset is restored;
		/// later appearances leave the current asset alone.
		/// </summary>
		protected override async void OnAppearing() {

			base.OnAppearing();

			// When app is first launched, navigate to last asset screen.
			if (_assetPage.Asset == null) {
				await NavigateToLastAssetViewed();
			}
		}

		private async Task NavigateToLastAssetViewed() {

            var assetId = SettingsService.LastAssetViewed;
            if (assetId == null) return;

            var lastAsset = DatabaseService.Instance.GetAsset(assetId.Value);
            // A stored id that no longer matches a database asset is cleared, so the lookup is not
            // repeated on every launch.
            if (lastAsset == null) {
                SettingsService.LastAssetViewed = null;
            } else {
                await _unrelatedAssetNavigator.NavigateTo(lastAsset);
            }
        }

		/// <summary>
		/// Assumes the master stack is non-empty and holds only AssetSelectorPage instances,
		/// because of the casts and the top-of-stack index.
		/// </summary>
		internal async Task Refresh() {

            /* Force app to re-climb/re-render the asset hierarchy navigation. */

            INavigation nav = _masterNavPage.Navigation;
			IReadOnlyList<Page> navStack = nav.NavigationStack;
			AssetSelectorPage topNavPage = (AssetSelectorPage)navStack[navStack.Count - 1];
			AssetSelectorPage.IParentEntity entity = topNavPage.ParentEntity;

			/* 
			 * Step 1:
			 * Remove explicitly any asset selector pages that have become deactivated.
			 */ 
			while (!IsRootPage(topNavPage)) {
				// The walk stops at the first selector whose entity still exists, so only stale
				// pages above it are removed.
				if (IsExistingParentEntity(entity)) {
					break;
				}
				await _unrelatedAssetNavigator.CloseCurrentAssetSelectorPage();
				topNavPage = (AssetSelectorPage) navStack[navStack.Count - 1];
                entity = topNavPage.ParentEntity;
            }

			/*
			 * Step 2:
			 * Get ancestor group and asset entities.
			 */

			List<MobileAssetGroup> groupHierarchy = null;
			List<MobileAsset> assetHierarchy = null;

			// For the root selector both lists stay null, and IsNavStackRefreshNeeded then expects
			// a stack of exactly one page.
			if (entity.IsGroup) {
				groupHierarchy = DatabaseService.Instance.GetAncestorGroups(entity.AssetGroupId.Value);
			}
            else if (entity.IsAsset) {
				// includeAsset: true makes the entity's own asset the last entry, matching the top
				// selector in IsNavStackRefreshNeeded.
				assetHierarchy = DatabaseService.Instance.GetAncestorAssets(entity.AssetId.Value, includeAsset: true);
				MobileAsset asset = DatabaseService.Instance.GetAsset(entity.AssetId.Value);
				if(asset.AssetGroup != null)
				{
					groupHierarchy = DatabaseService.Instance.GetAncestorGroups(asset.AssetGroup.AssetGroupId.Value);
				}
			}

			/*
			 * Step 3:
			 * Determine if asset navigation stack diverges from parent hierarchies. If it does, reconstruct navigation
			 * stack from root (rather than try to patch the current stack). If it doesn't diverge, we can merely refresh
			 * every asset selector page.
			 */ 
			if (IsNavStackRefreshNeeded(groupHierarchy, assetHierarchy))
			{
				MobileAsset parentAsset = null;
				MobileAssetGroup parentGroup = null;

                int assetHierarchyCount = assetHierarchy == null ? 0 : assetHierarchy.Count;
                int groupHierarchyCount = groupHierarchy == null ? 0 : groupHierarchy.Count;


                // Picks the page to rebuild up to. With assets [A1, A2], the parent is A1
                // (second-to-last). With assets [A2] and groups [G1, G2], it is G2. With no assets
                // and groups [G1, G2, G3], it is G2.
                if (assetHierarchyCount > 1) {
					parentAsset = assetHierarchy[assetHierarchy.Count - 2];
				}
                else if (assetHierarchyCount == 1 && groupHierarchyCount > 0) {
					parentGroup = groupHierarchy[groupHierarchy.Count - 1];
				}
                else if (groupHierarchyCount > 1) {
					parentGroup = groupHierarchy[groupHierarchy.Count - 2];
				}

				// clear existing navigation stack and rebuild from root group/asset.
				await _childAssetNavigator.CloseAllAssetSelectorPages();
				if (parentAsset != null) {
					await _childAssetNavigator.NavigateTo(parentAsset, openAsset: false);
				}
				else if (parentGroup != null) {
					await _childAssetNavigator.NavigateTo(parentGroup);
				}

				// The same top selector instance is pushed back on top of the rebuilt ancestry,
				// unanimated, and then redrawn.
				await nav.PushAsync(topNavPage, animated: false);
				topNavPage.Refresh();	// force top page to be re-drawn
			}
			else {
				// current navigation stack can safely be refreshed.
				RefreshAllNavPages();
			}

			// Refresh active asset in asset details page.
            RefreshAssetPage();

			// Refresh current tasks selection.
			RefreshTasksPage();
			RefreshTaskCount();
		}

		private void RefreshAssetPage() {
			var asset = _assetPage.Asset;
            // Reloads by id, so the detail page shows the database copy after sync; a null asset
            // stays null.
            _assetPage.Asset = asset == null ? null : DatabaseService.Instance.GetAsset(asset.AssetId.Value);
		}

		private void RefreshTasksPage() {
			_tasksPage.Refresh();
		}

		private void RefreshAllNavPages() {
			/* Navigation stack should refresh bottom-up (i.e. AssetSelectorPage with an Asset, followed by pages for
			 * group children assets, followed by page for parent group (or unrelated) asset. */ 
			IReadOnlyList<Page> navStack = _masterNavPage.Navigation.NavigationStack;
			// Runs from the top of the stack down to the root selector at index 0.
			for (int i = navStack.Count - 1; i >= 0; i--) {
				((AssetSelectorPage) navStack[i]).Refresh();
			}
		}

		private void RefreshTaskCount() {
			// With 3 assigned tasks, the caption becomes "Tasks (3)".
			_tasksMenuItem.Text = $"Tasks ({DatabaseService.Instance.GetAssignedTaskCount(UserService.Instance.UserId.Value)})";
		}

		/// <summary>
		/// Returns true when the stack size or any page's entity disagrees with the hierarchies.
		/// Example: stack [root, G1, G2, A1] with groups [G1, G2] and assets [A1] gives 2 + 1 + 1 =
		/// 4 pages. Index 3 is matched to A1, index 2 to G2 and index 1 to G1, and the root at
		/// index 0 is never compared, so the result is false.
		/// </summary>
		private bool IsNavStackRefreshNeeded(List<MobileAssetGroup> groupHierarchy, List<MobileAsset> assetHierarchy) {
			IReadOnlyList<Page> navStack = _masterNavPage.Navigation.NavigationStack;

			int groupHierarchyCount = groupHierarchy == null ? 0 : groupHierarchy.Count;
			int assetHierarchyCount = assetHierarchy == null ? 0 : assetHierarchy.Count;

			// Are expected number of nav entries found in hierarchy? (root nav page isn't included in count)
			if (groupHierarchyCount + assetHierarchyCount + 1 != navStack.Count) {
				return true;
			}

			int ixNavStack = navStack.Count - 1;

			/* Determine if any asset navigation pages diverge from parent hierarchy. */
			if (assetHierarchy != null) {
				// Asset pages sit above group pages, so assets are matched first from the top, and
				// ixNavStack keeps counting down into the group loop.
				for (int ixAssetHierarchy = assetHierarchy.Count - 1; ixAssetHierarchy >= 0; ixAssetHierarchy--, ixNavStack--) {

                    var parentEntity = ((AssetSelectorPage)navStack[ixNavStack]).ParentEntity;
                    if (parentEntity.IsAsset && (assetHierarchy[ixAssetHierarchy].AssetId.Equals(parentEntity.AssetId))) continue;
                    return true;
				}
			}

			/* Determine if any group navigation pages diverge from parent hierarchy. */
			if (groupHierarchy != null) {
				for (int ixGroupHierarchy = groupHierarchy.Count - 1; ixGroupHierarchy >= 0; ixGroupHierarchy--, ixNavStack--) {
                    var parentEntity = ((AssetSelectorPage)navStack[ixNavStack]).ParentEntity;
                    if (parentEntity.IsGroup && groupHierarchy[ixGroupHierarchy].AssetGroupId.Equals(parentEntity.AssetGroupId)) continue;
                    return true;
				}
			}

			return false;

        }

		private bool IsRootPage(AssetSelectorPage page) {
			return !page.ParentEntity.IsAsset && !page.ParentEntity.IsGroup;
		}

		/// <summary>
		/// An asset page stays valid only if the asset still exists and still has children. A group
		/// page needs only the group to exist, and the root is always valid.
		/// </summary>
		private bool IsExistingParentEntity(AssetSelectorPage.IParentEntity entity) {
			if (entity.IsAsset) {
				return DatabaseService.Instance.GetAsset(entity.AssetId.Value)?.HasChildren == true;
			}
			if (entity.IsGroup) {
				return DatabaseService.Instance.GetAssetGroup(entity.AssetGroupId.Value) != null;
			}
			return true;
		}

		/// <summary>
		/// Shared CanExecute for the modal commands, so a second modal cannot be stacked over an
		/// open one.
		/// </summary>
		private bool CanPushModal() {
			return Navigation.ModalStack.Count == 0;
		}

        private async Task OpenTasksModal() {
            await _masterNavPage.Navigation.PushModalAsync(new ModalNavigationPage(_tasksPage));
        }

        #region UI event handlers
        
        private void HandlePropertyChanged(Object sender, PropertyChangedEventArgs e) {
			// Only search and sync are re-queried when CurrentPage changes; the other commands
			// keep their last evaluated state.
			if (e.PropertyName.Equals(NavigationPage.CurrentPageProperty.PropertyName)) {
				_searchCommand.ChangeCanExecute();
                _syncCommand.ChangeCanExecute();
            }
		}

        private void HandleTasksSaved(TasksPage sender) {
            RefreshTaskCount();
        }

        private async void ExecuteSearchCommand() {
            await _masterNavPage.Navigation.PushModalAsync(_searchPage);
        }

        private async void ExecuteTasksCommand() {
            await OpenTasksModal();
        }

        private async void ExecuteScanCommand() {
            // Scanning is abandoned when camera permission is not granted.
            if (!await ScannerPage.VerifyPermissions()) return;
       
            ScannerPage scanPage = new ScannerPage(barcode => {
                // A null barcode, which the scanner callback can pass, closes out with no
                // navigation.
                if (barcode == null) return;

                // The lookup runs in the scanner callback, and only the UI work below is moved to
                // the main thread.
                List<MobileAsset> assetMatches = DatabaseService.Instance.GetAsset(barcode);

                Device.BeginInvokeOnMainThread(async () => { 
                    if (assetMatches.Count < 1) {
                        await DisplayAlert("No Facilities Found", $"No facilities were found with a matching barcode ({barcode.Code}).", "OK");
                        return;
                    }

                    // if there is an asset details form currently open, confirm with user before navigating away.
                    UnsavedAssetChangesWarning warning = new UnsavedAssetChangesWarning(_assetPage);
                    // Aborts when the user declines to discard unsaved edits on the asset page.
                    if (!await warning.ShowWarningIfDirty("select another facility")) return;

                    // Determine which of the matches should be navigated to.
                    MobileAsset match = null;
                    if (assetMatches.Count == 1) {
                        match = assetMatches[0];
                    } else {
                        // Among several matches, the first asset whose stored barcode format
                        // equals the scanned format wins.
                        foreach (MobileAsset asset in assetMatches) {
                            if (asset.Barcode?.Format?.Equals(barcode.Format) == true) {
                                match = asset;
                                break;
                            }
                        }
                        if (match == null) {
                            string[] assetNames = assetMatches.Select(asset => $"{asset.AssetType.Name}: {asset.Name}").ToArray();
                            // When no format matches, the user picks from labels such as "Pump:
                            // P-101"; Cancel or a dismissed sheet returns null or empty and stops.
                            string selectedMatch = await DisplayActionSheet("Multiple potential matches found:", "Cancel", null, assetNames);
                            if (String.IsNullOrEmpty(selectedMatch)) return;

                            // The index is found by label text, so duplicate labels always resolve
                            // to the first matching asset.
                            int selectedMatchIndex = assetNames.ToList().IndexOf(selectedMatch);
                            if (selectedMatchIndex < 0) return;

                            match = assetMatches[selectedMatchIndex];
                        }
                    }

                    // Opens the master pane so the selector stack built for the scanned asset is
                    // visible.
                    ShowAssetMenu();
                    await _unrelatedAssetNavigator.NavigateTo(match);
				});
            }, "Aim your device's camera at a barcode. Scanning will happen automatically.");

			await _masterNavPage.Navigation.PushModalAsync(scanPage); 
        }

        private async void ExecuteSyncCommand() {
            await Sync();
        }

        private async void ExecuteSettingsCommand() {
            await _masterNavPage.Navigation.PushModalAsync(new SettingsPage());
        }

        private async void ExecuteLogoutCommand() {

			// BusyPage replaces the whole UI while sign-out tears down services.
			Application.Current.MainPage = new BusyPage();

			// Sync is disposed before the password is forgotten and the database connections are
			// closed, and each step is awaited in turn.
			await SyncService.Instance.Dispose();

			await UserService.Instance.ForgetPassword();

            DatabaseService.Instance.CloseAllConnections();

			// The login page is created with shouldAutoSync: true, so the next sign-in starts a
			// sync.
			Application.Current.MainPage = new LoginPage(shouldAutoSync: true);
        }

        #endregion
    }
}

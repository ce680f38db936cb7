/*
 * Runs either a name search or a location search against the local database and lists the results,
 * then navigates to whichever result the user picks. Text changes, the location switch and the
 * refresh button all go through RefreshResults. RefreshResults cancels the running search and
 * starts one of the two searches on a worker thread. Each search builds list items and posts them
 * back through CompleteSearchOnUiThread. The shared _cancelTokenSrc is swapped atomically, so only
 * the newest search can publish its results. Selecting a result may first show an unsaved-changes
 * warning, then dismisses this modal page and hands the item to the asset navigator.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Pages.Navigation;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.Utilities;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Location=Xamarin.Essentials.Location;

namespace Dalrenix.Mobile.Xam.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchPage : SafeInsetPage
    {
        /// <summary>
        /// Shared by every result item: GroupIcon is the icon for group rows, and ValueNeededIcon
        /// is exposed to all rows through ValueNeededCallout.
        /// </summary>
        private static ImageSource GroupIcon = ImageSource.FromFile("GroupIcon");
        private static ImageSource ValueNeededIcon = ImageSource.FromFile("ValueNeededIcon");

        /// <summary>
        /// Multipliers applied to a distance in meters, for example 1609.34 m times 0.000621371
        /// gives about 1.00 mi.
        /// </summary>
        private const double MetersToFeetRatio = 3.28084;
        private const double MetersToYardsRatio = 1.09361;
        private const double MetersToMilesRatio = 0.000621371;
        private const double MetersToKilometersRatio = 1 / 1000.0;
        private const double MetersToFurlongsRatio = 0.00497096954;

        /// <summary>
        /// Set true by a location search and false by a name search, and only once that search has
        /// data. Dismiss copies it back into the switch. It is volatile because worker threads
        /// write it and the UI thread reads it.
        /// </summary>
        private volatile bool _isShowingLocationResults;

        private readonly IAssetNavigator _assetNavigator;
        private readonly IAssetPage _assetPage;

        /// <summary>
        /// Source for the search that currently owns the results list, or null after CancelSearch.
        /// Only CreateCancellationTokenSource and CancelSearch replace it, and both do so
        /// atomically.
        /// </summary>
        private volatile CancellationTokenSource _cancelTokenSrc;

        /// <summary>
        /// Converts meters to the unit chosen in settings and formats it. With Feet, 100 m becomes
        /// 328.084 and then "328 ft". Any unit not matched below falls through to plain meters with
        /// one decimal.
        /// </summary>
        private static string GetDistanceString(double metersValue)
        {
            var distanceUnit = SettingsService.DistanceDisplayUnit;
            if (distanceUnit == DistanceDisplayUnit.Feet)
            {
                return (metersValue * MetersToFeetRatio).ToString("0 ft");
            }

            if (distanceUnit == DistanceDisplayUnit.Yards)
            {
                return (metersValue * MetersToYardsRatio).ToString("0.0 yds");
            }

            if (distanceUnit == DistanceDisplayUnit.Miles)
            {
                return (metersValue * MetersToMilesRatio).ToString("0.00 mi");
            }

            if (distanceUnit == DistanceDisplayUnit.Kilometers)
            {
                return (metersValue * MetersToKilometersRatio).ToString("0.00 km");
            }

            if (distanceUnit == DistanceDisplayUnit.Furlongs)
            {
                return (metersValue * MetersToFurlongsRatio).ToString("0.00 fur");
            }

            return $"{metersValue:0.0} m";
        }

        /// <summary>
        /// Handlers are attached only after InitializeComponent, because that call creates the
        /// named controls they refer to.
        /// </summary>
        public SearchPage(IAssetNavigator assetNavigator, IAssetPage assetPage)
        {
            _assetNavigator = assetNavigator;
            _assetPage = assetPage;

            InitializeComponent();

            PropertyChanged += SearchPage_PropertyChanged;

            SearchBar.TextChanged += SearchBar_TextChanged;
            ResultsListView.ItemSelected += ResultsListView_ItemSelected;
            LocationSwitch.Toggled += LocationSwitch_Toggled;
            RefreshButton.Clicked += Refresh_OnClicked;
            CancelButton.Clicked += Cancel_OnClicked;

            SearchBar.Focus();
        }

        /// <summary>
        /// When SafeInsets changes, the top and bottom insets become page padding. The left and
        /// right insets become margins on the individual rows, so the icon keeps its 5-unit gap on
        /// top of the left inset.
        /// </summary>
        private void SearchPage_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (SafeInsetsProperty.PropertyName.Equals(e.PropertyName))
            {
                var page = new Thickness(0, SafeInsets.Top, 0, SafeInsets.Bottom);
                var side = new Thickness(SafeInsets.Left, 0, SafeInsets.Right, 0);

                Padding = page;
                AppIcon.Margin = new Thickness(SafeInsets.Left + 5, 5, 5, 5);
                SearchBar.Margin = new Thickness(0, 0, SafeInsets.Right, 0);
                LocationSwitchStackLayout.Margin = new Thickness(0, 0, SafeInsets.Right, 0);
                ResultsListView.Margin = side;
                BottomButtonLayout.Margin = side;
            }
        }

        /// <summary>
        /// Cancels any running search and turns the busy indicator off. It then sets the switch to
        /// match the kind of results last shown and pops the modal page only if one is on the
        /// stack.
        /// </summary>
        private async Task Dismiss()
        {
            CancelSearch();
            
            LocationSwitch.IsToggled = _isShowingLocationResults;

            if (Navigation.ModalStack.Count > 0)
            {
                await Navigation.PopModalAsync();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Clearing the selection means that coming back to the page and tapping the same row
            // raises ItemSelected again, because that event fires only when the selection changes.
            ResultsListView.SelectedItem = null;
        }

        private async void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // RefreshResults runs synchronously up to its first await, so the previous search is
            // cancelled before the refresh button state changes.
            var refreshTask = RefreshResults();

            RefreshButton.IsEnabled = !string.IsNullOrEmpty(e.NewTextValue);
            
            await refreshTask;
        }

        private async void LocationSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            var refreshTask = RefreshResults();

            // With location on, the switch row moves to row 0 and spans two rows, and refresh
            // stays enabled because no text is needed. With location off, it goes back to row 1
            // alone, and refresh depends on whether there is search text.
            if (e.Value)
            {
                RefreshButton.IsEnabled = true;
                Grid.SetRow(LocationSwitchStackLayout, 0);
                Grid.SetRowSpan(LocationSwitchStackLayout, 2);
                LocationSwitchStackLayout.Padding = new Thickness(15, 5, 15, 5);
            }
            else
            {
                RefreshButton.IsEnabled = !string.IsNullOrEmpty(SearchBar.Text);
                Grid.SetRow(LocationSwitchStackLayout, 1);
                Grid.SetRowSpan(LocationSwitchStackLayout, 1);
                LocationSwitchStackLayout.Padding = new Thickness(15, 0, 15, 5);
            }

            await refreshTask;
        }

        /// <summary>
        /// Cancelling first keeps an older search from publishing after this one. The switch state,
        /// not the event that triggered the refresh, picks which search runs.
        /// </summary>
        private async Task RefreshResults()
        {
            CancelSearch();

            if (LocationSwitch.IsToggled)
            {
                await SearchByLocation();
            }
            else
            {
                await SearchByName(SearchBar.Text);
            }
        }

        private async void Refresh_OnClicked(object sender, EventArgs e)
        {
            await RefreshResults();
        }

        private async void Cancel_OnClicked(object sender, EventArgs e)
        {
            await Dismiss();
        }

        /// <summary>
        /// A blank or whitespace name clears the list at once, and its null token means that update
        /// is never suppressed. Otherwise the query runs on a worker thread. It checks for
        /// cancellation after the query, for each item, and again before publishing. A null result
        /// clears the list. Items that are none of the three handled types are dropped.
        /// </summary>
        private async Task SearchByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                CompleteSearchOnUiThread(null, null);
                return;
            }

            BusyIndicator.IsBusy = true;
            await Task.Run(() =>
            {
                // Created on the worker, which makes this the current search and cancels whichever
                // search was current before it.
                var cancelTokenSrc = CreateCancellationTokenSource();

                var data = DatabaseService.Instance.SearchForItemsByName(name, cancelTokenSrc.Token);
                if (cancelTokenSrc.IsCancellationRequested)
                {
                    return;
                }

                if (data == null) //search failed
                {
                    CompleteSearchOnUiThread(null, cancelTokenSrc);
                    return;
                }

                _isShowingLocationResults = false;

                var results = new List<AbstractResultsListItem>();
                
                foreach (var item in data)
                {
                    if (cancelTokenSrc.IsCancellationRequested)
                    {
                        return;
                    }

                    if (item is MobileAssetGroup assetGroup)
                    {
                        results.Add(new AssetGroupResultsListItem(assetGroup));
                    }
                    else if (item is MobileAsset asset)
                    {
                        results.Add(new AssetResultsListItem(asset));
                    }
                    else if (item is MobileProperty property)
                    {
                        results.Add(new PropertyResultsListItem(property));
                    }
                }

                if (cancelTokenSrc.IsCancellationRequested)
                {
                    return;
                }
                
                CompleteSearchOnUiThread(results, cancelTokenSrc);
            });
        }

        /// <summary>
        /// Needs location permission. A denial, a null fix or any exception shows an alert and
        /// turns the switch off. A null database result publishes an empty list and leaves
        /// _isShowingLocationResults unchanged.
        /// </summary>
        private async Task SearchByLocation()
        {
            BusyIndicator.IsBusy = true;
            // The token is created before the permission prompt, so a search started while the
            // prompt is open cancels this one.
            var cancelTokenSrc = CreateCancellationTokenSource();
            var locationPermission = await RuntimePermissionsChecker.VerifyLocationPermissions();
            if (!locationPermission)
            {
                HandleLocationSearchFailedOnUiThread();
                return;
            }

            await Task.Run(async () =>
            {
                try
                {
                    // Best accuracy is requested, and the await happens inside the worker lambda,
                    // so Task.Run completes only after the lookup and the publish.
                    Location location = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best));

                    if (location == null)
                    {
                        HandleLocationSearchFailedOnUiThread();
                        return;
                    }

                    var results = new List<AbstractResultsListItem>();

                    var data = DatabaseService.Instance.SearchForAssetsByLocation(location.Latitude, location.Longitude, cancelTokenSrc.Token);
                    if (data != null)
                    {
                        _isShowingLocationResults = true;
                        foreach (var item in data)
                        {
                            if (cancelTokenSrc.IsCancellationRequested)
                            {
                                return;
                            }

                            results.Add(new AssetResultsListItem(item));
                        }
                    }

                    if (cancelTokenSrc.IsCancellationRequested)
                    {
                        return;
                    }
                
                    CompleteSearchOnUiThread(results, cancelTokenSrc);
                }
                catch (Exception)
                {
                    // Exceptions from a search that has already been superseded are swallowed, so
                    // a stale lookup cannot raise an alert over newer results.
                    if (!cancelTokenSrc.IsCancellationRequested)
                    {
                        HandleLocationSearchFailedOnUiThread();
                    }
                }
            });
        }

        /// <summary>
        /// Runs on the main thread. It checks for cancellation again there, because a newer search
        /// may cancel this one between posting and running. A null token skips that check, which is
        /// how the blank-name and failed-name cases always clear the list.
        /// </summary>
        private void CompleteSearchOnUiThread(List<AbstractResultsListItem> results, CancellationTokenSource cancelTokenSrc)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (cancelTokenSrc?.IsCancellationRequested == true)
                {
                    return;
                }

                ResultsListView.ItemsSource = results;

                BusyIndicator.IsBusy = false;
            });
        }

        /// <summary>
        /// After the alert closes, switching the location toggle off raises Toggled when the value
        /// changes. That starts a name search with the current text.
        /// </summary>
        private void HandleLocationSearchFailedOnUiThread()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await DisplayAlert(
                    "Location Search Failed",
                    "Dalrenix is unable to obtain your location. Please verify that you have location access enabled for Dalrenix in your device settings.",
                    "OK");

                LocationSwitch.IsToggled = false;
                BusyIndicator.IsBusy = false;
            });
        }

        /// <summary>
        /// A null selection, such as the one OnAppearing sets, is ignored. Asset and property rows
        /// first check the asset page for unsaved changes, and if the user declines, the page
        /// closes without navigating. Group rows skip the warning. The asset menu is shown and this
        /// page dismissed before navigation starts.
        /// </summary>
        private async void ResultsListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var selectedItem = e.SelectedItem as AbstractResultsListItem;

            if (selectedItem == null)
            {
                return;
            }

            if (selectedItem is AssetResultsListItem || selectedItem is PropertyResultsListItem)
            {
                var warning = new UnsavedAssetChangesWarning(_assetPage);
                var canContinue = await warning.ShowWarningIfDirty("select another asset");
                if (!canContinue)
                {
                    await Dismiss();
                    return;
                }
            }

            var mainPage = (MainPage) App.CurrentApp.MainPage;
            mainPage.ShowAssetMenu();
            await Dismiss();

            if (selectedItem is AssetGroupResultsListItem assetGroupItem)
            {
                await _assetNavigator.NavigateTo(assetGroupItem.AssetGroup);
            }
            else if (selectedItem is AssetResultsListItem assetItem)
            {
                await _assetNavigator.NavigateTo(assetItem.Asset, true);
            }
            else if (selectedItem is PropertyResultsListItem propertyItem)
            {
                // Property rows navigate to their owning asset, which is reloaded from the
                // database by its id.
                var asset = DatabaseService.Instance.GetAsset(propertyItem.Property.Asset.AssetId.Value);
                await _assetNavigator.NavigateTo(asset, true);
            }
        }

        /// <summary>
        /// Swaps in a fresh source and cancels the one it replaces, so at most one search holds a
        /// live token. The caller keeps the returned source for its own cancellation checks.
        /// </summary>
        private CancellationTokenSource CreateCancellationTokenSource()
        {
            var cancelTokenSrc = new CancellationTokenSource();
            Interlocked.Exchange(ref _cancelTokenSrc, cancelTokenSrc)?.Cancel();
            return cancelTokenSrc;
        }

        /// <summary>
        /// Clears the current source as well as cancelling it, so no search stays current until the
        /// next one creates a source.
        /// </summary>
        private void CancelSearch()
        {
            Interlocked.Exchange(ref _cancelTokenSrc, null)?.Cancel();
            BusyIndicator.IsBusy = false;
        }

        /// <summary>
        /// Display data shared by all result rows. HasIcon is true only when a subclass supplies an
        /// Icon, which among these types only the group row does. The value-needed image is the
        /// same for every row, and HasValueNeeded decides whether it applies.
        /// </summary>
        public abstract class AbstractResultsListItem
        {
            public virtual string Text { get; }
            public virtual string Detail { get; }
            public virtual string Distance { get; }
            public virtual ImageSource Icon { get; }

            public bool HasIcon => Icon != null;

            public ImageSource ValueNeededCallout => ValueNeededIcon;

            public virtual bool HasValueNeeded { get; }

            protected AbstractResultsListItem()
            {
            }
        }

        /// <summary>
        /// Text is "Name: Description", or just the name when the description is blank. Detail is
        /// worked out on first read and cached. Distance is an empty string.
        /// </summary>
        public class AssetGroupResultsListItem : AbstractResultsListItem
        {
            public readonly MobileAssetGroup AssetGroup;

            private string _detail;

            internal AssetGroupResultsListItem(MobileAssetGroup assetGroup)
            {
                AssetGroup = assetGroup;
            }

            public override string Text => string.IsNullOrWhiteSpace(AssetGroup.Description) ? AssetGroup.Name : $"{AssetGroup.Name}: {AssetGroup.Description}";

            public override string Detail
            {
                get
                {
                    if (_detail != null) return _detail;
                    return _detail = AssetPathUtil.GetPath(AssetGroup);
                }
            }

            public override string Distance => "";

            public override ImageSource Icon => GroupIcon;

            public override bool HasValueNeeded => AssetGroup.HasValueNeeded;
        }

        public class AssetResultsListItem : AbstractResultsListItem
        {
            public readonly MobileAsset Asset;

            private string _detail;

            /// <summary>
            /// The distance string is fixed at construction, using the unit setting in force then.
            /// An asset without a distance gets an empty string.
            /// </summary>
            internal AssetResultsListItem(MobileAsset asset)
            {
                Asset = asset;
                var distance = asset.Distance;
                Distance = distance.HasValue ? GetDistanceString(distance.Value) : "";
            }

            public override string Text => string.IsNullOrWhiteSpace(Asset.Description) ? Asset.Name : $"{Asset.Name}: {Asset.Description}";

            public override string Detail
            {
                get
                {
                    if (_detail != null) return _detail;
                    return _detail = AssetPathUtil.GetPath(Asset, false);
                }
            }

            /// <summary>
            /// A get-only override, assignable only in the constructor above.
            /// </summary>
            public override string Distance { get; }

            public override bool HasValueNeeded => Asset.HasValueNeeded;
        }

        public class PropertyResultsListItem : AbstractResultsListItem
        {
            public readonly MobileProperty Property;

            private string _detail;

            internal PropertyResultsListItem(MobileProperty property)
            {
                Property = property;
                var propertyType = property.PropertyType;
                // Built once as "TypeName: value". Date and date-time values go through
                // DateTimeUtil.FormatForUi, and every other type shows the raw value text.
                Text = $"{propertyType.Name}: {(propertyType.DataType.DataTypeId.Equals(DataType.DateTimeTypeId) || propertyType.DataType.DataTypeId.Equals(DataType.DateTypeId) ? DateTimeUtil.FormatForUi(property.ValueText) : property.ValueText)}";
            }

            public override string Text { get; }

            /// <summary>
            /// Shows the owning asset's path, followed by " - description" when that asset has one.
            /// The result is cached after the first read.
            /// </summary>
            public override string Detail
            {
                get
                {
                    if (_detail != null) return _detail;
                    var asset = Property.Asset;
                    var path = AssetPathUtil.GetPath(asset, true);
                    return _detail = string.IsNullOrWhiteSpace(asset.Description) ? path : $"{path} - {asset.Description}";
                }
            }

            /// <summary>
            /// Property rows return null here, while group rows return an empty string.
            /// </summary>
            public override string Distance => null;

            /// <summary>
            /// Property rows never show the value-needed callout.
            /// </summary>
            public override bool HasValueNeeded => false;
        }
    }
}

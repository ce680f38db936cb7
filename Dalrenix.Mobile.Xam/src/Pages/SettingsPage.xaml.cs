/*
 * Shows a modal settings screen that loads each preference from SettingsService into an editable
 * view model, lets the user change it, and writes the values back on Save. The constructor builds
 * the models through SettingInputModelFactory and adds their views to SettingsStack under group
 * headers. Save checks the models in a fixed order, stops at the first invalid one, then copies
 * their values into SettingsService and pops the modal. Cancel pops the modal without writing
 * anything. A PropertyChanged handler keeps the rows centred in a column at most 600 units wide
 * and applies the device safe-area insets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.UiComponents;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.UiComponents.Settings;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dalrenix.Mobile.Xam.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : SafeInsetPage
    {
        /// <summary>
        /// Labels shown beside each setting's input; they are passed to the factory as display
        /// names.
        /// </summary>
        private const string SaveMeasurementLocations = "Save Measurement Locations";
        private const string SaveFormLocations = "Save Form Locations";
        private const string MaxMeasurementsDisplayName = "Max Number of Measurements";
        private const string MaxFormsDisplayName = "Max Number of Forms";
        private const string MaxTasksDisplayName = "Max Number of Tasks";
        private const string MaxNotesDisplayName = "Max Number of Notes";
        private const string MaxAttachmentsDisplayName = "Max Number of Attachments";
        private const string MaxLocationSearchResultsDisplayName = "Max Number of Location Search Results";
        private const string AutoSyncDisplayName = "Sync Data Automatically";
        private const string DistanceUnitDisplayName = "Distance Display Unit";
        private const string MaxAttachmentsCacheSizeDisplayName = "Local Attachment Storage Limit (MB)";
        private const string CameraResolutionDisplayName = "Camera Resolution (% of max)";
        private const string CameraCompressionDisplayName = "Camera Image Quality (% of max)";

        /// <summary>
        /// Widest the settings column may get. On wider screens, rows are centred with equal side
        /// margins and the button stack is capped to this width.
        /// </summary>
        private const int MaxSettingsWidth = 600;

        /// <summary>
        /// Display text for each auto-sync option. The Values become the picker's choices, and the
        /// static constructor builds the reverse map from them. Two options with the same text
        /// would make that constructor's Add throw, so the texts must stay distinct.
        /// </summary>
        private static readonly Dictionary<AutoSyncOption, string> AutoSyncOptionToString = new Dictionary<AutoSyncOption, string>
        {
            { AutoSyncOption.Off, "Never" },
            { AutoSyncOption.WifiOnly, "Wifi Only" },
            { AutoSyncOption.WifiAndCellular, "Wifi And Cellular" }
        };

        /// <summary>
        /// Display text for each distance unit. As with the auto-sync map, the texts must be unique
        /// because they are inverted with Add.
        /// </summary>
        private static readonly Dictionary<DistanceDisplayUnit, string> DistanceUnitToString = new Dictionary<DistanceDisplayUnit, string>
        {
            { DistanceDisplayUnit.Meters, "Meters" },
            { DistanceDisplayUnit.Kilometers, "Kilometers" },
            { DistanceDisplayUnit.Feet, "Feet" },
            { DistanceDisplayUnit.Yards, "Yards" },
            { DistanceDisplayUnit.Miles, "Miles" },
            { DistanceDisplayUnit.Furlongs, "Furlongs" }
        };

        /// <summary>
        /// Reverse lookups filled by the static constructor. Save uses them to turn the picker's
        /// selected string back into the enum value.
        /// </summary>
        private static readonly Dictionary<string, DistanceDisplayUnit> StringToDistanceUnit;
        private static readonly Dictionary<string, AutoSyncOption> StringToAutoSyncOption;

        /// <summary>
        /// Views whose horizontal margin is recomputed on resize. For group headers only the label
        /// is listed, so header backgrounds and separators still span the full width while their
        /// text lines up with the rows.
        /// </summary>
        private readonly List<View> _rowViews;

        /// <summary>
        /// Hold the edited values until Save. SettingsService is written only in Save, so Cancel
        /// leaves the stored settings as they were.
        /// </summary>
        private readonly BooleanSettingViewModel _saveMeasurementLocationsModel;
        private readonly BooleanSettingViewModel _saveFormLocationsModel;
        private readonly IntegerSettingViewModel _maxMeasurementsModel;
        private readonly IntegerSettingViewModel _maxFormsModel;
        private readonly IntegerSettingViewModel _maxTasksModel;
        private readonly IntegerSettingViewModel _maxNotesModel;
        private readonly IntegerSettingViewModel _maxAttachmentsModel;
        private readonly IntegerSettingViewModel _maxLocationSearchResultsModel;
        private readonly ValidValuesSettingViewModel _autoSyncModel;
        private readonly ValidValuesSettingViewModel _distanceUnitModel;
        private readonly IntegerSettingViewModel _maxAttachmentCacheSizeModel;
        private readonly IntegerSettingViewModel _cameraResolutionModel;
        private readonly IntegerSettingViewModel _cameraCompressionModel;

        /// <summary>
        /// Inverts the two display maps once per type, so Save can map a chosen string back to its
        /// enum.
        /// </summary>
        static SettingsPage()
        {
            StringToDistanceUnit = new Dictionary<string, DistanceDisplayUnit>();
            foreach (var unit in DistanceUnitToString.Keys)
            {
                StringToDistanceUnit.Add(DistanceUnitToString[unit], unit);
            }

            StringToAutoSyncOption = new Dictionary<string, AutoSyncOption>();
            foreach (var setting in AutoSyncOptionToString.Keys)
            {
                StringToAutoSyncOption.Add(AutoSyncOptionToString[setting], setting);
            }
        }

        /// <summary>
        /// Puts a setting row on the page and registers it for the width-dependent margin in
        /// SettingsPage_PropertyChanged.
        /// </summary>
        private void AddSettingView(View settingView)
        {
            SettingsStack.Children.Add(settingView);
            _rowViews.Add(settingView);
        }

        /// <summary>
        /// Adds a section header: a top separator, a tinted title block and a themed bottom
        /// separator, stacked in that order. Only the label is registered in _rowViews, so just the
        /// text is indented.
        /// </summary>
        private void AddGroupTitle(string title)
        {
            // Title text is 90% of the platform's Medium label size, with 8 units of space above
            // and below.
            var label = new Label
            {
                Text = title,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) * 0.9,
                Padding = new Thickness(0, 8, 0, 8)
            };
            var groupTitleView = new ContentView
            {
                Content = label
            };

            // A dynamic resource, unlike a fixed colour, updates the header when the theme
            // dictionary changes.
            groupTitleView.SetDynamicResource(VisualElement.BackgroundColorProperty, "ModalBackgroundColor");

            var topSeparator = new HorizontalSeparator
            {
                Margin = new Thickness(0, 5, 0, 0)
            };

            var bottomSeparator = new HorizontalSeparator
            {
                Margin = new Thickness(0, 0, 0, 5)
            };

            bottomSeparator.SetDynamicResource(VisualElement.BackgroundColorProperty, "PathBarColor");

            SettingsStack.Children.Add(topSeparator);
            SettingsStack.Children.Add(groupTitleView);
            SettingsStack.Children.Add(bottomSeparator);
            _rowViews.Add(label);
        }

        /// <summary>
        /// InitializeComponent must run first because SettingsStack, SaveButton and the other named
        /// elements come from the XAML. _rowViews must exist before the first AddGroupTitle or
        /// AddSettingView call.
        /// </summary>
        public SettingsPage()
        {
            InitializeComponent();

            _rowViews = new List<View>();

            AddGroupTitle("Preferences");

            // The current option is looked up in the forward map. If SettingsService returns an
            // enum value that is not a key there, the indexer throws KeyNotFoundException and the
            // page cannot be built.
            _autoSyncModel = SettingInputModelFactory.CreateValidValuesSettingInputModel(AutoSyncDisplayName,
                AutoSyncOptionToString[SettingsService.AutoSyncOption], new List<string>(AutoSyncOptionToString.Values));
            AddSettingView(_autoSyncModel.GetView());

            _distanceUnitModel = SettingInputModelFactory.CreateValidValuesSettingInputModel(DistanceUnitDisplayName,
                DistanceUnitToString[SettingsService.DistanceDisplayUnit], new List<string>(DistanceUnitToString.Values));
            AddSettingView(_distanceUnitModel.GetView());

            // Created from SettingsService and validated and saved like the others, but its view
            // is not added to the stack here.
            _maxLocationSearchResultsModel = SettingInputModelFactory.CreatePositiveIntegerSettingInputModel(MaxLocationSearchResultsDisplayName,
                SettingsService.MaxNumberOfLocationSearchResults);

            // These two boolean models are also read in Validate and Save, and they decide whether
            // Save asks for location permission.
            _saveMeasurementLocationsModel = SettingInputModelFactory.CreateBooleanSettingInputModel(SaveMeasurementLocations, SettingsService.SaveMeasurementLocations);
            _saveFormLocationsModel = SettingInputModelFactory.CreateBooleanSettingInputModel(SaveFormLocations, SettingsService.SaveFormLocations);

            AddGroupTitle("Storage Limits");

            _maxMeasurementsModel = SettingInputModelFactory.CreatePositiveIntegerSettingInputModel(MaxMeasurementsDisplayName, SettingsService.MaxNumberOfMeasurements, 30);
            AddSettingView(_maxMeasurementsModel.GetView());
            _maxFormsModel = SettingInputModelFactory.CreatePositiveIntegerSettingInputModel(MaxFormsDisplayName, SettingsService.MaxNumberOfForms, 30);
            AddSettingView(_maxFormsModel.GetView());

            _maxTasksModel = SettingInputModelFactory.CreatePositiveIntegerSettingInputModel(MaxTasksDisplayName, SettingsService.MaxNumberOfTasks, 30);
            AddSettingView(_maxTasksModel.GetView());
            _maxNotesModel = SettingInputModelFactory.CreatePositiveIntegerSettingInputModel(MaxNotesDisplayName, SettingsService.MaxNumberOfNotes, 30);
            AddSettingView(_maxNotesModel.GetView());

            _maxAttachmentsModel = SettingInputModelFactory.CreatePositiveIntegerSettingInputModel(MaxAttachmentsDisplayName, SettingsService.MaxNumberOfAttachments, 30);
            AddSettingView(_maxAttachmentsModel.GetView());

            _maxAttachmentCacheSizeModel =
                SettingInputModelFactory.CreatePositiveIntegerSettingInputModel(MaxAttachmentsCacheSizeDisplayName, SettingsService.MaxAttachmentsCacheSizeMb);
            AddSettingView(_maxAttachmentCacheSizeModel.GetView());

            AddGroupTitle("Camera");

            // Camera settings use the percentage factory method, unlike the storage limits, which
            // use the positive-integer method.
            _cameraResolutionModel = SettingInputModelFactory.CreatePercentageSettingInputModel(CameraResolutionDisplayName, SettingsService.CameraResolution);
            AddSettingView(_cameraResolutionModel.GetView());

            _cameraCompressionModel = SettingInputModelFactory.CreatePercentageSettingInputModel(CameraCompressionDisplayName, SettingsService.CameraCompression);
            AddSettingView(_cameraCompressionModel.GetView());

            // Layout work happens in the PropertyChanged handler rather than at construction,
            // because Width and SafeInsets are not known until the page is measured.
            PropertyChanged += SettingsPage_PropertyChanged;
            SaveButton.Clicked += SaveButton_Clicked;
            CancelButton.Clicked += CancelButton_Clicked;

            // Proportional bounds of (0.5, 0.5, 1, 1) with all flags set make SettingsLayout fill
            // its AbsoluteLayout and stay centred.
            AbsoluteLayout.SetLayoutBounds(SettingsLayout, new Rectangle(0.5, 0.5, 1, 1));
            AbsoluteLayout.SetLayoutFlags(SettingsLayout, AbsoluteLayoutFlags.All);
        }

        private void SettingsPage_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Width, Height and Padding changes recompute the column width. A SafeInsets change
            // instead resets Padding, which raises PropertyChanged again for Padding when the
            // value differs, so the margins are then recalculated with the new insets.
            if (WidthProperty.PropertyName.Equals(e.PropertyName)
                || HeightProperty.PropertyName.Equals(e.PropertyName)
                || PaddingProperty.PropertyName.Equals(e.PropertyName))
            {
                // Usable width is the page width minus the larger of inset or padding on each
                // side, capped at MaxSettingsWidth. For example, a 1024-wide page with no insets
                // gives min(1024, 600) = 600.
                var maxWidth = Math.Min(Width - Math.Max(SafeInsets.Left, Padding.Left) - Math.Max(SafeInsets.Right, Padding.Right), MaxSettingsWidth);
                foreach (var view in _rowViews)
                {
                    // Centres the column using the full page width, with a 15-unit minimum.
                    // Continuing the example, (1024 - 600) / 2 = 212. A 375-wide phone gives
                    // maxWidth 375 and left max(15, 0) = 15.
                    var left = Math.Max(15, (Width - maxWidth) / 2);
                    view.Margin = new Thickness(left, 0);
                }

                // Keeps the Save/Cancel buttons as wide as the settings column.
                ButtonStack.WidthRequest = maxWidth;
            }
            else if (SafeInsetsProperty.PropertyName.Equals(e.PropertyName))
            {
                // Top and bottom insets go into page padding. The left inset is applied only to
                // AppIconView, so the icon clears a side notch.
                Padding = new Thickness(0, SafeInsets.Top, 0, SafeInsets.Bottom);
                AppIconView.Padding = new Thickness(SafeInsets.Left, 0, 0, 0);
            }
        }

        /// <summary>
        /// Pops only when a modal is on the stack, so calling this on a page that was not shown
        /// modally does nothing.
        /// </summary>
        public async Task Dismiss()
        {
            if (Navigation.ModalStack.Count > 0)
            {
                await Navigation.PopModalAsync();
            }
        }

        /// <summary>
        /// Save and Dismiss run only after every model passes. A failed check leaves the page open
        /// with the user's edits intact.
        /// </summary>
        private async void SaveButton_Clicked(object sender, EventArgs e)
        {
            if (await Validate())
            {
                await Save();
                await Dismiss();
            }
        }

        private async Task<bool> Validate()
        {
            // The short-circuiting && stops at the first invalid model, so the user sees one alert
            // at a time. The order of this chain decides which problem is reported first.
            return await Validate(_saveMeasurementLocationsModel)
                           && await Validate(_saveFormLocationsModel)
                           && await Validate(_maxMeasurementsModel)
                           && await Validate(_maxFormsModel)
                           && await Validate(_maxTasksModel)
                           && await Validate(_maxNotesModel)
                           && await Validate(_maxAttachmentsModel)
                           && await Validate(_maxLocationSearchResultsModel)
                           && await Validate(_autoSyncModel)
                           && await Validate(_distanceUnitModel)
                           && await Validate(_maxAttachmentCacheSizeModel)
                           && await Validate(_cameraResolutionModel)
                           && await Validate(_cameraCompressionModel);
        }

        /// <summary>
        /// The alert is awaited, so the user closes it before false is returned and the save is
        /// abandoned.
        /// </summary>
        private async Task<bool> Validate(IEntityViewModel model)
        {
            if (!model.IsValid)
            {
                await DisplayAlert("Save Failed", model.InvalidMessage, "OK");
                return false;
            }

            return true;
        }

        private async Task Save()
        {
            // Permission is requested only when at least one location-saving option is on.
            var needsLocationResolution = _saveMeasurementLocationsModel.CurrentBoolValue || _saveFormLocationsModel.CurrentBoolValue;

            if (needsLocationResolution)
            {
                var permission = await Utilities.RuntimePermissionsChecker.VerifyLocationPermissions();

                // A denied permission only shows a warning. The settings below are still saved,
                // including the location flags.
                if (!permission)
                {
                    await DisplayAlert(
                        "Location Permission Denied",
                        "Dalrenix will need permission to obtain your device's location to save measurement, form, and test locations."
                        + " Please verify that you have location access enabled for Dalrenix in your device settings.",
                        "OK");
                }
            }

            SettingsService.SaveMeasurementLocations = _saveMeasurementLocationsModel.CurrentBoolValue;
            SettingsService.SaveFormLocations = _saveFormLocationsModel.CurrentBoolValue;
            SettingsService.MaxNumberOfMeasurements = _maxMeasurementsModel.CurrentIntValue;
            SettingsService.MaxNumberOfForms = _maxFormsModel.CurrentIntValue;
            SettingsService.MaxNumberOfTasks = _maxTasksModel.CurrentIntValue;
            SettingsService.MaxNumberOfNotes = _maxNotesModel.CurrentIntValue;
            SettingsService.MaxNumberOfAttachments = _maxAttachmentsModel.CurrentIntValue;
            SettingsService.MaxNumberOfLocationSearchResults = _maxLocationSearchResultsModel.CurrentIntValue;
            // The picker value must be one of the strings offered from the forward map; any other
            // string makes this lookup throw KeyNotFoundException.
            SettingsService.AutoSyncOption = StringToAutoSyncOption[_autoSyncModel.CurrentValue];
            SettingsService.DistanceDisplayUnit = StringToDistanceUnit[_distanceUnitModel.CurrentValue];
            SettingsService.MaxAttachmentsCacheSizeMb = _maxAttachmentCacheSizeModel.CurrentIntValue;
            SettingsService.CameraResolution = _cameraResolutionModel.CurrentIntValue;
            SettingsService.CameraCompression = _cameraCompressionModel.CurrentIntValue;
        }

        /// <summary>
        /// Closes the page without touching SettingsService, so edits held in the models are
        /// dropped.
        /// </summary>
        private async void CancelButton_Clicked(object sender, EventArgs e)
        {
            await Dismiss();
        }
    }
}

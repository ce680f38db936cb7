// The Measurements tab of AssetPage: one input row per measurement type of the current asset,
// all saved under one effective date; each row's history button opens MeasurementHistoryPage.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.UiComponents;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.UiComponents.Measurements;
using Dalrenix.Mobile.Xam.Utilities;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.Pages
{
	public class MeasurementsPage : AbstractAssetSubpage
	{
		public const string MeasurementsSaved = "MeasurementsSaved";

		private readonly ICurrentAssetTabChecker _assetTabChecker;
		private readonly List<AbstractEntityViewModel<MobileMeasurementType>> _rows = new List<AbstractEntityViewModel<MobileMeasurementType>>();
		private MobileAsset _asset;
		private bool _isDirty;
		private bool _isSettingEffectiveDate;
		private CancellationTokenSource _loadCancelSource;

		private BusyIndicator BusyIndicator;
		private AssetPathLabel AssetPathLabel;
		private StackLayout EffectiveDateRow;
		private DatePicker EffectiveDatePicker;
		private TimePicker EffectiveTimePicker;
		private LockSwitch EffectiveDateLockSwitch;
		private Label NoMeasurementsLabel;
		private ScrollView MeasurementsScrollView;
		private StackLayout MeasurementsStack;
		private StackLayout ButtonsRow;
		private Button CancelButton;
		private Button SaveButton;

		public MeasurementsPage(ICurrentAssetTabChecker assetTabChecker)
		{
			_assetTabChecker = assetTabChecker;

			InitializeComponent();

			SetEffectiveDate(DateTime.Now);
			EffectiveDatePicker.PropertyChanged += EffectiveDate_PropertyChanged;
			EffectiveTimePicker.PropertyChanged += EffectiveDate_PropertyChanged;
			CancelButton.Clicked += CancelButton_Clicked;
			SaveButton.Clicked += SaveButton_Clicked;

			// A change on the history page changes the previous values shown here.
			MessagingCenter.Subscribe<MeasurementHistoryPage, MobileAsset>(this, MeasurementsSaved, MeasurementHistory_Saved);
		}

		private void InitializeComponent()
		{
			// Rows 0 to 2, 6 and 7 as on the other tabs; row 5 holds the measurement rows
			AssetPathLabel = new AssetPathLabel();
			var mainGrid = CreateFrame(this, "Measurements", AssetPathLabel, out BusyIndicator, 5);

			// Row 3: effective date and time, and the lock that keeps them for the next save
			EffectiveDateRow = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness(15, 0, 5, 0),
				Spacing = 5,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			EffectiveDateRow.SetDynamicResource(BackgroundColorProperty, "ToolbarColor");
			Grid.SetRow(EffectiveDateRow, 3);

			EffectiveDateRow.Children.Add(new Label
			{
				Text = "Effective Date:",
				FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalOptions = LayoutOptions.Center
			});

			EffectiveDatePicker = new DatePicker { VerticalOptions = LayoutOptions.Center };
			EffectiveDateRow.Children.Add(EffectiveDatePicker);

			EffectiveTimePicker = new TimePicker { VerticalOptions = LayoutOptions.Center };
			EffectiveDateRow.Children.Add(EffectiveTimePicker);

			EffectiveDateLockSwitch = new LockSwitch { VerticalOptions = LayoutOptions.Center };
			EffectiveDateRow.Children.Add(EffectiveDateLockSwitch);
			mainGrid.Children.Add(EffectiveDateRow);

			// Row 4: separator
			var listSeparator = new HorizontalSeparator();
			Grid.SetRow(listSeparator, 4);
			mainGrid.Children.Add(listSeparator);

			// Row 5: empty label or measurement rows
			NoMeasurementsLabel = AddEmptyLabel(mainGrid, "No measurements");

			MeasurementsScrollView = AddScrollStack(mainGrid, out MeasurementsStack);

			// Row 7: buttons
			CancelButton = CreateToolbarButton("Cancel", false);
			SaveButton = CreateToolbarButton("Save", false);
			ButtonsRow = AddToolbarRow(mainGrid, CancelButton, SaveButton);
		}

		/// <summary>
		/// True while any row holds an entered value; the Save and Cancel buttons follow it.
		/// </summary>
		public override bool IsDirty
		{
			get => _isDirty;
			protected set
			{
				_isDirty = value;
				SaveButton.IsEnabled = value;
				CancelButton.IsEnabled = value;
			}
		}

		/// <summary>
		/// A new asset (or null) drops the rows; they are loaded now when this is the tab shown,
		/// otherwise when the tab is next shown.
		/// </summary>
		public override MobileAsset Asset
		{
			get => _asset;
			set
			{
				_asset = value;
				CancelLoad();
				BusyIndicator.IsBusy = false;
				ShowRows(null, null);
				AssetPathLabel.SetPath(value);
				HasValueNeeded = value?.HasMeasurementValueNeeded == true;
				if (!EffectiveDateLockSwitch.IsLocked)
					SetEffectiveDate(DateTime.Now);

				RequestRefresh(_assetTabChecker, value != null);
			}
		}

		protected override void Load()
		{
			LoadMeasurementTypesAsync(null).Forget();
		}

		private DateTime EffectiveDate => EffectiveDatePicker.Date.Add(EffectiveTimePicker.Time);

		private void SetEffectiveDate(DateTime effectiveDate)
		{
			_isSettingEffectiveDate = true;
			EffectiveDatePicker.Date = effectiveDate.Date;
			EffectiveTimePicker.Time = effectiveDate.TimeOfDay;
			_isSettingEffectiveDate = false;
		}

		private void EffectiveDate_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (_isSettingEffectiveDate || _asset == null)
				return;

			// The previous values, and so the differences and accumulator checks, are those before
			// the effective date, so the rows are rebuilt for it, keeping what has been entered.
			if (DatePicker.DateProperty.PropertyName.Equals(e.PropertyName) || TimePicker.TimeProperty.PropertyName.Equals(e.PropertyName))
				LoadMeasurementTypesAsync(GetEnteredValues()).Forget();
		}

		/// <summary>
		/// The entered values by measurement type, to put back into the rebuilt rows.
		/// </summary>
		private Dictionary<Guid, string> GetEnteredValues(ICollection<Guid> exceptTypeIds = null)
		{
			return _rows
				.Where(row => row.HasRawValue() && exceptTypeIds?.Contains(row.Entity.MeasurementTypeId.Value) != true)
				.ToDictionary(row => row.Entity.MeasurementTypeId.Value, row => row.CurrentValue);
		}

		private async Task LoadMeasurementTypesAsync(Dictionary<Guid, string> enteredValues)
		{
			var assetId = _asset.AssetId.Value;
			var effectiveDate = EffectiveDate;

			// A load still running for an earlier asset or date stops showing its rows.
			CancelLoad();
			var cancellationToken = _loadCancelSource.Token;

			BusyIndicator.IsBusy = true;

			await Task.Run(() =>
			{
				var measurementTypes = DatabaseService.Instance.GetMeasurementTypesWithPreviousValue(assetId, effectiveDate);

				Device.BeginInvokeOnMainThread(() =>
				{
					if (cancellationToken.IsCancellationRequested)
						return;

					ShowRows(measurementTypes, enteredValues);
					BusyIndicator.IsBusy = false;
				});
			});
		}

		private void CancelLoad()
		{
			var cts = _loadCancelSource;
			_loadCancelSource = new CancellationTokenSource();

			cts?.Cancel();
			cts?.Dispose();
		}

		private void ShowRows(List<MobileMeasurementType> measurementTypes, Dictionary<Guid, string> enteredValues)
		{
			foreach (var row in _rows)
			{
				row.PropertyChanged -= Row_PropertyChanged;
				row.Dispose();
			}
			_rows.Clear();
			MeasurementsStack.Children.Clear();

			// A failed read (null) shows as no measurement types.
			foreach (var measurementType in measurementTypes ?? new List<MobileMeasurementType>())
			{
				var row = MeasurementInputModelFactory.Create(measurementType, OpenMeasurementHistory);
				// A type of a data type the factory does not know gets no row.
				if (row == null)
					continue;

				if (enteredValues != null && enteredValues.TryGetValue(measurementType.MeasurementTypeId.Value, out var enteredValue))
					row.CurrentValue = enteredValue;

				row.PropertyChanged += Row_PropertyChanged;
				_rows.Add(row);
				MeasurementsStack.Children.Add(row.GetView());
			}

			NoMeasurementsLabel.IsVisible = _rows.Count == 0;
			MeasurementsScrollView.IsVisible = _rows.Count > 0;
			RefreshIsDirty();
		}

		private void Row_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (nameof(IsDirty).Equals(e.PropertyName))
				RefreshIsDirty();
		}

		private void RefreshIsDirty()
		{
			IsDirty = _rows.Any(row => row.IsDirty);
		}

		private async Task OpenMeasurementHistory(MobileMeasurementType measurementType)
		{
			await Navigation.PushModalAsync(new ModalNavigationPage(new MeasurementHistoryPage(_asset, measurementType)));
		}

		private void MeasurementHistory_Saved(MeasurementHistoryPage sender, MobileAsset asset)
		{
			if (_asset == null || !_asset.AssetId.Equals(asset.AssetId))
				return;

			_asset = asset;
			HasValueNeeded = asset.HasMeasurementValueNeeded;
			LoadMeasurementTypesAsync(GetEnteredValues()).Forget();
		}

		private void CancelButton_Clicked(object sender, EventArgs e)
		{
			LoadMeasurementTypesAsync(null).Forget();
		}

		private async void SaveButton_Clicked(object sender, EventArgs e)
		{
			// An invalid value keeps every value unsaved.
			if (await Validate(this, _rows))
			{
				await Save();
			}
		}

		private async Task Save()
		{
			var asset = _asset;
			var effectiveDate = EffectiveDate;
			var savedMeasurements = new List<MobileMeasurement>();

			BusyIndicator.IsBusy = true;

			foreach (var row in _rows.Where(r => r.HasRawValue()))
			{
				var measurement = new MobileMeasurement
				{
					Asset = asset,
					MobileMeasurementType = row.Entity,
					ValueText = row.CurrentValue,
					EffectiveDate = effectiveDate,
					IsValid = true
				};

				MobileMeasurement savedMeasurement;
				try
				{
					savedMeasurement = DatabaseService.Instance.InsertMeasurement(measurement);
				}
				catch (DatabaseConstraintException ex)
				{
					// A value of this type at the same effective date is already stored.
					await DisplayAlert("Save Failed", ex.Message, "OK");
					break;
				}

				if (savedMeasurement == null)
				{
					await DisplayAlert("Save Failed", "An error occurred while saving the measurements. Please try again or contact support.", "OK");
					break;
				}

				savedMeasurements.Add(savedMeasurement);
			}

			if (savedMeasurements.Count == 0)
			{
				BusyIndicator.IsBusy = false;
				return;
			}

			if (SettingsService.SaveMeasurementLocations)
				await SaveMeasurementLocations(savedMeasurements);

			// The insert may have cleared the asset's value-needed flag.
			_asset = DatabaseService.Instance.GetAsset(asset.AssetId.Value);
			HasValueNeeded = _asset.HasMeasurementValueNeeded;
			MessagingCenter.Send(this, MeasurementsSaved, _asset);

			// Values not saved after a failure stay entered.
			var unsavedValues = GetEnteredValues(savedMeasurements.Select(m => m.MeasurementType.MeasurementTypeId.Value).ToList());
			if (!EffectiveDateLockSwitch.IsLocked)
				SetEffectiveDate(DateTime.Now);
			await LoadMeasurementTypesAsync(unsavedValues);

			SyncService.Instance.AutoSyncIfNecessary().Forget();
		}

		/// <summary>
		/// Stores the device's current location with the saved measurements; without a fix they
		/// stay without one.
		/// </summary>
		private async Task SaveMeasurementLocations(List<MobileMeasurement> measurements)
		{
			Location location = null;
			try
			{
				location = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best));
			}
			catch (Exception)
			{
				// Ignore all exceptions
			}

			if (location == null)
				return;

			var wellKnownText = GeoCoordinateUtil.FormatForDb(new GeoCoordinate((decimal)location.Latitude, (decimal)location.Longitude));
			foreach (var measurement in measurements)
			{
				DatabaseService.Instance.UpdateMeasurementLocation(measurement.MeasurementId.Value, wellKnownText);
			}
		}
	}
}

// The stored measurements of one asset and measurement type, newest first, opened from a
// measurement row's history button: a value or its effective date can be changed, and a value
// cleared with its row's clear button is deleted on Save.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.UiComponents;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.UiComponents.MeasurementHistory;
using Dalrenix.Mobile.Xam.Utilities;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.Pages
{
	public class MeasurementHistoryPage : SafeInsetPage
	{
		private readonly MobileAsset _asset;
		private readonly MobileMeasurementType _measurementType;
		private readonly List<IMeasurementHistoryViewModel> _rows = new List<IMeasurementHistoryViewModel>();

		private BusyIndicator BusyIndicator;
		private AssetPathLabel AssetPathLabel;
		private Label NoMeasurementsLabel;
		private ScrollView MeasurementsScrollView;
		private StackLayout MeasurementsStack;
		private StackLayout ButtonsRow;
		private Button CancelButton;
		private Button SaveButton;

		public MeasurementHistoryPage(MobileAsset asset, MobileMeasurementType measurementType)
		{
			_asset = asset;
			_measurementType = measurementType;

			InitializeComponent();

			AssetPathLabel.SetPath(asset);
			CancelButton.Clicked += CancelButton_Clicked;
			SaveButton.Clicked += SaveButton_Clicked;

			LoadMeasurementsAsync().Forget();
		}

		private void InitializeComponent()
		{
			// Rows 0 to 2, 4 and 5 as on the asset's tabs; row 3 holds the measurement rows
			AssetPathLabel = new AssetPathLabel();
			var mainGrid = AbstractAssetSubpage.CreateFrame(this, _measurementType.Name, AssetPathLabel, out BusyIndicator);

			// Row 3: empty label or measurement rows
			NoMeasurementsLabel = AbstractAssetSubpage.AddEmptyLabel(mainGrid, "No measurements");

			MeasurementsScrollView = AbstractAssetSubpage.AddScrollStack(mainGrid, out MeasurementsStack);

			// Row 5: buttons
			CancelButton = AbstractAssetSubpage.CreateToolbarButton("Cancel");
			SaveButton = AbstractAssetSubpage.CreateToolbarButton("Save", false);
			ButtonsRow = AbstractAssetSubpage.AddToolbarRow(mainGrid, CancelButton, SaveButton);
		}

		private async Task LoadMeasurementsAsync()
		{
			BusyIndicator.IsBusy = true;

			await Task.Run(() =>
			{
				// Newest first.
				var measurements = DatabaseService.Instance.GetMeasurements(_asset.AssetId, _measurementType.MeasurementTypeId);

				Device.BeginInvokeOnMainThread(() =>
				{
					ShowRows(measurements);
					BusyIndicator.IsBusy = false;
				});
			});
		}

		private void ShowRows(List<MobileMeasurement> measurements)
		{
			foreach (var row in _rows)
			{
				row.PropertyChanged -= Row_PropertyChanged;
			}
			_rows.Clear();
			MeasurementsStack.Children.Clear();

			// A failed read (null) shows as no measurements.
			foreach (var measurement in measurements ?? new List<MobileMeasurement>())
			{
				var row = HistoricalMeasurementModelFactory.Create(measurement);
				// A measurement of a data type the factory does not know gets no row.
				if (row == null)
					continue;

				row.PropertyChanged += Row_PropertyChanged;
				_rows.Add(row);
				MeasurementsStack.Children.Add(row.GetView());
			}

			NoMeasurementsLabel.IsVisible = _rows.Count == 0;
			MeasurementsScrollView.IsVisible = _rows.Count > 0;
			SaveButton.IsEnabled = false;
		}

		private void Row_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (nameof(IMeasurementHistoryViewModel.IsDirty).Equals(e.PropertyName))
				SaveButton.IsEnabled = _rows.Any(row => row.IsDirty);
		}

		private async Task Dismiss()
		{
			if (Navigation.ModalStack.Count > 0)
			{
				await Navigation.PopModalAsync();
			}
		}

		private async void CancelButton_Clicked(object sender, EventArgs e)
		{
			await Dismiss();
		}

		private async void SaveButton_Clicked(object sender, EventArgs e)
		{
			// Every history row is an entity view model of its data type.
			if (await AbstractAssetSubpage.Validate(this, _rows.Cast<IEntityViewModel>()))
			{
				await Save();
			}
		}

		private async Task Save()
		{
			var isChanged = false;

			BusyIndicator.IsBusy = true;

			foreach (var row in _rows.Where(r => r.IsDirty))
			{
				var measurement = row.Entity;

				if (string.IsNullOrEmpty(row.CurrentValue))
				{
					if (!DatabaseService.Instance.TrashMeasurement(measurement))
					{
						await DisplayAlert("Delete Failed", "An error occurred while deleting the measurement. Please try again or contact support.", "OK");
						break;
					}
				}
				else
				{
					measurement.ValueText = row.CurrentValue;
					measurement.EffectiveDate = row.EffectiveDate;

					try
					{
						if (DatabaseService.Instance.InsertMeasurement(measurement) == null)
						{
							await DisplayAlert("Save Failed", "An error occurred while saving the measurement. Please try again or contact support.", "OK");
							break;
						}
					}
					catch (DatabaseConstraintException ex)
					{
						// Another value of this type is stored at the new effective date.
						await DisplayAlert("Save Failed", ex.Message, "OK");
						break;
					}
				}

				isChanged = true;
			}

			if (isChanged)
			{
				// The asset is read again for its value-needed flag, which a delete may have set.
				MessagingCenter.Send(this, MeasurementsPage.MeasurementsSaved, DatabaseService.Instance.GetAsset(_asset.AssetId.Value));
				SyncService.Instance.AutoSyncIfNecessary().Forget();
			}

			// The rows are read again, so the list shows what is stored.
			await LoadMeasurementsAsync();
		}
	}
}

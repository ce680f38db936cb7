// The asset's Properties tab: its location, its barcode and one row per property type of its asset
// type; Save writes what changed. Built in code like TasksPage.

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Xamarin.Forms;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.UiComponents;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.UiComponents.Properties;
using Dalrenix.Mobile.Xam.Utilities;

namespace Dalrenix.Mobile.Xam.Pages
{
	public class PropertiesPage : AbstractAssetSubpage
	{
		public const string PropertiesSaved = "PropertiesSaved";

		private readonly ICurrentAssetTabChecker _assetTabChecker;
		private readonly List<AbstractEntityViewModel<MobilePropertyType>> _propertyModels = new List<AbstractEntityViewModel<MobilePropertyType>>();
		private AbstractEntityViewModel<GeoCoordinate> _locationModel;
		private BarcodeEntityViewModel _barcodeModel;
		private MobileAsset _asset;
		private bool _isDirty;

		private BusyIndicator BusyIndicator;
		private AssetPathLabel AssetPathLabel;
		private ScrollView PropertiesScrollView;
		private StackLayout PropertiesStack;
		private StackLayout ButtonsRow;
		private Button CancelButton;
		private Button SaveButton;

		public PropertiesPage(ICurrentAssetTabChecker assetTabChecker)
		{
			_assetTabChecker = assetTabChecker;
			InitializeComponent();

			CancelButton.Clicked += (sender, e) => LoadPropertiesAsync().Forget();
			SaveButton.Clicked += SaveButton_Clicked;
			ToolbarItems.Add(new ToolbarItem("Navigate", null, NavigateToAsset));
		}

		/// <summary>
		/// True while any row differs from what is stored; the Save and Cancel buttons follow it.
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

		public override MobileAsset Asset
		{
			get => _asset;
			set
			{
				_asset = value;
				ShowRows(null);
				AssetPathLabel.SetPath(value);
				RequestRefresh(_assetTabChecker, value != null);
			}
		}

		protected override void Load()
		{
			LoadPropertiesAsync().Forget();
		}

		/// <summary>
		/// Every row, location and barcode first.
		/// </summary>
		private IEnumerable<IEntityViewModel> AllModels => (_locationModel == null ? new IEntityViewModel[0] : new IEntityViewModel[] { _locationModel, _barcodeModel }).Concat(_propertyModels);

		/// <summary>
		/// Reads the property types off the main thread and builds the rows on it, as
		/// AssetSelectorPage does.
		/// </summary>
		private async Task LoadPropertiesAsync()
		{
			var asset = _asset;
			if (asset == null)
				return;

			BusyIndicator.IsBusy = true;
			await Task.Run(() =>
			{
				var propertyTypes = DatabaseService.Instance.GetPropertyTypesWithCurrentValue(asset.AssetId.Value);
				Device.BeginInvokeOnMainThread(() =>
				{
					// A later asset's load replaces this one.
					if (asset == _asset)
						ShowRows(propertyTypes ?? new List<MobilePropertyType>());
					BusyIndicator.IsBusy = false;
				});
			});
		}

		/// <summary>
		/// Null clears the rows; otherwise the asset's location and barcode come first, then one
		/// row per property type.
		/// </summary>
		private void ShowRows(List<MobilePropertyType> propertyTypes)
		{
			foreach (var model in AllModels)
				((BindableObject)model).PropertyChanged -= Model_PropertyChanged;
			foreach (var model in _propertyModels)
				model.Dispose();
			_locationModel?.Dispose();
			_barcodeModel?.Dispose();
			_propertyModels.Clear();
			_locationModel = null;
			_barcodeModel = null;
			PropertiesStack.Children.Clear();

			if (propertyTypes != null)
			{
				_locationModel = PropertyInputModelFactory.CreateLocation(_asset.WellKnownText, _asset.AssetId.Value, BusyIndicator);
				_barcodeModel = PropertyInputModelFactory.CreateBarcode(_asset.Barcode, _asset.AssetId.Value, BusyIndicator);
				PropertiesStack.Children.Add(_locationModel.GetView());
				PropertiesStack.Children.Add(_barcodeModel.GetView());
				foreach (var propertyType in propertyTypes)
				{
					var model = PropertyInputModelFactory.Create(propertyType);
					// A type of a data type the factory does not know gets no row.
					if (model == null)
						continue;
					_propertyModels.Add(model);
					PropertiesStack.Children.Add(model.GetView());
				}
				foreach (var model in AllModels)
					((BindableObject)model).PropertyChanged += Model_PropertyChanged;
			}

			PropertiesScrollView.IsVisible = propertyTypes != null;
			RefreshIsDirty();
		}

		private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (nameof(IsDirty).Equals(e.PropertyName))
				RefreshIsDirty();
		}

		private void RefreshIsDirty()
		{
			IsDirty = _locationModel?.IsDirty == true || _barcodeModel?.IsDirty == true || _propertyModels.Any(model => model.IsDirty);
		}

		private async void SaveButton_Clicked(object sender, EventArgs e)
		{
			// An invalid value keeps every value unsaved.
			if (await Validate(this, AllModels))
			{
				await Save();
			}
		}

		/// <summary>
		/// Opens the map at the asset's location; a message tells the user when it cannot.
		/// </summary>
		private async void NavigateToAsset()
		{
			string message = await NavigationUtil.Navigate(_asset?.WellKnownText, _asset?.Name);
			if (message != null)
				await DisplayAlert("Navigation Failed", message, "OK");
		}

		private async Task Save()
		{
			var asset = _asset;
			var assetId = asset.AssetId.Value;

			BusyIndicator.IsBusy = true;
			try
			{
				// The barcode goes first: one used by another asset is refused before anything
				// else is written.
				if (_barcodeModel.IsDirty)
				{
					bool isSaved;
					try
					{
						isSaved = DatabaseService.Instance.UpdateAssetBarcode(assetId, _barcodeModel.CurrentBarcodeValue);
					}
					catch (DatabaseConstraintException ex)
					{
						await DisplayAlert("Save Failed", ex.Message, "OK");
						return;
					}
					if (!isSaved)
					{
						await ShowSaveError();
						return;
					}
				}

				if (_locationModel.IsDirty && !DatabaseService.Instance.UpdateAssetLocation(assetId, _locationModel.CurrentValue))
				{
					await ShowSaveError();
					return;
				}

				foreach (var model in _propertyModels.Where(m => m.IsDirty))
				{
					var propertyType = model.Entity;
					bool isSaved;
					if (string.IsNullOrEmpty(model.CurrentValue))
					{
						// A cleared value removes the stored one.
						isSaved = propertyType.CurrentValue == null || DatabaseService.Instance.TrashProperty(propertyType.CurrentValue);
					}
					else
					{
						// The stored value keeps its id and creation stamps.
						var property = propertyType.CurrentValue ?? new MobileProperty();
						property.Asset = asset;
						property.PropertyType = propertyType;
						property.ValueText = model.CurrentValue;
						property.IsValid = true;
						isSaved = DatabaseService.Instance.InsertProperty(property) != null;
					}
					if (!isSaved)
					{
						await ShowSaveError();
						return;
					}
				}
			}
			finally
			{
				BusyIndicator.IsBusy = false;
			}

			MessagingCenter.Send(this, PropertiesSaved);

			// The location and barcode rows are built from the asset, so it is read again.
			_asset = DatabaseService.Instance.GetAsset(assetId);
			await LoadPropertiesAsync();

			SyncService.Instance.AutoSyncIfNecessary().Forget();
		}

		private Task ShowSaveError()
		{
			return DisplayAlert("Save Failed", "An error occurred while saving the properties. Please try again or contact support.", "OK");
		}

		/// <summary>
		/// The layout of TasksPage: separators around the asset path and the toolbar row; row 3
		/// holds the rows and row 5 the buttons.
		/// </summary>
		private void InitializeComponent()
		{
			AssetPathLabel = new AssetPathLabel();
			AssetPathLabel.SetNoAssetSelected();
			var mainGrid = CreateFrame(this, "Properties", AssetPathLabel, out BusyIndicator);

			// Row 3: location, barcode and property rows
			PropertiesScrollView = AddScrollStack(mainGrid, out PropertiesStack);

			// Row 5: buttons
			CancelButton = CreateToolbarButton("Cancel", false);
			SaveButton = CreateToolbarButton("Save", false);
			ButtonsRow = AddToolbarRow(mainGrid, CancelButton, SaveButton);
		}
	}
}

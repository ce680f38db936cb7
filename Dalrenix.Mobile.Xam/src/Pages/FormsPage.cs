// The asset's Forms tab: its form types, the saved forms of a type, a new form to fill in and
// save, a saved form to view, delete or open as PDF. Built in code like TasksPage.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Xamarin.Essentials;
using Xamarin.Forms;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.UiComponents;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.UiComponents.Forms;
using Dalrenix.Mobile.Xam.Utilities;

namespace Dalrenix.Mobile.Xam.Pages
{
	public class FormsPage : AbstractAssetSubpage
	{
		private static readonly ImageSource ValueNeededIcon = ImageSource.FromFile("ValueNeededIcon");

		public class FormTypesListItem
		{
			public readonly MobileFormType FormType;

			internal FormTypesListItem(MobileFormType formType)
			{
				FormType = formType;
			}

			public string Name => FormType.Name;
			public bool HasValueNeeded => FormType.HasValueNeeded;
			public ImageSource ValueNeededCallout => ValueNeededIcon;
		}

		public class FormsListItem
		{
			public readonly MobileForm Form;

			internal FormsListItem(MobileForm form)
			{
				Form = form;
			}

			public string Name => DateTimeUtil.FormatForUi(Form.EffectiveDate);
			public bool HasValueNeeded => false;
			public ImageSource ValueNeededCallout => null;
		}

		/// <summary>
		/// Gives the page's current token source, which is replaced each time a form closes.
		/// </summary>
		class DownloadCancelTokenSourceProvider : IProvider<CancellationTokenSource>
		{
			private readonly FormsPage _formsPage;

			internal DownloadCancelTokenSourceProvider(FormsPage formsPage)
			{
				_formsPage = formsPage;
			}

			public CancellationTokenSource Get()
			{
				return _formsPage._downloadCancelTokenSource;
			}
		}

		private readonly ICurrentAssetTabChecker _assetTabChecker;
		private MobileAsset _asset;
		private MobileFormType _selectedFormType;
		private View _listContent;
		private View _listButtonsRow;
		/// <summary>
		/// The form in the editor or viewer and one view model per field value; each is disposed
		/// when the form closes, which ends its ExpressionEvaluator's subscriptions.
		/// </summary>
		private MobileForm _openForm;
		private readonly List<AbstractEntityViewModel<MobileFormFieldValue>> _formFieldModels = new List<AbstractEntityViewModel<MobileFormFieldValue>>();
		private CancellationTokenSource _downloadCancelTokenSource = new CancellationTokenSource();

		private BusyIndicator BusyIndicator;
		private AssetPathLabel AssetPathLabel;
		private Label FormTypeLabel;
		private Label NoItemsLabel;
		private ListView FormTypesListView;
		private ListView FormsListView;
		private ScrollView FormScrollView;
		private StackLayout EffectiveDateRow;
		private DatePicker EffectiveDatePicker;
		private TimePicker EffectiveTimePicker;
		private StackLayout FormFieldsStack;
		private StackLayout TypeButtonsRow;
		private Button NewButton;
		private Button FormsButton;
		private StackLayout FormsButtonsRow;
		private Button BackButton;
		private Button ViewButton;
		private Button PdfButton;
		private Button DeleteButton;
		private StackLayout ViewerButtonsRow;
		private Button CloseButton;
		private StackLayout EditorButtonsRow;
		private Button CancelButton;
		private Button SaveButton;

		public FormsPage(ICurrentAssetTabChecker assetTabChecker)
		{
			_assetTabChecker = assetTabChecker;
			InitializeComponent();

			FormTypesListView.ItemSelected += (sender, e) => RefreshButtons();
			FormsListView.ItemSelected += (sender, e) => RefreshButtons();
			NewButton.Clicked += (sender, e) => OpenNewForm();
			FormsButton.Clicked += (sender, e) => ShowForms((FormTypesListView.SelectedItem as FormTypesListItem)?.FormType).Forget();
			BackButton.Clicked += (sender, e) => ShowFormTypes().Forget();
			ViewButton.Clicked += (sender, e) => OpenSavedForm((FormsListView.SelectedItem as FormsListItem)?.Form);
			PdfButton.Clicked += PdfButton_Clicked;
			DeleteButton.Clicked += DeleteButton_Clicked;
			CloseButton.Clicked += (sender, e) => CloseForm();
			CancelButton.Clicked += (sender, e) => CloseForm();
			SaveButton.Clicked += SaveButton_Clicked;
			EffectiveDatePicker.DateSelected += (sender, e) => EffectiveDateChanged();
			EffectiveTimePicker.PropertyChanged += (sender, e) =>
			{
				if (TimePicker.TimeProperty.PropertyName.Equals(e.PropertyName))
					EffectiveDateChanged();
			};
		}

		public override bool IsDirty { get; protected set; }

		public override MobileAsset Asset
		{
			get => _asset;
			set
			{
				_asset = value;
				CloseForm();
				_selectedFormType = null;
				HasValueNeeded = value?.HasFormValueNeeded ?? false;
				AssetPathLabel.SetPath(value);
				RequestRefresh(_assetTabChecker);
			}
		}

		protected override void Load()
		{
			(_selectedFormType == null ? ShowFormTypes() : ShowForms(_selectedFormType)).Forget();
		}

		#region Lists

		/// <summary>
		/// Reads off the main thread and shows the result on it, as AssetSelectorPage does; a load
		/// for an asset that is no longer shown is dropped.
		/// </summary>
		private Task LoadAsync<T>(Func<MobileAsset, T> load, Action<T> show)
		{
			var asset = _asset;
			BusyIndicator.IsBusy = true;
			return Task.Run(() =>
			{
				var result = asset == null ? default(T) : load(asset);
				Device.BeginInvokeOnMainThread(() =>
				{
					BusyIndicator.IsBusy = false;
					if (asset == _asset)
						show(result);
				});
			});
		}

		private Task ShowFormTypes()
		{
			_selectedFormType = null;
			return LoadAsync(asset => DatabaseService.Instance.GetFormTypes(asset.AssetId.Value, asset.AssetType.AssetTypeId.Value), formTypes =>
			{
				var items = (formTypes ?? new List<MobileFormType>()).Select(formType => new FormTypesListItem(formType)).ToList();
				if (_asset != null)
					HasValueNeeded = items.Any(item => item.HasValueNeeded);
				FormTypesListView.ItemsSource = items;
				NoItemsLabel.Text = "No form types";
				ShowState(items.Count > 0 ? FormTypesListView : null, TypeButtonsRow);
			});
		}

		private Task ShowForms(MobileFormType formType)
		{
			if (formType == null)
				return Task.CompletedTask;
			_selectedFormType = formType;
			return LoadAsync(asset => DatabaseService.Instance.GetForms(asset.AssetId, formType.FormTypeId).Result, forms =>
			{
				var items = (forms ?? new List<MobileForm>()).Select(form => new FormsListItem(form)).ToList();
				FormsListView.ItemsSource = items;
				FormTypeLabel.Text = formType.Name;
				NoItemsLabel.Text = "No forms";
				ShowState(items.Count > 0 ? FormsListView : null, FormsButtonsRow);
			});
		}

		/// <summary>
		/// Shows one view of row 3 (null: the empty label) and one button row of row 5; a list
		/// and its buttons are kept to go back to when a form closes.
		/// </summary>
		private void ShowState(View content, View buttonsRow)
		{
			if (buttonsRow == TypeButtonsRow || buttonsRow == FormsButtonsRow)
			{
				_listContent = content;
				_listButtonsRow = buttonsRow;
			}
			FormTypeLabel.IsVisible = buttonsRow != TypeButtonsRow;
			NoItemsLabel.IsVisible = content == null;
			foreach (var view in new View[] { FormTypesListView, FormsListView, FormScrollView })
				view.IsVisible = view == content;
			foreach (var view in new View[] { TypeButtonsRow, FormsButtonsRow, ViewerButtonsRow, EditorButtonsRow })
				view.IsVisible = view == buttonsRow;
			RefreshButtons();
		}

		private void RefreshButtons()
		{
			var hasFormType = FormTypesListView.SelectedItem != null;
			NewButton.IsEnabled = hasFormType;
			FormsButton.IsEnabled = hasFormType;
			var form = (FormsListView.SelectedItem as FormsListItem)?.Form;
			ViewButton.IsEnabled = form != null;
			DeleteButton.IsEnabled = form != null;
			// Only a form the server has (one that was synced) has a PDF.
			PdfButton.IsEnabled = form != null && !form.IsNew;
		}

		#endregion

		#region Form

		private void OpenNewForm()
		{
			var formType = (FormTypesListView.SelectedItem as FormTypesListItem)?.FormType;
			if (formType == null || _asset == null)
				return;
			_selectedFormType = formType;
			var form = new MobileForm
			{
				Asset = _asset,
				MobileFormType = formType,
				EffectiveDate = DateTime.Now,
				MobileValues = formType.MobileFields.Select(field => new MobileFormFieldValue { MobileFormTypeField = field }).ToList()
			};
			OpenForm(form, true);
		}

		private void OpenSavedForm(MobileForm form)
		{
			if (form == null)
				return;
			OpenForm(form, false);
		}

		private void OpenForm(MobileForm form, bool isEditable)
		{
			CloseForm();
			FormTypeLabel.Text = form.FormType.Name;
			EffectiveDatePicker.Date = form.EffectiveDate.Value.Date;
			EffectiveTimePicker.Time = form.EffectiveDate.Value.TimeOfDay;
			EffectiveDateRow.IsEnabled = isEditable;
			_openForm = form;

			var factory = new FormFieldInputModelFactory(form, BusyIndicator, new DownloadCancelTokenSourceProvider(this));
			// A saved form of a type with no fields has no values.
			foreach (var value in form.MobileValues ?? new List<MobileFormFieldValue>())
			{
				var model = factory.Create(value, isEditable);
				if (model == null)
					continue;
				model.PropertyChanged += (sender, e) =>
				{
					if (e.PropertyName == nameof(model.IsDirty))
						IsDirty = _openForm != null && _formFieldModels.Any(m => m.IsDirty);
				};
				_formFieldModels.Add(model);
				FormFieldsStack.Children.Add(model.GetView());
			}
			IsDirty = isEditable && _formFieldModels.Any(m => m.IsDirty);
			ShowState(FormScrollView, isEditable ? EditorButtonsRow : ViewerButtonsRow);
		}

		/// <summary>
		/// Disposes every field of the open form and goes back to the list it was opened from.
		/// </summary>
		private void CloseForm()
		{
			if (_openForm == null)
				return;
			_openForm = null;
			// The form's downloads stop; later ones (a PDF) get a new source.
			_downloadCancelTokenSource.Cancel();
			_downloadCancelTokenSource = new CancellationTokenSource();
			foreach (var model in _formFieldModels)
				model.Dispose();
			_formFieldModels.Clear();
			FormFieldsStack.Children.Clear();
			IsDirty = false;
			ShowState(_listContent, _listButtonsRow);
		}

		private DateTime GetEffectiveDate()
		{
			return EffectiveDatePicker.Date.Date + EffectiveTimePicker.Time;
		}

		private void EffectiveDateChanged()
		{
			if (_openForm == null || !EffectiveDateRow.IsEnabled)
				return;
			var effectiveDate = GetEffectiveDate();
			_openForm.EffectiveDate = effectiveDate;
			MessagingCenter.Send(this, "FormEffectiveDateChanged", effectiveDate);
		}

		private async void SaveButton_Clicked(object sender, EventArgs e)
		{
			var form = _openForm;
			if (form == null || !await Validate(this, _formFieldModels))
				return;

			form.EffectiveDate = GetEffectiveDate();
			foreach (var model in _formFieldModels)
			{
				var value = model.Entity;
				value.IsValid = model.IsValid;
				if (model is AttachmentEntityViewModel<MobileFormFieldValue> attachmentModel)
				{
					var attachmentValue = FormFieldAttachmentAdapter.ToFormFieldValue(attachmentModel.CurrentAttachment);
					value.FileName = attachmentValue.FileName;
					value.FileType = attachmentValue.FileType;
					value.FileSize = attachmentValue.FileSize;
					value.FileContent = attachmentValue.FileContent;
				}
				else
				{
					value.ValueText = model.CurrentValue;
				}
			}

			MobileForm savedForm;
			try
			{
				savedForm = DatabaseService.Instance.InsertForm(form);
			}
			catch (DatabaseConstraintException ex)
			{
				// InsertForm gave the form an id before it failed; the next try is a new form again.
				form.FormId = null;
				await DisplayAlert("Save Failed", ex.Message, "OK");
				return;
			}
			if (savedForm == null)
			{
				form.FormId = null;
				await DisplayAlert("Save Failed", "An error occurred while saving the form. Please try again or contact support.", "OK");
				return;
			}

			if (SettingsService.SaveFormLocations)
				SaveFormLocation(savedForm.FormId.Value).Forget();

			FormsChanged();
			CloseForm();
			ShowForms(savedForm.MobileFormType).Forget();
			SyncService.Instance.AutoSyncIfNecessary().Forget();
		}

		/// <summary>
		/// Stores the device's position on the saved form, when it can be had.
		/// </summary>
		private static async Task SaveFormLocation(Guid formId)
		{
			if (!await RuntimePermissionsChecker.VerifyLocationPermissions())
				return;
			var location = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best));
			if (location == null)
				return;
			DatabaseService.Instance.UpdateFormLocation(formId,
				GeoCoordinateUtil.FormatForDb(new GeoCoordinate((decimal)location.Latitude, (decimal)location.Longitude)));
		}

		/// <summary>
		/// A saved or deleted form can change the asset's value-needed flags: the asset is read
		/// again and sent to the asset selectors.
		/// </summary>
		private void FormsChanged()
		{
			_asset = DatabaseService.Instance.GetAsset(_asset.AssetId.Value);
			HasValueNeeded = _asset.HasFormValueNeeded;
			MessagingCenter.Send(this, "FormsSaved", _asset);
		}

		private void DeleteButton_Clicked(object sender, EventArgs e)
		{
			var form = (FormsListView.SelectedItem as FormsListItem)?.Form;
			if (form == null)
				return;

			// The full asset lets the value-needed flags of its parents be refreshed too.
			form.Asset = _asset;
			if (!DatabaseService.Instance.TrashForm(form))
				ShowDeleteFailed("form");

			FormsChanged();
			ShowForms(_selectedFormType).Forget();
			SyncService.Instance.AutoSyncIfNecessary().Forget();
		}

		private async void PdfButton_Clicked(object sender, EventArgs e)
		{
			var form = (FormsListView.SelectedItem as FormsListItem)?.Form;
			if (form == null)
				return;

			var pdfService = DependencyService.Get<AbstractFormPdfService>();
			BusyIndicator.IsBusy = true;
			try
			{
				await pdfService.DownloadPdf(form, _downloadCancelTokenSource.Token);
			}
			catch (TaskCanceledException)
			{
				return;
			}
			catch (Exception ex)
			{
				await DisplayAlert("Download Failed", ex.Message, "OK");
				return;
			}
			finally
			{
				BusyIndicator.IsBusy = false;
			}

			if (!pdfService.OpenPdf(form, out string errorMessage))
				await DisplayAlert("Open Failed", errorMessage, "OK");
		}

		#endregion

		private static DataTemplate CreateItemTemplate()
		{
			return new DataTemplate(() =>
			{
				var nameLabel = new Label { LineBreakMode = LineBreakMode.TailTruncation, HorizontalOptions = LayoutOptions.StartAndExpand };
				nameLabel.SetBinding(Label.TextProperty, "Name");
				nameLabel.SetDynamicResource(Label.TextColorProperty, "TextColor");
				var valueNeededImage = new Image { Margin = new Thickness(6, 0, 0, 0) };
				valueNeededImage.SetBinding(Image.SourceProperty, "ValueNeededCallout");
				valueNeededImage.SetBinding(IsVisibleProperty, "HasValueNeeded");
				return new ViewCell
				{
					View = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = new Thickness(15, 10), Children = { nameLabel, valueNeededImage } }
				};
			});
		}

		/// <summary>
		/// The layout of TasksPage: separators around the asset path and the toolbar row; row 3
		/// holds the empty label, the form type list, the form list or the open form, and row 5 the
		/// buttons of whichever is shown.
		/// </summary>
		private void InitializeComponent()
		{
			// Row 1: asset path, and the form type's name below it once a type is open
			AssetPathLabel = new AssetPathLabel();
			AssetPathLabel.SetNoAssetSelected();
			FormTypeLabel = new Label
			{
				HorizontalOptions = LayoutOptions.Center,
				Margin = new Thickness(5),
				IsVisible = false
			};
			FormTypeLabel.SetDynamicResource(Label.TextColorProperty, "TextColor");
			var pathStack = new StackLayout { Spacing = 0, Children = { AssetPathLabel, FormTypeLabel } };
			var mainGrid = CreateFrame(this, "Forms", pathStack, out BusyIndicator);

			// Row 3: empty label, form type list, form list or the open form
			NoItemsLabel = AddEmptyLabel(mainGrid, "No form types");

			FormTypesListView = AddListView(mainGrid, CreateItemTemplate());
			FormsListView = AddListView(mainGrid, CreateItemTemplate());

			EffectiveDatePicker = new DatePicker { Format = DateUtil.ShortDateFormat };
			EffectiveTimePicker = new TimePicker { Format = DateTimeUtil.TimeFormat };
			EffectiveDateRow = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Children =
				{
					new Label { Text = "Effective Date: ", VerticalOptions = LayoutOptions.Center },
					EffectiveDatePicker,
					EffectiveTimePicker
				}
			};
			FormFieldsStack = new StackLayout { Orientation = StackOrientation.Vertical, Spacing = 0 };
			FormScrollView = new ScrollView
			{
				Padding = new Thickness(15, 5),
				IsVisible = false,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Content = new StackLayout { Spacing = 0, Children = { EffectiveDateRow, FormFieldsStack } }
			};
			Grid.SetRow(FormScrollView, 3);
			mainGrid.Children.Add(FormScrollView);

			// Row 5: form type buttons, form list buttons, viewer buttons or editor buttons
			NewButton = CreateToolbarButton("New");
			FormsButton = CreateToolbarButton("Forms");
			TypeButtonsRow = AddToolbarRow(mainGrid, NewButton, FormsButton);

			BackButton = CreateToolbarButton("Back");
			ViewButton = CreateToolbarButton("View");
			PdfButton = CreateToolbarButton("PDF");
			DeleteButton = CreateToolbarButton("Delete");
			FormsButtonsRow = AddToolbarRow(mainGrid, BackButton, ViewButton, PdfButton, DeleteButton);

			CloseButton = CreateToolbarButton("Close");
			ViewerButtonsRow = AddToolbarRow(mainGrid, CloseButton);

			CancelButton = CreateToolbarButton("Cancel");
			SaveButton = CreateToolbarButton("Save");
			EditorButtonsRow = AddToolbarRow(mainGrid, CancelButton, SaveButton);
			foreach (var row in new View[] { FormsButtonsRow, ViewerButtonsRow, EditorButtonsRow })
				row.IsVisible = false;

			RefreshButtons();
		}
	}
}

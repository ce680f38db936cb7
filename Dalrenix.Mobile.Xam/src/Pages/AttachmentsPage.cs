// The asset's Attachments tab: its attachments newest first, a new one from the gallery or the
// camera with a name, category and description, viewing and deleting one. Built in code like TasksPage.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Xamarin.Forms;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.UiComponents;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.Validators;

namespace Dalrenix.Mobile.Xam.Pages
{
	/// <summary>
	/// Setting Asset cancels downloads, closes any open editor and calls RequestRefresh, and Load
	/// then starts the list load. The page switches between the list with the New, View and Delete
	/// buttons and the editor with Cancel and Save.
	/// </summary>
	public class AttachmentsPage : AbstractAssetSubpage
	{
		/// <summary>
		/// Resolved once through DependencyService when the class initializes, so a platform
		/// implementation must already be registered. The preview bounds below are computed from it
		/// at that same point.
		/// </summary>
		private static readonly IDisplayUnitConverter _displayUnitConverter = DependencyService.Get<IDisplayUnitConverter>();
		/// <summary>
		/// The bounds AttachmentEntityViewModel uses, so both find the same cached preview file.
		/// </summary>
		private static readonly int _maxPreviewWidthPx = _displayUnitConverter.ToPixels(200);
		/// <summary>
		/// The bounds 200 by 150 display units become pixels once per process. For example, at
		/// density 2 they give 400 by 300, the same numbers that are used when loading, creating
		/// and locating previews.
		/// </summary>
		private static readonly int _maxPreviewHeightPx = _displayUnitConverter.ToPixels(150);
		private static readonly IFileAdapter _file = DependencyService.Get<IFileAdapter>();

		public class AttachmentsListItem
		{
			public readonly MobileAttachment Attachment;

			internal AttachmentsListItem(MobileAttachment attachment, byte[] preview)
			{
				Attachment = attachment;
				// The lambda makes a new MemoryStream over the same bytes each time the source is
				// opened, so the image can load more than once. A null preview leaves the cell's
				// image empty.
				Preview = preview == null ? null : ImageSource.FromStream(() => new MemoryStream(preview));
			}

			public string Name => Attachment.Name;
			/// <summary>
			/// Gives the formatted creation date alone, or the date, " - " and the category name
			/// when the attachment has a category.
			/// </summary>
			public string Detail => DateTimeUtil.FormatForUi(Attachment.CreateDate) + (Attachment.AttachmentCategory == null ? "" : " - " + Attachment.AttachmentCategory.Name);
			public string Description => Attachment.Description;
			public bool HasDescription => !string.IsNullOrEmpty(Attachment.Description);
			public ImageSource Preview { get; }
		}

		/// <summary>
		/// Gives the page's current token source, which is replaced each time the tab is left.
		/// </summary>
		class DownloadCancelTokenSourceProvider : IProvider<CancellationTokenSource>
		{
			private readonly AttachmentsPage _attachmentsPage;

			internal DownloadCancelTokenSourceProvider(AttachmentsPage attachmentsPage)
			{
				_attachmentsPage = attachmentsPage;
			}

			public CancellationTokenSource Get()
			{
				// Reads the field on every call instead of keeping one source. A view model
				// therefore gets whichever source replaced the cancelled one.
				return _attachmentsPage._downloadCancelTokenSource;
			}
		}

		/// <summary>
		/// The file row of a new attachment; its browse and camera buttons fill the attachment.
		/// </summary>
		class NewAttachmentAdapter : AbstractEntityAdapter<MobileAttachment>
		{
			private readonly MobileAttachment _attachment;

			internal NewAttachmentAdapter(MobileAttachment attachment)
			{
				_attachment = attachment;
			}

			/// <summary>
			/// Entity and AttachmentValue are the same blank MobileAttachment that OpenEditor
			/// creates for each editor session.
			/// </summary>
			public override MobileAttachment Entity => _attachment;
			public override MobileAttachment AttachmentValue => _attachment;
			public override string Prompt => "File";
			public override string Value => null;
			public override bool Required => true;
			protected override Unit Unit => null;
			public override string Detail => null;
			public override bool IsEditable => true;
		}

		/// <summary>
		/// An attachment needs a file and a name.
		/// </summary>
		class AttachmentValidator : EntityValidatorAdapter
		{
			/// <summary>
			/// Content is checked before the name, so an attachment missing both reports the
			/// missing file.
			/// </summary>
			public override bool ValidateAttachment(string fileName, bool hasContent, out string errorMessage)
			{
				if (!hasContent)
				{
					errorMessage = "The attachment must include a file.";
					return false;
				}
				if (string.IsNullOrEmpty(fileName))
				{
					errorMessage = "The attachment must have a name.";
					return false;
				}

				errorMessage = null;
				return true;
			}
		}

		private readonly ICurrentAssetTabChecker _assetTabChecker;
		private readonly AbstractAttachmentService _attachmentService = DependencyService.Get<AbstractAttachmentService>();
		private MobileAsset _asset;
		private List<MobileAttachmentCategory> _categories = new List<MobileAttachmentCategory>();
		/// <summary>
		/// The file row of the attachment in the editor; null while the list shows.
		/// </summary>
		private AttachmentEntityViewModel<MobileAttachment> _fileModel;
		/// <summary>
		/// Replaced, never reused, after cancellation. Loads and downloads take its token when they
		/// start.
		/// </summary>
		private CancellationTokenSource _downloadCancelTokenSource = new CancellationTokenSource();

		private BusyIndicator BusyIndicator;
		private AssetPathLabel AssetPathLabel;
		private Label NoAttachmentsLabel;
		private ListView AttachmentsListView;
		private ScrollView EditorScrollView;
		private StackLayout EditorStack;
		private Picker CategoryPicker;
		private Editor DescriptionEditor;
		private StackLayout ListButtonsRow;
		private Button NewButton;
		private Button ViewButton;
		private Button DeleteButton;
		private StackLayout EditorButtonsRow;
		private Button CancelButton;
		private Button SaveButton;

		public AttachmentsPage(ICurrentAssetTabChecker assetTabChecker)
		{
			_assetTabChecker = assetTabChecker;
			InitializeComponent();

			AttachmentsListView.ItemSelected += (sender, e) => RefreshButtons();
			NewButton.Clicked += (sender, e) => OpenEditor();
			ViewButton.Clicked += ViewButton_Clicked;
			DeleteButton.Clicked += DeleteButton_Clicked;
			CancelButton.Clicked += (sender, e) => CloseEditor();
			SaveButton.Clicked += SaveButton_Clicked;
			CategoryPicker.SelectedIndexChanged += (sender, e) => RefreshIsDirty();
			DescriptionEditor.TextChanged += (sender, e) => RefreshIsDirty();
		}

		public override bool IsDirty { get; protected set; }

		public override MobileAsset Asset
		{
			get => _asset;
			set
			{
				_asset = value;
				// Downloads are cancelled before the editor closes and the refresh is requested,
				// so previews still loading for the previous asset stop.
				CancelDownloads();
				CloseEditor();
				AssetPathLabel.SetPath(value);
				RequestRefresh(_assetTabChecker);
			}
		}

		protected override void Load()
		{
			// The task is not awaited here. LoadAttachmentsAsync returns its results to the main
			// thread itself.
			LoadAttachmentsAsync().Forget();
		}

		/// <summary>
		/// Leaving the tab stops its downloads; the next ones get a new token source.
		/// </summary>
		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			CancelDownloads();
		}

		private void CancelDownloads()
		{
			// Not disposed: a download may still be registering on its token.
			var cts = _downloadCancelTokenSource;
			// The new source is stored before the old one is cancelled, so code that reacts to the
			// cancellation already sees the fresh source.
			_downloadCancelTokenSource = new CancellationTokenSource();
			cts.Cancel();
		}

		/// <summary>
		/// Reads the attachments off the main thread, fetching missing previews of pictures from
		/// the server, and fills the list on it, as AssetSelectorPage does.
		/// </summary>
		private async Task LoadAttachmentsAsync()
		{
			// Captures the asset at the start. The check on the main thread then compares against
			// this value, and the background work uses it instead of the field.
			var asset = _asset;
			if (asset == null)
			{
				ShowAttachments(new List<AttachmentsListItem>());
				return;
			}

			// The token is taken now, so leaving the tab or changing the asset during the load
			// cancels this load's preview downloads.
			var cancelToken = _downloadCancelTokenSource.Token;
			BusyIndicator.IsBusy = true;
			await Task.Run(async () =>
			{
				var items = new List<AttachmentsListItem>();
				// Previews are fetched one at a time in list order, each awaited before the next.
				// A null list from the database counts as empty.
				foreach (var attachment in await DatabaseService.Instance.GetAttachments(asset.AssetId) ?? new List<MobileAttachment>())
					items.Add(new AttachmentsListItem(attachment, await LoadPreview(attachment, cancelToken)));
				Device.BeginInvokeOnMainThread(() =>
				{
					// A later asset's load replaces this one.
					if (asset == _asset)
						ShowAttachments(items);
					// Runs whether or not the items were shown, so the indicator clears even when
					// the result is dropped.
					BusyIndicator.IsBusy = false;
				});
			});
		}

		/// <summary>
		/// The cached preview, else the server's; null when the file is no picture or there is none.
		/// </summary>
		private async Task<byte[]> LoadPreview(MobileAttachment attachment, CancellationToken cancelToken)
		{
			// A file that is not an image gets no preview, with no download and no file read.
			if (!attachment.FileType.IsImage())
				return null;

			// The cache path depends on the id and both pixel bounds, so the path differs if other
			// bounds are passed.
			string previewFilePath = _attachmentService.GetAttachmentPreviewFilePath(attachment.AttachmentId.Value, _maxPreviewWidthPx, _maxPreviewHeightPx);
			if (!_file.Exists(previewFilePath))
			{
				try
				{
					await _attachmentService.LoadAttachmentPreview(attachment, _maxPreviewWidthPx, _maxPreviewHeightPx, cancelToken);
				}
				catch (Exception)
				{
					// No preview, as when offline or cancelled
					return null;
				}
			}
			// Reached when the file already existed or the download returned without throwing, and
			// then reads the file at that path.
			return _file.ReadAllBytes(previewFilePath);
		}

		private void ShowAttachments(List<AttachmentsListItem> items)
		{
			AttachmentsListView.ItemsSource = items;
			// ShowEditor(false) recomputes from the new items whether the list or the empty label
			// shows.
			ShowEditor(false);
		}

		private void RefreshButtons()
		{
			var hasSelection = AttachmentsListView.SelectedItem != null;
			// New needs an asset, while View and Delete need a selected row.
			NewButton.IsEnabled = _asset != null;
			ViewButton.IsEnabled = hasSelection;
			DeleteButton.IsEnabled = hasSelection;
		}

		private void OpenEditor()
		{
			if (_asset == null)
				return;

			// Categories are read again on each open, so the picker's items and _categories share
			// one order. Save relies on that order when it indexes _categories by SelectedIndex.
			_categories = DatabaseService.Instance.GetAttachmentCategories() ?? new List<MobileAttachmentCategory>();
			CategoryPicker.ItemsSource = _categories.Select(category => category.Name).ToList();
			// An index of -1 means no category. RefreshIsDirty treats any index of 0 or more as a
			// change.
			CategoryPicker.SelectedIndex = -1;
			DescriptionEditor.Text = "";

			_fileModel = new AttachmentEntityViewModel<MobileAttachment>(new NewAttachmentAdapter(new MobileAttachment()), new AttachmentValidator(), BusyIndicator, new DownloadCancelTokenSourceProvider(this));
			// Only the model's IsDirty changes feed the page's dirty flag. Other property changes
			// are ignored.
			_fileModel.PropertyChanged += (sender, e) =>
			{
				if (nameof(IsDirty).Equals(e.PropertyName))
					RefreshIsDirty();
			};
			// Inserted at index 0 so the file row sits above the category and description rows
			// that InitializeComponent added.
			EditorStack.Children.Insert(0, _fileModel.GetView());
			ShowEditor(true);
		}

		private void CloseEditor()
		{
			// With no editor open, only the dirty flag and the visibility are reset, which the
			// Asset setter and ShowAttachments rely on.
			if (_fileModel != null)
			{
				EditorStack.Children.Remove(_fileModel.GetView());
				_fileModel.Dispose();
				_fileModel = null;
			}
			IsDirty = false;
			ShowEditor(false);
		}

		private void ShowEditor(bool isEditing)
		{
			EditorScrollView.IsVisible = isEditing;
			EditorButtonsRow.IsVisible = isEditing;
			ListButtonsRow.IsVisible = !isEditing;
			// The list shows only with at least one item. A null ItemsSource gives null, which
			// fails the == true test, so the empty label shows instead.
			AttachmentsListView.IsVisible = !isEditing && AttachmentsListView.ItemsSource?.Cast<object>().Any() == true;
			NoAttachmentsLabel.IsVisible = !isEditing && !AttachmentsListView.IsVisible;
			RefreshButtons();
		}

		private void RefreshIsDirty()
		{
			// Dirty means an editor is open and has a file change, a chosen category, or a
			// non-empty description. With no editor open it is always false.
			IsDirty = _fileModel != null && (_fileModel.IsDirty || CategoryPicker.SelectedIndex >= 0 || !string.IsNullOrEmpty(DescriptionEditor.Text));
		}

		private async void SaveButton_Clicked(object sender, EventArgs e)
		{
			// When validation fails, the editor stays open with what was entered.
			if (!await Validate(this, new[] { _fileModel }))
				return;

			var attachment = _fileModel.CurrentAttachment;
			attachment.Asset = _asset;
			// SelectedIndex -1 stores no category. Otherwise the index picks from _categories,
			// whose order matches the picker's items.
			attachment.AttachmentCategory = CategoryPicker.SelectedIndex >= 0 ? _categories[CategoryPicker.SelectedIndex] : null;
			attachment.Description = string.IsNullOrEmpty(DescriptionEditor.Text) ? null : DescriptionEditor.Text;

			// A null result from InsertAttachment means the save failed. The editor stays open so
			// the user can try again.
			if (DatabaseService.Instance.InsertAttachment(attachment) == null)
			{
				await DisplayAlert("Save Failed", "An error occurred while saving the attachment. Please try again or contact support.", "OK");
				return;
			}
			// The list shows the picture's preview without asking the server for it.
			if (attachment.FileType.IsImage())
				_attachmentService.CreateAttachmentPreview(attachment.AttachmentId.Value, attachment.Content, _maxPreviewWidthPx, _maxPreviewHeightPx);

			// The editor closes only after a successful insert, then the list reloads and a sync
			// is requested.
			CloseEditor();
			LoadAttachmentsAsync().Forget();
			SyncService.Instance.AutoSyncIfNecessary().Forget();
		}

		/// <summary>
		/// Downloads the file when it is not cached, then hands it to the device's viewer.
		/// </summary>
		private async void ViewButton_Clicked(object sender, EventArgs e)
		{
			var attachment = (AttachmentsListView.SelectedItem as AttachmentsListItem)?.Attachment;
			if (attachment == null)
				return;

			BusyIndicator.IsBusy = true;
			try
			{
				// A cancellation from leaving the tab or changing the asset returns without any
				// message.
				await _attachmentService.DownloadAttachmentContent(attachment, _downloadCancelTokenSource.Token);
			}
			catch (TaskCanceledException)
			{
				return;
			}
			catch (AttachmentException ex)
			{
				await DisplayAlert("Download Failed", ex.Message, "OK");
				return;
			}
			finally
			{
				// Runs before either catch's return completes, so the busy indicator clears on
				// every path through the try.
				BusyIndicator.IsBusy = false;
			}

			// Reached only after the download completed without cancellation or an
			// AttachmentException.
			if (!_attachmentService.OpenAttachment(attachment, out string errorMessage))
				await DisplayAlert("Open Failed", errorMessage, "OK");
		}

		private void DeleteButton_Clicked(object sender, EventArgs e)
		{
			var attachment = (AttachmentsListView.SelectedItem as AttachmentsListItem)?.Attachment;
			if (attachment == null)
				return;

			// The list reloads and a sync is requested even when trashing failed, so the list
			// shows what the database holds.
			if (!DatabaseService.Instance.TrashAttachment(attachment))
				ShowDeleteFailed("attachment");

			LoadAttachmentsAsync().Forget();
			SyncService.Instance.AutoSyncIfNecessary().Forget();
		}

		private static Label CreatePromptLabel(string text)
		{
			return new Label
			{
				Text = text,
				FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
				Margin = new Thickness(0, 9, 0, 4)
			};
		}

		/// <summary>
		/// The layout of TasksPage: separators around the asset path and the toolbar row; row 3
		/// holds the empty label, the attachment list or the editor, and row 5 the list or editor
		/// buttons.
		/// </summary>
		private void InitializeComponent()
		{
			AssetPathLabel = new AssetPathLabel();
			AssetPathLabel.SetNoAssetSelected();
			var mainGrid = CreateFrame(this, "Attachments", AssetPathLabel, out BusyIndicator);

			// Row 3: empty label, attachment list or attachment editor
			NoAttachmentsLabel = AddEmptyLabel(mainGrid, "No attachments");

			AttachmentsListView = AddListView(mainGrid, new DataTemplate(() =>
			{
				var previewImage = new Image { WidthRequest = 60, HeightRequest = 45, VerticalOptions = LayoutOptions.Center };
				previewImage.SetBinding(Image.SourceProperty, "Preview");
				var nameLabel = new Label { LineBreakMode = LineBreakMode.TailTruncation };
				nameLabel.SetBinding(Label.TextProperty, "Name");
				nameLabel.SetDynamicResource(Label.TextColorProperty, "TextColor");
				var detailLabel = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
				detailLabel.SetBinding(Label.TextProperty, "Detail");
				detailLabel.SetDynamicResource(Label.TextColorProperty, "DetailTextColor");
				var descriptionLabel = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), LineBreakMode = LineBreakMode.WordWrap };
				descriptionLabel.SetBinding(Label.TextProperty, "Description");
				descriptionLabel.SetBinding(IsVisibleProperty, "HasDescription");
				descriptionLabel.SetDynamicResource(Label.TextColorProperty, "TextColor");
				return new ViewCell
				{
					View = new StackLayout
					{
						Orientation = StackOrientation.Horizontal,
						Padding = new Thickness(15, 2),
						Children =
						{
							previewImage,
							new StackLayout { Spacing = 2, HorizontalOptions = LayoutOptions.FillAndExpand, Children = { nameLabel, detailLabel, descriptionLabel } }
						}
					}
				};
			}));

			CategoryPicker = new Picker
			{
				Title = "Category",
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Picker))
			};
			CategoryPicker.SetDynamicResource(BackgroundColorProperty, "InputBackgroundColor");
			DescriptionEditor = new AutoExpandEditor
			{
				AutoSize = EditorAutoSizeOption.TextChanges
			};
			DescriptionEditor.SetDynamicResource(BackgroundColorProperty, "InputBackgroundColor");
			// The file row goes first when the editor opens.
			EditorScrollView = AddScrollStack(mainGrid, out EditorStack);
			foreach (var view in new View[] { CreatePromptLabel("Category:"), CategoryPicker, CreatePromptLabel("Description:"), DescriptionEditor })
				EditorStack.Children.Add(view);

			// Row 5: list buttons or editor buttons
			NewButton = CreateToolbarButton("New");
			ViewButton = CreateToolbarButton("View");
			DeleteButton = CreateToolbarButton("Delete");
			ListButtonsRow = AddToolbarRow(mainGrid, NewButton, ViewButton, DeleteButton);

			CancelButton = CreateToolbarButton("Cancel");
			SaveButton = CreateToolbarButton("Save");
			EditorButtonsRow = AddToolbarRow(mainGrid, CancelButton, SaveButton);
			EditorButtonsRow.IsVisible = false;

			RefreshButtons();
		}
	}
}

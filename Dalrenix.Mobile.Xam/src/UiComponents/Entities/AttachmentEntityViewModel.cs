/*
 * Shows one attachment field of a form: when the adapter is editable, the user can pick a photo or
 * take one with the camera, and when it is read-only, the user can open the stored file. The
 * constructor builds a grid with the name entry or label in row 0 and buttons beside it. A preview
 * container sits in row 1, and ShowAttachmentPreview and HideAttachmentPreview add or remove it. A
 * new picture is read into CurrentAttachment as name, MIME type, size and bytes, and a preview is
 * built from those bytes in memory. For an attachment that already exists, the preview comes from
 * a cached preview file, is built from the local file, or is fetched by the attachment service.
 * Edits to the name flow back into CurrentAttachment.Name through the entry's PropertyChanged
 * handler.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Plugin.Media.Abstractions;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.Validators;

namespace Dalrenix.Mobile.Xam.UiComponents.Entities
{
	class AttachmentEntityViewModel<T> : AbstractEntityViewModel<T>
	{
		private static readonly IDisplayUnitConverter _displayUnitConverter = DependencyService.Get<IDisplayUnitConverter>();
		/// <summary>
		/// Preview bounds are given in device-independent units and converted to pixels once, when
		/// the class is first used; every preview lookup and preview build uses these pixel values.
		/// </summary>
		private static readonly int _maxPreviewWidthDp = 200;
		private static readonly int _maxPreviewHeightDp = 150;
		private static readonly int _maxPreviewWidthPx = _displayUnitConverter.ToPixels(_maxPreviewWidthDp);
		private static readonly int _maxPreviewHeightPx = _displayUnitConverter.ToPixels(_maxPreviewHeightDp);

		private static readonly FileImageSource _browseIcon = new FileImageSource
		{
			File = "PhotoLibraryIcon.png"
		};
		private static readonly FileImageSource _cameraIcon = new FileImageSource
		{
			File = "AddPhotoIcon.png"
		};
		private static readonly FileImageSource _viewIcon = new FileImageSource
		{
			File = "OpenInBrowserIcon.png"
		};
		private static readonly IFileAdapter _file = DependencyService.Get<IFileAdapter>();

		/// <summary>
		/// Holds the name, type, size and bytes that this view edits; HasRawValue, Validate and
		/// CheckIsDirty all read from it.
		/// </summary>
		internal readonly MobileAttachment CurrentAttachment;

		private readonly Grid _entryLayout;
		private readonly Entry _fileNameEntry;
		private readonly Label _fileNameLabel;
		private readonly Button _browseButton;
		private readonly Button _cameraButton;
		private readonly Button _viewButton;
		private readonly ContentView _attachmentPreviewContainer;
		private readonly Image _attachmentPreviewImage;
		private readonly BusyIndicator _busyIndicator;
		private readonly IProvider<CancellationTokenSource> _downloadCancelTokenSourceProvider;
		private readonly AbstractAttachmentService _attachmentService;

		/// <summary>
		/// Set by the constructor when an attachment id exists and by LoadNewPicture, and cleared
		/// only when CurrentValue is set to null.
		/// </summary>
		public bool HasContent { get; private set; }

		public override string CurrentValue
		{
			get
			{
				// Empty entry text is reported as null, so an empty field and a cleared field give
				// the same value.
				string fileName = _fileNameEntry.Text;
				return (string.IsNullOrEmpty(fileName) ? null : fileName);
			}
			set
			{
				StartCompoundValueChange();
				_valueLabel.Text = value;
				_fileNameLabel.Text = value;
				// Null means removal: the preview is dropped (only when editable) and every
				// attachment field is reset. Any other value only renames, keeping type, size and
				// content.
				if (value == null)
				{
					if (_entityAdapter.IsEditable)
					{
						_attachmentPreviewImage.Source = null;
						HideAttachmentPreview();
					}
					HasContent = false;
					CurrentAttachment.Name = null;
					CurrentAttachment.FileType = null;
					CurrentAttachment.FileSize = null;
					CurrentAttachment.Content = null;
					// If the entry had text, clearing it raises FileNameEntry_PropertyChanged
					// inside the compound change, which sets Name to null again and calls
					// ValueChanged.
					_fileNameEntry.Text = null;
				}
				else
				{
					_fileNameEntry.Text = value;
					CurrentAttachment.Name = value;
				}
				CompleteCompoundValueChange();
			}
		}

		/// <summary>
		/// Uses the SeparateRows layout; the protected overload lets a subclass pass another
		/// ColumnWidthDefinition.
		/// </summary>
		public AttachmentEntityViewModel(AbstractEntityAdapter<T> entityAdapter, IEntityValidator validator, BusyIndicator busyIndicator, IProvider<CancellationTokenSource> downloadCancelTokenSourceProvider) : this(entityAdapter, validator, busyIndicator, downloadCancelTokenSourceProvider, SeparateRows) { }

		protected AttachmentEntityViewModel(AbstractEntityAdapter<T> entityAdapter, IEntityValidator validator, BusyIndicator busyIndicator, IProvider<CancellationTokenSource> downloadCancelTokenSourceProvider, ColumnWidthDefinition columnWidth) : base(entityAdapter, validator, columnWidth)
		{
			_busyIndicator = busyIndicator;
			_downloadCancelTokenSourceProvider = downloadCancelTokenSourceProvider;
			_attachmentService = DependencyService.Get<AbstractAttachmentService>();

			_promptLabel.LineBreakMode = LineBreakMode.WordWrap;
			_valueLabel.LineBreakMode = LineBreakMode.WordWrap;
			CurrentAttachment = entityAdapter.AttachmentValue;
			// A non-null AttachmentId decides whether the view button is visible, whether a
			// preview is loaded and whether HasContent starts true.
			bool prevAttachmentIdExists = (CurrentAttachment?.AttachmentId != null);
			_fileNameLabel = CreateValueLabel();
			_fileNameEntry = new SubmittableEntry
			{
				Margin = new Thickness(0, 0, 3, 0),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				ReturnKeyType = SubmittableEntry.ReturnKeyTypes.Done,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry))
			};
			_fileNameEntry.SetDynamicResource(VisualElement.BackgroundColorProperty, "InputBackgroundColor");
			_fileNameEntry.PropertyChanged += FileNameEntry_PropertyChanged;
			// Starts out holding a running ActivityIndicator; SetPreviewImage and LoadNewPicture
			// replace it with the image once bytes are ready.
			_attachmentPreviewContainer = new ContentView
			{
				Content = new ActivityIndicator
				{
					IsRunning = true,
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					VerticalOptions = LayoutOptions.CenterAndExpand
				},
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Start
			};
			_attachmentPreviewImage = new Image
			{
				Margin = new Thickness(0, 2, 0, 7)
			};
			// Editable layout: the entry takes the star column, and the browse and camera buttons
			// take columns 1 and 2. The preview is placed in row 1 across all three columns, but
			// that row only exists after ShowAttachmentPreview.
			if (entityAdapter.IsEditable)
			{
				_browseButton = new Button
				{
					ImageSource = _browseIcon,
					BackgroundColor = Color.Transparent,
					WidthRequest = 35,
					Margin = new Thickness(2, 0, 3, 0),
					VerticalOptions = LayoutOptions.Center
				};
				_browseButton.Clicked += BrowseButton_Clicked;
				_cameraButton = new Button
				{
					ImageSource = _cameraIcon,
					BackgroundColor = Color.Transparent,
					WidthRequest = 35,
					Margin = new Thickness(2, 0, 3, 0),
					VerticalOptions = LayoutOptions.Center
				};
				_cameraButton.Clicked += CameraButton_Clicked;
				Grid.SetColumn(_browseButton, 1);
				Grid.SetColumn(_cameraButton, 2);
				Grid.SetRow(_attachmentPreviewContainer, 1);
				Grid.SetColumnSpan(_attachmentPreviewContainer, 3);
				_entryLayout = new Grid
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					RowDefinitions =
					{
						new RowDefinition { Height = GridLength.Auto }
					},
					ColumnDefinitions =
					{
						new ColumnDefinition { Width = GridLength.Star },
						new ColumnDefinition { Width = GridLength.Auto },
						new ColumnDefinition { Width = GridLength.Auto }
					},
					RowSpacing = 0,
					ColumnSpacing = 0,
					Children =
					{
						_fileNameEntry,
						_browseButton,
						_cameraButton
					}
				};
				SetValueEntry(_entryLayout);
			}
			else
			{
				// Read-only layout: the file name label sits in the star column, and the view
				// button in column 1 is visible only for an existing attachment id.
				_fileNameLabel.HorizontalOptions = LayoutOptions.StartAndExpand;
				_viewButton = new Button
				{
					ImageSource = _viewIcon,
					BackgroundColor = Color.Transparent,
					Margin = new Thickness(5, 0, 0, 0),
					WidthRequest = 35,
					HorizontalOptions = LayoutOptions.End,
					VerticalOptions = LayoutOptions.Center,
					IsVisible = prevAttachmentIdExists
				};
				_viewButton.Clicked += ViewButton_Clicked;
				Grid.SetColumn(_viewButton, 1);
				Grid.SetRow(_attachmentPreviewContainer, 1);
				Grid.SetColumnSpan(_attachmentPreviewContainer, 2);
				_valueEntry = _entryLayout = new Grid
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					RowDefinitions =
					{
						new RowDefinition { Height = GridLength.Auto }
					},
					ColumnDefinitions =
					{
						new ColumnDefinition { Width = GridLength.Star },
						new ColumnDefinition { Width = GridLength.Auto }
					},
					RowSpacing = 0,
					ColumnSpacing = 0,
					Children =
					{
						_fileNameLabel,
						_viewButton
					}
				};
				// This branch puts the grid into _view itself in place of _valueLabel, while the
				// editable branch hands its grid to SetValueEntry.
				_view.Children.Remove(_valueLabel);
				_view.Children.Add(_valueEntry);
			}
			// The container, still showing its spinner, is added before the asynchronous load
			// starts, so the row is already in place when the load completes.
			if (prevAttachmentIdExists)
			{
				ShowAttachmentPreview();
				LoadAttachmentPreview(entityAdapter);
				HasContent = true;
			}
			// Goes through the setter so that label, entry and Name agree; a null name also resets
			// type, size and content.
			CurrentValue = CurrentAttachment?.Name;
			if (entityAdapter.Value == null)
			{
				// Validity is computed up front only when the adapter has no value.
				RefreshIsValid();
			}
		}

		public override bool HasRawValue()
		{
			// Any single filled piece counts, for example a typed name with no content, or content
			// whose name was erased.
			return (!string.IsNullOrEmpty(_fileNameEntry.Text) ||
				 !string.IsNullOrEmpty(CurrentAttachment.Name) ||
				 !string.IsNullOrEmpty(CurrentAttachment.FileType) ||
				 CurrentAttachment.FileSize != null ||
				 HasContent);
		}

		protected override bool Validate(out string errorMessage)
		{
			// The validator receives only the name and whether content exists, never the bytes.
			return _validator.ValidateAttachment(CurrentAttachment.Name, HasContent, out errorMessage);
		}

		protected override bool CheckIsDirty()
		{
			// Names are compared with null treated as empty. Content is compared by array
			// reference, so a freshly read array counts as a change even when its bytes are
			// identical, for example when the same photo is picked again.
			return (CurrentValue ?? "") != (_entityAdapter.Value ?? "") ||
				CurrentAttachment.Content != _entityAdapter.AttachmentValue.Content;
		}

		protected override void HandleValueChanged()
		{
			base.HandleValueChanged();
			// Clear stays enabled while there is text or a shown preview. The entry and label
			// colours switch between the TextColor and ErrorColor resources according to IsValid.
			SetClearButtonIsEnabled(!string.IsNullOrEmpty(_fileNameEntry.Text) || _attachmentPreviewImage.Source != null);
			_fileNameEntry.SetDynamicResource(Entry.TextColorProperty, (IsValid ? "TextColor" : "ErrorColor"));
			_fileNameLabel.SetDynamicResource(Label.TextColorProperty, (IsValid ? "TextColor" : "ErrorColor"));
		}

		private void LoadAttachmentPreview(AbstractEntityAdapter<T> entityAdapter)
		{
			// Sources are tried in order: the cached preview file, then a preview built from the
			// local attachment file, then a preview loaded by the service. Non-image types hide
			// the preview row at once.
			if (!entityAdapter.AttachmentValue.FileType.IsImage())
			{
				HideAttachmentPreview();
				return;
			}
			MobileAttachment attachment = entityAdapter.AttachmentValue;
			// The path depends on the id and the pixel bounds, so later loads with the same bounds
			// find the same cached file.
			string previewFilePath = _attachmentService.GetAttachmentPreviewFilePath(attachment.AttachmentId.Value, _maxPreviewWidthPx, _maxPreviewHeightPx);
			if (_file.Exists(previewFilePath))
			{
				SetPreviewImage(previewFilePath);
				return;
			}
			string attachmentFilePath = _attachmentService.GetAttachmentFilePath(attachment);
			if (_file.Exists(attachmentFilePath))
			{
				// If the file exists but not the preview, then create the preview now
				_attachmentService.LoadAttachmentContent(attachment, _downloadCancelTokenSourceProvider.Get().Token)
					.ContinueWith(loadAttachmentTask => Device.BeginInvokeOnMainThread(() =>
					{
						// The continuation runs on the main thread whatever the outcome, so it
						// checks for cancellation, faults and empty content itself before building
						// a preview.
						if (loadAttachmentTask.IsCanceled || loadAttachmentTask.Exception != null ||
							attachment.Content == null || attachment.Content.Length == 0)
						{
							HideAttachmentPreview();
						}
						else
						{
							// The preview is read back from previewFilePath right after this call.
							_attachmentService.CreateAttachmentPreview(attachment.AttachmentId.Value, attachment.Content, _maxPreviewWidthPx, _maxPreviewHeightPx);
							SetPreviewImage(previewFilePath);
						}
					})).Forget();
			}
			else
			{
				// With no local file, success is judged by whether the preview file exists
				// afterwards, not by the task's result.
				_attachmentService.LoadAttachmentPreview(attachment, _maxPreviewWidthPx, _maxPreviewHeightPx, _downloadCancelTokenSourceProvider.Get().Token)
					.ContinueWith(loadPreviewTask => Device.BeginInvokeOnMainThread(() =>
					{
						if (loadPreviewTask.IsCanceled || loadPreviewTask.Exception != null ||
							!_file.Exists(previewFilePath))
						{
							HideAttachmentPreview();
						}
						else
						{
							SetPreviewImage(previewFilePath);
						}
					})).Forget();
			}
		}

		void FileNameEntry_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only Text changes matter here: empty text is stored as a null name, and then
			// ValueChanged is called.
			if (Entry.TextProperty.PropertyName.Equals(e.PropertyName))
			{
				string fileName = _fileNameEntry.Text;
				CurrentAttachment.Name = (string.IsNullOrEmpty(fileName) ? null : fileName);
				ValueChanged();
			}
		}

		async void BrowseButton_Clicked(object sender, EventArgs e)
		{
			// When permission is denied, an alert is shown and the picker never opens.
			bool hasMediaPermission = await RuntimePermissionsChecker.VerifyPhotosPermissions();
			if (!hasMediaPermission)
			{
				await Application.Current.MainPage.DisplayAlert("Permission Denied", "Dalrenix does not have access to your device's photos. Please verify that you have media access enabled for Dalrenix in your device settings.", "OK");
				return;
			}
			MediaFile picture = await CameraService.SelectPicture();
			LoadNewPicture(picture);
		}

		async void CameraButton_Clicked(object sender, EventArgs e)
		{
			bool hasCameraPermission = await RuntimePermissionsChecker.VerifyCameraPermissions(true);
			if (!hasCameraPermission)
			{
				await Application.Current.MainPage.DisplayAlert("Permission Denied", "Dalrenix does not have access to your device's camera. Please verify that you have camera access enabled for Dalrenix in your device settings.", "OK");
				return;
			}
			// The current entry text is passed to TakePicture.
			MediaFile picture = await CameraService.TakePicture(_fileNameEntry.Text);
			LoadNewPicture(picture);
		}

		private async void ViewButton_Clicked(object sender, EventArgs e)
		{
			// The busy flag is cleared in finally on every path. Cancellation returns silently, an
			// AttachmentException shows its message, and other exceptions are not caught here.
			_busyIndicator.IsBusy = true;
			MobileAttachment attachment = CurrentAttachment;
			try
			{
				await _attachmentService.DownloadAttachmentContent(attachment, _downloadCancelTokenSourceProvider.Get().Token);
			}
			catch (TaskCanceledException)
			{
				return;
			}
			catch (AttachmentException ex)
			{
				await Application.Current.MainPage.DisplayAlert("Download Failed", ex.Message, "OK");
				return;
			}
			finally
			{
				_busyIndicator.IsBusy = false;
			}
			if (attachment != null)
			{
				if (!_attachmentService.OpenAttachment(CurrentAttachment, out string error))
					await Application.Current.MainPage.DisplayAlert("Open Failed", error, "OK");
			}
		}

		void LoadNewPicture(MediaFile picture)
		{
			// A null picture changes nothing, so the preview row and the compound change are not
			// started.
			if (picture == null)
			{
				return;
			}

			// The row is added before the compound change, so the preview container is in the grid
			// when the image is assigned.
			ShowAttachmentPreview();
			StartCompoundValueChange();

			string fileName = Path.GetFileName(picture.Path);
			string mimeType = _attachmentService.GetMimeType(picture);
			using Stream pictureStream = picture.GetStream();
			long? pictureSize = pictureStream?.Length;
			// The whole stream is copied into an array sized from its Length, so the content holds
			// the full picture in memory.
			byte[] content = new byte[pictureStream.Length];
			pictureStream.CopyTo(new MemoryStream(content));
			CurrentAttachment.Name = fileName;
			CurrentAttachment.FileType = mimeType;
			CurrentAttachment.FileSize = pictureSize;
			CurrentAttachment.Content = content;
			// Marks the attachment as new after all four fields describe the picked picture.
			CurrentAttachment.IsNew = true;
			// Setting the text raises FileNameEntry_PropertyChanged inside the compound change,
			// which writes the same file name to Name.
			_fileNameEntry.Text = fileName;

			// This preview stays in memory; unlike LoadAttachmentPreview, no preview file is read.
			byte[] previewFile = _attachmentService.CreateAttachmentPreview(content, _maxPreviewWidthPx, _maxPreviewHeightPx);
			_attachmentPreviewImage.Source = ImageSource.FromStream(() => new MemoryStream(previewFile));
			_attachmentPreviewContainer.Content = _attachmentPreviewImage;
			HasContent = true;
			CompleteCompoundValueChange();
		}

		private void SetPreviewImage(string previewFilePath)
		{
			// The file is read once; the stream factory creates a new MemoryStream on each call,
			// so the image source can be read more than once.
			byte[] previewContent = _file.ReadAllBytes(previewFilePath);
			_attachmentPreviewImage.Source = ImageSource.FromStream(() => new MemoryStream(previewContent));
			_attachmentPreviewContainer.Content = _attachmentPreviewImage;
		}

		private void ShowAttachmentPreview()
		{
			// The second Auto row is added only when it is missing, so repeated calls do not stack
			// rows.
			if (_entryLayout.RowDefinitions.Count < 2)
			{
				_entryLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			}
			_entryLayout.Children.Add(_attachmentPreviewContainer);
		}

		private void HideAttachmentPreview()
		{
			_entryLayout.Children.Remove(_attachmentPreviewContainer);
			// Removes every row after the first, leaving only the entry row.
			while (_entryLayout.RowDefinitions.Count > 1)
			{
				_entryLayout.RowDefinitions.RemoveAt(1);
			}
		}
	}
}

// The asset's Notes tab: its notes newest first, and an editor to write, change or delete one.
// Built in code like TasksPage.

using System;
using System.Collections.Generic;
using System.Linq;
using Task = System.Threading.Tasks.Task;
using Xamarin.Forms;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.UiComponents;
using Dalrenix.Mobile.Xam.Utilities;

namespace Dalrenix.Mobile.Xam.Pages
{
	public class NotesPage : AbstractAssetSubpage
	{
		public class NotesListItem
		{
			public readonly MobileNote Note;

			internal NotesListItem(MobileNote note)
			{
				Note = note;
			}

			public string EffectiveDate => DateTimeUtil.FormatForUi(Note.EffectiveDate);
			public string Text => Note.GetNoteText();
		}

		private readonly ICurrentAssetTabChecker _assetTabChecker;
		private MobileAsset _asset;
		/// <summary>
		/// The note in the editor (a new one has no id yet) and the text it was opened with.
		/// </summary>
		private MobileNote _editedNote;
		private string _savedText;

		private BusyIndicator BusyIndicator;
		private AssetPathLabel AssetPathLabel;
		private Label NoNotesLabel;
		private ListView NotesListView;
		private Editor NoteEditor;
		private StackLayout ListButtonsRow;
		private Button NewButton;
		private Button EditButton;
		private Button DeleteButton;
		private StackLayout EditorButtonsRow;
		private Button CancelButton;
		private Button SaveButton;

		public NotesPage(ICurrentAssetTabChecker assetTabChecker)
		{
			_assetTabChecker = assetTabChecker;
			InitializeComponent();

			NotesListView.ItemSelected += (sender, e) => RefreshButtons();
			NewButton.Clicked += (sender, e) => OpenEditor(new MobileNote());
			EditButton.Clicked += (sender, e) => OpenEditor((NotesListView.SelectedItem as NotesListItem)?.Note);
			DeleteButton.Clicked += DeleteButton_Clicked;
			CancelButton.Clicked += (sender, e) => CloseEditor();
			SaveButton.Clicked += SaveButton_Clicked;
			NoteEditor.TextChanged += (sender, e) => IsDirty = _editedNote != null && (NoteEditor.Text ?? "") != _savedText;
		}

		public override bool IsDirty { get; protected set; }

		public override MobileAsset Asset
		{
			get => _asset;
			set
			{
				_asset = value;
				CloseEditor();
				AssetPathLabel.SetPath(value);
				RequestRefresh(_assetTabChecker);
			}
		}

		protected override void Load()
		{
			LoadNotesAsync().Forget();
		}

		/// <summary>
		/// Reads the notes off the main thread and fills the list on it, as AssetSelectorPage does.
		/// </summary>
		private async Task LoadNotesAsync()
		{
			var asset = _asset;
			if (asset == null)
			{
				ShowNotes(new List<NotesListItem>());
				return;
			}

			BusyIndicator.IsBusy = true;
			await Task.Run(() =>
			{
				var items = (DatabaseService.Instance.GetNotes(asset.AssetId) ?? new List<MobileNote>())
					.Select(note => new NotesListItem(note)).ToList();
				Device.BeginInvokeOnMainThread(() =>
				{
					// A later asset's load replaces this one.
					if (asset == _asset)
						ShowNotes(items);
					BusyIndicator.IsBusy = false;
				});
			});
		}

		private void ShowNotes(List<NotesListItem> items)
		{
			NotesListView.ItemsSource = items;
			ShowEditor(_editedNote != null);
			RefreshButtons();
		}

		private void RefreshButtons()
		{
			var hasSelection = NotesListView.SelectedItem != null;
			NewButton.IsEnabled = _asset != null;
			EditButton.IsEnabled = hasSelection;
			DeleteButton.IsEnabled = hasSelection;
		}

		private void OpenEditor(MobileNote note)
		{
			if (note == null || _asset == null)
				return;
			_editedNote = note;
			_savedText = note.GetNoteText() ?? "";
			NoteEditor.Text = _savedText;
			ShowEditor(true);
		}

		private void CloseEditor()
		{
			_editedNote = null;
			NoteEditor.Text = "";
			IsDirty = false;
			ShowEditor(false);
		}

		private void ShowEditor(bool isEditing)
		{
			NoteEditor.IsVisible = isEditing;
			EditorButtonsRow.IsVisible = isEditing;
			ListButtonsRow.IsVisible = !isEditing;
			NotesListView.IsVisible = !isEditing && NotesListView.ItemsSource?.Cast<object>().Any() == true;
			NoNotesLabel.IsVisible = !isEditing && !NotesListView.IsVisible;
		}

		/// <summary>
		/// Each line break is kept as a line break and a &lt;br&gt;, so Note.GetNoteText, which drops the
		/// tags, gives back the text as written.
		/// </summary>
		private static string ToNoteHtml(string text)
		{
			return text.Replace("\n", "<br>\n");
		}

		private async void SaveButton_Clicked(object sender, EventArgs e)
		{
			var text = NoteEditor.Text ?? "";
			var note = _editedNote;
			note.Asset = _asset;
			note.NoteHTML = ToNoteHtml(text);
			if (note.NoteId == null)
				note.EffectiveDate = DateTime.Now;

			if (DatabaseService.Instance.InsertNote(note) == null)
			{
				await DisplayAlert("Save Failed", "An error occurred while saving the note. Please try again or contact support.", "OK");
				return;
			}

			CloseEditor();
			LoadNotesAsync().Forget();
			SyncService.Instance.AutoSyncIfNecessary().Forget();
		}

		private void DeleteButton_Clicked(object sender, EventArgs e)
		{
			var note = (NotesListView.SelectedItem as NotesListItem)?.Note;
			if (note == null)
				return;

			if (!DatabaseService.Instance.TrashNote(note))
				ShowDeleteFailed("note");

			LoadNotesAsync().Forget();
			SyncService.Instance.AutoSyncIfNecessary().Forget();
		}

		/// <summary>
		/// The layout of TasksPage: separators around the asset path and the toolbar row; row 3
		/// holds the empty label, the note list or the editor, and row 5 the list or editor buttons.
		/// </summary>
		private void InitializeComponent()
		{
			AssetPathLabel = new AssetPathLabel();
			AssetPathLabel.SetNoAssetSelected();
			var mainGrid = CreateFrame(this, "Notes", AssetPathLabel, out BusyIndicator);

			// Row 3: empty label, note list or note editor
			NoNotesLabel = AddEmptyLabel(mainGrid, "No notes");

			NotesListView = AddListView(mainGrid, new DataTemplate(() =>
			{
				var dateLabel = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
				dateLabel.SetBinding(Label.TextProperty, "EffectiveDate");
				dateLabel.SetDynamicResource(Label.TextColorProperty, "DetailTextColor");
				var textLabel = new Label { LineBreakMode = LineBreakMode.WordWrap };
				textLabel.SetBinding(Label.TextProperty, "Text");
				textLabel.SetDynamicResource(Label.TextColorProperty, "TextColor");
				return new ViewCell
				{
					View = new StackLayout { Padding = new Thickness(15, 2), Spacing = 2, Children = { dateLabel, textLabel } }
				};
			}));

			NoteEditor = new AutoExpandEditor
			{
				Margin = new Thickness(15, 5),
				AutoSize = EditorAutoSizeOption.TextChanges,
				VerticalOptions = LayoutOptions.FillAndExpand,
				IsVisible = false
			};
			NoteEditor.SetDynamicResource(BackgroundColorProperty, "InputBackgroundColor");
			Grid.SetRow(NoteEditor, 3);
			mainGrid.Children.Add(NoteEditor);

			// Row 5: list buttons or editor buttons
			NewButton = CreateToolbarButton("New");
			EditButton = CreateToolbarButton("Edit");
			DeleteButton = CreateToolbarButton("Delete");
			ListButtonsRow = AddToolbarRow(mainGrid, NewButton, EditButton, DeleteButton);

			CancelButton = CreateToolbarButton("Cancel");
			SaveButton = CreateToolbarButton("Save");
			EditorButtonsRow = AddToolbarRow(mainGrid, CancelButton, SaveButton);
			EditorButtonsRow.IsVisible = false;

			RefreshButtons();
		}
	}
}

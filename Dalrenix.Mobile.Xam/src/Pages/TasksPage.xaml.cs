/*
 * Builds the Tasks page in code and wires its buttons to the page's task actions. Bindings read
 * the view model shared through AssetMethods: IsAssetTab and IsTasksPage choose which header shows
 * and whether New is enabled, and HasDeletePermission shows Delete. View, Edit, Delete and Save
 * start disabled, and selecting a list item calls RefreshButtons.
 */
#pragma warning disable RECS0108 // Warns about static fields in generic types

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dalrenix.Utilities;
using Dalrenix.Mobile.Xam.UiComponents;
using Dalrenix.Contract;
using Dalrenix.Contract.Xam.Mobile;
using Plugin.Media;
using Plugin.Media.Abstractions;

namespace Dalrenix.Mobile.Xam.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TasksPage : AbstractAssetSubpage
	{
		private BusyIndicator BusyIndicator;
		private AssetPathLabel AssetPathLabel;
		private StackLayout TaskPageButtonsRow;
		private Button FiltersButton;
		private Button AssignedToMeButton;
		private Label NoTasksLabel;
		private ListView TasksListView;
		private ScrollView TaskEditorScrollView;
		private StackLayout TaskEditorStack;
		private StackLayout ListButtonsRow;
		private Button NewButton;
		private Button ViewButton;
		private Button EditButton;
		private Button DeleteButton;
		private StackLayout ViewerButtonsRow;
		private Button CloseButton;
		private Grid EditorButtonsRow;
		private StackLayout NotifyView;
		private Label NotifyLabel;
		private CheckBox NotifyCheckbox;
		private Button CancelButton;
		private Button SaveButton;

		public TasksPage()
		{
			this.BindingContext = AssetMethods.TasksPage;
			// The view model is shared through AssetMethods, so each new page replaces the
			// completion callback of any earlier one.
			AssetMethods.TasksPage.CompletedAction = TaskItemCompleted;

			// The bindings set while building the layout resolve against the BindingContext
			// assigned above.
			InitializeComponent();

			// Every handler is attached after InitializeComponent because that is where the list
			// and buttons are created; attaching them earlier would dereference null fields.
			TasksListView.ItemSelected += (sender, e) => RefreshButtons();
			FiltersButton.Clicked += (sender, e) => OpenFilters();
			AssignedToMeButton.Clicked += (sender, e) => FilterAssignedToMe();
			NewButton.Clicked += (sender, e) => OpenNewTask();
			// View and Edit both open the current SelectedTask and differ only in the flag passed
			// to OpenTask.
			ViewButton.Clicked += (sender, e) => OpenTask(SelectedTask, false);
			EditButton.Clicked += (sender, e) => OpenTask(SelectedTask, true);
			DeleteButton.Clicked += (sender, e) => OnDeleteButtonClick();
			CloseButton.Clicked += (sender, e) => CloseTask();
			// Close in the viewer row and Cancel in the editor row both end in CloseTask.
			CancelButton.Clicked += (sender, e) => CloseTask();
			SaveButton.Clicked += SaveButton_Clicked;
		}

		/// <summary>
		/// Rows 1, 3 and 5 each hold several overlapping views, and only their visibility decides
		/// which one shows.
		/// </summary>
		private void InitializeComponent()
		{
			Title = "Tasks";
			this.SetDynamicResource(BackgroundColorProperty, "AssetBackgroundColor");

			BusyIndicator = new BusyIndicator();

			var mainGrid = new Grid
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				RowSpacing = 0
			};
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

			// Row 0: separator below the navigation bar
			var topSeparator = new HorizontalSeparator();
			topSeparator.SetDynamicResource(BackgroundColorProperty, "NavigationBarSeparatorColor");
			Grid.SetRow(topSeparator, 0);
			mainGrid.Children.Add(topSeparator);

			// Row 1: asset path or task page buttons
			AssetPathLabel = new AssetPathLabel();
			AssetPathLabel.SetBinding(IsVisibleProperty, "IsAssetTab");
			Grid.SetRow(AssetPathLabel, 1);
			mainGrid.Children.Add(AssetPathLabel);

			TaskPageButtonsRow = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Spacing = 0,
				Padding = new Thickness(14, 0),
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			TaskPageButtonsRow.SetDynamicResource(BackgroundColorProperty, "ToolbarColor");
			TaskPageButtonsRow.SetBinding(IsVisibleProperty, "IsTasksPage");
			Grid.SetRow(TaskPageButtonsRow, 1);

			FiltersButton = new Button
			{
				Text = "Filters (1)",
				BackgroundColor = Color.Transparent,
				WidthRequest = 80,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			FiltersButton.SetDynamicResource(Button.TextColorProperty, "ButtonTextColor");
			TaskPageButtonsRow.Children.Add(FiltersButton);

			AssignedToMeButton = new Button
			{
				Text = "Assigned To Me",
				BackgroundColor = Color.Transparent,
				WidthRequest = 160,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			AssignedToMeButton.SetDynamicResource(Button.TextColorProperty, "ButtonTextColor");
			TaskPageButtonsRow.Children.Add(AssignedToMeButton);
			mainGrid.Children.Add(TaskPageButtonsRow);

			// Row 2: separator
			var listSeparator = new HorizontalSeparator();
			Grid.SetRow(listSeparator, 2);
			mainGrid.Children.Add(listSeparator);

			// Row 3: empty label, task list or task editor
			NoTasksLabel = new Label
			{
				Text = "No tasks",
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			Grid.SetRow(NoTasksLabel, 3);
			mainGrid.Children.Add(NoTasksLabel);

			TasksListView = new ListView(ListViewCachingStrategy.RetainElement)
			{
				HasUnevenRows = true,
				BackgroundColor = Color.Transparent,
				VerticalOptions = LayoutOptions.FillAndExpand,
				IsVisible = false
			};
			TasksListView.SetDynamicResource(ListView.SeparatorColorProperty, "SeparatorColor");
			TasksListView.ItemTemplate = LoadDataTemplate();
			Grid.SetRow(TasksListView, 3);
			mainGrid.Children.Add(TasksListView);

			TaskEditorScrollView = new ScrollView
			{
				Padding = new Thickness(15, 5),
				IsVisible = false,
				VerticalOptions = LayoutOptions.FillAndExpand
			};
			Grid.SetRow(TaskEditorScrollView, 3);
			TaskEditorStack = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				Spacing = 0
			};
			TaskEditorScrollView.Content = TaskEditorStack;
			mainGrid.Children.Add(TaskEditorScrollView);

			// Row 4: separator
			var toolbarSeparator = new HorizontalSeparator();
			Grid.SetRow(toolbarSeparator, 4);
			mainGrid.Children.Add(toolbarSeparator);

			// Row 5: list buttons
			ListButtonsRow = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(14, 0),
				Spacing = 0
			};
			ListButtonsRow.SetDynamicResource(BackgroundColorProperty, "ToolbarColor");
			Grid.SetRow(ListButtonsRow, 5);

			NewButton = new Button
			{
				Text = "New",
				BackgroundColor = Color.Transparent,
				WidthRequest = 70,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			NewButton.SetDynamicResource(Button.TextColorProperty, "ButtonTextColor");
			NewButton.SetBinding(IsEnabledProperty, "IsTasksPage");
			ListButtonsRow.Children.Add(NewButton);

			ViewButton = new Button
			{
				Text = "View",
				BackgroundColor = Color.Transparent,
				IsEnabled = false,
				WidthRequest = 70,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			ViewButton.SetDynamicResource(Button.TextColorProperty, "ButtonTextColor");
			ListButtonsRow.Children.Add(ViewButton);

			EditButton = new Button
			{
				Text = "Edit",
				BackgroundColor = Color.Transparent,
				IsEnabled = false,
				WidthRequest = 70,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			EditButton.SetDynamicResource(Button.TextColorProperty, "ButtonTextColor");
			ListButtonsRow.Children.Add(EditButton);

			DeleteButton = new Button
			{
				Text = "Delete",
				BackgroundColor = Color.Transparent,
				IsEnabled = false,
				WidthRequest = 70,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			DeleteButton.SetDynamicResource(Button.TextColorProperty, "ButtonTextColor");
			DeleteButton.SetBinding(IsVisibleProperty, "HasDeletePermission");
			ListButtonsRow.Children.Add(DeleteButton);
			mainGrid.Children.Add(ListButtonsRow);

			// Row 5: viewer buttons
			ViewerButtonsRow = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(14, 0),
				Spacing = 0,
				IsVisible = false
			};
			ViewerButtonsRow.SetDynamicResource(BackgroundColorProperty, "ToolbarColor");
			Grid.SetRow(ViewerButtonsRow, 5);

			CloseButton = new Button
			{
				Text = "Close",
				BackgroundColor = Color.Transparent,
				WidthRequest = 70,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			CloseButton.SetDynamicResource(Button.TextColorProperty, "ButtonTextColor");
			ViewerButtonsRow.Children.Add(CloseButton);
			mainGrid.Children.Add(ViewerButtonsRow);

			// Row 5: editor buttons
			EditorButtonsRow = new Grid
			{
				IsVisible = false,
				ColumnSpacing = 0,
				Padding = new Thickness(14, 0),
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			EditorButtonsRow.SetDynamicResource(BackgroundColorProperty, "ToolbarColor");
			Grid.SetRow(EditorButtonsRow, 5);
			EditorButtonsRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			EditorButtonsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			EditorButtonsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			EditorButtonsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

			NotifyView = new StackLayout
			{
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Orientation = StackOrientation.Horizontal
			};

			NotifyLabel = new Label
			{
				Text = "Notify",
				FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
				Margin = new Thickness(20, 0, 0, 0),
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Center
			};
			NotifyView.Children.Add(NotifyLabel);

			NotifyCheckbox = new CheckBox
			{
				IsChecked = true,
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Center
			};
			NotifyCheckbox.SetDynamicResource(CheckBox.ColorProperty, "ButtonTextColor");
			NotifyView.Children.Add(NotifyCheckbox);
			EditorButtonsRow.Children.Add(NotifyView);

			CancelButton = new Button
			{
				Text = "Cancel",
				BackgroundColor = Color.Transparent,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				WidthRequest = 70
			};
			CancelButton.SetDynamicResource(Button.TextColorProperty, "ButtonTextColor");
			Grid.SetColumn(CancelButton, 1);
			EditorButtonsRow.Children.Add(CancelButton);

			SaveButton = new Button
			{
				Text = "Save",
				BackgroundColor = Color.Transparent,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				WidthRequest = 70,
				IsEnabled = false
			};
			SaveButton.SetDynamicResource(Button.TextColorProperty, "ButtonTextColor");
			Grid.SetColumn(SaveButton, 2);
			EditorButtonsRow.Children.Add(SaveButton);
			mainGrid.Children.Add(EditorButtonsRow);

			BusyIndicator.Children.Add(mainGrid);
			Content = BusyIndicator;
		}
	}
}

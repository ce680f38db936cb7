using System.Collections.Generic;
using System.Threading.Tasks;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.UiComponents;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dalrenix.Mobile.Xam.Pages
{
	public abstract class AbstractAssetSubpage : SafeInsetPage
	{
		public static readonly BindableProperty HasValueNeededProperty =
			BindableProperty.Create(nameof(HasValueNeeded),
				typeof(bool),
				typeof(AbstractAssetSubpage),
				defaultValue: false,
				defaultBindingMode: BindingMode.OneWay);

		public abstract bool IsDirty { get; protected set; }

		public virtual MobileAsset Asset { get; set; }

		public bool HasValueNeeded
		{
			get => (bool)GetValue(HasValueNeededProperty);
			set => SetValue(HasValueNeededProperty, value);
		}

		private bool _isRefreshNeeded;

		public virtual void RefreshIfNecessary()
		{
			if (!_isRefreshNeeded)
				return;
			_isRefreshNeeded = false;
			Load();
		}

		/// <summary>
		/// Reads the tab's content for Asset again; called by RefreshIfNecessary.
		/// </summary>
		protected virtual void Load()
		{
		}

		/// <summary>
		/// Marks the tab's content for a reload (or not), done at once when the tab is the current
		/// one and otherwise when it is next shown.
		/// </summary>
		protected void RequestRefresh(ICurrentAssetTabChecker assetTabChecker, bool isNeeded = true)
		{
			_isRefreshNeeded = isNeeded;
			if (assetTabChecker.IsCurrentTab(this))
				RefreshIfNecessary();
		}

		/// <summary>
		/// The frame of TasksPage's layout, shared by the pages built in code like it: the title, the
		/// background and a BusyIndicator holding the main grid. Row contentRow of the grid takes the
		/// height left, the others their content's; it holds the separator below the navigation bar
		/// (row 0), the asset path (row 1), the separators below it (row 2) and above the toolbar
		/// (contentRow + 1), and AddToolbarRow puts the toolbar rows in the last row.
		/// </summary>
		internal static Grid CreateFrame(ContentPage page, string title, View pathView, out BusyIndicator busyIndicator, int contentRow = 3)
		{
			page.Title = title;
			page.SetDynamicResource(BackgroundColorProperty, "AssetBackgroundColor");

			busyIndicator = new BusyIndicator();

			var mainGrid = new Grid
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				RowSpacing = 0
			};
			for (var row = 0; row <= contentRow + 2; row++)
				mainGrid.RowDefinitions.Add(new RowDefinition { Height = row == contentRow ? GridLength.Star : GridLength.Auto });
			mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

			var topSeparator = new HorizontalSeparator();
			topSeparator.SetDynamicResource(BackgroundColorProperty, "NavigationBarSeparatorColor");
			mainGrid.Children.Add(topSeparator);

			Grid.SetRow(pathView, 1);
			mainGrid.Children.Add(pathView);

			var listSeparator = new HorizontalSeparator();
			Grid.SetRow(listSeparator, 2);
			mainGrid.Children.Add(listSeparator);

			var toolbarSeparator = new HorizontalSeparator();
			Grid.SetRow(toolbarSeparator, contentRow + 1);
			mainGrid.Children.Add(toolbarSeparator);

			busyIndicator.Children.Add(mainGrid);
			page.Content = busyIndicator;
			return mainGrid;
		}

		/// <summary>
		/// The label the content row of a grid made by CreateFrame shows when it has nothing else.
		/// </summary>
		internal static Label AddEmptyLabel(Grid mainGrid, string text)
		{
			var label = new Label
			{
				Text = text,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			Grid.SetRow(label, mainGrid.RowDefinitions.Count - 3);
			mainGrid.Children.Add(label);
			return label;
		}

		/// <summary>
		/// A hidden list in the content row of a grid made by CreateFrame.
		/// </summary>
		internal static ListView AddListView(Grid mainGrid, DataTemplate itemTemplate)
		{
			var listView = new ListView(ListViewCachingStrategy.RetainElement)
			{
				HasUnevenRows = true,
				BackgroundColor = Color.Transparent,
				VerticalOptions = LayoutOptions.FillAndExpand,
				IsVisible = false,
				ItemTemplate = itemTemplate
			};
			listView.SetDynamicResource(ListView.SeparatorColorProperty, "SeparatorColor");
			Grid.SetRow(listView, mainGrid.RowDefinitions.Count - 3);
			mainGrid.Children.Add(listView);
			return listView;
		}

		/// <summary>
		/// A hidden scroll view in the content row of a grid made by CreateFrame, with the stack
		/// that holds its rows.
		/// </summary>
		internal static ScrollView AddScrollStack(Grid mainGrid, out StackLayout stack)
		{
			var scrollView = new ScrollView
			{
				Padding = new Thickness(15, 5),
				IsVisible = false,
				VerticalOptions = LayoutOptions.FillAndExpand
			};
			Grid.SetRow(scrollView, mainGrid.RowDefinitions.Count - 3);
			stack = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				Spacing = 0
			};
			scrollView.Content = stack;
			mainGrid.Children.Add(scrollView);
			return scrollView;
		}

		internal static Button CreateToolbarButton(string text, bool isEnabled = true)
		{
			var button = new Button
			{
				Text = text,
				BackgroundColor = Color.Transparent,
				IsEnabled = isEnabled,
				WidthRequest = 70,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			button.SetDynamicResource(Button.TextColorProperty, "ButtonTextColor");
			return button;
		}

		/// <summary>
		/// A row of toolbar buttons in the last row of a grid made by CreateFrame; the rows of one
		/// grid overlap, and only their visibility decides which one shows.
		/// </summary>
		internal static StackLayout AddToolbarRow(Grid mainGrid, params Button[] buttons)
		{
			var row = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(14, 0),
				Spacing = 0
			};
			row.SetDynamicResource(BackgroundColorProperty, "ToolbarColor");
			foreach (var button in buttons)
				row.Children.Add(button);
			Grid.SetRow(row, mainGrid.RowDefinitions.Count - 1);
			mainGrid.Children.Add(row);
			return row;
		}

		/// <summary>
		/// Stops at the first invalid row with its message, as SettingsPage does, so the user sees
		/// one alert per save.
		/// </summary>
		internal static async Task<bool> Validate(Page page, IEnumerable<IEntityViewModel> models)
		{
			foreach (var model in models)
			{
				if (!model.IsValid)
				{
					await page.DisplayAlert("Save Failed", model.InvalidMessage, "OK");
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Queued and not awaited, as TasksPage does, so the list refresh after a failed delete
		/// does not wait.
		/// </summary>
		protected void ShowDeleteFailed(string itemName)
		{
			Device.BeginInvokeOnMainThread(async () =>
				await DisplayAlert("Delete Failed", "An error occurred while deleting the " + itemName + ". Please try again or contact support.", "OK"));
		}
	}
}

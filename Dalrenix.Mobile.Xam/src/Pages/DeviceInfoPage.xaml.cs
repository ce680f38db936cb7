/*
 * Shows app and device details as rows of two parallel label columns, rebuilt on every appearing.
 * The page pads itself by its safe insets when they change, and dismissing it puts the page it was
 * given back as the application's main page.
 */
using System;
using System.ComponentModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dalrenix.Mobile.Xam.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DeviceInfoPage : SafeInsetPage
	{
		/// <summary>
		/// Page made the application's main page again on dismiss; stored as passed in.
		/// </summary>
		private readonly Page _returnPage;

		public DeviceInfoPage(Page returnPage)
		{
			_returnPage = returnPage;
			InitializeComponent();
			// Keeps Padding equal to SafeInsets so content stays inside them.
			PropertyChanged += DeviceInfoPage_PropertyChanged;
		}

		private void DeviceInfoPage_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (SafeInsetsProperty.PropertyName.Equals(e.PropertyName))
			{
				Padding = SafeInsets;
			}
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			PopulateInfo();
		}

		private void PopulateInfo()
		{
			// Each appearing shows the rows afresh, so those of an earlier appearing go first.
			LabelColumn.Children.Clear();
			ValueColumn.Children.Clear();

			AddInfoLine("App Version", App.CurrentApp.Version);

			AddSpacer();

			AddInfoLine("Device Name", DeviceInfo.Name ?? "N/A");
			AddInfoLine("Device Model", DeviceInfo.Model);
			AddInfoLine("Device Manufacturer", DeviceInfo.Manufacturer);
			AddInfoLine("Device Type", DeviceInfo.Idiom.ToString());

			AddInfoLine("Platform", DeviceInfo.Platform.ToString());
			AddInfoLine("Platform Version", DeviceInfo.VersionString);

			AddSpacer();

			// These are the page's own layout size and may still be -1 before it is laid out.
			AddInfoLine("Screen Width", Width.ToString());
			AddInfoLine("Screen Height", Height.ToString());
		}

		/// <summary>
		/// Adding to both columns together keeps each label level with its value, matched by
		/// position.
		/// </summary>
		private void AddInfoLine(string label, string value)
		{
			LabelColumn.Children.Add(CreateLabelLabel(label));
			ValueColumn.Children.Add(CreateValueLabel(value));
		}

		/// <summary>
		/// Both columns get the same 5-unit gap so later rows stay aligned.
		/// </summary>
		private void AddSpacer()
		{
			LabelColumn.Children.Add(new BoxView { HeightRequest = 5 });
			ValueColumn.Children.Add(new BoxView { HeightRequest = 5 });
		}

		private Label CreateLabelLabel(string text)
		{
			return new Label()
			{
				Text = $"{text}: "
			};
		}

		private Label CreateValueLabel(string text)
		{
			return new Label()
			{
				Text = text
			};
		}

		private void Dismiss()
		{
			// Swaps the root page rather than popping a navigation stack.
			Application.Current.MainPage = _returnPage;
		}

		private void DismissButton_OnClicked(object sender, EventArgs e)
		{
			Dismiss();
		}
	}
}

/*
 * Code-behind for a page whose content is built from its paired XAML markup.
 */
using Dalrenix.Mobile.Xam.UiComponents;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dalrenix.Mobile.Xam.Pages
{
	public partial class BusyPage : ContentPage
	{
		public BusyPage()
		{
			InitializeComponent();
		}
	}
}

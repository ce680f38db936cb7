/*
 * A one-unit-high box that fills the available width and is colored by the "SeparatorColor"
 * resource. It starts fully transparent. On each Width change it sets Opacity on the main thread:
 * 1 once the width is positive, and 0 otherwise.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents
{
    /// <summary>
    /// Xamarin BoxView of type Horizontal Line.
    /// </summary>
    class HorizontalSeparator : BoxView
    {
        public HorizontalSeparator()
        {
            HeightRequest = 1;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            Opacity = 0;
            SetDynamicResource(BackgroundColorProperty, "SeparatorColor");
            this.PropertyChanged += HandlePropertyChanged;
        }

        private async void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Width changes matter; every other property change is ignored.
            if (!WidthProperty.PropertyName.Equals(e.PropertyName))
                return;

            // Draw asynchronously
            await Task.Run(() =>
            {
                // The opacity write is marshalled to the main thread; the background task only
                // queues it.
                Device.BeginInvokeOnMainThread(() =>
                {
                    Opacity = Width > 0 ? 1 : 0;
                });
            });
        }
    }
}

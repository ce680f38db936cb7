/*
 * An AbsoluteLayout that stretches every child to fill it. While IsBusy is true, it lays a
 * 70%-opaque overlay holding a running spinner over those children. The overlay is built once in
 * the constructor and is only added or removed when the busy flag actually changes.
 */
using System.Threading;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents
{
    class BusyIndicator : AbsoluteLayout
    {
        /// <summary>
        /// Holds 0 or 1 rather than a bool so the setter can swap it with Interlocked.Exchange.
        /// </summary>
        private int _isBusy;
        private readonly View _indicatorView;

        public BusyIndicator()
        {
            var activityIndicator = new ActivityIndicator
            {
                IsRunning = true,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            activityIndicator.SetDynamicResource(ActivityIndicator.ColorProperty, "TextColor");

            _indicatorView = new ContentView
            {
                Opacity = 0.70,
                Content = activityIndicator
            };
            _indicatorView.SetDynamicResource(BackgroundColorProperty, "ModalBackgroundColor");
        }

        protected override void OnChildAdded(Element child)
        {
            // Proportional bounds (0, 0, 1, 1) with all flags proportional make each child,
            // including the overlay, cover the whole layout.
            SetLayoutBounds(child, new Rectangle(0, 0, 1, 1));
            SetLayoutFlags(child, AbsoluteLayoutFlags.All);
            base.OnChildAdded(child);
        }

        public bool IsBusy 
        {
            get { return _isBusy == 1; }
            set 
            {
                var newValue = value ? 1 : 0;
                // Exchange returns the previous value. If it already equals the new one, nothing
                // changed, so the overlay is never added twice or removed when absent.
                if (Interlocked.Exchange(ref _isBusy, newValue) == newValue)
                    return;

                _indicatorView.IsVisible = value;
                if (value) 
                {
                    // Added after the existing children, so it is drawn over them.
                    Children.Add(_indicatorView);
                } else {
                    Children.Remove(_indicatorView);
                }
            }
        }
    }
}

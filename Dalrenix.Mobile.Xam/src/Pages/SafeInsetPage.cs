using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.Pages
{
    public class SafeInsetPage : ContentPage
    {
        /// <summary>
        /// One-way default binding, so a value flows from a bound source into the page but edits
        /// here are not pushed back.
        /// </summary>
        public static readonly BindableProperty SafeInsetsProperty = BindableProperty.Create(nameof(SafeInsets), typeof(Thickness), typeof(SafeInsetPage), default(Thickness), BindingMode.OneWay);

        /// <summary>
        /// Exposes safe area inset from the hosted page. This property is bindable, allowing you to apply margins and paddings to child content without
        /// violating the constraints Forms lays out the safe area in.
        /// </summary>
        public Thickness SafeInsets {
            get { return (Thickness)GetValue(SafeInsetsProperty); }
            set { SetValue(SafeInsetsProperty, value); }
        }

        /// <summary>
        /// Defaults to this page; a subclass can override it to name a different page as the source
        /// of the insets.
        /// </summary>
        public virtual Page SafeInsetSource {
            get { return this; }
        }
    }
}

/*
 * A tappable lock icon backed by a two-way bindable IsLocked property. Each tap flips the value,
 * and the property's change callback swaps the image between the closed and open icons. The
 * constructor starts with the open icon, matching the default of false. Watching IsEnabled, it
 * dims to 30% opacity while disabled and returns to full opacity when enabled again.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents
{
    /// <summary>
    /// Tappable lock icon that toggles a locked state.
    /// </summary>
    public class LockSwitch : ContentView
    {
        /// <summary>
        /// Both icon sources are created once and shared by every instance.
        /// </summary>
        private static readonly ImageSource LockedIcon = ImageSource.FromFile("LockClosedIcon.png");
        private static readonly ImageSource UnlockedIcon = ImageSource.FromFile("LockOpenIcon.png");

        /// <summary>
        /// The default is false and the mode is two-way, so a tap writes back to a bound source.
        /// The callback runs only on a real change, which is why the constructor sets the open icon
        /// itself.
        /// </summary>
        public static readonly BindableProperty IsLockedProperty = BindableProperty.Create(
            nameof(IsLocked), typeof (bool), typeof (LockSwitch), default(bool), BindingMode.TwoWay,
            propertyChanged: (bindable, oldValue, newValue) => ((LockSwitch)bindable)._icon.Source = (bool)newValue ? LockedIcon : UnlockedIcon);

        private readonly Image _icon;

        public LockSwitch()
        {
            _icon = new Image
            {
                Source = UnlockedIcon,
                BackgroundColor = Color.Transparent
            };

            this.Content = _icon;
            this.Padding = new Thickness(10, 0);
            PropertyChanged += LockSwitch_PropertyChanged;
            this.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(LockSwitch_Clicked)
            });
        }

        private void LockSwitch_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (nameof(IsEnabled).Equals(e.PropertyName))
            {
                // Enabled gives opacity 1; disabled gives 0.3.
                Opacity = IsEnabled ? 1 : 0.3;
            }
        }
        
        void LockSwitch_Clicked()
        {
            // Not bound to Device, switch manually
            IsLocked = !IsLocked;
        }

        public bool IsLocked
        {
            get => (bool)GetValue(IsLockedProperty);
            // The icon follows the value in the property's change callback, so a binding that
            // calls SetValue directly updates it too.
            set
            {
                SetValue(IsLockedProperty, value);
            }
        }
    }
}

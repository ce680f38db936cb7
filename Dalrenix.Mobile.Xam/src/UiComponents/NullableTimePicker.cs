// TimePicker with a nullable time, the twin of NullableDatePicker: a null time shows blank.
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents
{
    public class NullableTimePicker : TimePicker
    {
        public static readonly BindableProperty NullableTimeProperty = BindableProperty.Create(
            nameof(NullableTime), typeof (TimeSpan?), typeof (NullableTimePicker),
            defaultBindingMode: BindingMode.TwoWay, propertyChanged: (bindable, oldValue, newValue) => ((NullableTimePicker)bindable).UpdateTime());

        /// <summary>
        /// A quoted literal format, so a null time is shown as a blank space.
        /// </summary>
        private const string NullFormat = "' '";

        /// <summary>
        /// Cached display format, restored once a time is set again.
        /// </summary>
        private string _formatCache;

        public NullableTimePicker()
        {
            NullableTime = null;
            Focused += NullableTimePicker_Focused;
            Unfocused += NullableTimePicker_Unfocused;
            PropertyChanged += NullableTimePicker_PropertyChanged;
        }

        private void NullableTimePicker_Focused(object sender, FocusEventArgs e)
        {
            // Gives the picker a starting value when it opens on an empty field.
            if (NullableTime == null)
                Time = DateTime.Now.TimeOfDay;
        }

        private void NullableTimePicker_Unfocused(object sender, FocusEventArgs e)
        {
            // Leaving the field always commits the shown time, even if the user did not change it.
            NullableTime = this.Time;
        }

        private void NullableTimePicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!FormatProperty.PropertyName.Equals(e.PropertyName) || NullFormat.Equals(Format) || _formatCache == Format)
                return;

            _formatCache = Format;
            UpdateTime();
        }

        /// <summary>
        /// Updates the displayed Time property from the bounded NullableTime property.
        /// </summary>
        private void UpdateTime()
        {
            if (NullableTime != null)
            {
                if (_formatCache != null)
                    Format = _formatCache;

                Time = NullableTime.Value;
                return;
            }

            if (NullFormat.Equals(Format))
                return;

            _formatCache = Format;
            Format = NullFormat;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            UpdateTime();
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (!TimeProperty.PropertyName.Equals(propertyName))
                return;

            NullableTime = Time;
        }

        public TimeSpan? NullableTime
        {
            get => (TimeSpan?)GetValue(NullableTimeProperty);
            set
            {
                SetValue(NullableTimeProperty, value);
                UpdateTime();
            }
        }
    }
}

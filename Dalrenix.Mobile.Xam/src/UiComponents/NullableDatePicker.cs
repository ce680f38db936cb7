using System;
using System.ComponentModel;
using Dalrenix.Mobile.Xam.Utilities;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents
{
    public class NullableDatePicker : DatePicker
    {
        public static readonly BindableProperty NullableDateProperty = BindableProperty.Create(
            nameof(NullableDate), typeof (DateTime?), typeof (NullableDatePicker),
            defaultBindingMode: BindingMode.TwoWay, propertyChanged: (bindable, oldValue, newValue) => ((NullableDatePicker)bindable).UpdateDate());

        /// <summary>
        /// A quoted literal format, so a null date is shown as a blank space.
        /// </summary>
        private const string NullFormat = "' '";

        /// <summary>
        /// Cached display format, restored once a date is set again.
        /// </summary>
        private string _formatCache;

        public NullableDatePicker()
        {
            NullableDate = null;
            Focused += NullableDatePicker_Focused;
            Unfocused += NullableDatePicker_Unfocused;
            PropertyChanged += NullableDatePicker_PropertyChanged;
        }

        private void NullableDatePicker_Focused(object sender, FocusEventArgs e)
        {
            // Gives the picker a starting value when it opens on an empty field.
            if (NullableDate == null)
                Date = DateTime.Now;
        }

        private void NullableDatePicker_Unfocused(object sender, FocusEventArgs e)
        {
            // Leaving the field always commits the shown date, even if the user did not change it.
            NullableDate = this.Date;
        }

        private void NullableDatePicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Caches only real formats: changes to the blank format, or to the format already
            // cached, are ignored so the cache keeps the last real format.
            if (!FormatProperty.PropertyName.Equals(e.PropertyName) || NullFormat.Equals(Format) || _formatCache == Format)
                return;

            _formatCache = Format;
            UpdateDate();
        }

        /// <summary>
        /// Updates the displayed Date property from the bounded NullableDate property.
        /// </summary>
        private void UpdateDate()
        {
            if (NullableDate != null)
            {
                // Restore format from cache
                if (_formatCache != null)
                    Format = _formatCache;

                // Setting Date raises OnPropertyChanged, which writes NullableDate back; SetValue
                // ignores an unchanged value, so this does not loop.
                Date = NullableDate.Value;
                return;
            }

            // Null value, erase the date from the display text
            if (NullFormat.Equals(Format)) 
                return;

            // Saves the real format before blanking it, so it can be restored once a date is set
            // again.
            _formatCache = Format;
            Format = NullFormat;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            UpdateDate();
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (!DateProperty.PropertyName.Equals(propertyName))
                return;

            // Sync UI changes from the Date picker to our NullableDate property
            NullableDate = Date;
        }

        public DateTime? NullableDate
        {
            get => (DateTime?)GetValue(NullableDateProperty);
            set
            {
                SetValue(NullableDateProperty, value);
                // Also runs for an unchanged value, so the constructor's null blanks the display;
                // binding updates bypass this setter and reach UpdateDate through the change callback.
                UpdateDate();
            }
        }
    }
}

/*
 * Edits a date, kept as a string, through a nullable date picker. CurrentValue reads the picker's
 * date in DateUtil's database format and sets it from any string DateTime.TryParse accepts. A
 * change of NullableDate reaches the base class through ValueChanged, and HandleValueChanged
 * recolours the picker by validity. Dirtiness is judged by comparing parsed dates rather than
 * strings.
 */
using System;
using System.ComponentModel;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.Validators;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents.Entities
{
    class DateEntityViewModel<T> : AbstractEntityViewModel<T>
    {
        protected readonly NullableDatePicker _datePicker;

        public DateEntityViewModel(AbstractEntityAdapter<T> entity,
            IEntityValidator validator)
            : this(entity, validator, DefaultColumnWidth)
        {
        }

        protected DateEntityViewModel(AbstractEntityAdapter<T> entity,
            IEntityValidator validator, ColumnWidthDefinition columnWidth)
            : base(entity, validator, columnWidth)
        {
            _datePicker = new NullableDatePicker
            {
                Format = DateUtil.ShortDateFormat,
                Margin = new Thickness(0, 0, 3, 0),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(DatePicker)),
            };

            _datePicker.SetDynamicResource(VisualElement.BackgroundColorProperty, "InputBackgroundColor");
            _valueLabel.SetDynamicResource(
                Label.TextColorProperty, "ErrorColor");

            _datePicker.PropertyChanged += DatePicker_PropertyChanged;

            SetValueEntry(_datePicker);

            CurrentValue = entity.Value;
            if (entity.Value == null)
            {
                RefreshIsValid();
            }
        }

        public override bool HasRawValue()
        {
            return _datePicker.NullableDate.HasValue;
        }

        protected override bool Validate(out string errorMessage)
        {
            // Validation sees the UI-formatted date, not the database string that CurrentValue
            // returns.
            return _validator.ValidateDate(DateUtil.FormatForUi(_datePicker.NullableDate), out errorMessage);
        }

        protected override bool CheckIsDirty()
        {
            // If the current value cannot be parsed, newDate stays at DateTime.MinValue, so
            // clearing a stored date compares unequal and counts as dirty. When the stored value
            // itself cannot be parsed, the field is dirty only once the picker holds a date.
            bool oldHasValue = DateTime.TryParse(_entityAdapter.Value, out DateTime oldDate);
            DateTime.TryParse(CurrentValue, out DateTime newDate);
            return oldHasValue
                ? !oldDate.Equals(newDate)
                : HasRawValue();
        }

        protected override void HandleValueChanged()
        {
            base.HandleValueChanged();
            _datePicker.SetDynamicResource(DatePicker.TextColorProperty,
                IsValid ? "TextColor" : "ErrorColor");
        }

        private void DatePicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (NullableDatePicker.NullableDateProperty.PropertyName.Equals(e.PropertyName))
            {
                ValueChanged();
            }
        }

        public override string CurrentValue
        {
            get => DateUtil.FormatForDb(_datePicker.NullableDate);
            set
            {
                // Only the date part is kept, because date.Date drops any time of day in the
                // parsed string. A string that cannot be parsed is shown raw in the label and
                // clears the picker.
                if (DateTime.TryParse(value, out DateTime date))
                {
                    _valueLabel.Text = DateUtil.FormatForUi(value);
                    _datePicker.NullableDate = date.Date;
                }
                else
                {
                    _valueLabel.Text = value;
                    _datePicker.NullableDate = null;
                }
            }
        }
    }
}

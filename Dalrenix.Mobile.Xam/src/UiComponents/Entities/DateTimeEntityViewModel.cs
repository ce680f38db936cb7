/*
 * Edits a combined date and time through a nullable date picker and a nullable time picker placed
 * side by side. The two pickers hold the state. CurrentDateTime joins them and yields a value only
 * when both are set, and CurrentValue converts that to and from a string with DateTimeUtil.
 * Choosing one half while the other is empty fills the other from the clock. Picker changes and
 * the CurrentValue setter are each wrapped in a compound value change rather than calling
 * ValueChanged directly.
 */
using System;
using System.ComponentModel;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.Validators;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents.Entities
{
    class DateTimeEntityViewModel<T> : AbstractEntityViewModel<T>
    {
        private readonly View _entryLayout;
        protected readonly NullableDatePicker _datePicker;
        protected readonly NullableTimePicker _timePicker;

        public DateTimeEntityViewModel(AbstractEntityAdapter<T> entity,
            IEntityValidator validator)
            : this(entity, validator, DefaultColumnWidth)
        {
        }

        protected DateTimeEntityViewModel(AbstractEntityAdapter<T> entity,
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
            // These are proportional bounds: the date picker starts at the left edge, takes 55% of
            // the width and the full height.
            AbsoluteLayout.SetLayoutBounds(_datePicker, new Rectangle(0, 0, 0.55, 1));
            AbsoluteLayout.SetLayoutFlags(_datePicker, AbsoluteLayoutFlags.All);

            _timePicker = new NullableTimePicker
            {
                Format = DateTimeUtil.TimeFormat,
                Margin = new Thickness(2, 0, 0, 0),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(TimePicker)),
            };
            _timePicker.SetDynamicResource(VisualElement.BackgroundColorProperty, "InputBackgroundColor");
            // A proportional X of 1 right-aligns the time picker, which takes the remaining 45%.
            AbsoluteLayout.SetLayoutBounds(_timePicker, new Rectangle(1, 0, 0.45, 1));
            AbsoluteLayout.SetLayoutFlags(_timePicker, AbsoluteLayoutFlags.All);

            AbsoluteLayout entryLayout = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            entryLayout.Children.Add(_datePicker);
            entryLayout.Children.Add(_timePicker);
            _entryLayout = entryLayout;

            _valueLabel.SetDynamicResource(
                Label.TextColorProperty, "ErrorColor");

            _datePicker.PropertyChanged += DatePicker_PropertyChanged;
            _timePicker.PropertyChanged += TimePicker_PropertyChanged;

            SetValueEntry(_entryLayout);

            CurrentValue = entity.Value;
            if (entity.Value == null)
            {
                RefreshIsValid();
            }
        }

        public override bool HasRawValue()
        {
            // This is true with either half set, even though CurrentDateTime needs both. For
            // example, a date with a cleared time counts as input while CurrentDateTime is null.
            return _datePicker.NullableDate != null || _timePicker.NullableTime != null;
        }

        protected override bool Validate(out string errorMessage)
        {
            return _validator.ValidateDateTime(DateTimeUtil.FormatForUi(CurrentDateTime), out errorMessage);
        }

        protected override bool CheckIsDirty()
        {
            bool oldHasValue = DateTime.TryParse(_entityAdapter.Value, out DateTime oldDateTime);
            // As in the date-only view model, a current value that cannot be parsed leaves
            // newDateTime at DateTime.MinValue, so clearing a stored value counts as dirty.
            DateTime.TryParse(CurrentValue, out DateTime newDateTime);
            return oldHasValue
                ? !oldDateTime.Equals(newDateTime)
                : HasRawValue();
        }

        protected override void HandleValueChanged()
        {
            base.HandleValueChanged();
            _datePicker.SetDynamicResource(DatePicker.TextColorProperty,
                IsValid ? "TextColor" : "ErrorColor");
            _timePicker.SetDynamicResource(TimePicker.TextColorProperty,
                IsValid ? "TextColor" : "ErrorColor");
        }

        private void DatePicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (NullableDatePicker.NullableDateProperty.PropertyName.Equals(e.PropertyName))
            {
                StartCompoundValueChange();
                // Choosing a date with no time fills the time with now minus its seconds
                // component, so 14:37:52 becomes 14:37:00. Setting the time re-enters
                // TimePicker_PropertyChanged inside this compound change. The date is already set
                // there, so nothing more is filled.
                if (_datePicker.NullableDate != null && _timePicker.NullableTime == null)
                {
                    DateTime now = DateTime.Now;
                    now = now.AddSeconds(-now.Second);
                    _timePicker.NullableTime = now.TimeOfDay;
                }
                CompleteCompoundValueChange();
            }
        }

        private void TimePicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (NullableTimePicker.NullableTimeProperty.PropertyName.Equals(e.PropertyName))
            {
                StartCompoundValueChange();
                // Choosing a time with no date fills in today's date.
                if (_timePicker.NullableTime != null && _datePicker.NullableDate == null)
                {
                    _datePicker.NullableDate = DateTime.Now.Date;
                }
                CompleteCompoundValueChange();
            }
        }

        public override string CurrentValue
        {
            get => DateTimeUtil.FormatForDb(CurrentDateTime);
            set
            {
                StartCompoundValueChange();
                // The date is written before the time, so the date handler may briefly fill the
                // time from the clock. The next line overwrites that with the parsed time of day.
                // When clearing, the date goes null first, so neither handler fills anything.
                if (DateTime.TryParse(value, out DateTime date))
                {
                    _valueLabel.Text = DateTimeUtil.FormatForUi(value);
                    _datePicker.NullableDate = date.Date;
                    _timePicker.NullableTime = date.TimeOfDay;
                }
                else
                {
                    _valueLabel.Text = value;
                    _datePicker.NullableDate = null;
                    _timePicker.NullableTime = null;
                }
                CompleteCompoundValueChange();
            }
        }

        private DateTime? CurrentDateTime
        {
            get
            {
                DateTime? date = _datePicker.NullableDate;
                TimeSpan? time = _timePicker.NullableTime;
                if (date != null && time != null)
                {
                    // The time span is added to the date's midnight, so a date plus 09:30 gives
                    // 09:30 on that day.
                    return date.Value.Add(time.Value);
                }
                return null;
            }
        }
    }
}

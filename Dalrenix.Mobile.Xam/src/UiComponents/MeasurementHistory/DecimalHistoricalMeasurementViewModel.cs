/*
 * Builds the editor row for a decimal historical measurement. The value entry sits beside calendar
 * and clock buttons, and two hidden pickers hold the measurement's effective date and time. The
 * buttons focus the hidden pickers, and when a picker's Date or Time changes the handlers rewrite
 * the detail text and call ValueChanged. EffectiveDate joins the two pickers into one DateTime and
 * splits an assigned value back across them. CheckIsDirty compares that joined value with the
 * entity's stored effective date once the base check finds no change.
 */
using System;
using System.ComponentModel;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Utilities;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents.MeasurementHistory
{
    internal class DecimalHistoricalMeasurementViewModel : DecimalEntityViewModel<MobileMeasurement>, IMeasurementHistoryViewModel
    {
        /// <summary>
        /// Two-row grid passed to SetValueEntry; only its first row takes up any height.
        /// </summary>
        private readonly View _entryLayout;

        private readonly Button _dateButton;
        private readonly Button _timeButton;

        /// <summary>
        /// These pickers are never shown. EffectiveDate reads and writes them as a pair.
        /// </summary>
        private readonly DatePicker _effectiveDatePicker;
        private readonly TimePicker _effectiveTimePicker;

        /// <summary>
        /// Uses the default column width; the protected overload lets a caller choose another
        /// width.
        /// </summary>
        public DecimalHistoricalMeasurementViewModel(HistoricalMeasurementAdapter entity, Validators.IEntityValidator validator)
            : this(entity, validator, DefaultColumnWidth)
        {
        }

        protected DecimalHistoricalMeasurementViewModel(HistoricalMeasurementAdapter entity, Validators.IEntityValidator validator,
            ColumnWidthDefinition columnWidth)
            : base(entity, validator, columnWidth)
        {
            _dateButton = CreateIconButton(CalendarIcon);
            _timeButton = CreateIconButton(ClockIcon);
            // Both pickers start hidden and sit in the zero-height second row, so they take no
            // space and are reached only through the buttons.
            _effectiveDatePicker = new DatePicker { VerticalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };
            _effectiveTimePicker = new TimePicker { VerticalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };

            // Row 0 sizes to its content and row 1 has height 0. The star column gets whatever the
            // two Auto button columns leave: at a width of 300 with 40-wide buttons, _entry gets
            // 220.
            _entryLayout = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = 0},
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition {Width = GridLength.Auto},
                    new ColumnDefinition {Width = GridLength.Auto},
                },
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                RowSpacing = 0,
                ColumnSpacing = 0,
                Children =
                {
                    _entry,
                    _dateButton,
                    _timeButton,
                    _effectiveDatePicker,
                    _effectiveTimePicker,
                },
            };
            Grid.SetColumn(_entry, 0);
            Grid.SetColumn(_dateButton, 1);
            Grid.SetColumn(_timeButton, 2);
            Grid.SetRow(_effectiveDatePicker, 1);
            Grid.SetRow(_effectiveTimePicker, 1);

            _dateButton.Clicked += DateButton_Clicked;
            _timeButton.Clicked += TimeButton_Clicked;

            // The handlers are attached before the initial EffectiveDate assignment below, so that
            // assignment can already run them and fill in the detail text.
            _effectiveDatePicker.PropertyChanged += EffectiveDatePicker_PropertyChanged;
            _effectiveTimePicker.PropertyChanged += EffectiveTimePicker_PropertyChanged;

            SetValueEntry(_entryLayout);

            // The adapter type taken here always reports IsEditable as true.
            IsEditable = entity.IsEditable;
            // Entity may be null. In that case CurrentValue gets null, and the EffectiveDate
            // setter fills both pickers with the current date and time.
            CurrentValue = entity.Entity?.ValueText;
            EffectiveDate = entity.Entity?.EffectiveDate;
        }

        /// <summary>
        /// The row is dirty when the base check says so, or when the effective date differs from
        /// the stored one.
        /// </summary>
        protected override bool CheckIsDirty()
        {
            if (base.CheckIsDirty())
            {
                return true;
            }

            var originalDate = _entityAdapter.Entity.EffectiveDate;
            var enteredDate = EffectiveDate;

            // XOR of the two null tests is true when exactly one side is null. Because the getter
            // returns a value whenever the pickers exist, a stored null date compares as changed.
            if (!originalDate.HasValue ^ !enteredDate.HasValue)
            {
                return true;
            }
            if (!originalDate.HasValue && !enteredDate.HasValue)
            {
                return false;
            }
            // Both sides have a value, so they are compared as full DateTime values. A change of
            // the time alone therefore also makes the row dirty.
            return !Equals(originalDate.Value, enteredDate.Value);
        }

        /// <summary>
        /// The button has no logic of its own; it only asks the hidden picker for focus.
        /// </summary>
        private void DateButton_Clicked(object sender, EventArgs e)
        {
            _effectiveDatePicker.Focus();
        }

        private void TimeButton_Clicked(object sender, EventArgs e)
        {
            _effectiveTimePicker.Focus();
        }

        private void EffectiveDatePicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Pickers raise PropertyChanged for many properties, such as focus; only a change of
            // Date gets past this filter.
            if (!DatePicker.DateProperty.PropertyName.Equals(e.PropertyName))
            {
                return;
            }

            RefreshEffectiveDateLabel();
            ValueChanged();
        }

        private void EffectiveTimePicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!TimePicker.TimeProperty.PropertyName.Equals(e.PropertyName))
            {
                return;
            }

            RefreshEffectiveDateLabel();
            ValueChanged();
        }

        private void RefreshEffectiveDateLabel()
        {
            // Shows EffectiveDate formatted by DateTimeUtil.FormatForUi when HasRawValue is true,
            // and the literal text N/A otherwise.
            SetDetailText(HasRawValue() ? DateTimeUtil.FormatForUi(EffectiveDate) : "N/A");
        }

        public DateTime? EffectiveDate
        {
            get
            {
                // The pickers stay null until this class's constructor assigns them. If the getter
                // runs earlier, it falls back to the entity's stored date.
                if (_effectiveDatePicker == null)
                {
                    return _entityAdapter.Entity.EffectiveDate;
                }
                else
                {
                    // Adds the time picker's time of day to the date picker's date. For example, a
                    // date at 00:00 plus 14:05 gives that date at 14:05. This path never returns
                    // null.
                    return _effectiveDatePicker.Date.Add(_effectiveTimePicker.Time);
                }
            }
            set
            {
                // A null value fills both pickers from DateTime.Now. Date and Time are assigned
                // separately, so each assignment can raise its own change handler.
                _effectiveDatePicker.Date = value.HasValue ? value.Value.Date : DateTime.Now.Date;
                _effectiveTimePicker.Time = value.HasValue ? value.Value.TimeOfDay : DateTime.Now.TimeOfDay;
            }
        }
    }
}

/*
 * Lets the user edit a historical boolean measurement together with the date and time it took
 * effect. The constructor puts the base class's `_picker` and two icon buttons in the grid's first
 * row, and two hidden date and time pickers in a zero-height second row. Each button focuses its
 * picker. A change to the picked date or time refreshes the detail text and calls `ValueChanged`.
 * `EffectiveDate` joins the two pickers into one value, and `CheckIsDirty` also reports an edited
 * effective date.
 */
using Dalrenix.Contract.Xam.Mobile;
using System;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.Validators;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents.MeasurementHistory
{
    internal class BooleanHistoricalMeasurementViewModel : BooleanEntityViewModel<MobileMeasurement>, IMeasurementHistoryViewModel
    {
        private readonly View _entryLayout;
        private readonly Button _dateButton;
        private readonly Button _timeButton;
        private readonly DatePicker _effectiveDatePicker;
        private readonly TimePicker _effectiveTimePicker;

        public BooleanHistoricalMeasurementViewModel(HistoricalMeasurementAdapter entity, IEntityValidator validator) :
            this(entity, validator, DefaultColumnWidth)
        {
        }

        protected BooleanHistoricalMeasurementViewModel(HistoricalMeasurementAdapter entity, IEntityValidator validator, ColumnWidthDefinition columnWidth) :
            base(entity, validator, columnWidth)
        {
            _dateButton = CreateIconButton(CalendarIcon);
            _timeButton = CreateIconButton(ClockIcon);
            _effectiveDatePicker = new DatePicker() { VerticalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };
            _effectiveTimePicker = new TimePicker() { VerticalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };
            // The second row has zero height and its pickers start hidden, so the user reaches
            // them only through the buttons. The first row holds the value picker in a star-width
            // column and the two buttons in auto-width columns.
            _entryLayout = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = 0},
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = GridLength.Star},
                    new ColumnDefinition {Width = GridLength.Auto},
                    new ColumnDefinition {Width = GridLength.Auto}
                },

                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                RowSpacing = 0,
                ColumnSpacing = 0,

                Children =
                {
                    _picker,
                    _dateButton,
                    _timeButton,
                    _effectiveDatePicker,
                    _effectiveTimePicker,
                }
            };

            Grid.SetColumn(_picker, 0);
            Grid.SetColumn(_dateButton, 1);
            Grid.SetColumn(_timeButton, 2);
            // The hidden pickers get a row but no column, so both sit in column 0 of the
            // zero-height row.
            Grid.SetRow(_effectiveDatePicker, 1);
            Grid.SetRow(_effectiveTimePicker, 1);
            _dateButton.Clicked += DateButton_Clicked;
            _timeButton.Clicked += TimeButton_Clicked;
            // The handlers are attached before `EffectiveDate` is assigned below. That assignment
            // can therefore run them when the new date or time differs from the picker's current
            // one.
            _effectiveDatePicker.PropertyChanged += EffectiveDatePicker_PropertyChanged;
            _effectiveTimePicker.PropertyChanged += EffectiveTimePicker_PropertyChanged;

            SetValueEntry(_entryLayout);
            IsEditable = entity.IsEditable;
            // `CurrentValue` is set before `EffectiveDate`, so any detail refresh fired by the
            // picker handlers runs after the value is in place.
            CurrentValue = entity.Entity?.ValueText;
            EffectiveDate = entity.Entity?.EffectiveDate;
        }

        /// <summary>
        /// Reports dirty when the base class does. Otherwise it compares the entity's stored
        /// effective date with the one the pickers show.
        /// </summary>
        protected override bool CheckIsDirty()
        {
            if (!base.CheckIsDirty())
            {
                DateTime? initialEffectiveDate = _entityAdapter.Entity.EffectiveDate;
                DateTime? modifiedEffectiveDate = EffectiveDate;
                // Dirty when only one side has a date, or when both have one and they differ. For
                // example, a stored 09:00 against a picked 09:30 on the same day is dirty. The
                // getter returns a value whenever the pickers exist, so an entity with no stored
                // effective date counts as dirty here.
                return initialEffectiveDate.HasValue != modifiedEffectiveDate.HasValue || (initialEffectiveDate.HasValue && initialEffectiveDate.Value != modifiedEffectiveDate.Value);
            }
            else return true;
        }
        private void DateButton_Clicked(object sender, EventArgs e)
        {
            _effectiveDatePicker.Focus();
        }
        private void TimeButton_Clicked(object sender, EventArgs e)
        {
            _effectiveTimePicker.Focus();
        }
        private void EffectiveDatePicker_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (DatePicker.DateProperty.PropertyName.Equals(e.PropertyName))
            {
                RefreshEffectiveDateLabel();
                ValueChanged();
            }
        }
        private void EffectiveTimePicker_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (TimePicker.TimeProperty.PropertyName.Equals(e.PropertyName))
            {
                RefreshEffectiveDateLabel();
                ValueChanged();
            }
        }
        private void RefreshEffectiveDateLabel()
        {
            // Shows the formatted effective date only when `HasRawValue` is true, and "N/A"
            // otherwise.
            string effectiveDateText = HasRawValue() ? DateTimeUtil.FormatForUi(EffectiveDate) : "N/A";
            SetDetailText($"{effectiveDateText}");
        }
        public DateTime? EffectiveDate
        {
            get
            {
                // Before the constructor has created the pickers, the getter falls back to the
                // entity's stored date.
                if (_effectiveDatePicker == null) { return _entityAdapter.Entity.EffectiveDate; }
                // The date picker's date is at midnight, so adding the time span gives the full
                // moment. For example, that day plus 14:30 gives 14:30 on that day.
                return _effectiveDatePicker.Date.Add(_effectiveTimePicker.Time);
            }
            set
            {
                // A null value puts the current date and time into both pickers. Otherwise the
                // value is split into its date and its time of day.
                _effectiveDatePicker.Date = value?.Date ?? DateTime.Now.Date;
                _effectiveTimePicker.Time = value?.TimeOfDay ?? DateTime.Now.TimeOfDay;
            }
        }
    }
}

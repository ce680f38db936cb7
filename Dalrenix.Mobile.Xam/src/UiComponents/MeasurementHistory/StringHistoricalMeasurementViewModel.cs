/*
 * Edits one historical string measurement. The inherited value entry sits in a grid beside
 * calendar and clock buttons, which focus hidden pickers holding the effective date and time. The
 * pickers' PropertyChanged handlers refresh the detail text and report ValueChanged. CheckIsDirty
 * treats the row as changed when the base check says so or when the picker timestamp differs from
 * the entity's stored date.
 */
using Xamarin.Forms;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Validators;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Contract.Xam.Mobile;
using System.ComponentModel;

namespace Dalrenix.Mobile.Xam.UiComponents.MeasurementHistory
{
    class StringHistoricalMeasurementViewModel : StringEntityViewModel<MobileMeasurement>, IMeasurementHistoryViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// The grid composed in the constructor and passed to SetValueEntry.
        /// </summary>
        readonly View _entryLayout;
        readonly Button _dateButton;
        readonly Button _timeButton;
        /// <summary>
        /// The edited effective date and time live only in these hidden pickers.
        /// </summary>
        readonly DatePicker _effectiveDatePicker;
        readonly TimePicker _effectiveTimePicker;


        public StringHistoricalMeasurementViewModel(HistoricalMeasurementAdapter entity, IEntityValidator validator) : this(entity, validator, DefaultColumnWidth)
        {
        }

        protected StringHistoricalMeasurementViewModel(HistoricalMeasurementAdapter entity, IEntityValidator validator, ColumnWidthDefinition columnWidth) : base(entity, validator, columnWidth)
        {
            _dateButton = CreateIconButton(CalendarIcon);
            _timeButton = CreateIconButton(ClockIcon);

            // These elements will only be used for the purpose of focusing and capturing events, but we do not actually show them in a view.  
            // This is because the picker classes require too much logic.
            _effectiveDatePicker = new DatePicker() { VerticalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };
            _effectiveTimePicker = new TimePicker() { VerticalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };

            // The zero-height second row keeps the invisible pickers in the tree, so they can take
            // focus, without using space.
            _entryLayout = new Grid
            {
                RowDefinitions =
                {
                // First row, input
                new RowDefinition { Height = GridLength.Auto },
                // Second row, pickers (not visible)
                new RowDefinition { Height = 0 }
                },
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                RowSpacing = 0,
                ColumnSpacing = 0,
                Children = {
                _entry,
                _dateButton,
                _timeButton,
                _effectiveDatePicker,
                _effectiveTimePicker
            }
            };

            // The entry fills the star column, and the buttons take only their icon width.
            Grid.SetColumn(_entry, 0);
            Grid.SetColumn(_dateButton, 1);
            Grid.SetColumn(_timeButton, 2);
            Grid.SetRow(_effectiveDatePicker, 1);
            Grid.SetRow(_effectiveTimePicker, 1);

            _dateButton.Clicked += DateButton_Clicked;
            _timeButton.Clicked += TimeButton_Clicked;

            // Subscribing before the EffectiveDate assignment below means the initial load also
            // runs the label refresh when it alters a picker.
            _effectiveDatePicker.PropertyChanged += EffectiveDatePicker_PropertyChanged;
            _effectiveTimePicker.PropertyChanged += EffectiveTimePicker_PropertyChanged;

            SetValueEntry(_entryLayout);

            IsEditable = entity.IsEditable;
            // The value is loaded first so that the refresh triggered by setting the date sees it
            // through HasRawValue.
            this.CurrentValue = entity.Entity?.ValueText;
            this.EffectiveDate = entity.Entity?.EffectiveDate;
        }

        protected override bool CheckIsDirty()
        {
            if (!base.CheckIsDirty())
            {
                var originalDate = _entityAdapter.Entity.EffectiveDate;
                var enteredDate = this.EffectiveDate;
                // Comparisons bind tighter than ^, so this is true exactly when one date is null
                // and the other is not.
                if (originalDate != null ^ enteredDate != null)
                {
                    return true; //One of them is null, and the other isn't
                }
                if (originalDate == null)
                {
                    return false; //They're both null
                }
                // Both dates are present, so any difference in day or time of day makes the row
                // dirty.
                if (originalDate != enteredDate)
                {
                    return true; //They're different values
                }
                return false; //They're equal
            }
            // The base result wins without checking dates.
            return true; //Base indicated dirty
        }

        void DateButton_Clicked(object sender, System.EventArgs e)
        {
            // The chosen date returns through EffectiveDatePicker_PropertyChanged.
            _effectiveDatePicker.Focus();
        }

        void TimeButton_Clicked(object sender, System.EventArgs e)
        {
            _effectiveTimePicker.Focus();
        }

        void EffectiveDatePicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignores every picker notification except Date.
            if (DatePicker.DateProperty.PropertyName.Equals(e.PropertyName))
            {
                RefreshEffectiveDateLabel();
                ValueChanged();
            }
        }

        void EffectiveTimePicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (TimePicker.TimeProperty.PropertyName.Equals(e.PropertyName))
            {
                RefreshEffectiveDateLabel();
                ValueChanged();
            }
        }

        void RefreshEffectiveDateLabel()
        {
            // Shows "N/A" while HasRawValue is false, otherwise the formatted effective date.
            this.SetDetailText(HasRawValue() ? DateTimeUtil.FormatForUi(EffectiveDate) : "N/A");
        }

        public System.DateTime? EffectiveDate
        {
            get
            {
                // The picker is null only until this constructor's body assigns it, and meanwhile
                // the entity's stored date is used.
                if (_effectiveDatePicker == null)
                {
                    return _entityAdapter.Entity.EffectiveDate;
                }
                else
                {
                    // Adds the time span to the midnight date, so 09:15 gives 09:15 on the chosen
                    // day; not null once the pickers exist.
                    return _effectiveDatePicker.Date.Add(_effectiveTimePicker.Time);
                }
            }
            set
            {
                // Null becomes the current date and time since the pickers cannot hold null. The
                // date is assigned first, so its handler sees the old time.
                _effectiveDatePicker.Date = value?.Date ?? System.DateTime.Now.Date;
                _effectiveTimePicker.Time = value?.TimeOfDay ?? System.DateTime.Now.TimeOfDay;
            }
        }
    }
}

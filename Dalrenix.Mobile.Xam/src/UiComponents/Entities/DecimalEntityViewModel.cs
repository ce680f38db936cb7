/*
 * Edits a decimal value as text in a numeric entry and can show its difference from a previous
 * value. The entry text is the state. CurrentValue converts it with DecimalUtil between UI and
 * database formats and falls back to the raw text. Each text change reaches the base class through
 * ValueChanged and, when the adapter asks for it, recomputes the difference.
 */
using System;
using System.ComponentModel;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.Validators;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents.Entities
{
    class DecimalEntityViewModel<T> : AbstractEntityViewModel<T>
    {
        protected readonly Entry _entry;

        public DecimalEntityViewModel(AbstractEntityAdapter<T> entity,
            IEntityValidator validator)
            : this(entity, validator, DefaultColumnWidth)
        {
        }

        protected DecimalEntityViewModel(AbstractEntityAdapter<T> entity,
            IEntityValidator validator, ColumnWidthDefinition columnWidth)
            : base(entity, validator, columnWidth)
        {
            _entry = new SubmittableEntry
            {
                Keyboard = Keyboard.Numeric,
                VerticalOptions = LayoutOptions.Center,
                ReturnKeyType = SubmittableEntry.ReturnKeyTypes.Done,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
            };

            _entry.SetDynamicResource(VisualElement.BackgroundColorProperty, "InputBackgroundColor");

            _entry.PropertyChanged += Entry_PropertyChanged;

            SetValueEntry(_entry);

            CurrentValue = entity.Value;
            if (entity.Value == null)
            {
                RefreshIsValid();
            }
            // This runs once at construction so the difference reflects the initial value.
            UpdateDifference();
        }

        public override bool HasRawValue()
        {
            return !string.IsNullOrEmpty(_entry.Text);
        }

        protected override bool Validate(out string errorMessage)
        {
            // Validation works on the raw entry text, not on the database-formatted CurrentValue.
            return _validator.ValidateDecimal(_entry.Text, out errorMessage);
        }

        protected override void HandleValueChanged()
        {
            base.HandleValueChanged();
            _entry.SetDynamicResource(Entry.TextColorProperty,
                IsValid ? "TextColor" : "ErrorColor");
        }

        private void Entry_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Entry.TextProperty.PropertyName.Equals(e.PropertyName))
            {
                ValueChanged();
                if (_entityAdapter.ShowDifference)
                {
                    UpdateDifference();
                }
            }
        }

        private void UpdateDifference()
        {
            decimal? newValue = Parse(_entry.Text);
            decimal? oldValue = Parse(_entityAdapter.PreviousValue);
            // A difference exists only when both texts parse. For example, an entry of 12.5 with a
            // previous 10 gives 2.5, shown with a leading "+". Zero gets no prefix, and if either
            // side cannot be parsed the difference is cleared.
            decimal? diff = newValue != null && oldValue != null
                ? newValue - oldValue
                : null;
            SetDifference(diff != null
                ? (diff > 0 ? "+" : "") + DecimalUtil.FormatForUi(diff.Value)
                : null);
        }

        private decimal? Parse(string valueText)
        {
            return DecimalUtil.TryParseFromUi(valueText, out decimal value)
                ? value
                : (decimal?)null;
        }

        public override string CurrentValue
        {
            // When DecimalUtil yields no database form, the raw entry text is returned as is.
            get => DecimalUtil.FormatForDb(_entry.Text) ?? _entry.Text;
            set
            {
                // The label and the entry get the same UI-formatted string. A string DecimalUtil
                // cannot format is used unchanged.
                string formattedValue = DecimalUtil.FormatForUi(value) ?? value;
                _valueLabel.Text = formattedValue;
                _entry.Text = formattedValue;
            }
        }
    }
}

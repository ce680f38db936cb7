/*
 * Edits a yes/no value, stored as a string, through a two-item picker. The selected index is the
 * only state. CurrentValue maps indices 0 and 1 to "Yes" and "No" and back. An index change
 * reaches the base class through ValueChanged, and HandleValueChanged then recolours the picker by
 * validity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.Validators;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents.Entities
{
    class BooleanEntityViewModel<T> : AbstractEntityViewModel<T>
    {
        /// <summary>
        /// These are the positions of "Yes" and "No" in PickerItems and must stay in step with that
        /// list's order.
        /// </summary>
        protected const int YesItemIndex = 0;
        protected const int NoItemIndex = 1;

        private static readonly List<string> PickerItems = new List<string> { "Yes", "No" };

        protected readonly Picker _picker;

        public BooleanEntityViewModel(AbstractEntityAdapter<T> entity,
            IEntityValidator validator) 
            : this(entity, validator, DefaultColumnWidth)
        {
        }

        protected BooleanEntityViewModel(AbstractEntityAdapter<T> entity,
            IEntityValidator validator, ColumnWidthDefinition columnWidth)
            : base(entity, validator, columnWidth)
        {
            _picker = new Picker
            {
                VerticalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Picker)),
            };
            _picker.SetDynamicResource(VisualElement.BackgroundColorProperty, "InputBackgroundColor");

            foreach (string pickerItem in PickerItems)
            {
                _picker.Items.Add(pickerItem);
            }

            _valueLabel.SetDynamicResource(
                Label.TextColorProperty, "ErrorColor");

            _picker.PropertyChanged += Picker_PropertyChanged;

            SetValueEntry(_picker);

            // Setting the value moves the selected index, which raises ValueChanged. For a null
            // value the index stays at its initial -1 and nothing fires, so validity is computed
            // here.
            CurrentValue = entity.Value;
            if (entity.Value == null)
            {
                RefreshIsValid();
            }
        }

        protected override bool Validate(out string errorMessage)
        {
            return _validator.ValidateBool(CurrentValue, out errorMessage);
        }

        protected override void HandleValueChanged()
        {
            base.HandleValueChanged();
            _picker.SetDynamicResource(Picker.TextColorProperty,
                IsValid ? "TextColor" : "ErrorColor");
        }

        private void Picker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Picker.SelectedIndexProperty.PropertyName.Equals(e.PropertyName))
            {
                ValueChanged();
            }
        }

        public override string CurrentValue
        {
            get
            {
                // An index of -1, meaning no selection, reads as null.
                return _picker.SelectedIndex >= 0
                    ? PickerItems[_picker.SelectedIndex]
                    : null;
            }
            set
            {
                _valueLabel.Text = value;
                // The comparison is exact and case-sensitive. "Yes" selects 0 and "No" selects 1.
                // Anything else, such as "yes" or null, clears the selection to -1.
                _picker.SelectedIndex = value == "Yes"
                    ? YesItemIndex
                    : value == "No"
                        ? NoItemIndex
                        : -1;
            }
        }
    }
}

/*
 * Lets the user choose one value from a fixed list through a picker whose selected index decides
 * the value. CurrentValue maps between item text and index, with null for no selection. Selection
 * changes run ValueChanged, validation of the chosen text, and recoloring of the picker.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Validators;

namespace Dalrenix.Mobile.Xam.UiComponents.Entities
{
  internal class ValidValuesEntityViewModel<T> : AbstractEntityViewModel<T>
  {
    protected readonly Picker _picker;

    public ValidValuesEntityViewModel (AbstractEntityAdapter<T> entity, List<string> validValues, IEntityValidator validator)
      : this(entity, validValues, validator, DefaultColumnWidth)
    {
        // Do nothing
    }

    protected ValidValuesEntityViewModel (AbstractEntityAdapter<T> entity, List<string> validValues, IEntityValidator validator, ColumnWidthDefinition columnWidth)
      : base(entity, validator, columnWidth)
    {
      _picker = new Picker()
      {
        VerticalOptions = LayoutOptions.Center,
        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Picker))
      };

      _picker.SetDynamicResource(VisualElement.BackgroundColorProperty, "InputBackgroundColor");

      // Items keep the list order; with duplicate strings, the setter's IndexOf always selects the
      // first copy.
      foreach (string value in validValues)
      {
        _picker.Items.Add(value);
      }

      // The read-only label takes the error color from construction on, and HandleValueChanged
      // recolors only the picker.
      _valueLabel.SetDynamicResource(Label.TextColorProperty, "ErrorColor");

      _picker.PropertyChanged += Picker_PropertyChanged;

      SetValueEntry(_picker);

      CurrentValue = entity.Value;

      if (entity.Value == null)
      {
        RefreshIsValid();
      }
    }

    protected override bool Validate (out string errorMessage)
    {
      return _validator.ValidateValidValue(CurrentValue, out errorMessage);
    }

    protected override void HandleValueChanged ()
    {
      base.HandleValueChanged();

      _picker.SetDynamicResource(Picker.TextColorProperty, IsValid ? "TextColor" : "ErrorColor");
    }

    private void Picker_PropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      // Only changes to the selected index count as value changes.
      if (Picker.SelectedIndexProperty.PropertyName.Equals(e.PropertyName))
      {
        ValueChanged();
      }
    }

    public override string CurrentValue
    {
      get
      {
        // Index -1 means no selection, and it reads as null.
        return this._picker.SelectedIndex >= 0 ? _picker.Items[_picker.SelectedIndex] : null;
      }

      set
      {
        // A value not in the list gives IndexOf -1, so nothing is selected and CurrentValue reads
        // null. The label still shows the value through the fallback: with items "A" and "B",
        // setting "C" leaves the picker empty and the label showing "C".
        _picker.SelectedIndex = value == null ? -1 : _picker.Items.IndexOf(value);

        _valueLabel.Text = _picker.SelectedItem?.ToString() ?? value;
      }
    }
  }
}

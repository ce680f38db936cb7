/*
 * Edits an integer through a single numeric entry that mirrors its text into the read-only value
 * label. When the adapter asks for it, it also shows the signed difference between the typed
 * number and the adapter's previous value. CurrentValue normalizes parseable integers, and
 * validation works on the raw entry text.
 */
using System;
using Xamarin.Forms;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.Validators;

namespace Dalrenix.Mobile.Xam.UiComponents.Entities
{
  internal class IntegerEntityViewModel<T> : AbstractEntityViewModel<T>
  {
    protected readonly Entry _entry;

    public IntegerEntityViewModel (AbstractEntityAdapter<T> entity, IEntityValidator validator)
      : this(entity, validator, DefaultColumnWidth)
    {
        // Do nothing
    }

    /// <summary>
    /// Protected so subclasses can choose a column width; the public constructor passes
    /// DefaultColumnWidth.
    /// </summary>
    protected IntegerEntityViewModel (AbstractEntityAdapter<T> entity, IEntityValidator validator, ColumnWidthDefinition columnWidth)
      : base(entity, validator, columnWidth)
    {
      _entry = new SubmittableEntry()
      {
        Keyboard = Keyboard.Numeric,
        VerticalOptions = LayoutOptions.Center,
        ReturnKeyType = SubmittableEntry.ReturnKeyTypes.Done,
        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry))
      };

      _entry.SetDynamicResource(VisualElement.BackgroundColorProperty, "InputBackgroundColor");

      _entry.PropertyChanged += Entry_PropertyChanged;

      SetValueEntry(_entry);

      CurrentValue = entity.Value;

      if (entity.Value == null)
      {
        RefreshIsValid();
      }

      // Runs once here whatever ShowDifference says; on later text changes it runs only when
      // ShowDifference is true.
      UpdateDifference();
    }

    public override bool HasRawValue ()
    {
      return !string.IsNullOrEmpty(_entry.Text);
    }

    protected override bool Validate (out string errorMessage)
    {
      return _validator.ValidateInteger(_entry.Text, out errorMessage);
    }

    protected override void HandleValueChanged ()
    {
      base.HandleValueChanged();

      _entry.SetDynamicResource(Entry.TextColorProperty, IsValid ? "TextColor" : "ErrorColor");
    }

    private void Entry_PropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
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

    private void UpdateDifference ()
    {
      // Both sides are parsed as decimals, so a fractional previous value still yields a
      // difference. Example: current "12" and previous "9.5" give "+2.5". Current "3" and previous
      // "5" give "-2", with the minus sign from decimal formatting. Equal values give "0" with no
      // sign, and an unparseable side clears the difference.
      decimal? currVal = ParseNumber(_entry.Text);
      decimal? prevVal = ParseNumber(_entityAdapter.PreviousValue);

      decimal? difference = (currVal.HasValue && prevVal.HasValue) ? (currVal - prevVal) : null;

      if (!difference.HasValue)
      {
        SetDifference(null);

        return;
      }

      var sign = difference > 0 ? "+" : "";

      SetDifference(sign + difference);
    }

    private int? ParseInt (string valueText)
    {
      bool success = int.TryParse(valueText ?? "", out int value);

      return success ? value : (int?)null;
    }

    private decimal? ParseNumber (string valueText)
    {
      bool success = DecimalUtil.TryParseFromUi(valueText, out decimal value);

      return success ? value : (decimal?)null;
    }

    /// <summary>
    /// The getter returns text that parses as int in canonical form, so "007" becomes "7". Text
    /// that int.TryParse rejects, such as "1.5" or a value beyond the int range, comes back
    /// unchanged.
    /// </summary>
    public override string CurrentValue
    {
      get
      {
        // Convert to int and back to remove any leading zeroes
        return ParseInt(_entry.Text)?.ToString() ?? _entry.Text;
      }

      set
      {
        // Writes both the read-only label and the editable entry; the entry write raises
        // Entry_PropertyChanged.
        _valueLabel.Text = value;
        _entry.Text      = value;
      }
    }
  }
}

/*
 * Edits a single line of text in an entry that mirrors its text into the read-only value label. An
 * empty entry reads as a null value, and that normalized value is what the validator checks. Text
 * changes run ValueChanged, and HandleValueChanged recolors the entry by validity.
 */
using Xamarin.Forms;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Validators;

namespace Dalrenix.Mobile.Xam.UiComponents.Entities
{
  internal class StringEntityViewModel<T> : AbstractEntityViewModel<T>
  {
    protected readonly Entry _entry;

    public StringEntityViewModel (AbstractEntityAdapter<T> entity, IEntityValidator validator)
      : this(entity, validator, DefaultColumnWidth)
    {
        // Do nothing
    }

    /// <summary>
    /// Protected so subclasses can choose a column width; the public constructor passes
    /// DefaultColumnWidth.
    /// </summary>
    protected StringEntityViewModel (AbstractEntityAdapter<T> entity, IEntityValidator validator, ColumnWidthDefinition columnWidth)
      : base(entity, validator, columnWidth)
    {
      _entry = new SubmittableEntry()
      {
        VerticalOptions = LayoutOptions.Center,
        ReturnKeyType = SubmittableEntry.ReturnKeyTypes.Done,
        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry))
      };

      _entry.SetDynamicResource(VisualElement.BackgroundColorProperty, "InputBackgroundColor");

      // PropertyChanged covers every bindable property, so the handler goes on only for Text.
      _entry.PropertyChanged += Entry_PropertyChanged;

      SetValueEntry(_entry);

      CurrentValue = entity.Value;

      if (entity.Value == null)
      {
        RefreshIsValid();
      }
    }

    protected override bool Validate (out string errorMessage)
    {
      // Validates the normalized value, so a cleared entry reaches the validator as null, not "".
      return _validator.ValidateString(CurrentValue, out errorMessage);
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
      }
    }

    public override string CurrentValue
    {
      get
      {
        string text = _entry.Text;

        // Both "" and null give null, so clearing the box is the same as having no value.
        return !string.IsNullOrEmpty(text) ? text : null;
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

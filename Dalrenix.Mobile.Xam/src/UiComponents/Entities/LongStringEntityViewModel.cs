/*
 * Edits free-form multi-line text in an editor that mirrors its text into a word-wrapping value
 * label. An empty editor reads as a null value. Text changes run ValueChanged, then validation of
 * CurrentValue and recoloring in HandleValueChanged.
 */
using Xamarin.Forms;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Validators;

namespace Dalrenix.Mobile.Xam.UiComponents.Entities
{
  internal class LongStringEntityViewModel<T> : AbstractEntityViewModel<T>
  {
    private readonly Editor _entry;

    public LongStringEntityViewModel (AbstractEntityAdapter<T> entity, IEntityValidator validator)
      : this(entity, validator, DefaultColumnWidth)
    {
        // Do nothing
    }

    /// <summary>
    /// Protected so subclasses can choose a column width; the public constructor passes
    /// DefaultColumnWidth.
    /// </summary>
    protected LongStringEntityViewModel (AbstractEntityAdapter<T> entity, IEntityValidator validator, ColumnWidthDefinition columnWidth)
      : base(entity, validator, columnWidth)
    {
      // Lets long stored text wrap in the read-only label instead of staying on one line.
      _valueLabel.LineBreakMode = LineBreakMode.WordWrap;

      _entry = new AutoExpandEditor()
      {
        VerticalOptions = LayoutOptions.Center,
        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry))
      };

      _entry.SetDynamicResource(VisualElement.BackgroundColorProperty, "InputBackgroundColor");
      // Sets the starting color, which HandleValueChanged replaces with the color for the current
      // validity.
      _entry.SetDynamicResource(Editor.TextColorProperty, "TextColor");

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
      // Validates the normalized value, so a cleared editor reaches the validator as null, not "".
      return _validator.ValidateString(CurrentValue, out errorMessage);
    }

    protected override void HandleValueChanged ()
    {
      base.HandleValueChanged();

      _entry.SetDynamicResource(Entry.TextColorProperty, IsValid ? "TextColor" : "ErrorColor");
    }

    private void Entry_PropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      // Comparison is by property name, so the "Text" name taken from Entry matches the editor's
      // Text changes.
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

        // Empty text and null both read as no value.
        return !string.IsNullOrEmpty(text) ? text : null;
      }

      set
      {
        _valueLabel.Text = value;
        _entry.Text      = value;
      }
    }
  }
}

/*
 * Edits a barcode entity through a code entry, a format picker and a camera scan button laid out
 * in one grid row. The controls hold the state. CurrentBarcodeValue reads them on demand and
 * writes both back inside a compound value change, and CurrentValue converts that value to and
 * from a string with BarcodeUtil. Text edits, format picks and scan results posted to the UI
 * thread all reach the base class through ValueChanged, and HandleValueChanged then recolours both
 * controls by validity.
 */
using System;
using System.ComponentModel;
using Dalrenix.Contract.Xam;
using Dalrenix.Mobile.Xam.Pages;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.Validators;
using Xamarin.Forms;
using BarcodeUtil = Dalrenix.Mobile.Xam.Utilities.BarcodeUtil;

namespace Dalrenix.Mobile.Xam.UiComponents.Entities
{
    class BarcodeEntityViewModel : AbstractEntityViewModel<Barcode>
    {
        private static readonly FileImageSource _scanImage = new FileImageSource() { File = "ScanIcon.png" };

        private readonly View _entryLayout;
        private readonly Entry _manualEntry;
        private readonly Picker _formatPicker;
        private readonly Button _scanButton;

        public BarcodeEntityViewModel(AbstractEntityAdapter<Barcode> adapter, Guid assetId,
            IEntityValidator validator, BusyIndicator busyIndicator) 
            : base(adapter, validator, DefaultColumnWidth)
        {
            _manualEntry = new SubmittableEntry
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Center,
                ReturnKeyType = SubmittableEntry.ReturnKeyTypes.Done,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
            };

            _formatPicker = new Picker
            {
                VerticalOptions = LayoutOptions.Center,
                Title = "Format",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Picker)),
            };
            _formatPicker.SetDynamicResource(VisualElement.BackgroundColorProperty, "InputBackgroundColor");

            // Enum.GetValues returns the values sorted by value. GetFormat and SetFormat cast the
            // picker index straight to and from BarcodeFormat, so the mapping holds only while the
            // enum's values run 0, 1, 2 and so on without gaps.
            foreach (BarcodeFormat f in Enum.GetValues(typeof(BarcodeFormat)))
            {
                _formatPicker.Items.Add(f.ToDisplayString());
            }

            _scanButton = CreateIconButton(_scanImage);

            // The grid has one auto-height row. The entry fills the star column, and the picker
            // and button take their natural widths in columns 1 and 2. The entry stays in the
            // default column 0, so it needs no SetColumn call.
            Grid entryLayout = new Grid();
            entryLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            entryLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            entryLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            entryLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            entryLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            entryLayout.VerticalOptions = LayoutOptions.Center;
            entryLayout.Children.Add(_manualEntry);
            entryLayout.Children.Add(_formatPicker);
            entryLayout.Children.Add(_scanButton);

            _entryLayout = entryLayout;

            Grid.SetColumn(_formatPicker, 1);
            Grid.SetColumn(_scanButton, 2);

            _scanButton.Clicked += ScanButton_Clicked;

            _manualEntry.PropertyChanged += ManualEntry_PropertyChanged;
            _formatPicker.PropertyChanged += FormatPicker_PropertyChanged;

            SetValueEntry(_entryLayout);

            // The setter writes the entry and picker, whose change events run ValueChanged. With
            // no stored value the controls stay in their empty initial state and no event fires,
            // so validity is computed here instead.
            CurrentBarcodeValue = adapter.Entity;
            if (adapter.Value == null)
            {
                RefreshIsValid();
            }
        }

        public override bool HasRawValue()
        {
            // Either half counts as input, so a format with no code, or a code with no format,
            // makes this true.
            return GetFormat() != null || !string.IsNullOrEmpty(GetCode());
        }

        protected override bool Validate(out string errorMessage)
        {
            return _validator.ValidateBarcode(CurrentBarcodeValue, out errorMessage);
        }

        protected override void HandleValueChanged()
        {
            base.HandleValueChanged();
            _manualEntry.SetDynamicResource(Entry.TextColorProperty,
                IsValid ? "TextColor" : "ErrorColor");
            _formatPicker.SetDynamicResource(Picker.TextColorProperty,
                IsValid ? "TextColor" : "ErrorColor");
        }

        private async void ScanButton_Clicked(object sender, EventArgs e)
        {
            if (!await ScannerPage.VerifyPermissions())
            {
                return;
            }

            ScannerPage page = new ScannerPage(barcode =>
            {
                // The scan callback may arrive off the UI thread, and the assignment writes to
                // controls, so it is posted to the main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    CurrentBarcodeValue = barcode;
                });
            }, "Aim your device's camera at a barcode. Scanning will happen automatically.", null, null, null);
            await App.CurrentApp.MainPage.Navigation.PushModalAsync(page);
        }

        private void ManualEntry_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Entry.TextProperty.PropertyName.Equals(e.PropertyName))
            {
                ValueChanged();
            }
        }

        private void FormatPicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Picker.SelectedIndexProperty.PropertyName.Equals(e.PropertyName))
            {
                ValueChanged();
            }
        }

        private BarcodeFormat? GetFormat()
        {
            if (_formatPicker.SelectedIndex >= 0)
            {
                return (BarcodeFormat)_formatPicker.SelectedIndex;
            }
            return null;
        }

        private void SetFormat(BarcodeFormat? format)
        {
            // A null format clears the selection with -1. Otherwise the enum value is used as the
            // index, so the value 2 selects the third item.
            _formatPicker.SelectedIndex = format == null ? -1 : (int)format;
        }

        private string GetCode()
        {
            string text = _manualEntry.Text;
            // Empty text becomes null, so a cleared entry and an untouched entry look the same to
            // callers.
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private void SetCode(string code)
        {
            _manualEntry.Text = code;
        }

        public override string CurrentValue
        {
            get => BarcodeUtil.ToString(CurrentBarcodeValue);
            set
            {
                _valueLabel.Text = value;
                CurrentBarcodeValue = BarcodeUtil.Parse(value);
            }
        }

        public Barcode CurrentBarcodeValue
        {
            get
            {
                BarcodeFormat? format = GetFormat();
                string code = GetCode();
                // This returns null only when both parts are empty. A picked format with empty
                // text still yields a Barcode whose Code is null.
                if (format == null && string.IsNullOrEmpty(code))
                {
                    return null;
                }
                return new Barcode
                {
                    Code =code,
                    Format = format
                };
            }
            set
            {
                // Each write raises its own ValueChanged through the control handlers, so both
                // writes sit inside one compound change. A null value clears both the code and the
                // format.
                StartCompoundValueChange();
                SetCode(value?.Code);
                SetFormat(value?.Format);
                CompleteCompoundValueChange();
            }
        }
    }
}

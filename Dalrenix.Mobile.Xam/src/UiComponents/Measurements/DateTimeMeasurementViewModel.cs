/*
 * Extends the date-and-time entity row for a measurement type with an icon button that opens the
 * measurement's history through an injected async delegate. The constructor builds the button and
 * adds it to the grid the base class owns. Both layout overrides run the base layout first and
 * then append one auto-width column for the button. They then set the button's cell and widen the
 * prompt and detail spans to include that column. The delegate receives the measurement entity
 * taken from the adapter.
 */
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Validators;
using System;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents.Measurements
{
    class DateTimeMeasurementViewModel : DateTimeEntityViewModel<MobileMeasurementType>
    {
        private readonly Button _historyButton;
        private readonly MeasurementInputModelFactory.MeasurementHistoryDelegate _measurementHistoryDelegate;

        /// <summary>
        /// The public constructor fixes the column width to DefaultColumnWidth; the protected
        /// overload accepts any ColumnWidthDefinition.
        /// </summary>
        public DateTimeMeasurementViewModel(MeasurementTypeAdapter entity, MeasurementInputModelFactory.MeasurementHistoryDelegate measurementHistoryDelegate, IEntityValidator validator) : this(entity, measurementHistoryDelegate, validator, DefaultColumnWidth) { }

        protected DateTimeMeasurementViewModel(MeasurementTypeAdapter entity, MeasurementInputModelFactory.MeasurementHistoryDelegate measurementHistoryDelegate, IEntityValidator validator, ColumnWidthDefinition columnWidth) : base(entity, validator, columnWidth)
        {
            _measurementHistoryDelegate = measurementHistoryDelegate;

            // Adding the button to the grid gives it no position yet; the Draw overrides place it.
            _historyButton = CreateIconButton(HistoryImage);
            _view.Children.Add(_historyButton);
            _historyButton.Clicked += HistoryButton_Clicked;
        }

        protected override void DrawSeparateLabelValueRows()
        {
            base.DrawSeparateLabelValueRows();

            // For separate label and value rows, the button occupies column 3 of row 1, and prompt
            // and detail span 4 columns so they reach it.
            _view.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Grid.SetColumnSpan(_promptCell, 4);
            Grid.SetColumnSpan(_detailRow, 4);
            Grid.SetRow(_historyButton, 1);
            Grid.SetColumn(_historyButton, 3);
        }

        protected override void DrawSharedLabelValueRow()
        {
            base.DrawSharedLabelValueRow();

            // For a shared row, the button occupies column 4 of row 0, and the detail row's span
            // of 5 covers the added column.
            _view.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Grid.SetColumnSpan(_detailRow, 5);
            Grid.SetRow(_historyButton, 0);
            Grid.SetColumn(_historyButton, 4);
        }

        async void HistoryButton_Clicked(object sender, EventArgs e)
        {
            // Declared async void, so the click is not held up while the history delegate runs.
            await _measurementHistoryDelegate(_entityAdapter.Entity);
        }
    }

}

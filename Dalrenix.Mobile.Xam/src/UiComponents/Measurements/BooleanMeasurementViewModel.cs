/*
 * Adds a history icon button to the boolean entity row for a measurement type. Tapping the button
 * passes the adapter's measurement entity to a supplied async delegate. The constructor creates
 * the button and puts it in the base grid. Each layout override first lets the base draw its
 * cells, then appends an auto-width column and moves the button into it. The prompt and detail
 * spans are widened to reach across that new column.
 */
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Validators;
using System;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents.Measurements
{
    class BooleanMeasurementViewModel : BooleanEntityViewModel<MobileMeasurementType>
    {
        private readonly Button _historyButton;
        private readonly MeasurementInputModelFactory.MeasurementHistoryDelegate _measurementHistoryDelegate;

        /// <summary>
        /// The public constructor uses the base DefaultColumnWidth, while the protected one lets a
        /// subclass choose the width.
        /// </summary>
        public BooleanMeasurementViewModel(MeasurementTypeAdapter entity, MeasurementInputModelFactory.MeasurementHistoryDelegate measurementHistoryDelegate, IEntityValidator validator) : this(entity, measurementHistoryDelegate, validator, DefaultColumnWidth) { }

        protected BooleanMeasurementViewModel(MeasurementTypeAdapter entity, MeasurementInputModelFactory.MeasurementHistoryDelegate measurementHistoryDelegate, IEntityValidator validator, ColumnWidthDefinition columnWidth) : base(entity, validator, columnWidth)
        {
            _measurementHistoryDelegate = measurementHistoryDelegate;

            // Only the grid's children are changed here; the button's row and column are set
            // later, by whichever Draw override runs.
            _historyButton = CreateIconButton(HistoryImage);
            _view.Children.Add(_historyButton);
            _historyButton.Clicked += HistoryButton_Clicked;
        }

        protected override void DrawSeparateLabelValueRows()
        {
            base.DrawSeparateLabelValueRows();

            // In the two-row layout the button sits in column 3 of the second row, and spans of 4
            // let the prompt and detail stretch over it.
            _view.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Grid.SetColumnSpan(_promptCell, 4);
            Grid.SetColumnSpan(_detailRow, 4);
            Grid.SetRow(_historyButton, 1);
            Grid.SetColumn(_historyButton, 3);
        }

        protected override void DrawSharedLabelValueRow()
        {
            base.DrawSharedLabelValueRow();

            // In the single-row layout the button moves to column 4 of row 0, and the detail row
            // spans 5 columns to cover it.
            _view.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Grid.SetColumnSpan(_detailRow, 5);
            Grid.SetRow(_historyButton, 0);
            Grid.SetColumn(_historyButton, 4);
        }

        async void HistoryButton_Clicked(object sender, EventArgs e)
        {
            // Because the handler is async void, the click event does not wait for the history
            // delegate to finish.
            await _measurementHistoryDelegate(_entityAdapter.Entity);
        }
    }
}

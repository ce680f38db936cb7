/*
 * Shows a decimal measurement input with an extra history button. The constructor adds the button
 * to the base grid and wires its click to the history delegate. The delegate is awaited with the
 * measurement type. Each layout override first lets the base class draw, then appends one
 * auto-width column for the button. In the separate-rows layout the button goes to row 1, column
 * 3. In the shared-row layout it goes to row 0, column 4.
 */
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using System;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents.Measurements
{
    internal class DecimalMeasurementViewModel : DecimalEntityViewModel<Contract.Xam.Mobile.MobileMeasurementType>
    {
        private readonly Button _historyButton;
        /// <summary>
        /// The factory supplies this callback. It is the only way this model opens the
        /// measurement's history.
        /// </summary>
        private readonly MeasurementInputModelFactory.MeasurementHistoryDelegate _measurementHistoryDelegate;

        public DecimalMeasurementViewModel(MeasurementTypeAdapter entity, MeasurementInputModelFactory.MeasurementHistoryDelegate measurementHistoryDelegate,
            Validators.IEntityValidator validator) : this(entity, measurementHistoryDelegate, validator, DefaultColumnWidth)
        {
        }
        protected DecimalMeasurementViewModel(MeasurementTypeAdapter entity, MeasurementInputModelFactory.MeasurementHistoryDelegate measurementHistoryDelegate,
            Validators.IEntityValidator validator, ColumnWidthDefinition columnWidth) : base(entity, validator, columnWidth)
        {
            _measurementHistoryDelegate = measurementHistoryDelegate;
            _historyButton = CreateIconButton(HistoryImage);
            // The button joins the grid here, but its row and column are set only by the layout
            // overrides below.
            _view.Children.Add(_historyButton);
            _historyButton.Clicked += HistoryButton_Clicked;
        }
        protected override void DrawSeparateLabelValueRows()
        {
            base.DrawSeparateLabelValueRows();
            // Adds a fourth column after the base layout's three, so the base columns must be in
            // place first; the prompt and detail span all four, and the button takes the last one.
            _view.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

            Grid.SetColumnSpan(_promptCell, 4);
            Grid.SetColumnSpan(_detailRow, 4);

            Grid.SetRow(_historyButton, 1);
            Grid.SetColumn(_historyButton, 3);
        }

        protected override void DrawSharedLabelValueRow()
        {
            base.DrawSharedLabelValueRow();
            _view.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

            // The detail row spans five columns, including the one just added at index 4.
            Grid.SetColumnSpan(_detailRow, 5);

            Grid.SetRow(_historyButton, 0);
            Grid.SetColumn(_historyButton, 4);
        }
        /// <summary>
        /// This is `async void` because it is an event handler. The click returns before the
        /// delegate's task completes, and nothing here catches an exception from it.
        /// </summary>
        private async void HistoryButton_Clicked(object sender, EventArgs e)
        {
            await _measurementHistoryDelegate(_entityAdapter.Entity);
        }
    }
}

/*
 * Presents one MobileMeasurement through the entity adapter interface that the history view models
 * read. The value and previous value come from the measurement's text, the detail is its formatted
 * effective date, and it has no prompt and no unit.
 */
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.UiComponents.Entities;

namespace Dalrenix.Mobile.Xam.UiComponents.MeasurementHistory
{
   internal class HistoricalMeasurementAdapter : AbstractEntityAdapter<MobileMeasurement>
   {
      private readonly MobileMeasurement _measurement;

      internal HistoricalMeasurementAdapter(MobileMeasurement measurement)
      {
         _measurement = measurement;
      }

      public override MobileMeasurement Entity
      {
         get { return _measurement; }
      }

      public override string Prompt
      {
         get { return null; }
      }

      public override string Value
      {
         get { return _measurement.ValueText; }
      }

      protected override Unit Unit
      {
         get { return null; }
      }

      public override string Detail
      {
         // The detail is recomputed from the measurement on every read, so it follows the
         // measurement's current EffectiveDate.
         get { return Utilities.DateTimeUtil.FormatForUi(_measurement.EffectiveDate); }
      }

      /// <summary>
      /// Always true, so every history view model built on this adapter is editable.
      /// </summary>
      public override bool IsEditable
      {
         get { return true; }
      }

      public override string PreviousValue
      {
         // The null-conditional gives null when the measurement has no previous value.
         get { return _measurement.PreviousValue?.ValueText; }
      }
   }
}

/*
 * View model for one measurement in a history list. It raises property-change notifications, edits
 * the value and effective date, reports validity, editability and unsaved changes, and builds its
 * own Xamarin.Forms view.
 */
using Dalrenix.Contract.Xam.Mobile;
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents.MeasurementHistory
{
    internal interface IMeasurementHistoryViewModel : INotifyPropertyChanged
    {
        MobileMeasurement Entity { get; }
        string CurrentValue { get; set; }
        DateTime? EffectiveDate { get; set; }
        bool IsValid { get; }
        string InvalidMessage { get; }
        bool IsEditable { get; }
        bool IsDirty { get; }

        View GetView();
    }
}

/*
 * Android renderer for SubmittableEntry that turns the element's ReturnKeyType into the native IME
 * action and key label, and forwards editor actions to the element through EntryActionFired.
 * OnElementChanged sets up both and swaps the handler kept in _editorAction;
 * OnElementPropertyChanged reapplies the IME settings when ReturnKeyType changes.
 * ReturnKeyTypesExtensions does the enum-to-ImeAction mapping.
 */
using System;
using System.ComponentModel;
using System.Reflection;

using Android.Content;
using Android.Views.InputMethods;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Dalrenix.Mobile.Xam.Droid.Renderers;
using Dalrenix.Mobile.Xam.UiComponents;

[assembly: ExportRenderer(typeof(Dalrenix.Mobile.Xam.UiComponents.SubmittableEntry), typeof(SubmittableEntryRenderer))]
namespace Dalrenix.Mobile.Xam.Droid.Renderers
{
    internal class SubmittableEntryRenderer : EntryCustomRenderer
    {
        private EventHandler<Android.Widget.TextView.EditorActionEventArgs> _editorAction;

        public SubmittableEntryRenderer(Context context) : base(context)
        { }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            if (Control == null || e.NewElement == null)
                return;

            var entry = e.NewElement as SubmittableEntry;
            if (entry == null) return;

            // The key label is the enum member's name; a value with no ImeAction match throws
            // NotSupportedException here.
            Control.ImeOptions = entry.ReturnKeyType.GetValueFromDescription();
            Control.SetImeActionLabel(entry.ReturnKeyType.ToString(), Control.ImeOptions);
            // Any editor action, not only the configured one, calls EntryActionFired on the
            // element; the handler of an earlier element goes.
            Control.EditorAction -= _editorAction;
            _editorAction = (object sender, Android.Widget.TextView.EditorActionEventArgs args) => entry.EntryActionFired();
            Control.EditorAction += _editorAction;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Only the IME settings are refreshed; the EditorAction handler stays bound to the
            // element captured in OnElementChanged.
            if (e.PropertyName == "ReturnKeyType")
            {
                var view = sender as SubmittableEntry;

                Control.ImeOptions = view.ReturnKeyType.GetValueFromDescription();
                Control.SetImeActionLabel(view.ReturnKeyType.ToString(), Control.ImeOptions);
            }
        }
    }

    /// <summary>
    /// Extension to return Android ImeAction key values for ENUM equivalents.
    /// </summary>
    public static class ReturnKeyTypesExtensions
    {
        /// <summary>
        /// Scans ImeAction's public fields and returns the first whose name, or Description
        /// attribute, equals the value's name; e.g. a ReturnKeyTypes member named Next resolves to
        /// ImeAction.Next.
        /// </summary>
        public static ImeAction GetValueFromDescription(this SubmittableEntry.ReturnKeyTypes value)
        {
            Type type = typeof(ImeAction);

            if (!type.IsEnum) throw new InvalidOperationException();

            foreach (var field in type.GetFields())
            {
                var attribute = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
                // && binds tighter than ||, so this reads: the name matches, or a Description
                // attribute exists and matches.
                if (field.Name == value.ToString() || (attribute != null) && (attribute.Description == value.ToString())) return (ImeAction)field.GetValue(null);
            }

            throw new NotSupportedException(string.Format("Not supported on Android: {0}", value));
        }
    }
}

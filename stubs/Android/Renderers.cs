// Stand-in for the renderer base classes of Xamarin.Forms.Platform.Android that the app's renderers
// derive from: they keep the element and a native control; nothing is drawn.
using System.ComponentModel;
using Android.Content;
using Android.Widget;

namespace Xamarin.Forms.Platform.Android
{
	public class ElementChangedEventArgs<TElement> : System.EventArgs where TElement : Element
	{
		public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
		public TElement OldElement { get; }
		public TElement NewElement { get; }
	}

	public abstract class VisualElementRenderer<TElement> : global::Android.Views.ViewGroup where TElement : VisualElement
	{
		protected VisualElementRenderer(Context context) : base(context) { }

		public TElement Element { get; private set; }

		public void SetElement(TElement element)
		{
			TElement old = Element;
			if (old != null)
				old.PropertyChanged -= OnElementPropertyChanged;
			Element = element;
			OnElementChanged(new ElementChangedEventArgs<TElement>(old, element));
			if (element != null)
				element.PropertyChanged += OnElementPropertyChanged;
		}

		protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }
		protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }
	}

	public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : global::Android.Views.View
	{
		protected ViewRenderer(Context context) : base(context) { }

		public TNativeView Control { get; private set; }

		protected void SetNativeControl(TNativeView control)
		{
			Control = control;
			AddView(control);
		}
	}

	/// <summary>A text control's renderer: an EditText made when the first element comes.</summary>
	public abstract class EditTextRenderer<TView> : ViewRenderer<TView, EditText> where TView : View
	{
		protected EditTextRenderer(Context context) : base(context) { }

		protected override void OnElementChanged(ElementChangedEventArgs<TView> e)
		{
			// Only the EditText is made; unlike the real renderers, none of the element's
			// properties, such as text or colors, are applied to it, and later property changes
			// reach only the empty OnElementPropertyChanged.
			if (Control == null && e.NewElement != null)
				SetNativeControl(new EditText(Context));
		}
	}

	public class EntryRenderer : EditTextRenderer<Entry>
	{
		public EntryRenderer(Context context) : base(context) { }
	}

	public class DatePickerRenderer : EditTextRenderer<DatePicker>
	{
		public DatePickerRenderer(Context context) : base(context) { }
	}

	public class PickerRenderer : EditTextRenderer<Picker>
	{
		public PickerRenderer(Context context) : base(context) { }
	}

	public class TimePickerRenderer : EditTextRenderer<TimePicker>
	{
		public TimePickerRenderer(Context context) : base(context) { }
	}

	public class SwitchRenderer : ViewRenderer<Switch, global::Android.Widget.Switch>
	{
		public SwitchRenderer(Context context) : base(context) { }

		protected override void OnElementChanged(ElementChangedEventArgs<Switch> e)
		{
			if (Control == null && e.NewElement != null)
				SetNativeControl(new global::Android.Widget.Switch(Context));
		}
	}
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
	public class TabbedPageRenderer : VisualElementRenderer<TabbedPage>
	{
		public TabbedPageRenderer(Context context) : base(context) { }

		protected override void OnElementChanged(ElementChangedEventArgs<TabbedPage> e)
		{
			// The added TabLayout gets no tabs for the pages, so its TabCount stays 0 and GetTabAt
			// gives null, whereas the real renderer adds one tab for each child page.
			if (e.NewElement != null && ChildCount == 0)
				AddView(new Google.Android.Material.Tabs.TabLayout(Context));
		}
	}
}

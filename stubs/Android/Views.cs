// Stand-in for Android.Views, Android.Widget and Android.Text (Mono.Android): the view members the
// app's renderers set. Nothing is drawn; the views only hold what is set on them (an input type
// brings its key listener, as on Android).
using System;
using System.Collections.Generic;

namespace Android.Views
{
	[Flags]
	public enum GravityFlags { Left = 3, Right = 5, CenterHorizontal = 1 }

	public class View : Java.Lang.Object
	{
		public View(Android.Content.Context context) => Context = context;
		public Android.Content.Context Context { get; }
		public bool Enabled { get; set; } = true;
		public int[] Padding { get; private set; } = new int[4];
		public Android.Graphics.Color BackgroundColor { get; private set; }
		public void SetPadding(int left, int top, int right, int bottom) => Padding = new[] { left, top, right, bottom };
		public virtual void SetBackgroundColor(Android.Graphics.Color color) => BackgroundColor = color;
	}

	public class ViewGroup : View
	{
		readonly List<View> _children = new List<View>();
		public ViewGroup(Android.Content.Context context) : base(context) { }
		public int ChildCount => _children.Count;
		public View GetChildAt(int index) => index < _children.Count ? _children[index] : null;
		public void AddView(View child) { _children.Add(child); OnViewAdded(child); }
		public virtual void OnViewAdded(View child) { }
	}
}

namespace Android.Views.InputMethods
{
	public enum ImeAction
	{
		Unspecified = 0, None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6, Previous = 7
	}
}

namespace Android.Text
{
	[Flags]
	public enum InputTypes { ClassText = 1, ClassNumber = 2, NumberFlagSigned = 0x1000, NumberFlagDecimal = 0x2000 }
}

namespace Android.Text.Method
{
	public interface IKeyListener
	{
	}

	public class DigitsKeyListener : Java.Lang.Object, IKeyListener
	{
		DigitsKeyListener(string accepted) => Accepted = accepted;
		public string Accepted { get; }
		public static DigitsKeyListener GetInstance(string accepted) => new DigitsKeyListener(accepted);

		/// <summary>The keys of a number for the locale, as TextView's InputType setter takes them:
		/// the digits, the signs when signed and the locale's decimal separator when decimal.</summary>
		public static DigitsKeyListener GetInstance(Java.Util.Locale locale, bool sign, bool @decimal)
		{
			var symbols = new System.Globalization.CultureInfo(locale.ToString().Replace('_', '-')).NumberFormat;
			return new DigitsKeyListener("0123456789" + (sign ? symbols.NegativeSign + symbols.PositiveSign : "") + (@decimal ? symbols.NumberDecimalSeparator : ""));
		}
	}
}

namespace Android.Text.Format
{
	public static class DateFormat
	{
		/// <summary>The clock the device's locale uses, as when the user has not chosen one.</summary>
		public static bool Is24HourFormat(Android.Content.Context context)
		{
			var culture = new System.Globalization.CultureInfo(Java.Util.Locale.Default.ToString().Replace('_', '-'));
			return culture.DateTimeFormat.ShortTimePattern.Contains("H");
		}
	}
}

namespace Android.Widget
{
	public class TextView : Android.Views.View
	{
		public TextView(Android.Content.Context context) : base(context) { }

		public enum BufferType { Normal, Spannable, Editable }

		public class EditorActionEventArgs : EventArgs
		{
		}

		public string Text { get; set; }
		public Android.Views.GravityFlags Gravity { get; set; }
		public Android.Text.Method.IKeyListener KeyListener { get; set; }
		Android.Text.InputTypes _inputType;
		/// <summary>As on Android, setting the type also sets the key listener for it: a number type
		/// gets the locale's digits in place of any listener set before.</summary>
		public Android.Text.InputTypes InputType
		{
			get => _inputType;
			set
			{
				_inputType = value;
				if ((value & (Android.Text.InputTypes)0xF) == Android.Text.InputTypes.ClassNumber)
					KeyListener = Android.Text.Method.DigitsKeyListener.GetInstance(Java.Util.Locale.Default,
						value.HasFlag(Android.Text.InputTypes.NumberFlagSigned), value.HasFlag(Android.Text.InputTypes.NumberFlagDecimal));
			}
		}
		public Android.Views.InputMethods.ImeAction ImeOptions { get; set; }
		public string ImeActionLabel { get; private set; }
		public Android.Graphics.Drawables.Drawable[] CompoundDrawables { get; private set; }
		public event EventHandler<EditorActionEventArgs> EditorAction;

		public void SetText(string text, BufferType type) => Text = text;
		/// <summary>Sets the type alone; the key listener stays.</summary>
		public void SetRawInputType(Android.Text.InputTypes type) => _inputType = type;
		public void SetImeActionLabel(string label, Android.Views.InputMethods.ImeAction actionId) => ImeActionLabel = label;
		public void SetCompoundDrawablesWithIntrinsicBounds(Android.Graphics.Drawables.Drawable left, Android.Graphics.Drawables.Drawable top, Android.Graphics.Drawables.Drawable right, Android.Graphics.Drawables.Drawable bottom) =>
			CompoundDrawables = new[] { left, top, right, bottom };

		/// <summary>The keyboard's action key pressed.</summary>
		public void OnEditorAction() => EditorAction?.Invoke(this, new EditorActionEventArgs());
	}

	public class EditText : TextView
	{
		public EditText(Android.Content.Context context) : base(context) { }
	}

	public class Switch : Android.Views.View
	{
		public Switch(Android.Content.Context context) : base(context) { }
		public string TextOn { get; set; }
		public string TextOff { get; set; }
	}
}

// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init (platform services on the main looper,
// system resources), FormsAppCompatActivity.LoadApplication and the platform that shows the pages,
// pushes and pops them, gives them Appearing/Disappearing as a device does and shows alerts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content.Res;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
	public static class Forms
	{
		public static void Init(Android.Content.Context activity, Bundle bundle)
		{
			Device.PlatformServices = new Platform.Android.AndroidPlatformServices();
			Device.Info = new Platform.Android.AndroidDeviceInfo();
			Device.SetIdiom(TargetIdiom.Phone);
			DependencyService.Register<ISystemResourcesProvider, Platform.Android.ResourcesProvider>();
		}
	}

	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class ExportRendererAttribute : Attribute
	{
		public ExportRendererAttribute(Type handler, Type target) { Handler = handler; Target = target; }
		public Type Handler { get; }
		public Type Target { get; }
	}
}

namespace Xamarin.Forms.Platform.Android
{
	public class FormsAppCompatActivity : global::Android.App.Activity
	{
		protected override void OnCreate(Bundle savedInstanceState) => base.OnCreate(savedInstanceState);

		protected void LoadApplication(Application application)
		{
			Application.SetCurrentApplication(application);
			Platform.Show(application);
		}

		public override void OnConfigurationChanged(Configuration newConfig)
		{
			base.OnConfigurationChanged(newConfig);
			Application.Current?.TriggerThemeChanged(new AppThemeChangedEventArgs(Application.Current.RequestedTheme));
		}
	}

	public static class ColorExtensions
	{
		public static global::Android.Graphics.Color ToAndroid(this Color color) =>
			new global::Android.Graphics.Color((int)((uint)(color.A * 255) << 24 | (uint)(color.R * 255) << 16 | (uint)(color.G * 255) << 8 | (uint)(color.B * 255)));
	}

	sealed class AndroidPlatformServices : IPlatformServices
	{
		static Looper Main => Looper.MainLooper;

		public bool IsInvokeRequired => Thread.CurrentThread != Main.Thread;
		public string RuntimePlatform => Device.Android;
		public OSAppTheme RequestedTheme =>
			(Resources.System.Configuration.UiMode & UiMode.NightMask) == UiMode.NightYes ? OSAppTheme.Dark : OSAppTheme.Light;

		public void BeginInvokeOnMainThread(Action action) => Main.Post(action);

		public void StartTimer(TimeSpan interval, Func<bool> callback) =>
			Main.PostDelayed(() => { if (callback()) StartTimer(interval, callback); }, interval);

		public Ticker CreateTicker() => new AndroidTicker();
		public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

		public string GetHash(string input) => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
		public string GetMD5Hash(string input) => Hex(MD5.HashData(Encoding.UTF8.GetBytes(input)));
		static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

		/// <summary>Android's text sizes in display units.</summary>
		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
		{
			switch (size)
			{
				case NamedSize.Micro: return 10;
				case NamedSize.Small: return 14;
				case NamedSize.Medium: return 18;
				case NamedSize.Large: return 22;
				case NamedSize.Body: return 16;
				case NamedSize.Caption: return 12;
				case NamedSize.Header: return 96;
				case NamedSize.Title: return 24;
				case NamedSize.Subtitle: return 16;
				default: return 14;
			}
		}

		/// <summary>
		/// Every name gives Color.Default in this stub, whereas Android's platform services look up
		/// colors for the names they know.
		/// </summary>
		public Color GetNamedColor(string name) => Color.Default;

		public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);

		/// <summary>
		/// This throws for every call, whereas the real Android platform services return the app's
		/// isolated storage.
		/// </summary>
		public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("Isolated storage is not used by the app");

		public void OpenUriAction(Uri uri)
		{
			var intent = new global::Android.Content.Intent(global::Android.Content.Intent.ActionView);
			intent.SetDataAndType(new global::Android.Net.Uri(uri.ToString()), null);
			global::Android.App.Application.Context.StartActivity(intent);
		}

		public void QuitApplication() => global::Android.DeviceHost.Log("Forms", "QuitApplication");

		/// <summary>Nothing is drawn, so native views take no room.</summary>
		public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
	}

	sealed class AndroidTicker : Ticker
	{
		Timer _timer;

		protected override void EnableTimer() =>
			_timer = new Timer(_ => Looper.MainLooper.Post(() => SendSignals(-1)), null, 16, 16);

		protected override void DisableTimer()
		{
			_timer?.Dispose();
			_timer = null;
		}
	}

	sealed class AndroidDeviceInfo : DeviceInfo
	{
		static float Density => Resources.System.DisplayMetrics.Density;
		/// <summary>
		/// The screen size is fixed at 1080 by 1920 pixels in this stub, whereas the real device
		/// info reads it from the display; only the density comes from the resources.
		/// </summary>
		public override Size PixelScreenSize => new Size(1080, 1920);
		public override Size ScaledScreenSize => new Size(1080 / Density, 1920 / Density);
		public override double ScalingFactor => Density;
	}

	/// <summary>The device's text styles (Device.Styles), as Android's ResourcesProvider gives them.</summary>
	sealed class ResourcesProvider : ISystemResourcesProvider
	{
		public IResourceDictionary GetSystemResources()
		{
			var dictionary = new ResourceDictionary();
			dictionary[Device.Styles.TitleStyleKey] = LabelStyle(NamedSize.Title);
			dictionary[Device.Styles.SubtitleStyleKey] = LabelStyle(NamedSize.Subtitle);
			dictionary[Device.Styles.BodyStyleKey] = LabelStyle(NamedSize.Body);
			dictionary[Device.Styles.CaptionStyleKey] = LabelStyle(NamedSize.Caption);
			dictionary[Device.Styles.ListItemTextStyleKey] = LabelStyle(NamedSize.Medium);
			dictionary[Device.Styles.ListItemDetailTextStyleKey] = LabelStyle(NamedSize.Small);
			return dictionary;
		}

		static Style LabelStyle(NamedSize size) => new Style(typeof(Label))
		{
			Setters = { new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(size, typeof(Label)) } }
		};
	}

	/// <summary>Shows the application's pages on the device's one screen: the main page with its
	/// modal stack on top, pages of NavigationPages, tabs and the flyout's master and detail.</summary>
	sealed class Platform : INavigation
	{
		static Platform _current;
		readonly Application _app;
		readonly List<Page> _modals = new List<Page>();
		readonly HashSet<Page> _hooked = new HashSet<Page>();
		Page _root;

		Platform(Application app) => _app = app;

		internal static void Show(Application app)
		{
			if (_current != null)
			{
				MessagingCenter.Unsubscribe<Page, AlertArguments>(_current, Page.AlertSignalName);
				MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(_current, Page.ActionSheetSignalName);
			}
			var platform = _current = new Platform(app);
			app.NavigationProxy.Inner = platform;
			app.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) platform.SetRoot(app.MainPage); };
			MessagingCenter.Subscribe<Page, AlertArguments>(platform, Page.AlertSignalName, (page, args) => platform.OnAlert(args));
			MessagingCenter.Subscribe<Page, ActionSheetArguments>(platform, Page.ActionSheetSignalName, (page, args) => platform.OnActionSheet(args));
			platform.SetRoot(app.MainPage);
		}

		Page Top => _modals.Count > 0 ? _modals[_modals.Count - 1] : _root;

		void SetRoot(Page page)
		{
			// A new main page takes the whole screen: the old one and its modal pages go.
			Page old = Top;
			_modals.Clear();
			_root = page;
			Disappear(old);
			Appear(page);
		}

		/// <summary>The pages on screen with a page: the current page of a NavigationPage or TabbedPage,
		/// the master and detail of a flyout.</summary>
		static IEnumerable<Page> Visible(Page page)
		{
			if (page is IPageContainer<Page> container)
				return new[] { container.CurrentPage };
			if (page is FlyoutPage flyout)
				return new[] { flyout.Flyout, flyout.Detail };
			return Enumerable.Empty<Page>();
		}

		bool IsShown(Page page)
		{
			var pending = new Stack<Page>();
			pending.Push(Top);
			while (pending.Count > 0)
			{
				Page p = pending.Pop();
				if (p == page)
					return true;
				foreach (Page child in Visible(p).Where(c => c != null))
					pending.Push(child);
			}
			return false;
		}

		void Appear(Page page)
		{
			if (page == null)
				return;
			Render(page);
			page.Layout(new Rectangle(Point.Zero, Device.Info.ScaledScreenSize));
			global::Android.DeviceHost.Log("Forms", $"appearing {page.GetType().Name} \"{page.Title}\"");
			page.SendAppearing();
			foreach (Page child in Visible(page))
				Appear(child);
		}

		static void Disappear(Page page)
		{
			if (page == null)
				return;
			page.SendDisappearing();
			foreach (Page child in Visible(page))
				Disappear(child);
		}

		/// <summary>What a page's renderer does: the page and the pages inside it are live on the
		/// platform, and their navigation and tab changes are followed.</summary>
		void Render(Page page)
		{
			page.IsPlatformEnabled = true;
			if (_hooked.Add(page))
			{
				if (page is NavigationPage nav)
				{
					nav.Pushed += (s, e) => { Render(e.Page); if (IsShown(nav)) { var stack = nav.Navigation.NavigationStack; Disappear(stack.Count > 1 ? stack[stack.Count - 2] : null); Appear(e.Page); } };
					nav.Popped += (s, e) => { if (IsShown(nav)) { Disappear(e.Page); Appear(nav.CurrentPage); } };
					nav.PoppedToRoot += (s, e) => { if (IsShown(nav)) { foreach (Page p in ((PoppedToRootEventArgs)e).PoppedPages) Disappear(p); Appear(nav.CurrentPage); } };
				}
				if (page is FlyoutPage || page is MultiPage<Page>)
				{
					Page leaving = null;
					page.PropertyChanging += (s, e) =>
					{
						if (IsShownPage(e.PropertyName))
							leaving = page.GetType().GetProperty(e.PropertyName)?.GetValue(page) as Page;
					};
					page.PropertyChanged += (s, e) =>
					{
						if (IsShownPage(e.PropertyName) && page.GetType().GetProperty(e.PropertyName)?.GetValue(page) is Page coming)
						{
							Render(coming);
							if (IsShown(page)) { Disappear(leaving); Appear(coming); }
						}
					};
				}
			}
			foreach (Page child in ((IElementController)page).LogicalChildren.OfType<Page>())
				Render(child);
		}

		static bool IsShownPage(string property) => property == "CurrentPage" || property == "Detail" || property == "Flyout" || property == "Master";

		void OnAlert(AlertArguments args)
		{
			var buttons = new List<string>();
			if (args.Accept != null)
				buttons.Add(args.Accept);
			buttons.Add(args.Cancel);
			new global::Android.App.AlertDialog(args.Title, args.Message, buttons, button => args.SetResult(args.Accept != null && button == args.Accept)).Show();
		}

		void OnActionSheet(ActionSheetArguments args)
		{
			var buttons = new List<string>();
			if (args.Destruction != null)
				buttons.Add(args.Destruction);
			buttons.AddRange(args.Buttons ?? Enumerable.Empty<string>());
			if (args.Cancel != null)
				buttons.Add(args.Cancel);
			new global::Android.App.AlertDialog(args.Title, null, buttons, button => args.SetResult(button ?? args.Cancel)).Show();
		}

		public IReadOnlyList<Page> ModalStack => _modals;
		public IReadOnlyList<Page> NavigationStack => new List<Page>();

		public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);
		/// <summary>
		/// The animated argument is ignored and the task completes at once, whereas on Android a
		/// modal push can animate and completes when the page is shown.
		/// </summary>
		public Task PushModalAsync(Page modal, bool animated)
		{
			Page covered = Top;
			_modals.Add(modal);
			Disappear(covered);
			Appear(modal);
			return Task.CompletedTask;
		}

		public Task<Page> PopModalAsync() => PopModalAsync(true);
		public Task<Page> PopModalAsync(bool animated)
		{
			Page modal = _modals[_modals.Count - 1];
			_modals.RemoveAt(_modals.Count - 1);
			Disappear(modal);
			Appear(Top);
			return Task.FromResult(modal);
		}

		static InvalidOperationException Global(string what) =>
			new InvalidOperationException(what + " is not supported globally on Android, please use a NavigationPage.");

		public Task PushAsync(Page page) => PushAsync(page, true);
		public Task PushAsync(Page page, bool animated) => throw Global("PushAsync");
		public Task<Page> PopAsync() => PopAsync(true);
		public Task<Page> PopAsync(bool animated) => throw Global("PopAsync");
		public Task PopToRootAsync() => PopToRootAsync(true);
		public Task PopToRootAsync(bool animated) => throw Global("PopToRootAsync");
		public void InsertPageBefore(Page page, Page before) => throw Global("InsertPageBefore");
		public void RemovePage(Page page) => throw Global("RemovePage");
	}
}

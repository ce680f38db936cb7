// Shared test harness: starts the app as AndroidHost does on a fresh data folder and drives it
// through the device stand-in (main-thread queue, pages on screen, dialogs, taps).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android;
using Android.OS;
using Xamarin.Forms;

namespace Dalrenix.Tests.Harness
{
	public sealed class AppHarness : IDisposable
	{
		static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

		AppHarness(string dataFolder) => DataFolder = dataFolder;

		/// <summary>The device's data folder of this run (a fresh temp folder).</summary>
		public string DataFolder { get; }
		public Android.App.Activity Activity { get; private set; }
		public Application App => Application.Current;

		/// <summary>Starts the app as AndroidHost does. preferences: values stored on the device
		/// beforehand (string, bool or int); extras: a tapped notification's intent extras; dataFolder:
		/// an earlier run's folder, to start the app again on what it stored.</summary>
		public static AppHarness Start(IDictionary<string, object> preferences = null, Bundle extras = null, string dataFolder = null)
		{
			var h = new AppHarness(dataFolder ?? Path.Combine(Path.GetTempPath(), "dalrenix-" + Guid.NewGuid().ToString("N")));
			Xamarin.Essentials.DeviceState.DataFolder = Path.Combine(h.DataFolder, "shared_prefs");
			foreach (var kv in preferences ?? new Dictionary<string, object>())
			{
				if (kv.Value is bool b) Xamarin.Essentials.Preferences.Set(kv.Key, b);
				else if (kv.Value is int i) Xamarin.Essentials.Preferences.Set(kv.Key, i);
				else Xamarin.Essentials.Preferences.Set(kv.Key, kv.Value?.ToString());
			}
			h.Activity = AndroidHost.Host.Start(h.DataFolder, extras);
			h.RunPending();
			return h;
		}

		/// <summary>Boots the device and Xamarin.Forms as MainActivity does before it makes the App,
		/// for tests of the Android head's platform services without the app.</summary>
		public static AppHarness StartDevice()
		{
			var h = new AppHarness(Path.Combine(Path.GetTempPath(), "dalrenix-" + Guid.NewGuid().ToString("N")));
			AndroidHost.Host.Boot(h.DataFolder);
			System.Reflection.Assembly.Load("Dalrenix.Mobile.Xam.Droid");
			Forms.Init(Android.App.Application.Context, null);
			return h;
		}

		/// <summary>Runs the main-thread queue until condition holds; throws TimeoutException (with
		/// the log's tail) when it does not within timeout.</summary>
		public void RunUntil(Func<bool> condition, TimeSpan? timeout = null, string what = null)
		{
			DateTime end = DateTime.UtcNow + (timeout ?? DefaultTimeout);
			while (!condition())
			{
				if (DateTime.UtcNow > end)
					throw new TimeoutException($"Timed out waiting for {what ?? "condition"}; page {CurrentPage?.GetType().Name}, dialogs [{string.Join("; ", DeviceHost.Dialogs.Select(d => d.Title + ": " + d.Message))}]\n{LogTail(30)}");
				Looper.MainLooper.RunOnce(TimeSpan.FromMilliseconds(20));
			}
		}

		/// <summary>Runs the queue until it has been idle for idleMs.</summary>
		public void RunPending(int idleMs = 100)
		{
			while (Looper.MainLooper.RunOnce(TimeSpan.FromMilliseconds(idleMs))) { }
		}

		/// <summary>Waits until the page on screen is a T and returns it.</summary>
		public T WaitForPage<T>(TimeSpan? timeout = null) where T : Page
		{
			RunUntil(() => CurrentPage is T, timeout, "page " + typeof(T).Name);
			return (T)CurrentPage;
		}

		public IReadOnlyList<Page> ModalStack => App.MainPage.Navigation.ModalStack;

		/// <summary>The page on screen: the top modal page or the main page, through the current page
		/// of NavigationPages and TabbedPages and a flyout's detail.</summary>
		public Page CurrentPage => Innermost(ModalStack.LastOrDefault() ?? App?.MainPage);

		static Page Innermost(Page page)
		{
			while (true)
			{
				if (page is IPageContainer<Page> container && container.CurrentPage != null) page = container.CurrentPage;
				else if (page is FlyoutPage flyout && !flyout.IsPresented && flyout.Detail != null) page = flyout.Detail;
				else if (page is FlyoutPage open && open.IsPresented && open.Flyout != null) page = open.Flyout;
				else return page;
			}
		}

		/// <summary>The pages on screen from the top modal (or main page) down to CurrentPage.</summary>
		IEnumerable<Page> ShownPages()
		{
			Page page = ModalStack.LastOrDefault() ?? App?.MainPage;
			while (page != null)
			{
				yield return page;
				Page inner = Innermost(page) == page ? null : page is IPageContainer<Page> c ? c.CurrentPage : page is FlyoutPage f ? (f.IsPresented ? f.Flyout : f.Detail) : null;
				page = inner;
			}
		}

		/// <summary>The dialog on screen (alert or action sheet), waiting for one to open.</summary>
		public Android.App.AlertDialog Dialog(TimeSpan? timeout = null)
		{
			RunUntil(() => DeviceHost.Dialogs.Count > 0, timeout, "a dialog");
			return DeviceHost.Dialogs.Last();
		}

		/// <summary>Taps a button of the dialog on screen (waiting for it) and runs what follows.</summary>
		public Android.App.AlertDialog Answer(string button, TimeSpan? timeout = null)
		{
			var dialog = Dialog(timeout);
			dialog.Tap(button);
			RunPending();
			return dialog;
		}

		/// <summary>The element named x:Name on the pages on screen.</summary>
		public T Find<T>(string name) where T : Element
		{
			foreach (Page page in ShownPages().Reverse())
				if (page.FindByName<T>(name) is T found) return found;
			throw new InvalidOperationException($"No {typeof(T).Name} named {name} on {CurrentPage?.GetType().Name}");
		}

		/// <summary>Every element of type T on the pages on screen, in tree order.</summary>
		public IEnumerable<T> FindAll<T>() where T : Element => ShownPages().Reverse().SelectMany(p => Descendants(p)).OfType<T>().Distinct();

		static IEnumerable<Element> Descendants(Element element)
		{
			yield return element;
			foreach (Element child in ((IElementController)element).LogicalChildren)
				foreach (Element e in Descendants(child))
					yield return e;
		}

		public void Tap(Button button)
		{
			((IButtonController)button).SendClicked();
			RunPending();
		}

		/// <summary>Taps the toolbar item with this text on the pages on screen.</summary>
		public void TapToolbarItem(string text)
		{
			var item = ShownPages().Reverse().SelectMany(p => p.ToolbarItems).FirstOrDefault(t => t.Text == text)
				?? throw new InvalidOperationException($"No toolbar item \"{text}\" on {CurrentPage?.GetType().Name}");
			((IMenuItemController)item).Activate();
			RunPending();
		}

		/// <summary>Taps the row of item in a (not grouped) ListView, as a user's tap selects it.</summary>
		public void TapItem(ListView list, object item)
		{
			int index = list.ItemsSource.Cast<object>().ToList().IndexOf(item);
			if (index < 0) throw new InvalidOperationException("Item not in the list");
			list.NotifyRowTapped(index, null);
			RunPending();
		}

		public string Log { get { lock (DeviceHost.LogLines) return string.Join("\n", DeviceHost.LogLines); } }

		string LogTail(int lines) { lock (DeviceHost.LogLines) return string.Join("\n", DeviceHost.LogLines.Skip(Math.Max(0, DeviceHost.LogLines.Count - lines))); }

		/// <summary>Ends a running (auto) sync as the app does on sign-out. Its awaits continue on this
		/// queue only, so a sync left running would hold the sync lock past this app for good.</summary>
		public void EndSync()
		{
			var syncEnded = Dalrenix.Mobile.Xam.Services.SyncService.Instance.Dispose();
			RunUntil(() => syncEnded.IsCompleted, TimeSpan.FromSeconds(60), "the running sync to end");
		}

		public void Dispose()
		{
			EndSync();
			try { Directory.Delete(DataFolder, true); } catch (IOException) { }
		}
	}
}

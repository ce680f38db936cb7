// Tests of the asset's Notes tab on the stand-in device, signed in and synced against the stand-in
// server. Until the app itself can start (and with it AssetPage and FormsPage, which wait for App), the
// tab is shown as MainPage's detail on a bare application loaded by a bare activity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Pages;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Tests.Harness;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace Dalrenix.Tests
{
	public class FormsNotesTests : IDisposable, ICurrentAssetTabChecker
	{
		static readonly Guid TankId = Guid.Parse("30000000-0000-0000-0000-000000000003");

		class Host : FormsAppCompatActivity
		{
			public void Show(Application app) => LoadApplication(app);
		}

		readonly ServerHarness _server = new ServerHarness();
		readonly AppHarness _h = AppHarness.StartDevice();
		readonly NotesPage _notesPage;

		DatabaseService Db => DatabaseService.Instance;

		public FormsNotesTests()
		{
			_server.PresetServiceUrl();
			Assert.True(Run(UserService.Instance.ValidateUser("tech", "tech123", true)).Success);
			DatabaseService.ReinitializeDatabase();
			Sync();
			new Host().Show(new Application { MainPage = new DetailNavigationPage(_notesPage = new NotesPage(this)) });
			_notesPage.Asset = Db.GetAsset(TankId);
			_h.RunUntil(() => Shown<Label>(_notesPage).Any(l => l.Text == "No notes") && Shown<Button>(_notesPage).Any(b => b.Text == "New" && b.IsEnabled), null, "the empty note list");
		}

		public bool IsCurrentTab(AbstractAssetSubpage assetTab) => true;

		public void Dispose()
		{
			_server.Dispose();
			_h.Dispose();
		}

		T Run<T>(System.Threading.Tasks.Task<T> task)
		{
			_h.RunUntil(() => task.IsCompleted, TimeSpan.FromSeconds(30), "a task");
			return task.Result;
		}

		void Sync() => Run(Task.Run(async () => { await SyncService.Instance.Sync(new Progress<SyncProgress>(), CancellationToken.None, false); return 0; }));

		static IEnumerable<Element> All(Element element) =>
			new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(All));

		static bool IsShown(Element element) =>
			element == null || element is Page || (element is VisualElement v && v.IsVisible && IsShown(element.Parent));

		static IEnumerable<T> Shown<T>(Page tab) where T : VisualElement => All(tab).OfType<T>().Where(IsShown);

		void Tap(Page tab, string text) => _h.Tap(Shown<Button>(tab).Single(b => b.Text == text && b.IsEnabled));

		void TapFirstItem(Page tab, Func<ListView, bool> list = null)
		{
			_h.RunUntil(() => Shown<ListView>(tab).Any(list ?? (l => true)), null, "a list");
			var listView = Shown<ListView>(tab).Single(list ?? (l => true));
			_h.TapItem(listView, listView.ItemsSource.Cast<object>().First());
		}

		[Fact]
		public void NoteIsWrittenEditedAndDeleted()
		{
			var tab = _notesPage;
			Tap(tab, "New");
			var editor = Shown<Editor>(tab).Single();
			editor.Text = "Level ok\nValve < 5 & seal";
			Assert.True(tab.IsDirty);
			Tap(tab, "Save");
			var note = Assert.Single(Db.GetNotes(TankId));
			Assert.Equal("Level ok\nValve < 5 & seal", note.GetNoteText());

			TapFirstItem(tab);
			Tap(tab, "Edit");
			Assert.False(tab.IsDirty);
			editor.Text = "Level low";
			Tap(tab, "Save");
			Assert.Equal("Level low", Assert.Single(Db.GetNotes(TankId)).GetNoteText());

			TapFirstItem(tab);
			Tap(tab, "Delete");
			Assert.Empty(Db.GetNotes(TankId));
		}
	}
}

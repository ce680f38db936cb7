// Tests of the task jobs on TasksPage through the running app, signed in as the administrator and
// synced against the stand-in server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Pages;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Tests.Harness;
using Xamarin.Forms;
using Xunit;

namespace Dalrenix.Tests
{
	/// <summary>
	/// Drives TasksPage in the running app as the administrator: the constructor starts the app and
	/// signs in, and tests open the page through the main page's toolbar item, whose text carries a
	/// task count. Helpers find only visible buttons, found by text prefix, and choice pickers,
	/// found by a value they offer, so hidden editor or filter controls are never matched. The
	/// tests cover the list and its filters, the editor, deletion, push notifications, and the
	/// automatic sync that uploads a saved task and its picture to the ServerHarness data and
	/// files.
	/// </summary>
	public class TasksTests : IDisposable
	{
		/// <summary>
		/// Id of the "Replace seal" task in the server's data, the one task synced at sign-in.
		/// </summary>
		static readonly Guid SealTaskId = Guid.Parse("90000000-0000-0000-0000-000000000001");

		readonly ServerHarness _server = new ServerHarness();
		readonly AppHarness _h;

		public TasksTests()
		{
			_h = AppHarness.Start(_server.Preferences);
			_h.SignIn("admin", "admin123");
		}

		public void Dispose()
		{
			DatabaseService.Instance.CloseAllConnections();
			_server.Dispose();
			_h.Dispose();
		}

		/// <summary>
		/// Matched by prefix because the text carries a count, such as "Tasks (1)".
		/// </summary>
		ToolbarItem TasksItem => ((MainPage)_h.App.MainPage).Detail.ToolbarItems.Single(t => t.Text.StartsWith("Tasks"));

		TasksPage OpenTasks()
		{
			_h.TapToolbarItem(TasksItem.Text);
			return _h.WaitForPage<TasksPage>();
		}

		/// <summary>
		/// An element counts as shown only when it and every ancestor that is a VisualElement are
		/// visible; other elements do not hide anything, and reaching a null parent ends the walk
		/// as shown.
		/// </summary>
		static bool Shown(Element element) => element == null || (!(element is VisualElement v) || v.IsVisible) && Shown(element.Parent);
		/// <summary>
		/// A prefix match: "Filters" matches "Filters (1)". Single requires exactly one visible
		/// match.
		/// </summary>
		Button Button(string text) => _h.FindAll<Button>().Single(b => b.Text?.StartsWith(text) == true && Shown(b));
		ListView List => _h.FindAll<ListView>().Single();
		List<string> Titles => List.ItemsSource.Cast<TasksPage.TasksListItem>().Select(i => i.Title).ToList();
		/// <summary>The choice row (of the editor or the filters) offering this value.</summary>
		Picker Choice(string value) => _h.FindAll<Picker>().Single(p => p.Items.Contains(value));
		/// <summary>
		/// SingleOrDefault gives null once the task is deleted, which
		/// EditedStatusAndDeletionReachTheDatabaseAndTheList relies on.
		/// </summary>
		MobileTask DbTask(Guid id) => DatabaseService.Instance.GetTasks(id).Result.SingleOrDefault();

		void Filter(params (string Offered, string Value)[] choices)
		{
			_h.Tap(Button("Filters"));
			// Clear comes first, so only the given choices apply; with none, Filter shows every
			// task and the button reads "Filters (0)".
			_h.Tap(Button("Clear"));
			foreach (var (offered, value) in choices)
				Choice(offered).SelectedItem = value;
			_h.Tap(Button("Apply"));
		}

		void Select(string title) => _h.TapItem(List, List.ItemsSource.Cast<TasksPage.TasksListItem>().Single(i => i.Title == title));

		[Fact]
		public void ListShowsSyncedTasksFiltersNarrowItAndANewTaskReachesTheServerWithItsNotification()
		{
			OpenTasks();
			// At first only the tasks assigned to the signed-in user, none for admin.
			Assert.Equal(("Filters (1)", true), (Button("Filters").Text, Button("Filters").IsEnabled));
			Assert.Empty(Titles);

			_h.Tap(Button("New"));
			_h.FindAll<Entry>().First().Text = "Check vibration";
			Choice("Tank T-1").SelectedItem = "Tank T-1";
			// The assignee picker is found through a user it offers, then set to admin.
			Choice("viewer").SelectedItem = "admin";
			// The single check box, the notification option, is checked from the start.
			Assert.True(_h.FindAll<CheckBox>().Single().IsChecked);
			// A picture picked from the gallery in the empty attachment row.
			var picture = System.IO.Path.Combine(_h.DataFolder, "gauge.png");
			using (var bitmap = new SkiaSharp.SKBitmap(8, 6))
				System.IO.File.WriteAllBytes(picture, SkiaSharp.SKImage.FromBitmap(bitmap).Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
			// An 8 x 6 PNG is written to the data folder, and the gallery pick returns it.
			Plugin.Media.CrossMedia.NextPicture = picture;
			_h.Tap(_h.FindAll<Button>().Single(b => (b.ImageSource as FileImageSource)?.File == "PhotoLibraryIcon.png"));
			// The last entry is filled once the picked picture is attached.
			_h.RunUntil(() => _h.FindAll<Entry>().Last().Text != null, what: "the picked picture");
			_h.Tap(Button("Save"));

			var saved = DatabaseService.Instance.GetTasks(null).Result.Single(t => t.Title == "Check vibration");
			Assert.Equal((true, "Tank T-1", "admin", TaskStatusType.NewTypeId), (saved.SendNotification, saved.Asset.Name, saved.AssignedToUser.UserName, saved.TaskStatusType.TaskStatusTypeId.Value));
			Assert.NotNull(Assert.Single(saved.Attachments).FileSize);
			Assert.Equal(new[] { "Check vibration" }, Titles);
			Assert.Equal("Tasks (1)", TasksItem.Text);

			Filter();
			Assert.Equal(new[] { "Check vibration", "Replace seal" }, Titles.OrderBy(t => t));
			Assert.Equal("Filters (0)", Button("Filters").Text);
			// The picker offering "In Progress" is the status filter; two choices make "Filters
			// (2)".
			Filter(("Pump P-101", "Pump P-101"), ("In Progress", "New"));
			Assert.Equal(new[] { "Replace seal" }, Titles);
			Assert.Equal("Filters (2)", Button("Filters").Text);
			Filter(("In Progress", "Completed"));
			Assert.Empty(Titles);
			_h.Tap(Button("Assigned To Me"));
			Assert.Equal(new[] { "Check vibration" }, Titles);

			// The save started an automatic sync, which uploads the task and its picture.
			string ServerFile() => System.IO.Path.ChangeExtension(_server.DataFile, null) + "-files/" +
				_server.Data.Tasks.SingleOrDefault(t => t.Title == "Check vibration")?.Attachments?.SingleOrDefault()?.TaskAttachmentId;
			// Until the task and its attachment are on the server, the id is null and the path
			// names the files folder itself, for which File.Exists is false.
			_h.RunUntil(() => System.IO.File.Exists(ServerFile()), TimeSpan.FromSeconds(30), "the task and its picture on the server");
			var onServer = _server.Data.Tasks.Single(t => t.Title == "Check vibration");
			Assert.Equal((true, Guid.Parse("10000000-0000-0000-0000-000000000001")), (onServer.SendNotification, onServer.AssignedToUser.UserId.Value));
			// The stored file's length must equal the FileSize that was uploaded with the task.
			Assert.Equal(onServer.Attachments.Single().FileSize, new System.IO.FileInfo(ServerFile()).Length);
		}

		[Fact]
		public void ATaskAssignedOnAnotherDeviceIsCountedAndNotifiedOnceAndNotForTheUsersOwnEdit()
		{
			// On another device tech assigns admin a task, sent with Notify.
			var task = _server.Data.Tasks.Single();
			(task.TaskId, task.Title, task.SendNotification, task.AssignedToUser) = (null, "Inspect valve", true, new User { UserId = Guid.Parse("10000000-0000-0000-0000-000000000001") });
			_server.Upload("Tasks", task, "tech", "tech123");
			// Counts log lines about notifying this task's title; it must stay at one.
			int Notified() => _h.Log.Split('\n').Count(l => l.Contains("notify") && l.Contains("\"Inspect valve\""));

			_h.Sync();
			Assert.Equal("Tasks (1)", TasksItem.Text);
			// The second sync must not notify the same task again.
			_h.Sync();
			Assert.Equal(1, Notified());

			// Its notification opens it; the user's own edit, synced, is not notified.
			DeviceHost.Tap(DeviceHost.Notifications.Values.Single());
			Assert.Equal("Inspect valve", _h.Answer("OK").Title);
			// The viewer has replaced the list when the list is hidden and the title label is
			// shown.
			_h.RunUntil(() => !Shown(List) && _h.FindAll<Label>().Any(l => l.Text == "Inspect valve" && Shown(l)), what: "the task in the viewer");
			_h.Tap(Button("Close"));
			Select("Inspect valve");
			_h.Tap(Button("Edit"));
			Choice("In Progress").SelectedItem = "In Progress";
			_h.Tap(Button("Save"));
			var sync = SyncService.Instance.Sync(null, CancellationToken.None, false);
			_h.RunUntil(() => sync.IsCompleted, TimeSpan.FromSeconds(60), "the sync");
			// The edited status reached the server, and the user's own edit raised no new
			// notification.
			Assert.Equal((TaskStatusType.InProgressTypeId, 1), (_server.Data.Tasks.Single(t => t.Title == "Inspect valve").TaskStatusType.TaskStatusTypeId, Notified()));
		}

		[Fact]
		public void EditedStatusAndDeletionReachTheDatabaseAndTheList()
		{
			OpenTasks();
			Filter();
			Select("Replace seal");
			_h.Tap(Button("Edit"));
			// Save stays disabled until something is changed.
			Assert.False(Button("Save").IsEnabled);
			Choice("In Progress").SelectedItem = "In Progress";
			_h.Tap(Button("Save"));

			Assert.Equal(TaskStatusType.InProgressTypeId, DbTask(SealTaskId).TaskStatusType.TaskStatusTypeId);
			// The status edit leaves the task's description as it was.
			Assert.Equal(("In Progress", "Seal weeps at the shaft."), (List.ItemsSource.Cast<TasksPage.TasksListItem>().Single().Status, DbTask(SealTaskId).Description));

			Select("Replace seal");
			_h.Tap(Button("Delete"));
			// Deletion ends asynchronously, so the test waits for the empty list.
			_h.RunUntil(() => Titles.Count == 0, what: "the emptied list");
			Assert.Null(DbTask(SealTaskId));
		}

		[Fact]
		public void EmptyTitleIsRefusedAndATappedNotificationOpensItsTask()
		{
			OpenTasks();
			_h.Tap(Button("New"));
			_h.FindAll<Editor>().First().Text = "No title given";
			_h.Tap(Button("Save"));
			var dialog = _h.Answer("OK");
			Assert.Equal(("Save Failed", "Title is required."), (dialog.Title, dialog.Message));
			// The refused task was not stored; only the synced task remains.
			Assert.Single(DatabaseService.Instance.GetTasks(null).Result);

			void TapNotificationAbout(Guid taskId)
			{
				DeviceHost.ReceivePush(new Firebase.Messaging.RemoteMessage("m-" + taskId, "Task assigned", "A task for you",
					new Dictionary<string, string> { ["ObjectType"] = "Task", ["ObjectId"] = taskId.ToString() }));
				DeviceHost.Tap(DeviceHost.Notifications.Single().Value);
				// Offered a sync first, as the device synced before the tap.
				Assert.Equal("Warning", _h.Answer("No").Title);
			}

			TapNotificationAbout(SealTaskId);
			var page = _h.WaitForPage<TasksPage>();
			_h.RunUntil(() => _h.FindAll<Label>().Any(l => l.Text == "Replace seal" && Shown(l)), what: "the task in the viewer");
			Assert.False(Shown(List));
			Assert.NotNull(Button("Close"));

			// An id unknown on the device leads to the "Task Not Available" dialog instead of the
			// viewer.
			TapNotificationAbout(Guid.NewGuid());
			dialog = _h.Answer("OK");
			Assert.Equal(("Task Not Available", "This task is not currently available on your device."), (dialog.Title, dialog.Message));
			Assert.Empty(_h.ModalStack);
		}
	}
}

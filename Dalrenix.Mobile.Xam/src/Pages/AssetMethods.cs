// The view model TasksPage binds to (AssetMethods.TasksPage): which rows show, whether the user
// may delete, and the page's completion callback.

using System;
using Dalrenix.Mobile.Xam.Services;

namespace Dalrenix.Mobile.Xam.Pages
{
	public static class AssetMethods
	{
		public static readonly TasksPageModel TasksPage = new TasksPageModel();

		public class TasksPageModel
		{
			// TasksPage is opened from the main page's toolbar, never as an asset tab.
			public bool IsAssetTab => false;
			public bool IsTasksPage => true;
			public bool HasDeletePermission => UserService.Instance.IsAdministrator;
			public Action CompletedAction { get; set; }
		}
	}
}

/*
 * Names a category that a Task can be filed under.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class TaskCategory : DalrenixXamarinEntity
	{
		public Guid? TaskCategoryId { get; set; }
		public string Name { get; set; }
	}
}

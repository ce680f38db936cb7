/*
 * Names a user role; the constants hold the five role names that a Role.Name can be compared
 * against.
 */
namespace Dalrenix.Contract.Xam
{
	public class Role
	{
		public const string AdministratorName = "Administrator";
		public const string ManagerName = "Manager";
		public const string OperatorName = "Operator";
		public const string OwnerName = "Owner";
		public const string ViewerName = "Viewer";

		public string Name { get; set; }
		public string Description { get; set; }
	}
}

using System;
using System.Collections.Generic;

namespace Dalrenix.Contract.Xam
{
	/// <summary>
	/// This Class defines a contract for external systems to update the User profile information.
	/// </summary>
	public class User
	{
		/// <summary>
		/// Server id; null for a user that has not been saved yet.
		/// </summary>
		public Guid? UserId { get; set; }

		/// <summary>
		/// This is the username typically used for logging in.  All characters are case sensative.
		/// </summary>
		public string UserName { get; set; }

		/// <summary>
		/// This is the users full name, typically First Name + Last Name
		/// </summary>
		public string FullName { get; set; }

		/// <summary>
		/// This is the users Phone Number.  Recommend adding a CountryCode to the string (like '+1' for US) so that SMS messaging will work
		/// </summary>
		public string PhoneNumber { get; set; }

		/// <summary>
		/// This is the users email address and is typically intended for sending system emails (like SAML responses)
		/// </summary>
		public string Email { get; set; }

		/// <summary>
		/// (internal - ignored) Indicates if user is locked out based on number of failed login attemps
		/// </summary>
		public bool IsLockedOut { get; set; }

		/// <summary>
		/// Indicates if user can access site. 
		/// </summary>
		public bool IsApproved { get; set; }

		/// <summary>
		/// "Owner" | "Administrator" | "Manager" | "Operator" | "Viewer"
		/// </summary>
		public Role Role { get; set; }

		/// <summary>
		/// Identifies which company the user belongs to.
		/// </summary>
		public Guid? CompanyId { get; set; }

		/// <summary>
		/// List of user profiles that grant user permissions to view certain asset tree nodes.
		/// </summary>
		public List<Profile> Profiles { get; set; }
	}
}

/*
 * Describes a message with a title and body sent to a list of users, with its send date and
 * status, plus an optional ObjectId and ObjectType naming a related record.
 */
using System;
using System.Collections.Generic;

namespace Dalrenix.Contract.Xam
{
	public class Notification : DalrenixXamarinEntity
	{
		public Guid? NotificationId { get; set; }
		public DateTime? SendDate { get; set; }
		public String Title { get; set; }
		public String Body { get; set; }
		public Guid? ObjectId { get; set; }
		public String ObjectType { get; set; }
		public SendStatus SendStatus { get; set; }
		public List<User> Users { get; set; }
	}
}

using System;
using System.Collections.Generic;

namespace Dalrenix.Contract.Xam
{
	/// <summary>
	/// One sort key; Dir is read by its first letter only.
	/// </summary>
	public class Sort
	{
		// Field to sort on
		public String Field { get; set; }

		// Sort direction
		public String Dir { get; set; }

		/// <summary>
		/// Builds text such as "AName,DDate" from [asc Name, desc Date]; null gives null, an empty
		/// list gives an empty string.
		/// </summary>
		public static string ToSortText(List<Sort> sortList)
		{
			if (sortList == null)
				return null;
			string retVal = string.Empty;
			// A null or empty Dir on any entry throws here, because its first character is
			// indexed.
			for (int i = 0; i < sortList.Count; i++)
			{
				//convert each to A{field} or D{field}
				//Add comma at end if more than 1
				if (i == sortList.Count - 1)
					retVal += sortList[i].Dir.ToUpper()[0] + sortList[i].Field;
				else
					retVal += sortList[i].Dir.ToUpper()[0] + sortList[i].Field + ",";
			}

			return retVal;
		}
	}
}

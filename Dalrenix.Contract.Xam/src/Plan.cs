/*
 * Describes a subscription plan's user, asset and storage limits and its rate, and builds a
 * one-sentence summary of them.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class Plan
	{
		public static readonly Guid FreePlanId = Guid.Parse("50FE88A7-CC7F-467F-9D98-8BAB12D3FB59");

		public Guid? PlanId { get; set; }
		public Int64? StorageLimit { get; set; }
		public Decimal Rate { get; set; }
		public int? MaxNumberOfUsers { get; set; }
        public int? MaxNumberOfAssets { get; set; }

		/// <summary>
		/// Builds the summary piece by piece. Example: 5 users, 100 assets, StorageLimit 0 and Rate
		/// 0 give "5 users, up to 100 assets, and no cloud storage for FREE".
		/// </summary>
		public string GetDescriptionText()
		{
			string retVal = string.Empty;
			if (MaxNumberOfUsers != null)
			{
				retVal += MaxNumberOfUsers.ToString();
				// Values of 1 or less take the singular form "user, ".
				if (MaxNumberOfUsers > 1)
					retVal += " users, ";
				else
					retVal += " user, ";
			}
			if (MaxNumberOfAssets != null)
			{
				// When MaxNumberOfUsers is null, the text starts here with "up to" or "unlimited",
				// which the capitalisation check below then corrects.
				retVal += "up to " + MaxNumberOfAssets.ToString();
			}
			else
			{
				retVal += "unlimited";
			}

			//Ensure upper case for sentence fragment
			if (retVal[0] == 'u')
				retVal = retVal[0].ToString().ToUpper() + retVal.Substring(1);

			retVal += " assets, and ";
			if (StorageLimit != null)
			{
				// A storage limit of zero reads as "no"; any other limit is formatted by
				// Utilities.FileSizeToString and followed by " of".
				if (StorageLimit == 0)
					retVal += "no";
				else
					retVal += Utilities.FileSizeToString((long)StorageLimit, 0) + " of";
			}
			else
			{
				retVal += "unlimited";
			}
			retVal += " cloud storage for ";
			// Rate is rounded to two places only for display, and ToString uses the current
			// culture's number format.
			if (Rate == 0)
				retVal += "FREE";
			else
				retVal += "$" + Math.Round(Rate, 2).ToString() + " per user per month";


			return retVal;
		}

	}
}

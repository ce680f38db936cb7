using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Dalrenix.Contract.Xam
{
	/// <summary>
	/// Filter tree: a leaf uses Field, Operator and Value; a group uses Logic and Filters.
	/// </summary>
	public class DataFilter
	{
		// for e.g. "Eq", "StartsWith", "Contains"
		public String Operator { get; set; }

		// Field to filter on
		public String Field { get; set; }

		// Value the filter is looking for
		public String Value { get; set; }

		// Null / empty for a single filter, set to "and" or "or" for multiple filters
		public String Logic { get; set; }

		// List of nested filters
		public List<DataFilter> Filters { get; set; }

		
		/// <summary>
		/// Returns null for a null filter, otherwise the filter and its nested filters as an
		/// XmlSerializer document.
		/// </summary>
		public static string ToXML(DataFilter filter)
		{
			if (filter == null)
				return null;

			//Convert this datafilter to an xml string to pass as parameter
			StringWriter sw = new StringWriter();
			// GetType picks up the runtime type, so a derived filter serializes with its own
			// members.
			XmlSerializer xmlFilter = new XmlSerializer(filter.GetType());
			xmlFilter.Serialize(sw, filter);

			return sw.ToString();
		}
	}
}

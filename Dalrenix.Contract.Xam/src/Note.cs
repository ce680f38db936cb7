using System;
using Newtonsoft.Json;

namespace Dalrenix.Contract.Xam
{
	/// <summary>
	/// JsonProperty pins the JSON names, so renaming a property keeps the wire format.
	/// </summary>
	public class Note : DalrenixXamarinEntity
	{
		[JsonProperty(PropertyName = "NoteId")]
		public Guid? NoteId { get; set; }

		[JsonProperty(PropertyName = "Asset")]
		public Asset Asset { get; set; }

		[JsonProperty(PropertyName = "EffectiveDate")]
		public DateTime? EffectiveDate { get; set; }

		[JsonProperty(PropertyName = "NoteHTML")]
		public string NoteHTML { get; set; }

		/// <summary>
		/// Plain text from NoteHTML; null gives null.
		/// </summary>
		public string GetNoteText()
		{
			if (NoteHTML == null)
				return null;

			// In order: closing h or p tags become newlines, &nbsp; becomes a space, and all other
			// tags are removed.
			return System.Text.RegularExpressions.Regex.Replace(
									System.Text.RegularExpressions.Regex.Replace(
										System.Text.RegularExpressions.Regex.Replace(
											NoteHTML, "</[HhPp][1-6]?>", "\n"), "&[Nn][Bb][Ss][Pp];", " "), "<[^>]*>", string.Empty);
		}
	}
}

// Stand-in for the Java.* bindings of Mono.Android the app uses: the base object, files and locale.
using System.Globalization;

namespace Java.Lang
{
	public class Object
	{
	}
}

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public File(string path) => AbsolutePath = System.IO.Path.GetFullPath(path);
		public string AbsolutePath { get; }
	}
}

namespace Java.Util
{
	public sealed class Locale : Java.Lang.Object
	{
		readonly string _language, _country;

		public Locale(string language, string country = "") { _language = language; _country = country; }

		/// <summary>The device's locale: the host's culture unless set.</summary>
		public static Locale Default { get; set; } = FromCulture(CultureInfo.CurrentCulture);

		static Locale FromCulture(CultureInfo culture)
		{
			string[] parts = culture.Name.Split('-');
			return new Locale(parts[0] == "" ? "en" : parts[0], parts.Length > 1 ? parts[parts.Length - 1] : "");
		}

		/// <summary>"en_US" style, as java.util.Locale.toString gives.</summary>
		public override string ToString() => _country == "" ? _language : _language + "_" + _country;
	}
}

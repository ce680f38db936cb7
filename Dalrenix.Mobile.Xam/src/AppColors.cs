/*
 * Builds a resource dictionary of named theme colors: two fixed brand colors shared by every
 * subclass, plus abstract colors that each subclass supplies. The constructor fills its own
 * Resources. SetColorResources can write the same entries into any other dictionary. Each key is
 * the property's name as a string, so a lookup of "TextColor" returns whatever TextColor yields.
 */
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam
{
    public abstract class AppColors
    {
		public static readonly Color DalrenixBlue = Color.FromHex("5879A2");
		public static readonly Color DalrenixBrightBlue = Color.FromHex("6F8EBF");

        public readonly ResourceDictionary Resources;

		/// <summary>
		/// The constructor reads every abstract property through SetColorResources before a
		/// subclass constructor body runs, so subclass getters must not depend on fields set there.
		/// </summary>
		public AppColors()
        {
            Resources = new ResourceDictionary();
            SetColorResources(Resources);
        }
		
		/// <summary>
		/// Assigning through the indexer replaces any entry already under the same key instead of
		/// throwing, so calling this twice on one dictionary leaves a single set of entries.
		/// </summary>
		public void SetColorResources(ResourceDictionary dictionary)
		{
			dictionary["DalrenixBlue"] = DalrenixBlue;
			dictionary["DalrenixBrightBlue"] = DalrenixBrightBlue;
			dictionary["AccentColor"] = AccentColor;
			dictionary["SuccessColor"] = SuccessColor;
			dictionary["WarningColor"] = WarningColor;
			dictionary["ErrorColor"] = ErrorColor;
			dictionary["TextColor"] = TextColor;
			dictionary["SecondaryTextColor"] = SecondaryTextColor;
			dictionary["TitleColor"] = TitleColor;
			dictionary["ButtonTextColor"] = ButtonTextColor;
			dictionary["DeleteTextColor"] = DeleteTextColor;
			dictionary["DetailTextColor"] = DetailTextColor;
			dictionary["TabColor"] = TabColor;
			dictionary["SelectedTabColor"] = SelectedTabColor;
			dictionary["ModalBackgroundColor"] = ModalBackgroundColor;
			dictionary["AssetBackgroundColor"] = AssetBackgroundColor;
			dictionary["MenuBackgroundColor"] = MenuBackgroundColor;
			dictionary["NavigationBarColor"] = NavigationBarColor;
			dictionary["TabBarColor"] = TabBarColor;
			dictionary["ToolbarColor"] = ToolbarColor;
			dictionary["PathBarColor"] = PathBarColor;
			dictionary["SeparatorColor"] = SeparatorColor;
			dictionary["OverlayColor"] = OverlayColor;
			dictionary["NavigationBarSeparatorColor"] = NavigationBarSeparatorColor;
			dictionary["InputBackgroundColor"] = InputBackgroundColor;
			dictionary["InputBorderColor"] = InputBorderColor;
		}

		/// <summary>
		/// A concrete subclass must supply all 24 colors below. Their values are read once per
		/// SetColorResources call and copied into the dictionary, so later changes to a getter's
		/// result do not reach dictionaries that were already filled.
		/// </summary>
		protected abstract Color AccentColor { get; }
		protected abstract Color SuccessColor { get; }
		protected abstract Color WarningColor { get; }
		protected abstract Color ErrorColor { get; }
		protected abstract Color TextColor { get; }
		protected abstract Color SecondaryTextColor { get; }
		protected abstract Color TitleColor { get; }
		protected abstract Color ButtonTextColor { get; }
		protected abstract Color DeleteTextColor { get; }
		protected abstract Color DetailTextColor { get; }
		protected abstract Color TabColor { get; }
		protected abstract Color SelectedTabColor { get; }
		protected abstract Color ModalBackgroundColor { get; }
		protected abstract Color AssetBackgroundColor { get; }
		protected abstract Color MenuBackgroundColor { get; }
		protected abstract Color NavigationBarColor { get; }
		protected abstract Color TabBarColor { get; }
		protected abstract Color ToolbarColor { get; }
		protected abstract Color PathBarColor { get; }
		protected abstract Color SeparatorColor { get; }
		protected abstract Color OverlayColor { get; }
		protected abstract Color NavigationBarSeparatorColor { get; }
		protected abstract Color InputBackgroundColor { get; }
		protected abstract Color InputBorderColor { get; }
	}
}

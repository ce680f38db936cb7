// The light and dark palettes that MainActivity hands to App, one for each OSAppTheme.
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.Droid
{
    /// <summary>
    /// Each getter here is read when SetColorResources copies the palette into a dictionary, which
    /// the base constructor does for Resources. Every getter returns a static field or a literal,
    /// so it yields the same colour however early the base constructor reads it.
    /// </summary>
    public class LightAppColors : AppColors
    {
        /// <summary>
        /// AccentColor and SelectedTabColor both use the shared bright blue, in this palette and in
        /// DarkAppColors.
        /// </summary>
        protected override Color AccentColor => DalrenixBrightBlue;
        protected override Color SuccessColor => Color.FromHex("2E7D32");
        protected override Color WarningColor => Color.FromHex("EF8A00");
        /// <summary>
        /// ErrorColor and DeleteTextColor are separate keys with equal values in both palettes, so
        /// changing one alone makes them differ.
        /// </summary>
        protected override Color ErrorColor => Color.FromHex("C62828");
        protected override Color TextColor => Color.FromHex("212121");
        protected override Color SecondaryTextColor => Color.FromHex("757575");
        /// <summary>
        /// Titles, button text, the navigation bar and the toolbar all use DalrenixBlue here.
        /// DarkAppColors moves titles and buttons to the bright blue and gives both bars one dark
        /// value.
        /// </summary>
        protected override Color TitleColor => DalrenixBlue;
        protected override Color ButtonTextColor => DalrenixBlue;
        protected override Color DeleteTextColor => Color.FromHex("C62828");
        protected override Color DetailTextColor => Color.FromHex("616161");
        /// <summary>
        /// TabColor and TabBarColor hold the same value, as they do in DarkAppColors.
        /// </summary>
        protected override Color TabColor => Color.FromHex("EAEAEA");
        protected override Color SelectedTabColor => DalrenixBrightBlue;
        protected override Color ModalBackgroundColor => Color.White;
        protected override Color AssetBackgroundColor => Color.FromHex("F5F5F5");
        protected override Color MenuBackgroundColor => Color.White;
        protected override Color NavigationBarColor => DalrenixBlue;
        protected override Color TabBarColor => Color.FromHex("EAEAEA");
        protected override Color ToolbarColor => DalrenixBlue;
        protected override Color PathBarColor => Color.FromHex("E0E0E0");
        protected override Color SeparatorColor => Color.FromHex("BDBDBD");
        /// <summary>
        /// The double overload of FromRgba takes channels from 0 to 1 with alpha last, so this is
        /// black at 0.4 alpha; DarkAppColors uses 0.6.
        /// </summary>
        protected override Color OverlayColor => Color.FromRgba(0, 0, 0, 0.4);
        protected override Color NavigationBarSeparatorColor => Color.FromHex("3F5E86");
        protected override Color InputBackgroundColor => Color.White;
        protected override Color InputBorderColor => Color.FromHex("9E9E9E");
    }

    /// <summary>
    /// Overrides every abstract colour of AppColors with the same key set as LightAppColors. A
    /// colour added to the base must be added here too, or the class no longer compiles.
    /// </summary>
    public class DarkAppColors : AppColors
    {
        protected override Color AccentColor => DalrenixBrightBlue;
        protected override Color SuccessColor => Color.FromHex("81C784");
        protected override Color WarningColor => Color.FromHex("FFB74D");
        protected override Color ErrorColor => Color.FromHex("E57373");
        protected override Color TextColor => Color.FromHex("ECECEC");
        protected override Color SecondaryTextColor => Color.FromHex("A0A0A0");
        protected override Color TitleColor => DalrenixBrightBlue;
        protected override Color ButtonTextColor => DalrenixBrightBlue;
        protected override Color DeleteTextColor => Color.FromHex("E57373");
        protected override Color DetailTextColor => Color.FromHex("BDBDBD");
        protected override Color TabColor => Color.FromHex("2C2C2C");
        protected override Color SelectedTabColor => DalrenixBrightBlue;
        protected override Color ModalBackgroundColor => Color.FromHex("121212");
        protected override Color AssetBackgroundColor => Color.FromHex("1E1E1E");
        protected override Color MenuBackgroundColor => Color.FromHex("1E1E1E");
        /// <summary>
        /// NavigationBarColor and ToolbarColor share one value here, just as both use DalrenixBlue
        /// in the light palette.
        /// </summary>
        protected override Color NavigationBarColor => Color.FromHex("1F2A38");
        protected override Color TabBarColor => Color.FromHex("2C2C2C");
        protected override Color ToolbarColor => Color.FromHex("1F2A38");
        /// <summary>
        /// PathBarColor and InputBackgroundColor hold the same value in this palette.
        /// </summary>
        protected override Color PathBarColor => Color.FromHex("2A2A2A");
        protected override Color SeparatorColor => Color.FromHex("424242");
        protected override Color OverlayColor => Color.FromRgba(0, 0, 0, 0.6);
        protected override Color NavigationBarSeparatorColor => Color.FromHex("101820");
        protected override Color InputBackgroundColor => Color.FromHex("2A2A2A");
        protected override Color InputBorderColor => Color.FromHex("616161");
    }
}

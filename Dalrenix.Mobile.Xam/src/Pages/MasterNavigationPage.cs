using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.Pages
{
    /// <summary>
    /// This navigation page is so we give it the tab bar color
    /// instead of the nav bar color.  this allows for the 
    /// status bar to be the same color as the tab bar.
    ///
    /// also we set it up to color the content background as well.
    /// </summary>
    public class MasterNavigationPage : NavigationPage
    {
        public MasterNavigationPage()
        {
            // SetDynamicResource keeps the background tracking the "TabBarColor" resource, so a
            // later theme swap recolours it; a missing key leaves the default background.
            SetDynamicResource(BackgroundColorProperty, "TabBarColor");
        }

        /// <summary>
        /// The root constructor must repeat the resource binding, since it does not chain to the
        /// parameterless one.
        /// </summary>
        public MasterNavigationPage(Page root) : base(root)
        {
            SetDynamicResource(BackgroundColorProperty, "TabBarColor");
        }
    }
}

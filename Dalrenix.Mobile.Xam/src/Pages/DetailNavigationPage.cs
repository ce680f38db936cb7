/*
 * Wraps a root page in a navigation stack with a themed background.
 */
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.Pages
{
    public class DetailNavigationPage : NavigationPage
    {
        public DetailNavigationPage(Page root) : base(root)
        {
            // A dynamic resource binding, unlike a one-time lookup, updates the background
            // whenever the resource value is replaced at runtime.
            this.SetDynamicResource(VisualElement.BackgroundColorProperty, "ModalBackgroundColor");
        }
    }
}

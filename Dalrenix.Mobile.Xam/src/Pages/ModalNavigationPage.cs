/*
 * Wraps a page in a navigation stack whose bottom page closes the modal, so going back past the
 * root pops the whole modal.
 */
namespace Dalrenix.Mobile.Xam.Pages
{
    using System.Threading.Tasks;
    using Dalrenix.Mobile.Xam.Utilities;
    using Xamarin.Forms;

    public class ModalNavigationPage : NavigationPage
    {
        public ModalNavigationPage(Page root) : base(root)
        {
            // Going back from root shows this page, and its appearance triggers the pop.
            Navigation.InsertPageBefore(new DismissModalPage(), root);
            SetDynamicResource(BackgroundColorProperty, "TabBarColor");
        }

        public class DismissModalPage : ContentPage
        {
            protected override void OnAppearing()
            {
                DismissModal().Forget();
            }

            public async Task DismissModal()
            {
                // Skips the pop when no modal is open.
                if (Navigation.ModalStack.Count > 0)
                {
                    await Navigation.PopModalAsync();
                }
            }
        }
    }
}

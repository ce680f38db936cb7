/*
 * One-unit-wide box that fills its height and takes its colour from the dynamic "SeparatorColor"
 * resource, so it follows later changes to that resource.
 */
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents
{
    class VerticalSeparator : BoxView
    {
        public VerticalSeparator()
        {
            WidthRequest = 1;
            VerticalOptions = LayoutOptions.FillAndExpand;
            SetDynamicResource(BackgroundColorProperty, "SeparatorColor");
        }
    }
}

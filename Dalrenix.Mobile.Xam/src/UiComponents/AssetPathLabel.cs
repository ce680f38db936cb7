/*
 * Shows a path string from AssetPathUtil in a caption-styled label inside a horizontal ScrollView,
 * so long paths scroll sideways instead of wrapping. Text and background colors come from the
 * "TextColor" and "PathBarColor" dynamic resources, so they follow theme changes. Callers set the
 * text through either SetPath overload or SetNoAssetSelected. After that they can call ScrollToEnd
 * to bring the tail of the path into view.
 */
using Dalrenix.Contract.Xam;
using Dalrenix.Mobile.Xam.Utilities;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents
{
    /// <summary>
    /// Horizontally scrollable label showing the asset path.
    /// </summary>
    class AssetPathLabel : ContentView
    {
        private readonly Label _label;
        private readonly ScrollView _scrollView;

        public AssetPathLabel()
        {
            // Label setup
            _label = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Style = Device.Styles.CaptionStyle,
                Margin = 5
            };
            _label.SetDynamicResource(Label.TextColorProperty, "TextColor");

            // ScrollView setup
            var scrollView = new ScrollView
            {
                Content = _label,
                Orientation = ScrollOrientation.Horizontal
            };
            _scrollView = scrollView;

            Content = scrollView;
            SetDynamicResource(BackgroundColorProperty, "PathBarColor");
        }
        
        public void SetPath(AssetGroup group)
        {
            // A null path becomes a single space, so the label's text is never null.
            _label.Text = AssetPathUtil.GetPath(group) ?? " ";
        }

        public void SetPath(Asset asset, bool includeTrailingCaret = false)
        {
            // A null asset shows the placeholder text instead of a path.
            if (asset == null)
            {
                SetNoAssetSelected();
                return;
            }

            _label.Text = AssetPathUtil.GetPath(asset);
            // The caret replaces the description. For a path P, the text becomes "P >" and no
            // description is appended.
            if (includeTrailingCaret)
            {
                _label.Text += " >";
                return;
            }

            // The description is appended only when it is not blank. For a path P and the
            // description "Pump", the text is "P - Pump".
            if (!string.IsNullOrWhiteSpace(asset.Description))
            {
                _label.Text += " - " + asset.Description;
            }
        }

        public void SetNoAssetSelected()
        {
            _label.Text = "No asset selected";
        }

        public void ScrollToEnd()
        {
            // The scroll is not animated, and the returned task is not awaited; Forget only
            // attaches a fault-only continuation.
            _scrollView.ScrollToAsync(_label, ScrollToPosition.End, false).Forget();
        }
    }
}

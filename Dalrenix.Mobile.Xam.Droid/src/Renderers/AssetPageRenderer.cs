using System;
using System.ComponentModel;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.AppCompat;

using Google.Android.Material.Tabs;

using Dalrenix.Mobile.Xam;
using Dalrenix.Mobile.Xam.Droid.Renderers;
using Dalrenix.Mobile.Xam.Pages;

[assembly: ExportRenderer(typeof(AssetPage), typeof(AssetPageRenderer))]
namespace Dalrenix.Mobile.Xam.Droid.Renderers
{
    /// <summary>
    /// Renderer for AssetPage. It styles the tab strip and puts a red asterisk before each tab
    /// whose AbstractAssetSubpage reports HasValueNeeded, updating live as that property changes.
    /// </summary>
    class AssetPageRenderer : TabbedPageRenderer
    {
        TabLayout _tabLayout;

        public AssetPageRenderer(Context context) : base(context)
        {
        }

        public override void OnViewAdded(Android.Views.View child)
        {
            base.OnViewAdded(child);

            _tabLayout = child as TabLayout;

            if (_tabLayout != null)
            {
                // Set to modifiable to allow for > 3 tabs
                _tabLayout.TabMode = TabLayout.ModeScrollable;

                _tabLayout.SetBackgroundColor(Color.FromHex("#EAEAEA").ToAndroid());
                _tabLayout.SetSelectedTabIndicatorColor(AppColors.DalrenixBrightBlue.ToAndroid());
            }
        }

        protected override void OnElementChanged(ElementChangedEventArgs<TabbedPage> e)
        {
            // Handlers are detached from the old children before the base swaps elements, so a
            // replaced page no longer updates these tabs.
            if (e.OldElement != null)
            {
                foreach (var child in e.OldElement.Children)
                {
                    var assetSubpage = child as AbstractAssetSubpage;
                    if (assetSubpage != null)
                        assetSubpage.PropertyChanged -= AssetSubpage_PropertyChanged;
                }
            }

            base.OnElementChanged(e);

            if (e.NewElement != null)
            {
                foreach (var child in e.NewElement.Children)
                {
                    var assetSubpage = child as AbstractAssetSubpage;
                    if (assetSubpage != null)
                        assetSubpage.PropertyChanged += AssetSubpage_PropertyChanged;
                }

                // Runs after the handlers are attached, so the first display matches each
                // subpage's current state.
                RefreshAllTabViews();
            }
        }

        private void AssetSubpage_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Update the specific tab view for the asset subpage when they have the property changed
            if (AbstractAssetSubpage.HasValueNeededProperty.PropertyName == e.PropertyName)
            {
                if (_tabLayout != null)
                {
                    var subpage = sender as AbstractAssetSubpage;
                    if (subpage == null) return;

                    // The tab index is taken to be the same as the child's index in
                    // Element.Children.
                    int subpageIndex = Element.Children.IndexOf(subpage);

                    var tabByIndex = _tabLayout.GetTabAt(subpageIndex);
                    RefreshTabView(tabByIndex, subpage);
                }
            }
        }

        /// <summary>
        /// Iterates over all tabs if they are labeled for having a value needed and updates the display.
        /// </summary>
        private void RefreshAllTabViews()
        {
            // Iterate over all tabs if they are labeled for having a value needed and update the display
            if (_tabLayout != null && Element != null)
            {
                // Bounded by both counts, so if tabs and children differ in number, only the
                // shorter run is refreshed.
                for (int i = 0; (i < _tabLayout.TabCount) && (i < Element.Children.Count); i++)
                {
                    var tabByIndex = _tabLayout.GetTabAt(i);
                    var assetSubpage = Element.Children[i] as AbstractAssetSubpage;
                    RefreshTabView(tabByIndex, assetSubpage);
                }
            }
        }

        /// <summary>
        /// Sets the tab view on the AssetPage based on the following criteria:
        /// Tab label will have an asterisk prefix if the specific asset subpage has a required value that is null.
        /// </summary>
        /// <param name="tab">Target tab view.</param>
        /// <param name="assetSubpage">Binds information from the asset subpage to the tab view.</param>
        private void RefreshTabView(TabLayout.Tab tab, AbstractAssetSubpage assetSubpage)
        {
            if (tab == null || assetSubpage == null) return;

            Activity context = (Activity)Context;

            // Walks TabLayout's own view tree: its first child is the strip that holds one view
            // per tab, in tab order.
            var tabParent = (ViewGroup)((ViewGroup)_tabLayout.GetChildAt(0)).GetChildAt(tab.Position);

            // iterate over the child items in each tab until a TextView is found
            for (int j = 0; j < tabParent.ChildCount; j++)
            {
                var tabChild = tabParent.GetChildAt(j) as TextView;

                if (tabChild != null)
                {
                    if (assetSubpage.HasValueNeeded)
                    {
                        Drawable asteriskDrawable = context.GetDrawable(Resource.Drawable.img_asterisk_red_16);
                        tabChild.SetCompoundDrawablesWithIntrinsicBounds(asteriskDrawable, null, null, null);
                        // Two leading spaces separate the asterisk drawable from the title text.
                        tabChild.SetText("  " + assetSubpage.Title, TextView.BufferType.Normal);
                    }
                    else
                    {
                        // Clearing the drawable and restoring the plain title lets this run on
                        // every change with the same result.
                        tabChild.SetCompoundDrawablesWithIntrinsicBounds(null, null, null, null);
                        tabChild.SetText(assetSubpage.Title, TextView.BufferType.Normal);
                    }
                }
            }
        }
    }
}

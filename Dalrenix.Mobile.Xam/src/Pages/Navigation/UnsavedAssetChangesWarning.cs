/*
 * Before an action that would throw away edits on an asset page, asks the user to confirm. The
 * message names each tab whose flag reports unsaved changes. Only the five per-tab flags are
 * checked, and they are checked in a fixed order that also sets the order of the names in the
 * message.
 */
using Xamarin.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalrenix.Mobile.Xam.Pages.Navigation
{
    internal class UnsavedAssetChangesWarning
    {
        private readonly IAssetPage _assetPage;

        public UnsavedAssetChangesWarning(IAssetPage assetPage)
        {
            _assetPage = assetPage;
        }

        /// <summary>
        /// Returns true straight away when no tab is dirty. Otherwise it returns the alert result:
        /// true for OK, false for Cancel. The actionDescription ends the sentence "...that will be
        /// lost if you ...".
        /// </summary>
        public async Task<bool> ShowWarningIfDirty(string actionDescription)
        {
            var tabsStr = GetDirtyTabs();
            if (string.IsNullOrEmpty(tabsStr))
                return true;

            return await App.CurrentApp.MainPage.DisplayAlert("Unsaved Changes", "You have unsaved changes on the " + tabsStr + " that will be lost if you " + actionDescription + ".", "OK", "Cancel");
        }

        private string GetDirtyTabs()
        {
            var dirtyTabs = new List<string>();

            if (_assetPage.IsMeasurementsDirty)
                dirtyTabs.Add("Measurements");
            if (_assetPage.IsFormsDirty)
                dirtyTabs.Add("Forms");
            if (_assetPage.IsNotesDirty)
                dirtyTabs.Add("Notes");
            if (_assetPage.IsAttachmentsDirty)
                dirtyTabs.Add("Attachments");
            if (_assetPage.IsPropertiesDirty)
                dirtyTabs.Add("Properties");

            // Null means nothing is dirty, and the caller then skips the alert.
            if (dirtyTabs.Count == 0)
                return null;
            if (dirtyTabs.Count == 1)
                return dirtyTabs[0] + " tab";

            var tabsStr = "";
            // Joins the names with commas, and with " and " before the last one. For example,
            // Forms, Notes and Properties become "Forms, Notes and Properties tabs", while two
            // tabs become "Forms and Notes tabs".
            for (int ii = 0; ii < dirtyTabs.Count; ii++)
            {
                if (ii == (dirtyTabs.Count - 1))
                    tabsStr += " and ";
                else if (ii > 0)
                    tabsStr += ", ";
                tabsStr += dirtyTabs[ii];
            }

            return tabsStr + " tabs";
        }
    }
}

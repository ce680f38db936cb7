/*
 * A named theme paired with the resource dictionary of its base styles.
 */
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.Models
{
    public class Theme
    {
        public string Name { get; set; }
        public ResourceDictionary BaseResources { get; set; }
    }
}

/*
 * An Editor that asks for a new measure on every text change, so layout can resize it to fit its
 * text.
 */
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents
{
    public class AutoExpandEditor : Editor
    {
        public AutoExpandEditor()
        {
            TextChanged += (sender, e) => InvalidateMeasure();
        }
    }
}

// Resource ids of the drawables in Resources/drawable, as the Android build generates them.
namespace Dalrenix.Mobile.Xam.Droid
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int img_asterisk_red_16 = 0x7f020000;
            public const int img_notification = 0x7f020001;
        }
    }
}

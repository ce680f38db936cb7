/*
 * A BoxView, built from compiled XAML, that exposes a bindable ReticleColor defaulting to red.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dalrenix.Mobile.Xam.UiComponents.BarcodeScanner
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BarcodeReticle : BoxView
    {
        public static readonly BindableProperty ReticleColorProperty =
            BindableProperty.Create("ReticleColor", typeof(Color), typeof(BarcodeReticle), Color.Red, BindingMode.OneWay);

        public BarcodeReticle()
        {
            InitializeComponent();

            // With the view as its own binding context, bindings declared on it resolve against
            // its own properties, such as ReticleColor.
            BindingContext = this;
        }

        public Color ReticleColor
        {
            get { return (Color)GetValue(ReticleColorProperty); }
            set { SetValue(ReticleColorProperty, value); }
        }
    }
}

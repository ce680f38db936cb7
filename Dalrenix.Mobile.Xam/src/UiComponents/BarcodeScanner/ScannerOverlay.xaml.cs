// Code-behind of ScannerOverlay: TopText and BottomText are bound by ScannerPage, Reticle is the
// view drawn in the middle (a BarcodeReticle unless the page hands in another).
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dalrenix.Mobile.Xam.UiComponents.BarcodeScanner
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScannerOverlay : Grid
    {
        public static readonly BindableProperty TopTextProperty = BindableProperty.Create(
            nameof(TopText), typeof(string), typeof(ScannerOverlay), null,
            propertyChanged: (bindable, oldValue, newValue) => ((ScannerOverlay)bindable).TopLabel.Text = (string)newValue);

        public static readonly BindableProperty BottomTextProperty = BindableProperty.Create(
            nameof(BottomText), typeof(string), typeof(ScannerOverlay), null,
            propertyChanged: (bindable, oldValue, newValue) => ((ScannerOverlay)bindable).BottomLabel.Text = (string)newValue);

        public ScannerOverlay()
        {
            InitializeComponent();

            // The overlay's own binding context is the page, so the texts are copied to the labels
            // rather than bound to them.
            Reticle = new BarcodeReticle();
        }

        public string TopText
        {
            get { return (string)GetValue(TopTextProperty); }
            set { SetValue(TopTextProperty, value); }
        }

        public string BottomText
        {
            get { return (string)GetValue(BottomTextProperty); }
            set { SetValue(BottomTextProperty, value); }
        }

        public View Reticle
        {
            get { return ReticleView.Content; }
            set { ReticleView.Content = value; }
        }
    }
}

/*
 * Runs a ZXing camera scanner as a modal page, turns the first scan result into a Barcode for the
 * caller's callback, and then pops itself off the modal stack. The constructor wires up the scan
 * handler, the scanning options, the accepted formats and the cancel button. OnAppearing and
 * OnDisappearing start and stop the camera. The camera resolution is chosen in two passes: first
 * keep the resolutions near the largest size, then pick the one whose aspect ratio best matches
 * the view. Safe area insets from the base page are copied into the cancel button's margin
 * whenever they change.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Dalrenix.Contract.Xam;
using Dalrenix.Mobile.Xam.UiComponents.BarcodeScanner;
using Dalrenix.Mobile.Xam.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Mobile;
using ZXingScannerView = ZXing.Net.Mobile.Forms.ZXingScannerView;

namespace Dalrenix.Mobile.Xam.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScannerPage : SafeInsetPage
    {
        public delegate void BarcodeCallbackDelegate(Barcode barcode);

        private const string DefaultTopText = "Aim your device's camera at a barcode. Scanning will happen automatically.";

        /// <summary>
        /// Returns false after showing an alert on the app's main page when the camera permission
        /// check fails, and returns true otherwise.
        /// </summary>
        public static async Task<bool> VerifyPermissions()
        {
            if (!await RuntimePermissionsChecker.VerifyCameraPermissions(false))
            {
                await Application.Current.MainPage.DisplayAlert("Permission Denied", "Dalrenix needs permission to access to your devices's camera to scan barcodes. Please verify that you have camera access enabled for Dalrenix in your device settings.", "OK");
                return false;
            }

            return true;
        }

        public ScannerPage(BarcodeCallbackDelegate callback, string topText = DefaultTopText, string bottomText = default, List<BarcodeFormat> acceptedFormats = default, View reticle = null)
        {
            // These get-only properties raise no change notification, so they are set before
            // InitializeComponent and before the overlay's binding context is assigned.
            TopText = topText;
            BottomText = bottomText;

            InitializeComponent();
            ScannerOverlay.BindingContext = this;

            if (reticle != null)
            {
                ScannerOverlay.Reticle = reticle;
            }

            // The handler closure captures this flag. Interlocked.Exchange lets only the first
            // result through, even if several results were queued before IsAnalyzing took effect.
            int callbackInvoked = 0;
            ScannerView.OnScanResult += result =>
            {
                // This work changes the view and navigates, so it is posted to the main thread.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    ScannerView.IsAnalyzing = false;
                    if (Interlocked.Exchange(ref callbackInvoked, 1) == 0)
                    {
                        // A null result still dismisses the page but never reaches the callback. The
                        // callback runs first, so the page beneath sees its result when it reappears.
                        if (result != null) callback(new Barcode { Code = result.Text, Format = BarcodeUtil.FromZxingFormat(result.BarcodeFormat) });
                        await Dismiss();
                    }
                });
            };

            ScannerView.Options = new MobileBarcodeScanningOptions
            {
                TryHarder = false,
                TryInverted = false,
                AutoRotate = false,
                UseFrontCameraIfAvailable = false,
                UseNativeScanning = false,
                CameraResolutionSelector = (availableResolutions) =>
                {
                    // For 1920x1080 (2,073,600 pixels), 1280x720 (921,600) and 640x480 (307,200),
                    // the maximum is 2,073,600. The ratios are 1, 0.44 and 0.15, so only 1920x1080
                    // is kept.
                    var maximumSize = 0d;
                    foreach (var r in availableResolutions)
                    {
                        maximumSize = Math.Max(maximumSize, r.Width * r.Height);
                    }
                    var closeToMax = new List<CameraResolution>();
                    foreach (var r in availableResolutions)
                    {
                        var size = r.Width * r.Height;
                        // Ratio is taken against the largest resolution, so only those of at least
                        // half its size are kept, whatever order the camera lists them in.
                        if (size / maximumSize >= 0.5) closeToMax.Add(r);
                    }

                    // An empty resolution list leaves closeToMax empty, so null is returned.
                    return FindClosestAspectRatio(closeToMax);
                },
            };

            // When no formats are given, PossibleFormats keeps whatever the options object
            // defaults to.
            if (acceptedFormats != null)
            {
                ScannerView.Options.PossibleFormats = new List<ZXing.BarcodeFormat>();
                foreach (var format in acceptedFormats)
                {
                    ScannerView.Options.PossibleFormats.Add(BarcodeUtil.ToZxingFormat(format));
                }
            }

            PropertyChanged += ScannerPage_PropertyChanged;
            CancelButton.Clicked += CancelButton_Clicked;
        }

        private void ScannerPage_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (SafeInsetsProperty.PropertyName.Equals(e.PropertyName))
            {
                //adjust content to avoid overlapping with round droid corners and notch bezels
                CancelButton.Margin = new Thickness(SafeInsets.Left, 0, SafeInsets.Right, SafeInsets.Bottom);
            }
        }

        /// <summary>
        /// The camera starts before the base appearing logic runs and stops only after the base
        /// disappearing logic has run.
        /// </summary>
        protected override void OnAppearing()
        {
            ScannerView.IsScanning = true;
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ScannerView.IsScanning = false;
        }

        private async void CancelButton_Clicked(object sender, EventArgs e)
        {
            ScannerView.IsAnalyzing = false;
            await Dismiss();
        }

        private async Task Dismiss()
        {
            // Both a scan and the cancel button call Dismiss. With an empty modal stack it does
            // nothing. Otherwise it pops whichever modal page is on top.
            if (Navigation.ModalStack.Count > 0) await Navigation.PopModalAsync();
        }

        /// <summary>
        /// Picks the resolution whose aspect ratio differs least, relative to its own ratio, from
        /// the view's. For a 1080x1920 view (0.5625), 1920x1080 gives diff 0 and 1280x960 (0.75)
        /// gives 0.25. Diffs within 0.0001 of the best count as ties, and the wider resolution wins
        /// a tie. An empty list yields null.
        /// </summary>
        private CameraResolution FindClosestAspectRatio(List<CameraResolution> resolutions)
        {
            var viewAspect = GetAspectRatio(ScannerView.Width, ScannerView.Height);

            CameraResolution closestResult = null;
            // The first resolution always replaces this starting value.
            var smallestDiff = 1d;

            foreach (var r in resolutions)
            {
                var resAspect = GetAspectRatio(r.Width, r.Height);
                var diff = Math.Abs(resAspect - viewAspect) / resAspect;

                if (closestResult == null)
                {
                    closestResult = r;
                    smallestDiff = diff;
                }
                else if (Math.Abs(diff - smallestDiff) < 0.0001)
                {
                    if (r.Width > closestResult.Width)
                    {
                        closestResult = r;
                        smallestDiff = diff;
                    }
                }
                else if (diff < smallestDiff)
                {
                    closestResult = r;
                    smallestDiff = diff;
                }
            }

            return closestResult;
        }

        /// <summary>
        /// Divides the short side by the long side, so orientation is ignored and the result is at
        /// most 1. For example, 1920x1080 and 1080x1920 both give 0.5625.
        /// </summary>
        private double GetAspectRatio(double width, double height)
        {
            var higher = width > height;
            var longSide = higher ? width : height;
            return (higher ? height : width) / longSide;
        }

        public string TopText { get; }
        public string BottomText { get; }
    }
}
